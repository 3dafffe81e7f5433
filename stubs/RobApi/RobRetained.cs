// Stand-in for the robot controller's client API (not the real library): the retained (live) view and configuration domains.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace RobotStudio.Services.RobApi.Retained
{
    // A live view over the connection's state, not a snapshot.
    public class RobRetainedController
    {
        private readonly RobControllerConnection _c;
        internal RobRetainedController(RobControllerConnection c)
        {
            _c = c;
            State = new RobRetainedState(c);
            Rapid = new RobRetainedRapid(c);
        }

        public RobRetainedState State { get; }
        public RobRetainedRapid Rapid { get; }
        public Task<RobEnvironmentVars> EnvironmentVars => Task.FromResult(new RobEnvironmentVars { Internal = _c.InternalDirectory });

        // The registered domain, or null.
        public Task<RobRetainedCfgDomain> GetCfgDomain(string name)
        {
            lock (_c.Sync)
                return Task.FromResult(_c.CfgDomains.TryGetValue(name, out RobRetainedCfgDomain d) ? d : null);
        }
    }

    public class RobRetainedState
    {
        private readonly RobControllerConnection _c;
        internal RobRetainedState(RobControllerConnection c) { _c = c; }
        public RobControllerState ControllerState => _c.ControllerState;
        public RobControllerOperatingMode OperatingMode => _c.OperatingMode;
    }

    public class RobRetainedRapid
    {
        private readonly RobControllerConnection _c;
        internal RobRetainedRapid(RobControllerConnection c) { _c = c; }

        public IEnumerable<RobTaskPanelItem> TaskPanel
        {
            get { lock (_c.Sync) return _c.Tasks.Select(t => t.PanelItem()).ToArray(); }
        }

        public IEnumerable<RobTask> Tasks
        {
            get { lock (_c.Sync) return _c.Tasks.ToArray(); }
        }
    }

    public class RobEnvironmentVars
    {
        public string Internal { get; set; }
    }

    public class RobRetainedCfgDomain
    {
        public RobRetainedCfgTypes Types { get; } = new RobRetainedCfgTypes();
    }

    // The indexer gives null for a missing type.
    public class RobRetainedCfgTypes : Dictionary<string, RobRetainedCfgType>
    {
        public RobRetainedCfgTypes() : base(StringComparer.OrdinalIgnoreCase) { }
        public new RobRetainedCfgType this[string type] => TryGetValue(type, out RobRetainedCfgType t) ? t : null;
    }

    public class RobRetainedCfgType
    {
        public List<RobRetainedCfgInstance> Instances { get; } = new List<RobRetainedCfgInstance>();
    }

    public class RobRetainedCfgInstance
    {
        private readonly Dictionary<string, string> _values;

        internal RobRetainedCfgInstance(string name, IDictionary<string, string> values)
        {
            Name = name;
            _values = new Dictionary<string, string>(values ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
        }

        public string Name { get; }
        public string this[string attr] => GetValue(attr);
        public string GetValue(string attr) => _values.TryGetValue(attr, out string v) ? v : null;
        public T GetValue<T>(string attr, T defaultValue) =>
            _values.TryGetValue(attr, out string v) ? (T)Convert.ChangeType(v, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
        public IDictionary<string, string> GetValues() => new Dictionary<string, string>(_values, StringComparer.OrdinalIgnoreCase);
    }
}
