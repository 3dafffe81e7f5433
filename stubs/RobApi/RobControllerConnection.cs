// Stand-in for the robot controller's client API (not the real library): an in-memory controller connection.
// It holds what the caller puts in through the setup members and computes every answer from that state.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using RobotStudio.Services.RobApi.Retained;

namespace RobotStudio.Services.RobApi
{
    public class RobControllerConnection : IDisposable
    {
        internal readonly object Sync = new object();
        internal readonly List<RobTask> Tasks = new List<RobTask>();
        internal readonly List<RobSymbol> Symbols = new List<RobSymbol>();
        internal readonly Dictionary<string, RobRetainedCfgDomain> CfgDomains = new Dictionary<string, RobRetainedCfgDomain>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _options = new List<string>();
        private readonly Dictionary<string, RobApiHResult> _failNext = new Dictionary<string, RobApiHResult>();
        private readonly List<Action> _pendingEvents = new List<Action>();

        public RobControllerConnection(string systemId, Version robotWareVersion)
        {
            ControllerInfo = new RobControllerInfo(systemId, robotWareVersion);
            Rapid = new RobRapidDomain(this);
            FileTransfer = new RobFileTransfer(this);
            Mastership = new RobMastership();
        }

        public RobControllerInfo ControllerInfo { get; }
        public RobRapidDomain Rapid { get; }
        public RobFileTransfer FileTransfer { get; }
        public RobMastership Mastership { get; }
        public bool IsConnected { get; private set; } = true;

        // Setup values, read by the callers.
        public bool LowBandwidthConnection { get; set; }
        public RobControllerState ControllerState { get; set; }
        public RobControllerOperatingMode OperatingMode { get; set; }
        public bool BreakpointsSupported { get; set; } = true;
        public string InternalDirectory { get; set; } = "";

        public event EventHandler ConnectionStateChanged;
        public event EventHandler Disposed;

        public RobRetainedController GetRetained() => new RobRetainedController(this);
        public RobCachedController GetCached() => new RobCachedController(this);
        public Task<RobControllerState> GetControllerState() => Task.FromResult(ControllerState);

        public bool CheckVersion(int major, int minor) => CheckVersion(major, minor, 0);
        public bool CheckVersion(int major, int minor, int build)
        {
            Version v = ControllerInfo.RobotWareVersion;
            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0)) >= new Version(major, minor, build);
        }

        // "/RAPID" lists the tasks, "/RAPID/<task>" the task's modules (leading '/' optional, case ignored).
        public Task<RobSymbol[]> GetChildren(string url) => Run(() =>
        {
            string[] parts = url.Trim('/').Split('/');
            if (!string.Equals(parts[0], "RAPID", StringComparison.OrdinalIgnoreCase) || parts.Length > 2)
                throw new RobApiException(RobApiHResult.ObjectNotFound, url);
            if (parts.Length == 1)
                return Tasks.Select(t => (RobSymbol)new RobSymbolTask { Name = t.Name, Url = "/RAPID/" + t.Name }).ToArray();
            RobTask task = FindTask(parts[1]);
            return task.Modules.Select(m => (RobSymbol)new RobSymbolModule { Name = m.Name, Url = task.Url + "/" + m.Name }).ToArray();
        });

        #region Setup
        public void SetConnected(bool connected)
        {
            IsConnected = connected;
            ConnectionStateChanged?.Invoke(this, EventArgs.Empty);
        }

        public void AddTask(string name, bool motion, bool selected, string entryRoutine)
        {
            lock (Sync)
                Tasks.Add(new RobTask(name, motion, selected, entryRoutine));
        }

        // Registers the module (text stored with '\n' line ends) and its RobSymbolModule; fires ModuleFileLoaded.
        public void AddModule(string task, string name, string text, RobModuleAttributes attrs)
        {
            Locked(() =>
            {
                RobTask t = FindTask(task);
                t.Modules.Add(new RobModule { Name = name, Text = text.Replace("\r\n", "\n"), Attributes = attrs });
                Symbols.Add(new RobSymbolModule { Name = name, Url = t.Url + "/" + name });
                QueueChange(t, name, RobRapidChangeType.ModuleFileLoaded);
                return true;
            });
        }

        public void AddSymbol(RobSymbol sym)
        {
            lock (Sync)
                Symbols.Add(sym);
        }

        public void AddCfgInstance(string domain, string type, string instance, IDictionary<string, string> values)
        {
            lock (Sync)
            {
                if (!CfgDomains.TryGetValue(domain, out RobRetainedCfgDomain cfgDomain))
                    CfgDomains.Add(domain, cfgDomain = new RobRetainedCfgDomain());
                RobRetainedCfgType cfgType = cfgDomain.Types[type];
                if (cfgType == null)
                    cfgDomain.Types.Add(type, cfgType = new RobRetainedCfgType());
                cfgType.Instances.Add(new RobRetainedCfgInstance(instance, values));
            }
        }

        public void AddFile(string path, string text)
        {
            lock (Sync)
                _files[path] = text;
        }

        public void AddOption(string descr)
        {
            lock (Sync)
                _options.Add(descr);
        }

        // Makes the next call of the named member (e.g. "StartExecution", "SearchSymbols") fail with hr.
        public void FailNext(string member, RobApiHResult hr)
        {
            lock (Sync)
                _failNext[member] = hr;
        }

        public void Dispose()
        {
            Disposed?.Invoke(this, EventArgs.Empty);
        }
        #endregion

        #region Stand-in internals
        internal RobTask FindTask(string name)
        {
            return Tasks.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new RobApiException(RobApiHResult.ObjectNotFound, "Unknown task " + name);
        }

        internal string GetFileText(string path)
        {
            return _files.TryGetValue(path, out string text) ? text : throw new RobApiException(RobApiHResult.ObjectNotFound, "Unknown file " + path);
        }

        internal string GetSystemInfoXml()
        {
            return new XElement("ControllerSystemInfo",
                new XElement("ControlModule", _options.Select(o => new XElement("Option", new XAttribute("descr", o))))).ToString();
        }

        // Callbacks are queued while the lock is held and run, synchronously, after it is released.
        internal void QueueChange(RobTask task, string module, RobRapidChangeType type)
        {
            var data = new RobRapidChangeData { TaskName = task.Name, ModuleName = module, ChangeType = type };
            _pendingEvents.Add(() => Rapid.RaiseChange(data));
        }

        internal void QueueEvent(Action a) => _pendingEvents.Add(a);

        internal T Locked<T>(Func<T> f)
        {
            T result;
            Action[] events;
            lock (Sync)
            {
                try
                {
                    result = f();
                }
                finally
                {
                    events = _pendingEvents.ToArray();
                    _pendingEvents.Clear();
                }
            }
            foreach (Action a in events)
                a();
            return result;
        }

        // Runs f as one stand-in call; errors (and a FailNext for the member) come back as a faulted task.
        internal Task<T> Run<T>(Func<T> f, [System.Runtime.CompilerServices.CallerMemberName] string member = null)
        {
            try
            {
                return Task.FromResult(Locked(() =>
                {
                    if (member != null && _failNext.Remove(member, out RobApiHResult hr))
                        throw new RobApiException(hr, "Injected failure of " + member);
                    return f();
                }));
            }
            catch (Exception ex)
            {
                return Task.FromException<T>(ex);
            }
        }
        #endregion
    }

    public class RobTask
    {
        internal RobTask(string name, bool motion, bool selected, string entryRoutine)
        {
            Name = name;
            TaskProperties = new RobTaskProperties { Type = motion ? RobTaskType.Motion : RobTaskType.Normal };
            Selected = selected;
            EntryRoutine = entryRoutine;
        }

        public string Name { get; }
        public RobExecutionState ExecutionState { get; internal set; }
        public RobTaskProperties TaskProperties { get; }
        public string ProgramPointer { get; internal set; }
        internal bool Selected;
        internal string EntryRoutine;
        internal string Url => "/RAPID/" + Name;
        internal readonly List<RobModule> Modules = new List<RobModule>();
        internal readonly List<RobPCP> Breakpoints = new List<RobPCP>();

        internal RobTaskPanelItem PanelItem() => new RobTaskPanelItem
        {
            Name = Name,
            State = Selected ? RobTaskSelectionState.Selected : RobTaskSelectionState.NotSelected,
            IsMotionTask = TaskProperties.Type == RobTaskType.Motion
        };

        internal RobModule FindModule(string name)
        {
            return Modules.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new RobApiException(RobApiHResult.ObjectNotFound, "Unknown module " + Name + "/" + name);
        }
    }

    internal class RobModule
    {
        public string Name;
        public string Text;
        public RobModuleAttributes Attributes;
        public int ChangeCount;
    }

    public class RobFileTransfer
    {
        private readonly RobControllerConnection _conn;
        internal RobFileTransfer(RobControllerConnection conn) { _conn = conn; }

        // Path match ignores case; the encoding is ignored.
        public Task<string> GetText(string path, Encoding encoding) => _conn.Run(() => _conn.GetFileText(path));
    }

    // Re-entrant: the action simply runs.
    public class RobMastership
    {
        public Task ExecuteWithResourceAsync(RobMastershipResource resource, Func<Task> action) => action();
        public Task<T> ExecuteWithResourceAsync<T>(RobMastershipResource resource, Func<Task<T>> action) => action();
    }

    public class RobCachedController
    {
        internal RobCachedController(RobControllerConnection conn) { Information = new RobCachedInformation(conn); }
        public RobCachedInformation Information { get; }
    }

    public class RobCachedInformation
    {
        private readonly RobControllerConnection _conn;
        internal RobCachedInformation(RobControllerConnection conn) { _conn = conn; }

        public Task<IEnumerable<string>> GetTaskNamesAsync() => _conn.Run(() => (IEnumerable<string>)_conn.Tasks.Select(t => t.Name).ToArray());
        public Task<string> GetControllerSystemInfoXmlAsync() => _conn.Run(() => _conn.GetSystemInfoXml());
    }
}
