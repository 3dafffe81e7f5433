using System;
using RobotStudio.Services.RobApi;

namespace Rapid.Tests
{
    /// <summary>Builds stand-in controller connections for the controller tests.</summary>
    internal static class ControllerFixture
    {
        /// <summary>A connection with a unique system id (the library's static caches are keyed by it).</summary>
        public static RobControllerConnection Connect(int major = 6, int minor = 8)
        {
            return new RobControllerConnection("sys-" + Guid.NewGuid(), new Version(major, minor));
        }

        /// <summary>Registers sym at url, named after the url's last part.</summary>
        public static T AddAt<T>(this RobControllerConnection conn, string url, T sym) where T : RobSymbol
        {
            sym.Url = url;
            sym.Name = url.Substring(url.LastIndexOf('/') + 1);
            conn.AddSymbol(sym);
            return sym;
        }

        public static RobSymbolProcedure AddProc(this RobControllerConnection conn, string url, bool local = false)
        {
            return conn.AddAt(url, new RobSymbolProcedure { Local = local });
        }

        /// <summary>A connection with motion task T_ROB1 (entry main), the module, and the types num, bool, string.</summary>
        public static RobControllerConnection WithModule(string module, string text)
        {
            var conn = Connect();
            conn.AddTask("T_ROB1", true, true, "main");
            conn.AddModule("T_ROB1", module, text, RobModuleAttributes.None);
            foreach (string t in new[] { "num", "bool", "string" })
                conn.AddAt("/RAPID/" + t, new RobSymbolAtomic());
            return conn;
        }
    }
}
