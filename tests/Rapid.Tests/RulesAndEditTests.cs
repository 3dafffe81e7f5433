/*
 * Exercises a RAPID task context's instruction rules, default values, edit metadata and edit
 * transactions. Each test gets a context from TestHost.Offline, opens a module in it, queries the
 * rules, symbol table or metadata, and releases the document at the end. The edit tests build a
 * RapidEditTransaction over the parsed DOM and queue inserts, deletes and replacements against DOM
 * elements. They then check the text that Apply returns, and that this text can be pushed back
 * into the document as one text change.
 */
using System;
using System.Linq;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Implementation;
using ActiproSoftware.Text.Parsing;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.Rapid.Language;
using Xunit;

namespace Rapid.Tests
{
    public class RulesAndEditTests
    {
        /// <summary>
        /// Declares a LOCAL alias, and a record with one component of the unknown type nosuchtype.
        /// It also declares p10 and tGrip as last-used arguments, a trap, and a procedure whose
        /// optional switch sits between two required parameters. The !caret comment marks an offset
        /// after the MoveL call.
        /// </summary>
        const string Moves = "MODULE Moves\nLOCAL ALIAS num myalias;\nRECORD rec\n  num a;\n  myalias b;\n  nosuchtype c;\nENDRECORD\n"
            + "VAR robtarget p10;\nVAR tooldata tGrip;\nTRAP onTick\nENDTRAP\nPROC myProc(num a, \\switch s, num b)\nENDPROC\n"
            + "PROC main()\n  MoveL p10, v100, fine, tGrip;\n  !caret\nENDPROC\nENDMODULE\n";

        [Fact]
        public void InstructionTextFollowsRulesAndLastUse()
        {
            var ctx = TestHost.Offline();
            TestHost.Open(ctx, "Moves", Moves, out var doc);
            var rules = ctx.RapidRules;
            var snapshot = doc.CurrentSnapshot;
            // The caret follows MoveL p10, v100, fine, tGrip, while offset 0 precedes every call;
            // the two offsets pick between last-used arguments and defaults.
            var caret = new TextSnapshotOffset(snapshot, Moves.IndexOf("!caret"));
            var start = new TextSnapshotOffset(snapshot, 0);

            // Rule-driven: Sequence gives <ARG>, Last/Current take the last argument before the caret,
            // else the rule's default or tool0/wobj0; slot 7 of the structure writes the optional WObj.
            Assert.Equal("MoveL <ARG>,v1000,z50,tool0\\WObj:=wobj0", rules.GetInstructionText("MoveL", ctx, start));
            // Lookup ignores case, so movel finds the MoveL rule. At the caret, speed, zone and
            // tool come from the preceding call (v100, fine, tGrip), while the target stays <ARG>.
            Assert.Equal("MoveL <ARG>,v100,fine,tGrip\\WObj:=wobj0", rules.GetInstructionText("movel", ctx, caret));
            Assert.Equal("SetDO <ARG>,1", rules.GetInstructionText("SetDO", ctx, caret));
            // No rule: one <ARG> per required parameter number.
            Assert.Equal("myProc <ARG>,<ARG>", rules.GetInstructionText("myProc", ctx, caret));
            // A function's placeholders are wrapped in parentheses: Offs takes four.
            Assert.Equal("Offs(<ARG>,<ARG>,<ARG>,<ARG>)", rules.GetInstructionText("Offs", ctx, caret));
            // A trap and an unknown name give null rather than text.
            Assert.Null(rules.GetInstructionText("onTick", ctx, caret));
            Assert.Null(rules.GetInstructionText("nothing", ctx, caret));

            var moveL = (RapidSymbolRoutine)ctx.SymbolTable.GetSymbolFromUrl("/RAPID/MoveL");
            RapidSymbolParameter P(RapidSymbolRoutine r, string n) => r.Parameters.First(p => p.Name == n);
            // At the caret, Tool is the last-used tGrip. Speed at offset 0 falls back to v1000.
            // The target ToPoint gets no suggestion.
            Assert.Equal("tGrip", rules.GetArgumentTextForCompletion("MoveL", P(moveL, "Tool"), caret));
            Assert.Equal("v1000", rules.GetArgumentTextForCompletion("MoveL", P(moveL, "Speed"), start));
            Assert.Null(rules.GetArgumentTextForCompletion("MoveL", P(moveL, "ToPoint"), caret));
            var setDo = (RapidSymbolRoutine)ctx.SymbolTable.GetSymbolFromUrl("/RAPID/SetDO");
            Assert.Equal("1", rules.GetArgumentTextForCompletion("SetDO", P(setDo, "Value"), caret));
            Assert.Null(rules.GetArgumentTextForCompletion("SetDO", P(setDo, "Signal"), caret));
            // A MoveL parameter asked for under Offs gives null.
            Assert.Null(rules.GetArgumentTextForCompletion("Offs", P(moveL, "Tool"), caret));

            // Palettes keep the order Common then I/O. MoveL is flagged for motion tasks only,
            // Stop is not.
            Assert.Equal(new[] { "Common", "I/O" }, rules.Palettes.Select(p => p.Name));
            Assert.True(rules.Palettes[0].Items.Single(i => i.Name == "MoveL").MotionTaskOnly);
            Assert.False(rules.Palettes[0].Items.Single(i => i.Name == "Stop").MotionTaskOnly);
            ctx.ReleaseDocument(doc);
        }

        [Fact]
        public void DefaultValuesExpandRecordsAndResolveAliases()
        {
            var ctx = TestHost.Offline();
            TestHost.Open(ctx, "Moves", Moves, out var doc);
            var table = ctx.SymbolTable;
            // Gen resolves types from the module scope unless another scope is passed.
            string Gen(string type, string scope = "/RAPID/T_ROB1/Moves") => RapidRules.GenerateDefaultValueForType(type, table, scope);
            Assert.Equal("0", Gen("errnum"));
            Assert.Equal("FALSE", Gen("bool"));
            // Record types expand component by component: pos gives three zeros, and pose nests a
            // three-zero and a four-element value.
            Assert.Equal("[0,0,0]", Gen("pos"));
            Assert.Equal("[[0,0,0],[1,0,0,0]]", Gen("pose"));
            // signaldo has no literal default and gives the <EXP> placeholder; an unknown type
            // gives null.
            Assert.Equal("<EXP>", Gen("signaldo"));
            Assert.Null(Gen("nosuchtype"));
            // A module's local alias resolves from the module scope; an unknown component stays empty.
            Assert.Equal("[0,0,]", Gen("rec"));
            Assert.Null(Gen("myalias", "/RAPID/T_ROB1"));
            ctx.ReleaseDocument(doc);
        }
    
        [Fact]
        public void MetaDataDocumentsMergeAndCheckLimits()
        {
            var ctx = TestHost.Offline();
            var md = ctx.MetaData;
            md.AddDocument("<Meta><Edit><Instruction name=\"WaitTime\"><Argument name=\"Time\" minvalue=\"0\" maxvalue=\"100\" filter=\"[0-9]+\" /></Instruction>"
                + "<Instruction><Argument name=\"X\" /></Instruction></Edit></Meta>");
            // A later document overrides only what it states; one without Edit adds nothing.
            md.AddDocument("<Meta><Edit><Instruction name=\"waittime\"><Argument name=\"Time\" maxvalue=\"10\" /><Argument name=\"InPos\" minvalue=\"-1.5e1\" /></Instruction></Edit></Meta>");
            md.AddDocument("<Meta><Instruction name=\"Stop\" /></Meta>");
            // Stop was declared outside an Edit element, so it has no entry.
            Assert.Null(md.GetInstruction("Stop"));
            var time = md.GetInstruction("WAITTIME").GetArgument("Time");
            // Time keeps min 0 and the filter from the first document and takes max 10 from the
            // second. Instruction names match ignoring case, but argument names do not: "time"
            // gives null.
            Assert.Equal((0d, 10d, "[0-9]+"), (time.MinValue, time.MaxValue, time.FilterRegEx));
            Assert.Null(md.GetInstruction("WaitTime").GetArgument("time"));
            // Both bounds are inclusive: 0 and 10 pass, while -0.1 and 10.1 fail.
            Assert.True(time.InLimits(0) && time.InLimits(10));
            Assert.False(time.InLimits(-0.1) || time.InLimits(10.1));
            Assert.Equal("Min=0  Max=10", time.LimitsText);
            var inPos = md.GetInstruction("WaitTime").GetArgument("InPos");
            // -1.5e1 reads as -15. With no maximum, any upper value passes and LimitsText shows
            // only Min.
            Assert.Equal("Min=-15", inPos.LimitsText);
            Assert.True(inPos.InLimits(1e9));

            var pd = TestHost.Open(ctx, "Wait", "MODULE Wait\nPROC main()\n  WaitTime 5;\n  WaitTime 20;\nENDPROC\nENDMODULE\n", out var doc);
            var warning = Assert.Single(pd.Errors);
            Assert.Equal((ParseErrorLevel.Warning, 3), (warning.Level, warning.PositionRange.StartPosition.Line));
            Assert.EndsWith("Min=0  Max=10", warning.Description);
            ctx.ReleaseDocument(doc);
        }

        /// <summary>
        /// Edit is indented two spaces per level, and text inserted by the transaction appears at
        /// that same indentation in the expected results.
        /// </summary>
        const string Edit = "MODULE Edit\n  VAR num a := 1;\n\n  PROC main()\n    a := 1;\n    a := a + 2;\n  ENDPROC\n\n"
            + "  PROC other()\n    a := 3;\n  ENDPROC\nENDMODULE\n";

        /// <summary>
        /// Spaces with a tab size of 2 match the two-space indentation of Edit that the expected
        /// texts use.
        /// </summary>
        static RapidDomDocument OpenEdit(RapidTaskContext ctx, out ICodeDocument doc)
        {
            var dom = TestHost.Open(ctx, "Edit", Edit, out doc).DomDocument;
            var cd = (CodeDocument)doc;
            cd.AutoConvertTabsToSpaces = true;
            cd.TabSize = 2;
            return dom;
        }

        /// <summary>
        /// Wraps raw RAPID text as a DOM element, so new code can be queued without building typed
        /// nodes.
        /// </summary>
        static RapidDomCustomExpression Text(string text)
        {
            return new RapidDomCustomExpression(text);
        }

        [Fact]
        public void EditTransactionAppliesToTheModuleText()
        {
            var ctx = TestHost.Offline();
            var dom = OpenEdit(ctx, out var doc);
            var module = dom.Module;
            var main = module.Routines.First();
            var other = module.Routines.Last();
            var second = (RapidDomAssignmentStatement)main.Statements.Last();

            // Operations are only queued here; Apply turns them into text.
            var tx = new RapidEditTransaction(dom);
            tx.InsertElementLast(Text("VAR num c;"), module.DataDeclarations);
            tx.InsertElementLast(Text("Stop;"), main.Statements);
            tx.InsertElementBefore(Text("PROC p()\nENDPROC"), other);
            // Inserting other last adds its source text after the current last routine, which is
            // other itself. The header replacement then renames the original in place and keeps
            // its () parameter list, so renamed comes before the unchanged copy.
            tx.InsertElementLast(other, module.Routines);
            // Deleting a := 1, inserting TPWrite before the second statement and replacing its
            // value turn a := 1; a := a + 2; into TPWrite "x"; a := 42;.
            tx.DeleteElement(main.Statements.First());
            tx.InsertElementBefore(Text("TPWrite \"x\";"), second);
            tx.ReplaceElement("42", second.Value);
            tx.ReplaceElementHeader(other, "LOCAL PROC renamed");
            string expected = "MODULE Edit\n  VAR num a := 1;\n  VAR num c;\n\n  PROC main()\n    TPWrite \"x\";\n    a := 42;\n    Stop;\n  ENDPROC\n\n"
                + "  PROC p()\n  ENDPROC\n  LOCAL PROC renamed()\n    a := 3;\n  ENDPROC\n"
                + "  PROC other()\n    a := 3;\n  ENDPROC\nENDMODULE\n";
            // Apply can be called again on the same transaction and gives the same text.
            string text = tx.Apply();
            Assert.Equal(expected, text);
            Assert.Equal(expected, tx.Apply());

            // The difference between OriginalText and the result is applied to the document as one
            // change, and the document then reparses without errors.
            RapidEditTransaction.CreateTextChange(doc, tx.OriginalText, text).Apply();
            Assert.Equal(expected, doc.CurrentSnapshot.GetText(LineTerminator.Newline));
            Assert.Empty(TestHost.Wait(doc).Errors);
            ctx.ReleaseDocument(doc);
        }

        [Fact]
        public void DeletedElementsSwallowLaterEditsInside()
        {
            var ctx = TestHost.Offline();
            var dom = OpenEdit(ctx, out var doc);
            var main = dom.Module.Routines.First();
            var first = (RapidDomAssignmentStatement)main.Statements.First();
            var second = (RapidDomAssignmentStatement)main.Statements.Last();

            // A deleted routine takes its whole lines, and edits inside it are skipped.
            var tx = new RapidEditTransaction(dom);
            // The removed block runs from PROC main() through ENDPROC, including indentation and
            // newline, so both blank lines around it remain.
            tx.DeleteElement(main);
            tx.DeleteElement(first);
            tx.ReplaceElement("7", second.Value);
            string deleted = Edit.Replace("  PROC main()\n    a := 1;\n    a := a + 2;\n  ENDPROC\n", "");
            Assert.Equal(deleted, tx.Apply());
            Assert.Equal(deleted, tx.Apply());
            // An operation queued after a call is applied with the earlier ones on the next call.
            tx.InsertElementLast(Text("VAR num c;"), dom.Module.DataDeclarations);
            // The new declaration goes after VAR num a := 1; at two-space indentation.
            Assert.Equal(deleted.Replace("a := 1;\n", "a := 1;\n  VAR num c;\n"), tx.Apply());

            // An element inserted in the transaction can be the reference of a later insert; an element
            // replaces another with its source text.
            var stop = Text("Stop;");
            tx = new RapidEditTransaction(dom);
            tx.InsertElementBefore(stop, second);
            tx.InsertElementBefore(Text("EXIT;"), stop);
            // Passing an element rather than a string puts first's value text, 1, in place of
            // second's value, giving a := 1.
            tx.ReplaceElement(first.Value, second.Value);
            Assert.Equal(Edit.Replace("    a := a + 2;", "    Stop;\n    EXIT;\n    a := 1;"), tx.Apply());

            tx = new RapidEditTransaction(dom);
            // A custom expression that is not part of the DOM cannot be deleted, and Apply throws
            // NotSupportedException.
            tx.DeleteElement(Text("x"));
            Assert.Throws<NotSupportedException>(() => tx.Apply());
            tx = new RapidEditTransaction(dom);
            tx.InsertElementLast(Text("VAR num x;"), main.DataDeclarations);
            Assert.Throws<NotImplementedException>(() => tx.Apply());
            ctx.ReleaseDocument(doc);
        }

        /// <summary>
        /// The common prefix and suffix are trimmed. abcabc to abc gives start 3, length 3 and an
        /// empty delta, a pure deletion. For a := 1; to a := 42;, the prefix "a := " and suffix ";"
        /// leave start 5 and length 1, replaced by 42.
        /// </summary>
        [Theory]
        [InlineData("abcabc", "abc", 3, 3, "")]
        [InlineData("a := 1;", "a := 42;", 5, 1, "42")]
        public void EditRangeIsTheSpanBetweenCommonPrefixAndSuffix(string oldText, string newText, int start, int length, string delta)
        {
            RapidEditTransaction.CalculateEditTextRange(oldText, newText, out string d, out int s, out int l);
            Assert.Equal((start, length, delta), (s, l, d));
            var doc = new CodeDocument();
            doc.SetText(oldText);
            RapidEditTransaction.CreateTextChange(doc, oldText, newText).Apply();
            Assert.Equal(newText, doc.CurrentSnapshot.GetText(LineTerminator.Newline));
            // For equal texts CreateTextChange returns null, while CalculateEditTextRange throws
            // ArgumentException.
            Assert.Null(RapidEditTransaction.CreateTextChange(doc, newText, newText));
            Assert.Throws<ArgumentException>(() => RapidEditTransaction.CalculateEditTextRange(newText, newText, out d, out s, out l));
        }
    }
}
