// Stand-in for the robot controller's client API (not the real library): the RAPID domain of the in-memory controller.
// Every member returns a completed (or faulted) task; unknown tasks or modules fail with RobApiException.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace RobotStudio.Services.RobApi
{
    public class RobRapidDomain
    {
        private readonly RobControllerConnection _conn;
        private readonly List<Action<RobControllerConnection, RobRapidChangeData>> _changeSubs = new List<Action<RobControllerConnection, RobRapidChangeData>>();
        private readonly List<Action<RobControllerConnection, RobControllerExecutionState>> _execSubs = new List<Action<RobControllerConnection, RobControllerExecutionState>>();

        internal RobRapidDomain(RobControllerConnection conn) { _conn = conn; }

        // The arguments of the last StartExecution call (null before the first).
        public (RobRegainMode Regain, RobExecutionMode Mode, int Cycles, bool Flag, bool StopAtBreakpoints, bool UseTspForAllTasks)? LastStart { get; private set; }

        #region Symbols
        private static string Norm(string url) => "/" + (url ?? "").Trim('/');
        private static string Parent(string url) => url.Substring(0, Math.Max(0, url.LastIndexOf('/')));
        private static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        // Scope is BlockUrl: its direct children, or with Recursive all descendants (a "/RAPID" search stays out of
        // task subtrees). Key None means "all but System". Regex is a full, case-ignoring name match.
        public Task<RobSymbol[]> SearchSymbols(RobSymbolSearchProperties p) => _conn.Run(() =>
        {
            string block = Norm(p.BlockUrl);
            string[] taskPrefixes = Eq(block, "/RAPID") ? _conn.Tasks.Select(t => t.Url + "/").ToArray() : new string[0];
            Regex regex = p.Method == RobSymbolSearchMethod.Regex && p.RegEx != null
                ? new Regex("^(?:" + p.RegEx + ")$", RegexOptions.IgnoreCase) : null;
            return _conn.Symbols.Where(s =>
                    (p.Recursive
                        ? s.Url.StartsWith(block + "/", StringComparison.OrdinalIgnoreCase)
                          && !taskPrefixes.Any(tp => s.Url.StartsWith(tp, StringComparison.OrdinalIgnoreCase))
                        : Eq(Parent(s.Url), block))
                    && (s.Type & p.SymbolTypes) != 0
                    && (p.ClassificationKey == RobClassificationKey.None ? s.ClassificationKey != RobClassificationKey.System : s.ClassificationKey == p.ClassificationKey)
                    && (regex == null || regex.IsMatch(s.Name)))
                .Select(s => s.Copy()).ToArray();
        });

        // Exact URL match whatever the key; null when absent.
        public Task<RobSymbol> GetSymbol(string url)
        {
            lock (_conn.Sync)
                return Task.FromResult(_conn.Symbols.FirstOrDefault(s => Eq(s.Url, Norm(url)))?.Copy());
        }
        #endregion

        #region Modules
        public Task<string> GetModuleText(string moduleUrl) => _conn.Run(() =>
        {
            string[] parts = moduleUrl.Trim('/').Split('/');
            if (parts.Length != 3 || !Eq(parts[0], "RAPID"))
                throw new RobApiException(RobApiHResult.ObjectNotFound, moduleUrl);
            return _conn.FindTask(parts[1]).FindModule(parts[2]).Text;
        });

        public Task<RobSetTextResult> SetModuleText(string task, string module, string text) => _conn.Run(() =>
        {
            RobTask t = _conn.FindTask(task);
            return Apply(t, t.FindModule(module), text);
        });

        // Positions are 1-based; Range replaces StartPos..EndPos inclusive (an end just before the start inserts),
        // End and InsertAfter insert after the char at EndPos, Start inserts before StartPos.
        public Task<RobSetTextResult> SetTextRange(string task, string module, RobReplaceMode mode, RobPosExt range, string text, RobQueryMode query) => _conn.Run(() =>
        {
            RobTask t = _conn.FindTask(task);
            RobModule m = t.FindModule(module);
            List<int> lineStarts = new List<int> { 0 };
            for (int i = 0; i < m.Text.Length; i++)
                if (m.Text[i] == '\n')
                    lineStarts.Add(i + 1);
            Func<RobPos, int> index = pos => pos.Line >= 1 && pos.Line <= lineStarts.Count ? lineStarts[pos.Line - 1] + pos.Column - 1
                : throw new RobApiException(RobApiHResult.InvalidArgument, "Bad position");
            int start, end;
            if (mode == RobReplaceMode.Range)
            {
                start = index(range.StartPos);
                end = index(range.EndPos) + 1;
            }
            else
                start = end = mode == RobReplaceMode.Start ? index(range.StartPos) : index(range.EndPos) + 1;
            if (start < 0 || end < start || end > m.Text.Length)
                throw new RobApiException(RobApiHResult.InvalidArgument, "Bad range");
            return Apply(t, m, m.Text.Substring(0, start) + text + m.Text.Substring(end));
        });

        // Stores the text and raises the module's change count; when the MODULE header names another module, renames the module and its symbols.
        private RobSetTextResult Apply(RobTask t, RobModule m, string text)
        {
            m.Text = text.Replace("\r\n", "\n");
            var result = new RobSetTextResult { ChangeCount = ++m.ChangeCount };
            Match header = Regex.Match(m.Text, @"^\s*MODULE\s+(\w+)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            if (header.Success && !Eq(header.Groups[1].Value, m.Name))
            {
                string oldUrl = t.Url + "/" + m.Name, newUrl = t.Url + "/" + header.Groups[1].Value;
                foreach (RobSymbol s in _conn.Symbols.Where(s => Eq(s.Url, oldUrl) || s.Url.StartsWith(oldUrl + "/", StringComparison.OrdinalIgnoreCase)))
                    s.Url = newUrl + s.Url.Substring(oldUrl.Length);
                foreach (RobSymbolModule s in _conn.Symbols.OfType<RobSymbolModule>().Where(s => Eq(s.Url, newUrl)))
                    s.Name = header.Groups[1].Value;
                foreach (RobPCP bp in t.Breakpoints.Where(b => Eq(b.ModuleName, m.Name)))
                    bp.ModuleName = header.Groups[1].Value;
                m.Name = result.NewModuleName = header.Groups[1].Value;
            }
            // A rename changes the task's module set, so it is reported as a program change.
            _conn.QueueChange(t, m.Name, result.NewModuleName != null ? RobRapidChangeType.ProgramChanged : RobRapidChangeType.ModuleChanged);
            return result;
        }

        public Task CreateEmptyModule(string task, string module, RobModuleAttributes attrs) => _conn.Run(() =>
        {
            RobTask t = _conn.FindTask(task);
            if (t.Modules.Any(m => Eq(m.Name, module)))
                throw new RobApiException(RobApiHResult.InvalidArgument, "Module exists: " + module);
            t.Modules.Add(new RobModule { Name = module, Text = "MODULE " + module + "\nENDMODULE\n", Attributes = attrs });
            _conn.Symbols.Add(new RobSymbolModule { Name = module, Url = t.Url + "/" + module });
            _conn.QueueChange(t, module, RobRapidChangeType.ModuleFileLoaded);
            return true;
        });

        public Task<RobModuleAttributes> GetModuleAttributes(string task, string module) => _conn.Run(() => _conn.FindTask(task).FindModule(module).Attributes);

        // Line scan: the declarations block runs from the MODULE line to the line before the first routine or
        // ENDMODULE. LastObject spans its last non-blank, non-comment line, or is empty when there is none.
        public Task<RobObjectListExtents> GetObjectListExtents(string task, string module, string moduleUrl, RobRapidObjectListType kind) => _conn.Run(() =>
        {
            string[] lines = _conn.FindTask(task).FindModule(module).Text.Split('\n');
            int header = Math.Max(0, Array.FindIndex(lines, l => Regex.IsMatch(l, @"^\s*MODULE\b", RegexOptions.IgnoreCase)));
            int end = header + 1;
            while (end < lines.Length && !Regex.IsMatch(lines[end], @"^\s*((LOCAL\s+)?(PROC|FUNC|TRAP)|ENDMODULE)\b", RegexOptions.IgnoreCase))
                end++;
            int last = header, lastObj = -1;
            for (int i = header + 1; i < end; i++)
            {
                string trimmed = lines[i].Trim();
                if (trimmed.Length == 0)
                    continue;
                last = i;
                if (!trimmed.StartsWith("!"))
                    lastObj = i;
            }
            return new RobObjectListExtents
            {
                Range = new RobPosExt(new RobPos(header + 1, 1), new RobPos(last + 1, lines[last].Length)),
                LastObject = lastObj < 0 ? new RobPosExt(new RobPos(), new RobPos())
                    : new RobPosExt(new RobPos(lastObj + 1, lines[lastObj].Length - lines[lastObj].TrimStart().Length + 1), new RobPos(lastObj + 1, lines[lastObj].Length))
            };
        });

        // The callback runs synchronously on every module or text change.
        public Task SubscribeOnChange(Action<RobControllerConnection, RobRapidChangeData> callback) => _conn.Run(() =>
        {
            _changeSubs.Add(callback);
            return true;
        });

        internal void RaiseChange(RobRapidChangeData data)
        {
            Action<RobControllerConnection, RobRapidChangeData>[] subs;
            lock (_conn.Sync)
                subs = _changeSubs.ToArray();
            foreach (var cb in subs)
                cb(_conn, data);
        }
        #endregion

        #region Tasks and execution
        public Task<RobTaskPanelItem[]> GetTaskPanel() => _conn.Run(() => _conn.Tasks.Select(t => t.PanelItem()).ToArray());
        public Task<RobTaskProperties> GetTaskProperties(string task) => _conn.Run(() => _conn.FindTask(task).TaskProperties);
        public Task<RobExecutionState> GetTaskExecutionState(string task) => _conn.Run(() => _conn.FindTask(task).ExecutionState);
        public Task<string> GetProductionEntryPoint(string task) => _conn.Run(() => _conn.FindTask(task).EntryRoutine);

        public Task<int> SubscribeOnControllerExecutionState(Action<RobControllerConnection, RobControllerExecutionState> callback) => _conn.Run(() =>
        {
            _execSubs.Add(callback);
            return _execSubs.Count;
        });

        // Needs a registered procedure of that name in the task.
        public Task SetProgramPointerToRoutine(string task, string routine) => _conn.Run(() =>
        {
            RobTask t = _conn.FindTask(task);
            if (!_conn.Symbols.Any(s => s.Type == RobSymbolType.Procedure && Eq(s.Name, routine) && s.Url.StartsWith(t.Url + "/", StringComparison.OrdinalIgnoreCase)))
                throw new RobApiException(RobApiHResult.RapidSymbolNotFound, "Routine not found: " + routine);
            t.ProgramPointer = routine;
            return true;
        });

        public Task StartExecution(RobRegainMode regain, RobExecutionMode mode, int cycles, bool flag, bool stopAtBreakpoints, bool useTspForAllTasks) => _conn.Run(() =>
        {
            LastStart = (regain, mode, cycles, flag, stopAtBreakpoints, useTspForAllTasks);
            foreach (RobTask t in _conn.Tasks.Where(t => t.Selected))
                t.ExecutionState = RobExecutionState.Running;
            QueueExecState(RobControllerExecutionState.Running);
            return true;
        });

        public Task StopExecution(RobStopMode mode, bool allSelectedTasks) => _conn.Run(() =>
        {
            foreach (RobTask t in _conn.Tasks)
                t.ExecutionState = RobExecutionState.Stopped;
            QueueExecState(RobControllerExecutionState.Stopped);
            return true;
        });

        private void QueueExecState(RobControllerExecutionState state)
        {
            var subs = _execSubs.ToArray();
            _conn.QueueEvent(() =>
            {
                foreach (var cb in subs)
                    cb(_conn, state);
            });
        }
        #endregion

        #region Breakpoints
        public Task<RobPCP[]> GetAllBreakpoints(string task) => _conn.Run(() =>
        {
            RobTask t = _conn.FindTask(task);
            CheckBreakpoints();
            return t.Breakpoints.ToArray();
        });

        public Task SetBreakpoint(string task, string module, RobPos pos) => _conn.Run(() =>
        {
            RobTask t = _conn.FindTask(task);
            RobModule m = t.FindModule(module);
            CheckBreakpoints();
            if (!t.Breakpoints.Any(b => Eq(b.ModuleName, m.Name) && b.Range.StartPos.Line == pos.Line))
                t.Breakpoints.Add(new RobPCP { ModuleName = m.Name, Range = new RobPosExt(pos, pos) });
            return true;
        });

        public Task ClearBreakpoint(string task, string module, RobPos pos) => _conn.Run(() =>
        {
            RobTask t = _conn.FindTask(task);
            CheckBreakpoints();
            t.Breakpoints.RemoveAll(b => Eq(b.ModuleName, module) && b.Range.StartPos.Line == pos.Line);
            return true;
        });

        private void CheckBreakpoints()
        {
            if (!_conn.BreakpointsSupported)
                throw new RobApiException(RobApiHResult.BreakpointsAreNotSupported);
        }
        #endregion
    }
}
