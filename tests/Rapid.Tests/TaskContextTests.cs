/*
 * Checks a RapidTaskContext holding several documents. Symbols of one module resolve in another,
 * and a change in one document re-analyses the others. Documents are opened by id with a reference
 * count and then released, and symbols round-trip through XML. Clean polls ParseData and Change
 * awaits ParseDataChanged, because analysis results can land after Open or SetText returns. The
 * last test fills a controller connection with symbols, dumps them with RapidSymbolDumper and
 * reads the dump back through RapidXmlSymbolSet for another task.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using ActiproSoftware.Text;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.Rapid.Language;
using RobotStudio.Services.RobApi;
using Xunit;

namespace Rapid.Tests
{
    public class TaskContextTests
    {
        const string Lib = "MODULE LibA\nPROC helper()\nENDPROC\nENDMODULE\n";
        const string User = "MODULE UserB\nPROC main()\n  helper;\nENDPROC\nENDMODULE\n";

        // True once the document's current analysis has no errors (other documents may still be landing).
        static bool Clean(ICodeDocument doc)
        {
            // Polls for up to 5000 ms and returns false on timeout, which callers assert against.
            return SpinWait.SpinUntil(() => !((RapidParseData)doc.ParseData).Errors.Any(), 5000);
        }

        // Sets a document's text and waits until the context has re-analysed the others.
        static void Change(RapidTaskContext ctx, ICodeDocument doc, string text)
        {
            // The event passes the document it concerns; only doc completes the task, and
            // TrySetResult ignores any repeat.
            var fired = new TaskCompletionSource<bool>();
            Action<RapidTaskContext, ICodeDocument> handler = (c, d) => { if (d == doc) fired.TrySetResult(true); };
            // Subscribing before SetText keeps an event raised during the change from being
            // missed.
            ctx.ParseDataChanged += handler;
            doc.SetText(text);
            Assert.True(fired.Task.Wait(TimeSpan.FromSeconds(20)), "ParseDataChanged did not fire");
            ctx.ParseDataChanged -= handler;
        }

        [Fact]
        public void SymbolOfOneModuleResolvesInAnother()
        {
            var ctx = TestHost.Offline();
            // The base symbol table is already complete, so built-ins such as MoveL and their
            // rules are present before any module opens.
            Assert.True(ctx.BaseSymbolTableComplete.IsCompleted);
            Assert.NotNull(ctx.SymbolTable.GetSymbolFromUrl("/RAPID/MoveL"));
            Assert.Contains("MoveL", ctx.RapidRules.Instructions.Keys);

            TestHost.Open(ctx, "LibA", Lib, out var libDoc);
            TestHost.Open(ctx, "UserB", User, out var userDoc);
            Assert.True(Clean(userDoc));
            Assert.True(ctx.WaitForSymbol("/RAPID/T_ROB1/LibA/helper").Result);
            // Document ids match ignoring case: liba finds LibA.
            Assert.Same(libDoc, ctx.GetDocumentFromDocumentId("liba"));
            Assert.Equal(new[] { libDoc, userDoc }.OrderBy(d => d.GetDocumentId()), ctx.GetCodeDocuments().OrderBy(d => d.GetDocumentId()));
            // The metadata is added before Warn opens, so WaitTime 99 exceeds max 10 and draws one
            // warning.
            ctx.MetaData.AddDocument("<Meta><Edit><Instruction name=\"WaitTime\"><Argument name=\"Time\" maxvalue=\"10\" /></Instruction></Edit></Meta>");
            TestHost.Open(ctx, "Warn", "MODULE Warn\nPROC w()\n  WaitTime 99;\nENDPROC\nENDMODULE\n", out var warnDoc);

            // Renaming the procedure in LibA makes the call in UserB an error, and back again.
            Change(ctx, libDoc, Lib.Replace("helper", "helper2"));
            Assert.Equal("Identifier 'helper' not found.", Assert.Single(((RapidParseData)userDoc.ParseData).Errors).Description);
            Change(ctx, libDoc, Lib);
            Assert.Empty(((RapidParseData)userDoc.ParseData).Errors);
            // Each analysis starts its warnings anew, so analysing a module again adds none.
            Assert.Single(((RapidParseData)warnDoc.ParseData).Errors);

            ctx.ReleaseDocument(warnDoc);
            ctx.ReleaseDocument(libDoc);
            // Releasing LibA's only reference drops both its symbols and its id from the context.
            Assert.Null(ctx.SymbolTable.GetSymbolFromUrl("/RAPID/T_ROB1/LibA/helper"));
            Assert.Null(ctx.GetDocumentFromDocumentId("LibA"));
            ctx.ReleaseDocument(userDoc);
        }

        [Fact]
        public void DirectoryFilesLoadAndReferencesCount()
        {
            // A unique temp directory keeps runs apart.
            string dir = Path.Combine(Path.GetTempPath(), "rapid-" + Guid.NewGuid());
            Directory.CreateDirectory(dir);
            try
            {
                File.WriteAllText(Path.Combine(dir, "LibA.sys"), Lib);
                File.WriteAllText(Path.Combine(dir, "UserB.mod"), User);
                // Notes.txt is not loaded; the loaded documents are exactly the .sys and .mod
                // files.
                File.WriteAllText(Path.Combine(dir, "Notes.txt"), "MODULE Notes\nENDMODULE\n");
                var ctx = new RapidTaskContext();
                ctx.LoadDirectoryFiles(dir);
                // Loading a missing directory neither throws nor adds documents.
                ctx.LoadDirectoryFiles(Path.Combine(dir, "missing"));
                var docs = ctx.GetCodeDocuments();
                // Loaded ids are full paths, so only file names are compared.
                Assert.Equal(new[] { "LibA.sys", "UserB.mod" }, docs.Select(d => Path.GetFileName(d.GetDocumentId())).OrderBy(n => n));
                foreach (var d in docs)
                    TestHost.Wait(d);
                var user = ctx.GetDocumentFromDocumentId(Path.Combine(dir, "UserB.mod"));
                Assert.True(Clean(user));

                // A second open of the same id hands back the same document and needs its own release.
                var lib = ctx.OpenDocumentFromFile(Path.Combine(dir, "LibA.sys"));
                Assert.Same(lib, ctx.GetDocumentFromDocumentId(Path.Combine(dir, "LibA.sys")));
                // The load still holds a reference, so helper survives the first release and goes
                // with the second.
                ctx.ReleaseDocument(lib);
                Assert.NotNull(ctx.SymbolTable.GetSymbolFromUrl("/RAPID/T_ROB1/LibA/helper"));
                ctx.ReleaseDocument(lib);
                Assert.Null(ctx.SymbolTable.GetSymbolFromUrl("/RAPID/T_ROB1/LibA/helper"));
                // A third release throws KeyNotFoundException.
                Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => ctx.ReleaseDocument(lib));
                ctx.ReleaseDocument(user);
            }
            finally
            {
                // The recursive delete runs whether or not the assertions pass.
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void PersistRoundTripsEverySymbolKind()
        {
            var ctx = TestHost.Offline();
            // The module declares a record, a LOCAL alias, an array variable and a persistent. It
            // also declares a function with INOUT and alternative optional parameters, a procedure
            // with a FOR variable and a label, and a trap.
            var pd = TestHost.Open(ctx, "Kinds", "MODULE Kinds\nRECORD rec\n  num a;\n  bool b;\nENDRECORD\nLOCAL ALIAS num myalias;\n"
                + "LOCAL VAR num counter{2};\nPERS num p1 := 1;\nFUNC num twice(INOUT num x, \\num y | num z)\n  RETURN x * 2;\nENDFUNC\n"
                + "LOCAL PROC main()\n  FOR i FROM 1 TO 3 DO\n    counter{1} := i;\n  ENDFOR\n  lbl:\nENDPROC\nTRAP t1\nENDTRAP\nENDMODULE\n", out var doc);
            Assert.Empty(pd.Errors);
            // The module symbol is left out because ToXml throws NotSupportedException for it.
            // signaldo and MoveL add built-in kinds, bringing the total to eleven distinct symbol
            // classes.
            var symbols = pd.Symbols.Values.Where(s => !(s is RapidSymbolModule))
                .Concat(new[] { ctx.SymbolTable.GetSymbolFromUrl("/RAPID/signaldo"), ctx.SymbolTable.GetSymbolFromUrl("/RAPID/MoveL") }).ToList();
            Assert.Equal(11, symbols.Select(s => s.GetType()).Distinct().Count());
            foreach (var symbol in symbols)
            {
                XElement xml = RapidSymbolPersist.ToXml(symbol);
                // Reparsing the string gives the reader a separate tree. The round trip must keep
                // the class and produce XML deep-equal to the first.
                RapidSymbol back = RapidSymbolPersist.FromXml(XElement.Parse(xml.ToString()));
                Assert.IsType(symbol.GetType(), back);
                Assert.True(XNode.DeepEquals(xml, RapidSymbolPersist.ToXml(back)), xml.ToString());
                // Components read back point to the record instance that owns them.
                if (back is RapidSymbolRecordType rec)
                    Assert.All(rec.Components, c => Assert.Same(rec, c.RecordType));
            }
            Assert.Throws<NotSupportedException>(() => RapidSymbolPersist.ToXml(pd.Symbols["/RAPID/T_ROB1/Kinds"]));
            ctx.ReleaseDocument(doc);
        }

        [Fact]
        public void SymbolSetReadsWhatTheDumperWrites()
        {
            using var conn = new RobControllerConnection("sys-" + Guid.NewGuid(), new Version(6, 8));
            conn.AddTask("T_ROB1", true, true, "main");
            // The symbols span a task-level URL (/RAPID/sig), module-level URLs and a #SYS path.
            // The parameters are added as c, b, a.
            foreach (RobSymbol sym in new RobSymbol[] {
                new RobSymbolAtomic { Name = "sig", Url = "/RAPID/sig", DataType = "num", ValueType = RobSymbolValueType.Hardware },
                new RobSymbolRecord { Name = "rec", Url = "/RAPID/T_ROB1/M/rec" },
                new RobSymbolRecordComponent { Name = "a", Url = "/RAPID/T_ROB1/M/rec/a", DataType = "num" },
                new RobSymbolRecordComponent { Name = "b", Url = "/RAPID/T_ROB1/M/rec/b", DataType = "bool" },
                new RobSymbolAlias { Name = "al", Url = "/RAPID/T_ROB1/M/al", DataType = "num" },
                new RobSymbolConstant { Name = "c1", Url = "/RAPID/T_ROB1/M/c1", DataType = "num", Dimensions = new[] { 3 } },
                new RobSymbolPersistent { Name = "p1", Url = "/RAPID/T_ROB1/M/p1", DataType = "bool" },
                new RobSymbolVariable { Name = "v1", Url = "/RAPID/T_ROB1/M/v1", DataType = "num" },
                new RobSymbolFunction { Name = "f", Url = "/RAPID/T_ROB1/M/f", DataType = "num", ClassificationKey = RobClassificationKey.CommonMathInstructions },
                new RobSymbolParameter { Name = "c", Url = "/RAPID/T_ROB1/M/f/c", DataType = "num", ParameterNum = 2, AltParameterNum = 2 },
                new RobSymbolParameter { Name = "b", Url = "/RAPID/T_ROB1/M/f/b", DataType = "num", ParameterNum = 2, AltParameterNum = 1 },
                new RobSymbolParameter { Name = "a", Url = "/RAPID/T_ROB1/M/f/a", DataType = "num", ParameterNum = 1, Required = true, Mode = RobSymbolTransferMode.InOut, NumDimensions = 1 },
                new RobSymbolProcedure { Name = "pr", Url = "/RAPID/T_ROB1/M/pr" },
                new RobSymbolProcedure { Name = "sp", Url = "/RAPID/T_ROB1/#SYS/sp" },
                new RobSymbolTrap { Name = "tr", Url = "/RAPID/T_ROB1/M/tr" },
            })
                conn.AddSymbol(sym);
            XElement dump = new RapidSymbolDumper(conn, "T_ROB1").Dump(new System.Collections.Generic.HashSet<string>(), new XElement[0]);

            // Read for another task: task-level URLs move under that task.
            var map = new RapidXmlSymbolSet(XElement.Parse(dump.ToString()), "/RAPID/T_ROB2").SymbolMap;
            // There are ten entries: sig, rec, al, c1, p1, v1, f, pr, sp and tr. Components and
            // parameters hang off their owners instead of being keys.
            Assert.Equal(10, map.Count);
            var sig = (RapidSymbolAtomicType)map["/RAPID/sig"];
            // sig stays at /RAPID outside any task and has no module document id.
            Assert.Equal((RobSymbolValueType.Hardware, "num", "/RAPID"), (sig.ValueType, sig.DataType, (string)sig.ScopeUrl));
            Assert.Null(sig.ModuleDocumentId);
            var rec = (RapidSymbolRecordType)map["/RAPID/T_ROB2/M/rec"];
            // The URL's module part, M, becomes ModuleDocumentId.
            Assert.Equal(("/RAPID/T_ROB2", "M"), ((string)rec.ScopeUrl, rec.ModuleDocumentId));
            Assert.Equal(new[] { "a:num", "b:bool" }, rec.Components.Select(c => c.Name + ":" + c.DataType));
            Assert.All(rec.Components, c => Assert.Same(rec, c.RecordType));
            Assert.Equal("/RAPID/T_ROB2/M/rec/a", (string)rec.Components[0].Url);
            Assert.Equal("num", ((RapidSymbolAlias)map["/RAPID/T_ROB2/M/al"]).DataType);
            // c1, with dimensions {3}, has one dimension; p1 and v1 have none.
            Assert.Equal(new[] { "c1:Const:1", "p1:Pers:0", "v1:Var:0" }, new[] { "c1", "p1", "v1" }
                .Select(n => (RapidSymbolDataDeclaration)map["/RAPID/T_ROB2/M/" + n]).Select(d => d.Name + ":" + d.Kind + ":" + d.NumDimensions));
            var f = (RapidSymbolFunction)map["/RAPID/T_ROB2/M/f"];
            Assert.Equal(("num", RobClassificationKey.CommonMathInstructions), (f.DataType, f.ClassificationKey));
            // Parameters come out as a, b, c though added as c, b, a. a keeps its required flag,
            // number 1, INOUT mode, one dimension and the function as its scope.
            Assert.Equal(new[] { "a", "b", "c" }, f.Parameters.Select(p => p.Name));
            var a = f.Parameters[0];
            Assert.Equal((true, 1, RobSymbolTransferMode.InOut, 1, RapidSymbolDataDeclarationKind.Parameter, "/RAPID/T_ROB2/M/f"),
                (a.Required, a.ParameterNum, a.TransferMode, a.NumDimensions, a.Kind, (string)a.ScopeUrl));
            Assert.IsType<RapidSymbolProcedure>(map["/RAPID/T_ROB2/M/pr"]);
            // A routine under #SYS gets no module document id.
            Assert.Null(map["/RAPID/T_ROB2/#SYS/sp"].ModuleDocumentId);
            Assert.IsType<RapidSymbolTrap>(map["/RAPID/T_ROB2/M/tr"]);
        }
    }
}
