/*
 * Tests the per-controller symbol manager: it loads a task's symbols from a simulated controller
 * into a RapidTaskContext, keeps them current through reloads and reconnects, and can build them
 * from option files instead. Modules opened against that table are then analysed. Each test builds
 * its connection with Controller(), which seeds module Base and a global procedure Go. It then
 * calls Context, which blocks until the base table has loaded, and TestHost opens or re-parses
 * documents. Managers and contexts are cached per connection, so tests that change shared
 * settings, such as the data directory or the AsyncError handler, restore them in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Parsing;
using RobotStudio.API.Internal;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.Rapid.Language;
using RobotStudio.Services.RobApi;
using Xunit;

namespace Rapid.Tests
{
    public class ControllerSymbolTests
    {
        // A controller with task T_ROB1 and module Base, the types num/bool/string and a global
        // procedure Go(num x \num A | \num B).
        static RobControllerConnection Controller()
        {
            var conn = ControllerFixture.WithModule("Base", "MODULE Base\nENDMODULE\n");
            conn.AddProc("/RAPID/Go");
            // B and A share ParameterNum 2 and differ only in AltParameterNum, which makes them
            // the alternatives of one optional slot. B is added first so the test at 65 can show
            // that the table orders them by AltParameterNum, not by insertion.
            conn.AddAt("/RAPID/Go/B", new RobSymbolParameter { DataType = "num", ParameterNum = 2, AltParameterNum = 2 });
            conn.AddAt("/RAPID/Go/A", new RobSymbolParameter { DataType = "num", ParameterNum = 2, AltParameterNum = 1 });
            // x is added last yet is expected first, because parameters are ordered by
            // ParameterNum: x=1, then A and B at 2.
            conn.AddAt("/RAPID/Go/x", new RobSymbolParameter { DataType = "num", ParameterNum = 1, Required = true });
            return conn;
        }

        /// <summary>
        /// Only error-level entries count here, so warnings such as the metadata limit warning in a
        /// later test can be checked on their own.
        /// </summary>
        static string[] Errors(RapidParseData pd)
        {
            return pd.Errors.Where(e => e.Level == ParseErrorLevel.Error).Select(e => e.Description).ToArray();
        }

        static RapidTaskContext Context(RobControllerConnection conn)
        {
            // GetTaskContext can return before the symbols are loaded; BaseSymbolTableComplete
            // completes once they are. The 10 second bound makes a stalled load fail the test
            // instead of hanging it.
            RapidTaskContext ctx = ControllerSymbolManager.GetTaskContext(conn, "T_ROB1");
            Assert.True(ctx.BaseSymbolTableComplete.Wait(TimeSpan.FromSeconds(10)));
            return ctx;
        }

        [Fact]
        public async Task TaskContext_LoadsControllerSymbols_AndAnalysesAModuleAgainstThem()
        {
            using var conn = Controller();
            conn.AddAt("/RAPID/T_ROB1/Base/pair", new RobSymbolRecord());
            conn.AddAt("/RAPID/T_ROB1/Base/pair/b", new RobSymbolRecordComponent { DataType = "num", ComponentNum = 2 });
            conn.AddAt("/RAPID/T_ROB1/Base/pair/a", new RobSymbolRecordComponent { DataType = "bool", ComponentNum = 1 });
            conn.AddAt("/RAPID/T_ROB1/Base/count", new RobSymbolAlias { DataType = "num" });
            conn.AddAt("/RAPID/T_ROB1/Base/gv", new RobSymbolVariable { DataType = "num" });
            // lv is LOCAL to Base, so the second parse at 83 must not see it from module User.
            conn.AddAt("/RAPID/T_ROB1/Base/lv", new RobSymbolVariable { DataType = "num", Local = true });
            // The test expects this LOCAL persistent in #SYS to be read as task-wide. It should
            // come back not local, scoped to /RAPID/T_ROB1, and with no module document.
            conn.AddAt("/RAPID/T_ROB1/#SYS/sp", new RobSymbolPersistent { DataType = "num", Local = true });
            conn.AddAt("/RAPID/T_ROB1/Base/Twice", new RobSymbolFunction { DataType = "num" });
            conn.AddAt("/RAPID/T_ROB1/Base/Twice/v", new RobSymbolParameter { DataType = "num", ParameterNum = 1, Required = true });
            // Of the '#' instances of a name only "#1" is kept, under the plain name.
            conn.AddSymbol(new RobSymbolProcedure { Name = "Pick", Url = "/RAPID/Pick#1" });
            conn.AddSymbol(new RobSymbolProcedure { Name = "Pick", Url = "/RAPID/Pick#2" });

            RapidTaskContext ctx = Context(conn);
            // A second request for the same task returns the cached context instead of a new one.
            Assert.Same(ctx, ControllerSymbolManager.GetTaskContext(conn, "T_ROB1"));

            var go = (RapidSymbolProcedure)ctx.SymbolTable.GetSymbolFromUrl("/RAPID/Go");
            Assert.Equal(new[] { "x", "A", "B" }, go.Parameters.Select(p => p.Name));
            Assert.Equal(new[] { 1, 2, 2 }, go.Parameters.Select(p => p.ParameterNum));
            var pair = (RapidSymbolRecordType)ctx.SymbolTable.GetSymbolFromUrl("/RAPID/T_ROB1/Base/pair");
            Assert.Equal(new[] { "a", "b" }, pair.Components.Select(c => c.Name));
            var sp = (RapidSymbolDataDeclaration)ctx.SymbolTable.GetSymbolFromUrl("/RAPID/T_ROB1/#SYS/sp");
            Assert.False(sp.Local);
            Assert.Equal("/RAPID/T_ROB1", (string)sp.ScopeUrl);
            Assert.Null(sp.ModuleDocumentId);
            Assert.NotNull(ctx.SymbolTable.GetSymbolFromUrl("/RAPID/T_ROB1/Base"));
            // /RAPID/ANYTYPE# was never added to this connection, so the table also holds symbols
            // that do not come from the controller.
            Assert.NotNull(ctx.SymbolTable.GetSymbolFromUrl("/RAPID/ANYTYPE#"));
            // Assert.Single fails if both Pick instances survive, and the surviving one must carry
            // the plain URL.
            Assert.Equal("/RAPID/Pick", (string)Assert.Single(ctx.SymbolTable.GetAllSymbols(), s => s.Name == "Pick").Url);

            // The module touches one symbol of each kind seeded above: record type pair, alias
            // count, global gv, function Twice with the task-wide sp, Go with its optional \B,
            // component p.a and procedure Pick. An empty error list means each one resolved.
            RapidParseData pd = TestHost.Open(ctx, "User",
                "MODULE User\n  VAR pair p;\n  VAR count c;\n  PROC main()\n    gv := Twice(sp) + c;\n    Go gv \\B:=2;\n    p.a := TRUE;\n    Pick;\n  ENDPROC\nENDMODULE\n", out ICodeDocument doc);
            Assert.Empty(pd.Errors);
            Assert.NotNull(pd.DomDocument);

            // LOCAL data of another module is out of reach.
            doc.SetText("MODULE User\n  PROC main()\n    lv := 1;\n  ENDPROC\nENDMODULE\n");
            // Wait returns the parse data produced for the new text, so the check below sees the
            // re-analysed module.
            pd = TestHost.Wait(doc);
            Assert.Contains(Errors(pd), e => e.Contains("lv"));
        }

        [Fact]
        public async Task UpdateLoop_ReloadsAChangedModule_AndTheTaskOnAProgramChange()
        {
            using var conn = Controller();
            // The variable is kept so its DataType can be changed after loading.
            var gv = conn.AddAt("/RAPID/T_ROB1/Base/gv", new RobSymbolVariable { DataType = "num" });
            conn.AddModule("T_ROB1", "Other", "MODULE Other\nENDMODULE\n", RobModuleAttributes.None);
            conn.AddAt("/RAPID/T_ROB1/Other/ov", new RobSymbolVariable { DataType = "num" });
            RapidTaskContext ctx = Context(conn);

            // Changing the fixture's symbols alone is not noticed. Writing the module text at 99
            // is what marks Base as changed, and nv showing up is the sign that Base was reloaded.
            gv.DataType = "bool";
            conn.AddAt("/RAPID/T_ROB1/Base/nv", new RobSymbolVariable { DataType = "num" });
            await conn.Rapid.SetModuleText("T_ROB1", "Base", "MODULE Base\nENDMODULE\n");
            Assert.True(await ctx.WaitForSymbol("/RAPID/T_ROB1/Base/nv"));
            Assert.Equal("bool", ((RapidSymbolDataDeclaration)ctx.SymbolTable.GetSymbolFromUrl("/RAPID/T_ROB1/Base/gv")).DataType);
            // Other was not changed, so its symbols must survive the reload of Base.
            Assert.NotNull(ctx.SymbolTable.GetSymbolFromUrl("/RAPID/T_ROB1/Other/ov"));

            // A rename is a program change: the whole task is searched again.
            await conn.Rapid.SetModuleText("T_ROB1", "Base", "MODULE Renamed\nENDMODULE\n");
            // After the rename, gv is found under the new module name and no longer under Base,
            // while Other's symbols remain.
            Assert.True(await ctx.WaitForSymbol("/RAPID/T_ROB1/Renamed/gv"));
            Assert.Null(ctx.SymbolTable.GetSymbolFromUrl("/RAPID/T_ROB1/Base/gv"));
            Assert.NotNull(ctx.SymbolTable.GetSymbolFromUrl("/RAPID/T_ROB1/Other/ov"));
        }

        [Fact]
        public async Task Reconnect_ReloadsSymbols_ButNotInTheErrorState()
        {
            using var conn = Controller();
            RapidTaskContext ctx = Context(conn);
            conn.AddAt("/RAPID/late", new RobSymbolVariable { DataType = "num" });
            conn.AddAt("/RAPID/T_ROB1/Base/tlate", new RobSymbolVariable { DataType = "num" });

            // The connect event arrives while the controller is in the Error state, so no reload
            // may follow. The state goes back to Ready only after the connection is dropped, so
            // nothing else triggers one.
            conn.ControllerState = RobControllerState.Error;
            conn.SetConnected(true);
            conn.ControllerState = RobControllerState.Ready;
            conn.SetConnected(false);
            await Task.Delay(700); // longer than one pass of the update loop
            // late was added after loading and no accepted reconnect happened, so it must still be
            // missing.
            Assert.Null(ctx.SymbolTable.GetSymbolFromUrl("/RAPID/late"));

            // A reconnect in the Ready state reloads both system-level and task-level symbols.
            conn.SetConnected(true);
            Assert.True(await ctx.WaitForSymbol("/RAPID/late"));
            Assert.True(await ctx.WaitForSymbol("/RAPID/T_ROB1/Base/tlate"));
        }

        [Fact]
        public void LowBandwidth_BuildsTheTableFromBaseSysAndOptionFiles()
        {
            // A fresh temp directory per run keeps the option files of parallel or earlier runs
            // apart.
            string dir = Path.Combine(Path.GetTempPath(), "rapid-" + Guid.NewGuid());
            string old = ApiConfiguration.DataDirectory;
            Directory.CreateDirectory(Path.Combine(dir, "Symbols"));
            // BaseSys.xml comes from the real data directory, so built-in instructions such as
            // MoveL stay available in the low-bandwidth table.
            File.Copy(Path.Combine(old, "Symbols", "BaseSys.xml"), Path.Combine(dir, "Symbols", "BaseSys.xml"));
            // Option "Opt/X" maps to this file name, since FindSymbolFile turns '/' into '_', as
            // the theory below shows.
            File.WriteAllText(Path.Combine(dir, "Symbols", "Opt_X.xml"),
                "<Symbols><Procedures><Procedure name=\"OptProc\" url=\"/RAPID/OptProc\" classification=\"None\" /></Procedures></Symbols>");
            try
            {
                ApiConfiguration.DataDirectory = dir;
                using var conn = Controller();
                conn.LowBandwidthConnection = true;
                conn.AddOption("Opt/X");
                // An option with no matching file must be skipped without stopping the load that
                // Context waits for.
                conn.AddOption("No file for this");
                RapidTaskContext ctx = Context(conn);
                Assert.NotNull(ctx.SymbolTable.GetSymbolFromUrl("/RAPID/OptProc"));
                Assert.NotNull(ctx.SymbolTable.GetSymbolFromUrl("/RAPID/MoveL"));
                // Go exists only on the live controller, so its absence shows that no symbol
                // search ran.
                Assert.Null(ctx.SymbolTable.GetSymbolFromUrl("/RAPID/Go")); // no live search
                Assert.True(ControllerSymbolManager.GetManager(conn).MetaData.IsEmpty);

                RapidParseData pd = TestHost.Open(ctx, "User", "MODULE User\n  PROC main()\n    OptProc;\n  ENDPROC\nENDMODULE\n", out _);
                Assert.Empty(pd.Errors);
            }
            finally
            {
                // The data directory is global, so it is restored before the temp directory is
                // deleted, whether or not the asserts passed.
                ApiConfiguration.DataDirectory = old;
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// The cases show the mapping is not a plain rename. A trailing version is dropped
        /// ("PaintWare 7.1" gives PaintWare.xml), "633-1 Arc welding" gives "633-4 Arc.xml", and
        /// outer spaces are trimmed with '/' becoming '_'.
        /// </summary>
        [Theory]
        [InlineData("PaintWare 7.1", "PaintWare.xml")]
        [InlineData("633-1 Arc welding", "633-4 Arc.xml")]
        [InlineData(" 616-1 PC Interface/Plus ", "616-1 PC Interface_Plus.xml")]
        public void FindSymbolFile_MapsAnOptionToOneFileInSymbols(string option, string file)
        {
            Assert.Equal(Path.Combine(ApiConfiguration.DataDirectory, "Symbols", file), ControllerSymbolManager.FindSymbolFile(option));
        }

        [Fact]
        public void MissingName_IsLookedUpOncePerConnection_ThenResolves()
        {
            using var conn = Controller();
            // Secret, Hrec and hvar are classified System. The test expects them to resolve once
            // the module uses them, which leaves Later as the only unknown name.
            conn.AddAt("/RAPID/Secret", new RobSymbolFunction { DataType = "num", ClassificationKey = RobClassificationKey.System });
            conn.AddAt("/RAPID/Secret/v", new RobSymbolParameter { DataType = "num", ParameterNum = 1, Required = true });
            conn.AddAt("/RAPID/Hrec", new RobSymbolRecord { ClassificationKey = RobClassificationKey.System });
            conn.AddAt("/RAPID/Hrec/c", new RobSymbolRecordComponent { DataType = "num", ComponentNum = 1 });
            conn.AddAt("/RAPID/hvar", new RobSymbolVariable { DataType = "num", ClassificationKey = RobClassificationKey.System });
            RapidTaskContext ctx = Context(conn);
            const string text = "MODULE User\n  VAR Hrec r;\n  PROC main()\n    r.c := Secret(hvar) + Later;\n  ENDPROC\nENDMODULE\n";
            RapidParseData pd = TestHost.Open(ctx, "User", text, out ICodeDocument doc);
            Assert.Contains("Later", Assert.Single(Errors(pd)));

            // The miss is cached: a symbol added later stays unknown until a reconnect clears the cache,
            // when every name of the open document is looked up again.
            conn.AddAt("/RAPID/Later", new RobSymbolVariable { DataType = "num", ClassificationKey = RobClassificationKey.System });
            // Appending a newline forces a new parse with the same names, so the result shows
            // whether Later is asked for again.
            doc.SetText(text + "\n");
            Assert.Single(Errors(TestHost.Wait(doc)));
            conn.SetConnected(true);
            // After the reconnect, the re-parse runs in the background; SpinUntil gives it up to 5
            // seconds to clear the last error.
            Assert.True(SpinWait.SpinUntil(() => !((RapidParseData)doc.ParseData).Errors.Any(), 5000));
        }

        [Fact]
        public void MetaDataFromTheRegistry_WarnsForALiteralOutOfLimits()
        {
            using var conn = Controller();
            // The registry file is looked up in the internal directory, and its prepath and
            // postpath together give /hd/md/go.xml as the metadata file.
            conn.InternalDirectory = "/hd/INTERNAL";
            conn.AddFile("/hd/INTERNAL/rapid_metadata_registry.xml", "<Registry><rapid_metadata prepath=\"/hd/md/\" postpath=\"go.xml\" /></Registry>");
            conn.AddFile("/hd/md/go.xml", "<Meta><Edit><Instruction name=\"Go\"><Argument name=\"x\" minvalue=\"0\" maxvalue=\"10\" /></Instruction></Edit></Meta>");
            RapidTaskContext ctx = Context(conn);
            RapidParseData pd = TestHost.Open(ctx, "User", "MODULE User\n  PROC main()\n    Go 20;\n    Go 5;\n  ENDPROC\nENDMODULE\n", out _);
            // An out-of-range literal is only a warning, so the error-level list stays empty while
            // one warning is expected.
            Assert.Empty(Errors(pd));
            var warning = Assert.Single(pd.Errors);
            Assert.Equal(ParseErrorLevel.Warning, warning.Level);
            Assert.Equal(2, warning.PositionRange.StartPosition.Line);
            Assert.Contains("10", warning.Description);
        }

        [Fact]
        public void Failures_AreReportedThroughAsyncError_ExceptTheIgnoredReconnectCode()
        {
            var errors = new List<Exception>();
            // AsyncError can be raised from background work, so the list is locked on each add.
            Action<Exception> handler = ex => { lock (errors) errors.Add(ex); };
            ControllerSymbolManager.AsyncError += handler;
            try
            {
                using var conn = Controller();
                // FailNext makes only the next SearchSymbols call fail. The test expects that
                // failure to be reported by the time GetTaskContext returns, with the base table
                // left incomplete.
                conn.FailNext("SearchSymbols", RobApiHResult.ObjectNotFound);
                RapidTaskContext ctx = ControllerSymbolManager.GetTaskContext(conn, "T_ROB1");
                Assert.Contains(errors, e => e.Message.Contains("SearchSymbols"));
                Assert.False(ctx.BaseSymbolTableComplete.IsCompleted);

                errors.Clear();
                // The test name calls this result code the ignored reconnect code: a reconnect
                // that fails with it must raise no AsyncError. The same call failing with
                // ObjectNotFound at 229 must be reported.
                conn.FailNext("GetTaskNamesAsync", (RobApiHResult)(-1073445851));
                conn.SetConnected(true);
                Assert.Empty(errors);
                conn.FailNext("GetTaskNamesAsync", RobApiHResult.ObjectNotFound);
                conn.SetConnected(true);
                Assert.Contains(errors, e => e.Message.Contains("GetTaskNamesAsync"));

                // With no failure queued, this reconnect lets the interrupted first load finish.
                conn.SetConnected(true);
                Assert.True(ctx.BaseSymbolTableComplete.Wait(TimeSpan.FromSeconds(10)));
            }
            finally
            {
                // AsyncError is static, so the handler is removed to keep it from collecting
                // errors raised by other tests.
                ControllerSymbolManager.AsyncError -= handler;
            }
        }

        [Fact]
        public void Dispose_RemovesTheManager_SoTheNextConnectionGetsANewOne()
        {
            // No using here, because the test disposes the connection at 250 and then checks what
            // happens afterwards.
            var conn = Controller();
            string id = conn.ControllerInfo.SystemId;
            var mgr = ControllerSymbolManager.GetManager(conn);
            // Managers are keyed by system id, ignoring case.
            Assert.Same(mgr, ControllerSymbolManager.GetManager(new RobControllerConnection(id.ToUpperInvariant(), new Version(6, 8))));
            conn.Dispose();
            // A connection with the same system id made after Dispose must get a new manager, so
            // the cached entry was removed.
            using var again = new RobControllerConnection(id, new Version(6, 8));
            Assert.NotSame(mgr, ControllerSymbolManager.GetManager(again));
        }
    }
}
