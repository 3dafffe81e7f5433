/*
 * Tests moving module text between a simulated controller and editor documents. It covers opening
 * modules from the controller, writing edits back with ApplyChangesToController as full text or as
 * changed ranges, and keeping breakpoints and the document's controller snapshot in step. Helpers
 * read the module back (ModuleText), list breakpoint lines from RapidDebugger (BreakpointLines),
 * open Main and wait for its parse (Open), and apply a text edit and wait for the re-parse (Edit).
 * Every test starts from Text, so its line numbers carry through the assertions.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ActiproSoftware.Text;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.Rapid.Language;
using RobotStudio.Services.RobApi;
using Xunit;

namespace Rapid.Tests
{
    public class ControllerTextTests
    {
        const string Text = "MODULE Main\n  VAR num n;\n  PROC Go(num x)\n  ENDPROC\n  PROC main()\n    n := 1;\n    Go n;\n  ENDPROC\nENDMODULE\n";

        static async Task<string> ModuleText(RobControllerConnection conn, string module = "Main")
        {
            return await conn.Rapid.GetModuleText("/RAPID/T_ROB1/" + module);
        }

        static int[] BreakpointLines(RobControllerConnection conn, string module = "Main")
        {
            return RapidDebugger.GetDebugger(conn).GetModuleBreakpoints("T_ROB1", module).Select(b => b.Range.StartPos.Line).ToArray();
        }

        // Opens Main from the controller and waits for its parse data.
        static async Task<ICodeDocument> Open(RobControllerConnection conn)
        {
            ICodeDocument doc = await ControllerSymbolManager.GetTaskContext(conn, "T_ROB1").OpenDocumentFromController("Main");
            TestHost.Wait(doc);
            return doc;
        }

        static void Edit(ICodeDocument doc, string from, string to)
        {
            // String.Replace changes every occurrence of from and leaves the text as it is when
            // from is absent, so each caller passes a string that occurs exactly once.
            doc.SetText(doc.CurrentSnapshot.GetText(LineTerminator.Newline).Replace(from, to));
            TestHost.Wait(doc);
        }

        [Fact]
        public async Task OpenDocumentFromController_SetsTextAndSnapshot_RefreshesBreakpoints_AndReleasesOnFailure()
        {
            using var conn = ControllerFixture.WithModule("Main", Text);
            conn.AddFile("/hd/HOME/Lib.mod", "MODULE Lib\nENDMODULE\n");
            // The debugger is synced before the breakpoint is set, so the check at 308 shows that
            // opening the module refreshes its breakpoint list.
            await RapidDebugger.GetDebugger(conn).UpdateBreakpoints();
            await conn.Rapid.SetBreakpoint("T_ROB1", "Main", new RobPos(7, 5));
            RapidTaskContext ctx = ControllerSymbolManager.GetTaskContext(conn, "T_ROB1");

            ICodeDocument doc = await ctx.OpenDocumentFromController("Main");
            Assert.Equal(Text, doc.CurrentSnapshot.GetText(LineTerminator.Newline));
            // Right after opening, the snapshot recorded as the controller's text is the
            // document's current one.
            Assert.Same(doc.CurrentSnapshot, doc.GetControllerSnapshot());
            Assert.Equal(new[] { 7 }, BreakpointLines(conn));
            Assert.Empty(TestHost.Wait(doc).Errors);
            // A lookup by the name in other case returns the open document instead of opening a
            // second one.
            Assert.Same(doc, await ctx.OpenDocumentFromController("main"));

            ICodeDocument lib = await ctx.OpenDocumentFromControllerFileItem("/hd/HOME/Lib.mod");
            Assert.Equal("MODULE Lib\nENDMODULE\n", lib.CurrentSnapshot.GetText(LineTerminator.Newline));
            Assert.Same(lib.CurrentSnapshot, lib.GetControllerSnapshot());

            await Assert.ThrowsAsync<RobApiException>(() => ctx.OpenDocumentFromController("Nope"));
            await Assert.ThrowsAsync<RobApiException>(() => ctx.OpenDocumentFromControllerFileItem("/hd/HOME/Nope.mod"));
            Assert.Null(ctx.GetDocumentFromDocumentId("Nope"));
            Assert.Equal(2, ctx.GetCodeDocuments().Length);
        }

        [Fact]
        public async Task ApplyFullText_WritesTheModule_RestoresBreakpointsOnTranslatedLines_AndFollowsARename()
        {
            using var conn = ControllerFixture.WithModule("Main", Text);
            await conn.Rapid.SetBreakpoint("T_ROB1", "Main", new RobPos(7, 5));
            ICodeDocument doc = await Open(conn);
            RapidTaskContext ctx = doc.RapidTaskContext();

            Edit(doc, "  VAR num n;\n", "  VAR num n;\n  VAR num m;\n");
            // The test expects 1 for this first write, 2 for the next at 337, and null when there
            // is nothing to write.
            Assert.Equal(1, await ctx.ApplyChangesToController(doc, true));
            Assert.Equal(doc.CurrentSnapshot.GetText(LineTerminator.Newline), await ModuleText(conn));
            Assert.Same(doc.CurrentSnapshot, doc.GetControllerSnapshot());
            Assert.Equal(new[] { 8 }, BreakpointLines(conn));

            Edit(doc, "MODULE Main", "MODULE Second");
            // Renaming the module in the text writes it under the new name, and the document id,
            // lookup and breakpoints all move to Second.
            Assert.Equal(2, await ctx.ApplyChangesToController(doc, true));
            Assert.Equal("Second", doc.GetDocumentId());
            Assert.Same(doc, ctx.GetDocumentFromDocumentId("Second"));
            Assert.Equal(doc.CurrentSnapshot.GetText(LineTerminator.Newline), await ModuleText(conn, "Second"));
            Assert.Equal(new[] { 8 }, BreakpointLines(conn, "Second"));
        }

        [Fact]
        public async Task ApplyRange_WritesOnlyTheChangedRange_ByEachStrategy()
        {
            using var conn = ControllerFixture.WithModule("Main", Text);
            ICodeDocument doc = await Open(conn);
            RapidTaskContext ctx = doc.RapidTaskContext();
            // A change made on the controller after the module was fetched, behind every edit below:
            // a range write keeps it, a full write would drop it.
            const string tail = "! kept\n";
            // (9, 10) is just past "ENDMODULE" on the last line, so the tail lands after the
            // module's end, outside every range edited below.
            await conn.Rapid.SetTextRange("T_ROB1", "Main", RobReplaceMode.End, new RobPosExt(new RobPos(), new RobPos(9, 10)), tail, RobQueryMode.None);

            // No edit has been made, so nothing is written and the result is null.
            Assert.Null(await ctx.ApplyChangesToController(doc, false));
            // Seeded with 1 because the test expects the first editor write here to return 2,
            // after the tail write made on the controller.
            int writes = 1;

            // Check makes the edit, optionally queues one failure of a named controller call, and
            // then expects the next number. The controller text must equal the editor text plus
            // the untouched tail, and the controller snapshot must have moved up to the current
            // snapshot.
            async Task Check(string from, string to, string failFirst = null)
            {
                Edit(doc, from, to);
                if (failFirst != null)
                    conn.FailNext(failFirst, RobApiHResult.InvalidArgument);
                Assert.Equal(++writes, await ctx.ApplyChangesToController(doc, false));
                Assert.Equal(doc.CurrentSnapshot.GetText(LineTerminator.Newline) + tail, await ModuleText(conn));
                Assert.Same(doc.CurrentSnapshot, doc.GetControllerSnapshot());
            }

            await Check("    n := 1;\n", "    n := 1;\n    n := 2;\n");        // a whole line: End-mode insert
            await Check("n := 2;", "n := n * 3;");                              // a statement: between the separators
            await Check("Go n;", "Go n + 1;", "SetTextRange");                  // refused once: the enclosing node
            await Check("    n := 1;\n", "");                                   // a removed line
        }
        [Fact]
        public async Task ApplyFailure_IsRethrownAfterTheBreakpointsAreRestored()
        {
            using var conn = ControllerFixture.WithModule("Main", Text);
            await conn.Rapid.SetBreakpoint("T_ROB1", "Main", new RobPos(7, 5));
            ICodeDocument doc = await Open(conn);
            ITextSnapshot fetched = doc.GetControllerSnapshot();

            Edit(doc, "  VAR num n;\n", "  VAR num n;\n  VAR num m;\n");
            // Only the next SetModuleText fails, so the full write throws after the breakpoints
            // have been dealt with.
            conn.FailNext("SetModuleText", RobApiHResult.InvalidArgument);
            await Assert.ThrowsAsync<RobApiException>(() => doc.RapidTaskContext().ApplyChangesToController(doc, true));
            // The controller keeps the fetched text, and the controller snapshot stays the fetched
            // one, so the failed edit is still seen as unsent.
            Assert.Equal(Text, await ModuleText(conn));
            Assert.Same(fetched, doc.GetControllerSnapshot());
            Assert.Equal(new[] { 7 }, BreakpointLines(conn));
        }

        [Fact]
        public async Task TranslateRobPos_MapsAControllerPositionPastEditorEdits()
        {
            using var conn = ControllerFixture.WithModule("Main", Text);
            ICodeDocument doc = await Open(conn);
            Edit(doc, "MODULE Main\n", "MODULE Main\n  ! note\n");
            Assert.Equal(new TextPosition(7, 4), RapidDocumentUtils.TranslateRobPos(doc, new RobPos(7, 5)));

            // Without a controller snapshot the position is only made 0-based.
            ICodeDocument plain = doc.RapidTaskContext().OpenDocumentFromText("Plain", Text);
            // Plain has no edits to map past, so (7, 5) only shifts to (6, 4).
            Assert.Equal(new TextPosition(6, 4), RapidDocumentUtils.TranslateRobPos(plain, new RobPos(7, 5)));
        }
    }
}
