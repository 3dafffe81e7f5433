/*
 * Tests tools that work on a controller connection. It covers instruction text from the
 * controller's MMC configuration, creating modules and procedures through RapidModuleTools with
 * conflict reporting, and isolated task contexts layered on a source context. It also covers
 * choosing a default source context from SYS configuration, and dumping symbols and whole tasks to
 * XML and module files. Each test builds its own simulated controller through
 * ControllerFixture.Connect and seeds the tasks, modules, symbols and configuration it needs.
 * Within bounds awaited work by a timeout, and Text reads a T_ROB1 module back from the
 * controller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Implementation;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.Rapid.Language;
using RobotStudio.Services.RobApi;
using Xunit;

namespace Rapid.Tests
{
    public class ControllerToolsTests
    {
        /// <summary>
        /// WhenAny returns whichever task ends first, so Assert.Same fails the test when the delay
        /// wins. The following await rethrows any exception from the task itself. On a timeout the
        /// task is not cancelled.
        /// </summary>
        static async Task Within(Task task, int seconds = 20)
        {
            Assert.Same(task, await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(seconds))));
            await task;
        }

        static Task<string> Text(RobControllerConnection conn, string module)
        {
            return conn.Rapid.GetModuleText("/RAPID/T_ROB1/" + module);
        }

        #region Instruction rules from the controller's configuration
        [Fact]
        public async Task ControllerRules_InstructionTextFromTheMmcConfiguration()
        {
            using var conn = ControllerFixture.Connect();
            conn.AddTask("T_ROB1", true, true, "main");
            conn.AddProc("/RAPID/Go");
            conn.AddAt("/RAPID/Go/Dist", new RobSymbolParameter { DataType = "num", Required = true, ParameterNum = 1 });
            conn.AddAt("/RAPID/Go/Speed", new RobSymbolParameter { DataType = "num", Required = true, ParameterNum = 2 });
            conn.AddAt("/RAPID/Go/Tool", new RobSymbolParameter { DataType = "num", ParameterNum = 3 });
            conn.AddProc("/RAPID/common");
            conn.AddAt("/RAPID/common/X", new RobSymbolParameter { DataType = "num", Required = true, ParameterNum = 1 });
            // Mmc turns a flat list into key/value pairs: ("def_name", "vFast", "name_rule",
            // "DEF") becomes {def_name: vFast, name_rule: DEF}. An odd last item is dropped by the
            // integer division.
            void Mmc(string type, string name, params string[] kv) =>
                conn.AddCfgInstance("MMC", type, name, Enumerable.Range(0, kv.Length / 2).ToDictionary(i => kv[2 * i], i => kv[2 * i + 1]));
            // Go gets a parameter structure with three entries, matching its three parameters
            // Dist, Speed and Tool.
            Mmc("MMC_REAL_ROUTINE", "Go", "default_struct", "0,0,0");
            Mmc("MMC_REAL_PARAM", "Go_Speed", "def_name", "vFast", "name_rule", "DEF");
            Mmc("MMC_REAL_PARAM", "common_Tool", "def_name", "t1", "name_rule", "DEF");
            // Go takes the common Tool rule, and its third parameter is written though optional.
            Mmc("MMC_COMMON_PARAM", "Go_Tool", "common_space_name", "common_Tool");
            Mmc("MMC_INSTR_WITH_WOBJ", "Go", "param_nr", "3");
            // Create reads the palette heads too (a missing type throws); this one has no entries.
            Mmc("MMC_PALETTE_HEAD", "Head", "name", "Motion", "type", "MMC_MOTION");

            var ctx = ControllerSymbolManager.GetTaskContext(conn, "T_ROB1");
            // RapidRules is filled in the background; the loop polls for up to 100 × 20 ms, about
            // 2 seconds.
            for (int i = 0; i < 100 && ctx.RapidRules == null; i++)
                await Task.Delay(20);
            // Instruction text is asked for at offset 0 of an empty document.
            var offset = new TextSnapshotOffset(new CodeDocument().CurrentSnapshot, 0);
            // Dist has no rule and becomes <ARG>, Speed takes its DEF default vFast, and optional
            // Tool is written as \Tool:=t1 through the common rule.
            Assert.Equal("Go <ARG>,vFast\\Tool:=t1", ctx.RapidRules.GetInstructionText("Go", ctx, offset));
            // The built-in "common" entry has no parameter structure, so its routine gets the plain text.
            Assert.Equal("common <ARG>", ctx.RapidRules.GetInstructionText("common", ctx, offset));
        }
        #endregion

        #region Module tools
        [Fact]
        public async Task ModuleTools_CreateModuleAndProcedure()
        {
            using var conn = ControllerFixture.Connect();
            conn.AddTask("T_ROB1", true, true, "main");
            conn.AddModule("T_ROB1", "Data", "MODULE Data\n  VAR num n;\n  ! note\n\nPROC old()\nENDPROC\nENDMODULE\n", RobModuleAttributes.None);

            var r = await RapidModuleTools.EnsureModuleExists(conn, "T_ROB1", "Tools");
            // The new module text is just its header and ENDMODULE, and a second call succeeds
            // without creating anything.
            Assert.True(r.Success && r.ModuleCreated);
            Assert.Equal("MODULE Tools\nENDMODULE\n", await Text(conn, "Tools"));
            r = await RapidModuleTools.EnsureModuleExists(conn, "T_ROB1", "Tools");
            Assert.True(r.Success && !r.ModuleCreated);

            // The procedure is inserted before ENDMODULE, marked LOCAL as asked, and followed by a
            // blank line; the module already existed, so ModuleCreated stays false.
            r = await RapidModuleTools.EnsureProcedureExists(conn, "T_ROB1", "Tools", "Go", true);
            Assert.True(r.Success && r.ProcedureCreated && !r.ModuleCreated);
            Assert.Equal("MODULE Tools\nLOCAL PROC Go()\nENDPROC\n\nENDMODULE\n", await Text(conn, "Tools"));

            // The procedure goes after the last declaration; a missing module is made first.
            r = await RapidModuleTools.EnsureProcedureExists(conn, "T_ROB1", "Data", "Go", false);
            Assert.True(r.Success && r.ProcedureCreated);
            // Here the last declaration is "VAR num n;". The comment "! note" and the blank line
            // are not declarations, so the new procedure lands before them and before PROC old.
            Assert.Equal("MODULE Data\n  VAR num n;\nPROC Go()\nENDPROC\n\n  ! note\n\nPROC old()\nENDPROC\nENDMODULE\n", await Text(conn, "Data"));
            r = await RapidModuleTools.EnsureProcedureExists(conn, "T_ROB1", "Fresh", "Go", false);
            Assert.True(r.Success && r.ModuleCreated && r.ProcedureCreated);
            Assert.Equal("MODULE Fresh\nPROC Go()\nENDPROC\n\nENDMODULE\n", await Text(conn, "Fresh"));
        }

        [Fact]
        public async Task ModuleTools_ReportConflicts()
        {
            using var conn = ControllerFixture.Connect();
            conn.AddTask("T_ROB1", true, true, "main");
            conn.AddModule("T_ROB1", "M", "MODULE M\nENDMODULE\n", RobModuleAttributes.None);
            var clash = conn.AddProc("/RAPID/T_ROB1/M/Clash");
            conn.AddProc("/RAPID/T_ROB1/M/Loc", true);
            conn.AddAt("/RAPID/T_ROB1/M/n", new RobSymbolVariable());

            // Module name "clash" matches procedure Clash ignoring case, so creation is refused,
            // the clashing symbol is returned, and no module appears (505).
            var r = await RapidModuleTools.EnsureModuleExists(conn, "T_ROB1", "clash");
            Assert.False(r.Success || r.ModuleCreated);
            Assert.Equal(clash, Assert.Single(r.ModuleConflictSymbols));
            await Assert.ThrowsAsync<RobApiException>(() => Text(conn, "clash"));

            // A LOCAL Loc already exists, so asking for a LOCAL Loc succeeds without creating one.
            // Asking for a global Loc is a conflict, and so is a procedure named like variable n.
            r = await RapidModuleTools.EnsureProcedureExists(conn, "T_ROB1", "M", "Loc", true);
            Assert.True(r.Success && !r.ProcedureCreated);
            r = await RapidModuleTools.EnsureProcedureExists(conn, "T_ROB1", "M", "Loc", false);
            Assert.False(r.Success || r.ProcedureCreated);
            Assert.Single(r.ProcedureConflictSymbols);
            r = await RapidModuleTools.EnsureProcedureExists(conn, "T_ROB1", "M", "n", false);
            Assert.False(r.Success || r.ProcedureCreated);
            Assert.IsType<RobSymbolVariable>(Assert.Single(r.ProcedureConflictSymbols));
            // None of the refused requests may have changed M's text.
            Assert.Equal("MODULE M\nENDMODULE\n", await Text(conn, "M"));
        }
        #endregion

        #region Isolated contexts
        [Fact]
        public async Task IsolatedContext_OnePerDocument_LayeredOnTheSourceTable()
        {
            using var conn = ControllerFixture.Connect();
            conn.AddTask("T_ROB1", true, true, "main");
            conn.AddProc("/RAPID/T_ROB1/Base/Helper");
            var source = ControllerSymbolManager.GetTaskContext(conn, "T_ROB1");
            await Within(source.BaseSymbolTableComplete);

            // Isolated contexts are cached per source context and document name, and they share
            // the source's completion task instead of loading again.
            var iso = IsolatedRapidTaskContext.GetRapidTaskContext(conn, source, "Edit.mod");
            Assert.Same(iso, IsolatedRapidTaskContext.GetRapidTaskContext(conn, source, "Edit.mod"));
            var other = IsolatedRapidTaskContext.GetRapidTaskContext(conn, source, "Other.mod");
            Assert.NotSame(iso, other);
            Assert.Same(source.BaseSymbolTableComplete, iso.BaseSymbolTableComplete);

            // Helper resolves through the source table, while Later exists nowhere yet, so it is
            // the single error.
            var data = TestHost.Open(iso, "Edit.mod", "MODULE Edit\nPROC main()\n  Helper;\n  Later;\nENDPROC\nENDMODULE\n", out ICodeDocument doc);
            Assert.Contains("Later", Assert.Single(data.Errors).Description);
            // The isolated context learns the document's own symbols, but the source table must
            // stay without them.
            Assert.True(await iso.WaitForSymbol(new RapidUrl("/RAPID/T_ROB1/Edit/main")));
            Assert.Null(source.SymbolTable.GetSymbolFromUrl(new RapidUrl("/RAPID/T_ROB1/Edit/main")));

            // A change in the source context reaches the isolated one, which keeps its own module.
            TestHost.Open(source, "Extra", "MODULE Extra\nPROC Later()\nENDPROC\nENDMODULE\n", out _);
            Assert.True(await iso.WaitForSymbol(new RapidUrl("/RAPID/T_ROB1/Extra/Later")));
            Assert.NotNull(iso.SymbolTable.GetSymbolFromUrl(new RapidUrl("/RAPID/T_ROB1/Edit/main")));
            // The document is re-parsed in the background after the source change; this polls for
            // up to about 2 seconds before requiring no errors.
            for (int i = 0; i < 100 && ((RapidParseData)doc.ParseData).Errors.Any(); i++)
                await Task.Delay(20);
            Assert.Empty(((RapidParseData)doc.ParseData).Errors);
            // A context that had no document when the source changed takes the new table too.
            Assert.True(await other.WaitForSymbol(new RapidUrl("/RAPID/T_ROB1/Extra/Later")));

            // Releasing the last document removes the context from the cache, so the same name
            // then gets a new context.
            iso.ReleaseDocument(doc);
            Assert.NotSame(iso, IsolatedRapidTaskContext.GetRapidTaskContext(conn, source, "Edit.mod"));
            // The dropped context no longer follows the source.
            var dropped = iso.SymbolTable;
            TestHost.Open(source, "Extra2", "MODULE Extra2\nPROC Later2()\nENDPROC\nENDMODULE\n", out _);
            Assert.True(await other.WaitForSymbol(new RapidUrl("/RAPID/T_ROB1/Extra2/Later2")));
            // The dropped context's table object is unchanged after the source gained Later2,
            // which another context did pick up.
            Assert.Same(dropped, iso.SymbolTable);
        }

        /// <summary>
        /// T_ROB1 is added as the motion task and T_ROB2 is not. tool.mod matches entry b even
        /// though its File has spaces around '/', so it goes to T_ROB2. notask.mod first matches
        /// entry a, which has no Task, and the test expects the motion task rather than entry c's
        /// T_ROB2. other.mod matches no entry.
        /// </summary>
        [Theory]
        [InlineData("HOME/lib/tool.mod", "/RAPID/T_ROB2")]
        [InlineData("HOME/lib/other.mod", "/RAPID/T_ROB1")]
        [InlineData("HOME/notask.mod", "/RAPID/T_ROB1")]
        public async Task DefaultSourceContext_FromSysConfig_ElseMotionTask(string file, string taskUrl)
        {
            using var conn = ControllerFixture.Connect();
            conn.AddTask("T_ROB2", false, true, "main");
            conn.AddTask("T_ROB1", true, true, "main");
            conn.AddCfgInstance("SYS", "CAB_TASK_MODULES", "a", new Dictionary<string, string> { { "File", "HOME:/notask.mod" } });
            conn.AddCfgInstance("SYS", "CAB_TASK_MODULES", "b", new Dictionary<string, string> { { "File", "HOME: / lib/tool.mod" }, { "Task", "T_ROB2" } });
            conn.AddCfgInstance("SYS", "CAB_TASK_MODULES", "c", new Dictionary<string, string> { { "File", "HOME:/notask.mod" }, { "Task", "T_ROB2" } });

            var ctx = await IsolatedRapidTaskContext.GetDefaultSourceContext(conn, Path.Combine(Path.GetTempPath(), "x", file));
            Assert.Equal(taskUrl, (string)ctx.TaskUrl);
            // The default context is the manager's cached task context, not a separate one.
            Assert.Same(ControllerSymbolManager.GetTaskContext(conn, ctx.TaskUrl.TaskName), ctx);
        }

        [Fact]
        public async Task DefaultSourceContext_WithoutConfigOrMotionTask()
        {
            using (var conn = ControllerFixture.Connect())
            {
                conn.AddTask("T_ROB1", true, true, "main");
                var ctx = await IsolatedRapidTaskContext.GetDefaultSourceContext(conn, "/tmp/a.mod");
                Assert.Same(ControllerSymbolManager.GetTaskContext(conn, "T_ROB1"), ctx);
            }
            using (var conn = ControllerFixture.Connect())
            {
                conn.AddTask("T_BG", false, true, "main");
                var ctx = await IsolatedRapidTaskContext.GetDefaultSourceContext(conn, "/tmp/a.mod");
                // With no motion task, the context returned has no connection, yet it still holds
                // built-in types such as num.
                Assert.Null(ctx.RobControllerConnection);
                Assert.NotNull(ctx.SymbolTable.GetSymbolFromUrl(new RapidUrl("/RAPID/num")));
            }
        }
        #endregion

        #region Symbol dump
        /// <summary>
        /// Two tasks, so the dump must keep T_ROB2's symbols out. Secret is excluded in one test
        /// and expected in the other. Hidden is classified System, and v and s of Put share
        /// ParameterNum 1, differing only in AltParameterNum.
        /// </summary>
        static RobControllerConnection DumpController()
        {
            var c = ControllerFixture.Connect();
            c.AddTask("T_ROB1", true, true, "main");
            c.AddTask("T_ROB2", true, true, "main");
            c.AddModule("T_ROB1", "M", "MODULE M\nENDMODULE\n", RobModuleAttributes.SystemModule);
            c.AddAt("/RAPID/num", new RobSymbolAtomic { DataType = "num" });
            c.AddAt("/RAPID/signaldo", new RobSymbolAtomic { ValueType = RobSymbolValueType.Hardware });
            c.AddAt("/RAPID/pair", new RobSymbolRecord());
            c.AddAt("/RAPID/pair/a", new RobSymbolRecordComponent { DataType = "num", ComponentNum = 1 });
            c.AddAt("/RAPID/pair/b", new RobSymbolRecordComponent { DataType = "num", ComponentNum = 2 });
            c.AddAt("/RAPID/T_ROB1/M/count", new RobSymbolAlias { DataType = "num" });
            c.AddAt("/RAPID/T_ROB1/M/grid", new RobSymbolConstant { DataType = "num", Dimensions = new[] { 2, 3 } });
            c.AddAt("/RAPID/T_ROB1/M/p1", new RobSymbolPersistent { DataType = "pair" });
            c.AddAt("/RAPID/T_ROB1/M/v1", new RobSymbolVariable { DataType = "num" });
            c.AddAt("/RAPID/T_ROB1/M/secret", new RobSymbolVariable { DataType = "num" });
            c.AddAt("/RAPID/Twice", new RobSymbolFunction { DataType = "num", ClassificationKey = RobClassificationKey.CommonMathInstructions });
            c.AddAt("/RAPID/Twice/x", new RobSymbolParameter { DataType = "num", Required = true, ParameterNum = 1 });
            c.AddProc("/RAPID/T_ROB1/M/Put");
            c.AddAt("/RAPID/T_ROB1/M/Put/v", new RobSymbolParameter { DataType = "num", ParameterNum = 1, AltParameterNum = 2, Mode = RobSymbolTransferMode.InOut });
            c.AddAt("/RAPID/T_ROB1/M/Put/s", new RobSymbolParameter { DataType = "string", ParameterNum = 1, AltParameterNum = 1 });
            c.AddProc("/RAPID/T_ROB1/M/Loc", true).ClassificationKey = RobClassificationKey.Local;
            c.AddProc("/RAPID/T_ROB1/#SYS/SysProc");
            c.AddProc("/RAPID/Hidden").ClassificationKey = RobClassificationKey.System;
            c.AddProc("/RAPID/T_ROB2/M/Other");
            c.AddAt("/RAPID/T_ROB1/M/OnErr", new RobSymbolTrap());
            return c;
        }

        [Fact]
        public void SymbolDump_WritesTaskAndSystemSymbols_ReadBackBySymbolSet()
        {
            using var conn = DumpController();
            var extra = new XElement("Procedure", new XAttribute("name", "Extra"), new XAttribute("url", "/RAPID/Extra"));
            // The first argument lists URLs to leave out. Of the extra elements, the test expects
            // the Procedure to be written and the Function not.
            var xml = new RapidSymbolDumper(conn, "T_ROB1").Dump(new HashSet<string> { "/RAPID/T_ROB1/M/secret" },
                new[] { extra, new XElement("Function", new XAttribute("name", "NotAdded"), new XAttribute("url", "/RAPID/NotAdded")) });

            var urls = xml.Descendants().Select(e => (string)e.Attribute("url")).Where(u => u != null).ToList();
            // No URL may appear twice, comparing without case.
            Assert.Equal(urls.Count, urls.Distinct(StringComparer.OrdinalIgnoreCase).Count());
            Assert.DoesNotContain("/RAPID/T_ROB1/M/secret", urls);
            Assert.DoesNotContain("/RAPID/T_ROB2/M/Other", urls);
            Assert.DoesNotContain("/RAPID/NotAdded", urls);

            var map = new RapidXmlSymbolSet(xml, null).SymbolMap;
            // The expected keys leave out Hidden (classified System), secret (excluded), Other
            // (task T_ROB2) and NotAdded.
            Assert.Equal(new[] { "/RAPID/Extra", "/RAPID/T_ROB1/#SYS/SysProc", "/RAPID/T_ROB1/M/count", "/RAPID/T_ROB1/M/grid",
                "/RAPID/T_ROB1/M/Loc", "/RAPID/T_ROB1/M/OnErr", "/RAPID/T_ROB1/M/p1", "/RAPID/T_ROB1/M/Put", "/RAPID/T_ROB1/M/v1",
                "/RAPID/Twice", "/RAPID/num", "/RAPID/pair", "/RAPID/signaldo" }.OrderBy(k => k), map.Keys.OrderBy(k => k));
            Assert.Equal(RobSymbolValueType.Hardware, ((RapidSymbolAtomicType)map["/RAPID/signaldo"]).ValueType);
            Assert.Equal(new[] { "a", "b" }, ((RapidSymbolRecordType)map["/RAPID/pair"]).Components.Select(c => c.Name));
            Assert.Equal("num", ((RapidSymbolAlias)map["/RAPID/T_ROB1/M/count"]).DataType);
            Func<string, RapidSymbolDataDeclaration> decl = n => (RapidSymbolDataDeclaration)map["/RAPID/T_ROB1/M/" + n];
            // CONST, PERS and VAR symbols come back as the three declaration kinds, and grid keeps
            // its two dimensions.
            Assert.Equal(new[] { RapidSymbolDataDeclarationKind.Const, RapidSymbolDataDeclarationKind.Pers, RapidSymbolDataDeclarationKind.Var },
                new[] { "grid", "p1", "v1" }.Select(n => decl(n).Kind));
            Assert.Equal(2, decl("grid").NumDimensions);
            var twice = (RapidSymbolFunction)map["/RAPID/Twice"];
            Assert.Equal((RobClassificationKey.CommonMathInstructions, "num"), (twice.ClassificationKey, twice.DataType));
            Assert.True(Assert.Single(twice.Parameters).Required);
            var put = ((RapidSymbolProcedure)map["/RAPID/T_ROB1/M/Put"]).Parameters;
            // s comes before v because of its lower AltParameterNum, and v keeps its InOut mode.
            Assert.Equal(new[] { "s", "v" }, put.Select(p => p.Name));
            Assert.Equal(RobSymbolTransferMode.InOut, put[1].TransferMode);
            Assert.Equal(RobClassificationKey.Local, ((RapidSymbolProcedure)map["/RAPID/T_ROB1/M/Loc"]).ClassificationKey);
            Assert.IsType<RapidSymbolTrap>(map["/RAPID/T_ROB1/M/OnErr"]);
        }
        #endregion

        #region Task dump
        [Fact]
        public async Task TaskDump_WritesSymbolsAndEachNonUserModule()
        {
            using var conn = DumpController();
            conn.AddModule("T_ROB1", "MainModule", "MODULE MainModule\nVAR num count := 1;\nPROC main()\n  count := count + 1;\nENDPROC\nENDMODULE\n", RobModuleAttributes.None);
            conn.AddModule("T_ROB1", "User", "MODULE User\nENDMODULE\n", RobModuleAttributes.UserModule);
            string dir = Path.Combine(Path.GetTempPath(), "dump-" + Guid.NewGuid());
            try
            {
                // A full task dump is given 60 seconds.
                await Within(new RapidTaskDump(conn, "T_ROB1", dir).ExecuteAsync(), 60);

                // System module M is written as .sys and MainModule as .mod, while User, a user
                // module, is skipped. Each written module also gets .ast.xml and .dom.xml files.
                // With ordinal order, '.' sorts before 'a', so M's files come first.
                Assert.Equal(new[] { "M.ast.xml", "M.dom.xml", "M.sys", "MainModule.ast.xml", "MainModule.dom.xml", "MainModule.mod", "symbols.xml" },
                    Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
                var syms = new RapidXmlSymbolSet(XElement.Load(Path.Combine(dir, "symbols.xml")), null).SymbolMap;
                // No URLs are excluded here, so secret is part of the written symbols.
                Assert.Contains("/RAPID/T_ROB1/M/secret", syms.Keys);
                // Module files are written with CRLF line endings, although the controller text
                // uses LF.
                Assert.Equal("MODULE MainModule\r\nVAR num count := 1;\r\nPROC main()\r\n  count := count + 1;\r\nENDPROC\r\nENDMODULE\r\n",
                    File.ReadAllText(Path.Combine(dir, "MainModule.mod")));
                Assert.Contains("main", File.ReadAllText(Path.Combine(dir, "MainModule.ast.xml")));
                Assert.Contains("main", File.ReadAllText(Path.Combine(dir, "MainModule.dom.xml")));
                // The dump must leave no documents open in the task context.
                Assert.Empty(ControllerSymbolManager.GetTaskContext(conn, "T_ROB1").GetCodeDocuments());
            }
            finally
            {
                if (Directory.Exists(dir))
                    Directory.Delete(dir, true);
            }
        }
        #endregion
    }
}
