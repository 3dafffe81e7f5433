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
        private readonly RobControllerConnection _conn;
        internal RobRetainedController(RobControllerConnection conn)
        {
            _conn = conn;
            State = new RobRetainedState(conn);
            Rapid = new RobRetainedRapid(conn);
        }

        public RobRetainedState State { get; }
        public RobRetainedRapid Rapid { get; }
        public Task<RobEnvironmentVars> EnvironmentVars => Task.FromResult(new RobEnvironmentVars { Internal = _conn.InternalDirectory });

        // The registered domain, or null.
        public Task<RobRetainedCfgDomain> GetCfgDomain(string name)
        {
            lock (_conn.Sync)
                return Task.FromResult(_conn.CfgDomains.TryGetValue(name, out RobRetainedCfgDomain d) ? d : null);
        }
    }

    public class RobRetainedState
    {
        private readonly RobControllerConnection _conn;
        internal RobRetainedState(RobControllerConnection conn) { _conn = conn; }
        public RobControllerState ControllerState => _conn.ControllerState;
        public RobControllerOperatingMode OperatingMode => _conn.OperatingMode;
    }

    public class RobRetainedRapid
    {
        private readonly RobControllerConnection _conn;
        internal RobRetainedRapid(RobControllerConnection conn) { _conn = conn; }

        public IEnumerable<RobTaskPanelItem> TaskPanel
        {
            get { lock (_conn.Sync) return _conn.Tasks.Select(t => t.PanelItem()).ToArray(); }
        }

        public IEnumerable<RobTask> Tasks
        {
            get { lock (_conn.Sync) return _conn.Tasks.ToArray(); }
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
