/*
 * Checks semantic analysis of single modules. Each body is wrapped in MODULE M1 and parsed in a
 * fresh offline context, with edit metadata added when given. It must be free of syntax errors, so
 * only semantic errors and warnings remain. Tests then compare the reported messages, levels and
 * zero-based lines, and inspect the DOM through its XML form.
 */
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using ActiproSoftware.Text.Parsing;
using RobotStudio.Services.Rapid.Language;
using Xunit;

namespace Rapid.Tests
{
    public class SemanticTests
    {
        /// <summary>
        /// Limits WaitTime's Time to 0..10 and TPWrite's optional Num to at most 10; the limit
        /// warnings below come from these.
        /// </summary>
        const string Limits = "<Metadata><Edit>"
            + "<Instruction name=\"WaitTime\"><Argument name=\"Time\" minvalue=\"0\" maxvalue=\"10\"/></Instruction>"
            + "<Instruction name=\"TPWrite\"><Argument name=\"Num\" maxvalue=\"10\"/></Instruction>"
            + "</Edit></Metadata>";

        static RapidParseData Analyse(string body, string metaData = null)
        {
            var ctx = TestHost.Offline();
            if (metaData != null)
                ctx.MetaData.AddDocument(metaData);
            var pd = TestHost.Open(ctx, "M1", "MODULE M1\n" + body + "\nENDMODULE\n", out _);
            Assert.Empty(pd.SyntaxErrors);
            Assert.NotNull(pd.DomDocument);
            return pd;
        }

        static XElement Routine(RapidParseData pd, string name)
        {
            // Routines are matched by the symbol URL /RAPID/T_ROB1/M1/name, with M1 placed under
            // task T_ROB1.
            return pd.DomDocument.Module.ToXml().Descendants("Routine").Single(r => (string)r.Attribute("symbol") == "/RAPID/T_ROB1/M1/" + name);
        }

        [Fact]
        public void CleanModuleHasNoErrorsAndBuildsDom()
        {
            // The body covers records, aliases, arrays, INOUT calls, a function, a trap, FOR,
            // TEST, IF/ELSEIF, WHILE, GOTO, CONNECT, optional arguments and an error handler.
            // Carriage returns are stripped so CRLF line endings give the same lines.
            var pd = Analyse(@"RECORD rec
  num a;
  string b;
ENDRECORD
ALIAS num lvl;
VAR signaldo sig;
VAR intnum ir;
CONST robtarget p0 := [[1,2,3],[1,0,0,0],[0,0,0,0],[9E9,9E9,9E9,9E9,9E9,9E9]];
VAR rec r := [1,""x""];
VAR lvl l := 3;
VAR num q{2,2} := [[1,2],[3,4]];
PROC bump(INOUT num x)
  x := x + 1;
ENDPROC
FUNC num twice(num x)
  RETURN 2 * x;
ENDFUNC
TRAP t1
  RETURN;
ENDTRAP
PROC main()
  r.a := l + q{1,2};
  bump r.a;
  FOR i FROM 1 TO 2 DO
    q{i,1} := twice(-i);
  ENDFOR
  TEST r.a
  CASE 1,2:
    TPWrite ""x"" \Num:=1;
  DEFAULT:
    Stop;
  ENDTEST
  IF r.b = ""x"" THEN
    lbl:
    GOTO lbl;
  ELSEIF l > 2 THEN
    WHILE TRUE DO
      SetDO \SDelay:=0.1, sig, 1;
    ENDWHILE
  ELSE
    MoveL Offs(p0,0,0,10), v1000 \T:=5, z50, tool0 \WObj:=wobj0;
  ENDIF
  CONNECT ir WITH t1;
ERROR
  RETRY;
ENDPROC".Replace("\r", ""));
            Assert.Empty(pd.Errors);

            var module = pd.DomDocument.Module.ToXml();
            Assert.Equal("/RAPID/T_ROB1/M1", (string)module.Attribute("symbol"));
            // The counts are two type definitions (rec, lvl), six declarations (sig, ir, p0, r, l,
            // q) and four routines (bump, twice, t1, main).
            Assert.Equal(2, module.Element("TypeDefinitions").Elements().Count());
            Assert.Equal(6, module.Element("DataDeclarations").Elements().Count());
            Assert.Equal(4, module.Element("Routines").Elements().Count());
            var main = Routine(pd, "main");
            Assert.Equal(new[] { "AssignmentStatement", "CallStatement", "ForStatement", "TestStatement", "IfStatement", "ConnectStatement" },
                main.Element("Statements").Elements().Select(e => e.Name.LocalName));
            // The RETRY under ERROR is the single error statement.
            Assert.Single(main.Element("ErrorStatements").Elements());
            // The optional alternative \T and the built-in parameters resolve to their symbols.
            var moveL = main.Descendants("CallStatement").Single(c => (string)c.Attribute("routine") == "/RAPID/MoveL");
            // Arguments keep call order, with \T between Speed and Zone. The /RAPID/MoveL/ prefix
            // is cut off before comparing.
            Assert.Equal(new[] { "ToPoint", "Speed", "T", "Zone", "Tool", "WObj" },
                moveL.Element("Arguments").Elements().Select(a => (string)a.Attribute("parameter")).Select(u => u.Substring("/RAPID/MoveL/".Length)));
        }

        [Theory]
        [InlineData("PROC main()\n  x := 1;\nENDPROC", "Identifier 'x' not found", 2)]
        [InlineData("VAR foo x;", "Data type 'foo' not found", 1)]
        [InlineData("VAR num a;\nPROC main()\n  a := \"s\";\nENDPROC", "Type mismatch, expected num", 3)]
        [InlineData("PROC main()\n  TPWrite 1;\nENDPROC", "Type mismatch, expected string", 2)]
        [InlineData("VAR string s;\nPROC main()\n  s := \"a\" - \"b\";\nENDPROC", "Invalid expression", 3)]
        [InlineData("PROC main()\n  WaitTime 1, 2;\nENDPROC", "Too many arguments in call to 'WaitTime'", 2)]
        [InlineData("PROC main()\n  WaitTime;\nENDPROC", "Missing required argument 'Time'", 2)]
        [InlineData("PROC main()\n  WaitTime \\Foo, 1;\nENDPROC", "Invalid optional argument", 2)]
        [InlineData("PROC bump(INOUT num x)\n  x := 1;\nENDPROC\nPROC main()\n  bump 1;\nENDPROC", "INOUT argument must be a variable", 5)]
        [InlineData("FUNC num f()\n  RETURN;\nENDFUNC", "RETURN in a function must have a value", 2)]
        [InlineData("PROC main()\n  RETURN 1;\nENDPROC", "must not have a value", 2)]
        [InlineData("CONST num c;", "must have an initial value", 1)]
        [InlineData("LOCAL PERS num e;", "must have an initial value", 1)]
        [InlineData("TASK CONST num c := 1;", "Syntax error in data declaration", 1)]
        [InlineData("VAR num a{2} := 1;", "An array value is expected", 1)]
        [InlineData("VAR num a{3};\nPROC main()\n  a{1,2} := 1;\nENDPROC", "Wrong array dimensions", 3)]
        [InlineData("VAR pos p := [1,2];", "Wrong number of components", 1)]
        [InlineData("VAR num n := [1,2];", "'num' is not a record type", 1)]
        [InlineData("VAR pos p;\nPROC main()\n  p.x.y := 1;\nENDPROC", "'num' is not a record type", 3)]
        public void ReportsError(string body, string message, int line)
        {
            // Single proves no second error is reported. Contains lets the description carry more
            // text, such as a trailing period.
            var error = Assert.Single(Analyse(body).Errors);
            Assert.Equal(ParseErrorLevel.Error, error.Level);
            Assert.Contains(message, error.Description);
            Assert.Equal(line, error.PositionRange.StartPosition.Line);
        }

        [Fact]
        public void ArrayIsNotAcceptedWhereScalarIsExpected()
        {
            var pd = Analyse("VAR num a{3};\nVAR num b;\nPROC main()\n  b := a;\n  a := b;\n  b := a{1};\nENDPROC");
            Assert.Equal(new[] { 5, 6 }, pd.Errors.Select(e => e.PositionRange.StartPosition.Line + 1));
            Assert.All(pd.Errors, e => Assert.StartsWith("Type mismatch", e.Description));
            var main = Routine(pd, "main");
            // Only the assignment whose dimensions agree makes it into the DOM.
            var stm = Assert.Single(main.Element("Statements").Elements());
            // The surviving statement is b := a{1}, whose value carries one array index.
            Assert.Single(stm.Element("Value").Descendants("ArrayIndices").Elements());
        }

        [Theory]
        [InlineData("WaitTime 20;", "Value outside limits: Min=0  Max=10")]
        [InlineData("WaitTime -1;", "Value outside limits: Min=0  Max=10")]
        [InlineData("TPWrite \"a\" \\Num:=50;", "Value outside limits: Max=10")]
        [InlineData("WaitTime 1.5;", null)]
        public void WarnsWhenNumLiteralIsOutsideLimits(string call, string warning)
        {
            // Source literals use '.', whatever the culture the parse runs under.
            var culture = CultureInfo.CurrentCulture;
            // de-DE writes decimals with a comma; the 1.5 case checks the literal is still read as
            // one and a half, inside 0..10.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var errors = Analyse("PROC main()\n  " + call + "\nENDPROC", Limits).Errors.ToList();
                if (warning == null)
                    Assert.Empty(errors);
                else
                {
                    var w = Assert.Single(errors);
                    Assert.Equal(ParseErrorLevel.Warning, w.Level);
                    Assert.Equal(warning, w.Description);
                }
            }
            finally
            {
                // Restoring in finally keeps the culture change from reaching later tests on this
                // thread.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void UnmatchedOptionalArgumentOfInstructionWithMetaData()
        {
            // The unmatched \Foo is an error, yet the call still reaches the DOM and its Time of
            // 20 is still checked against the limit.
            var pd = Analyse("PROC main()\n  WaitTime \\Foo:=1, 20;\nENDPROC", Limits);
            Assert.Equal(new[] { "Invalid optional argument.", "Value outside limits: Min=0  Max=10" }, pd.Errors.Select(e => e.Description));
            Assert.Single(Routine(pd, "main").Element("Statements").Elements("CallStatement"));
        }
    }
}
