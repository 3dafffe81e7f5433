/*
 * Checks the RAPID language services through three paths. Token classification goes through the
 * tagger handed out by the syntax language's TaggerProvider. Raw lexing goes through
 * RapidParserTokenReader over RapidLexer. RapidParser.ParseModuleText produces RapidParseData with
 * an AST, positioned errors and, for documents opened via TestHost, a symbol table. Trees are
 * compared as strings built by S, and errors as start-end-description strings from Errors, whose
 * positions print as zero-based (line,column) pairs with an exclusive end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Implementation;
using ActiproSoftware.Text.Lexing;
using ActiproSoftware.Text.Parsing;
using ActiproSoftware.Text.Tagging;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.Rapid.Language;
using Xunit;

namespace Rapid.Tests
{
    // Colouring, parsing a module text, module symbols.
    public class LanguageTests
    {
        // "Value(child,child)" form of an AST node.
        private static string S(IAstNode n)
        {
            // A leaf prints its Value alone, so a childless node such as an empty StatementList or
            // DimList shows as its bare name; Assignment over Variable(x) and 2 renders as
            // Assignment(Variable(x),2).
            return n.HasChildren ? n.Value + "(" + string.Join(",", n.Children.Select(S)) + ")" : n.Value;
        }

        private static RapidParseData Parse(string text)
        {
            Task<RapidParseData> task = RapidParser.ParseModuleText(text);
            // Waits with a limit so a parse that never finishes fails with a message instead of
            // hanging; Result is read only after the wait succeeded.
            Assert.True(task.Wait(TimeSpan.FromSeconds(20)), "parse did not complete");
            return task.Result;
        }

        private static string Errors(RapidParseData pd)
        {
            // Each error becomes, for example, (1,10)-(1,12) Syntax error: expected identifier,
            // and errors are joined with |.
            return string.Join("|", pd.Errors.Select(e => e.PositionRange.StartPosition + "-" + e.PositionRange.EndPosition + " " + e.Description));
        }

        private static IAstNode Statements(RapidParseData pd)
        {
            // Statement list of the first routine; assumes the module declares at least one
            // routine.
            return pd.Ast.ChildNode("RoutineDeclarations").Children[0].ChildNode("StatementList");
        }

        // The provider hands out one tagger per document, which classifies the document's tokens.
        [Fact]
        public void Colouring_TaggerFromProviderClassifiesTokens()
        {
            RapidTaskContext ctx = TestHost.Offline();
            string text = "%%%\n VERSION:1\n%%%\nmodule Col\n  ! note\n  VAR num x := 0x1F + 1E-3 + .5;\n"
                + "  VAR string s := \"a\"\"b\";\n  PROC p()\n    x := <EXP>;\n    %\"q\"%;\n    IF TRUE x := 1;\n  ENDPROC\nENDMODULE";
            ICodeDocument doc = ctx.OpenDocumentFromText("Col", text);
            // A second document, used only to show that taggers are kept per document.
            ICodeDocument other = ctx.OpenDocumentFromText("Other", "MODULE Other ENDMODULE");
            ICodeDocumentTaggerProvider provider = ((SyntaxLanguage)doc.Language).TaggerProvider;

            ITagger<ITokenTag> tagger = provider.GetTagger<ITokenTag>(doc);
            Assert.IsType<RapidTokenTagger>(tagger);
            // Asking again, or asking for the base ITag type, returns the same tagger for that
            // document; the other document gets its own.
            Assert.Same(tagger, provider.GetTagger<ITokenTag>(doc));
            Assert.Same(tagger, provider.GetTagger<ITag>(doc));
            Assert.NotSame(tagger, provider.GetTagger<ITokenTag>(other));

            var keys = new Dictionary<string, string>();
            // Keyed by token text, so for repeated tokens such as x or := the later occurrence
            // overwrites the earlier one.
            foreach (ITokenTag tag in tagger.GetTags(doc.CurrentSnapshot))
                keys[tag.Token.Text] = tag.ClassificationType.Key;
            // The whole %%% header, newlines included, is a single token classified Default.
            Assert.Equal("Default", keys["%%%\n VERSION:1\n%%%"]);
            Assert.Equal("ReservedWord", keys["module"]);
            Assert.Equal("ReservedWord", keys["TRUE"]);
            Assert.Equal("Identifier", keys["x"]);
            Assert.Equal("Number", keys["0x1F"]);
            Assert.Equal("Number", keys["1E-3"]);
            Assert.Equal("Number", keys[".5"]);
            Assert.Equal("StringLiteral", keys["\"a\"\"b\""]);
            Assert.Equal("Comment", keys["! note"]);
            // Each % around the late-bound "q" is classified LateBinding on its own.
            Assert.Equal("Placeholder", keys["<EXP>"]);
            Assert.Equal("LateBinding", keys["%"]);
            // := has no class of its own and falls to Default.
            Assert.Equal("Default", keys[":="]);
        }

        // Lexer rules, as the parser's token reader sees them (whitespace, newlines, comments, headers skipped).
        [Theory]
        [InlineData("a<b a<>b a<=b a>=b", "130:a 124:< 130:b 130:a 124:<> 130:b 130:a 124:<= 130:b 130:a 124:>= 130:b")]
        [InlineData("<ID> <Exp> <SMT> <XYZ>", "108:<ID> 107:<Exp> 111:<SMT> 124:< 130:XYZ 124:>")]
        [InlineData("x:=1.5E-3;l:", "130:x 4::= 1:1.5E-3 10:; 130:l 6::")]
        [InlineData("a.b{.5}", "130:a 11:. 130:b 15:{ 1:.5 16:}")]
        [InlineData("0x1Fg 0b102 0o78", "1:0x1F 130:g 1:0b10 1:2 1:0o7 1:8")]
        [InlineData("\"a\"\"b\"+\"c\"", "160:\"a\"\"b\" 121:+ 160:\"c\"")]
        [InlineData("%%%\r\nX%\r\n%%%\r\nModule ! c\r\nendmodule", "20:Module 21:endmodule")]
        [InlineData("Not_1 NOT false Ärm", "130:Not_1 71:NOT 72:false 130:Ärm")]
        public void Lexer_TokenRules(string text, string expected)
        {
            // Rows to note: known placeholders like <ID> stay one token while <XYZ> splits into <,
            // XYZ and >. A number stops at the first digit its base rejects, so 0b102 lexes as
            // 0b10 and 2. := and a label's : are different tokens. Keywords match in any case but
            // keep their text. Not_1 and Ärm get the same id as plain names.
            var reader = new RapidParserTokenReader(new StringTextBufferReader(text), new RapidLexer());
            var tokens = new List<string>();
            // Read returns null at the end of the text, which ends the loop.
            for (IToken t = reader.Read(); t != null; t = reader.Read())
                tokens.Add(t.Id + ":" + t.Text);
            Assert.Equal(expected, string.Join(" ", tokens));
        }

        // ParseModuleText gives the AST and positioned syntax errors; recovery goes on after each error.
        [Fact]
        public void ParseModuleText_AstErrorsAndRecovery()
        {
            // Gaps are filled so the tree stays whole: the missing module and variable names
            // become <ID>, the missing operand <EXP>, and the skipped ') junk;' one <SMT>
            // statement.
            RapidParseData pd = Parse("MODULE\n  VAR num := 1 +;\n  PROC p()\n    ) junk;\n    x := 2;\n  ENDPROC\nENDMODULE");
            Assert.Equal("Module(ModuleInfo(<ID>),TypeDefinitions,DataDeclarations(VariableDeclaration(num,<ID>,DimList,AddSub(1,+,<EXP>))),"
                + "RoutineDeclarations(ProcedureDeclaration(p,ParameterList,DataDeclarations,StatementList(<SMT>,Assignment(Variable(x),2)))))", S(pd.Ast));
            Assert.Equal("(1,2)-(1,5) Syntax error: expected identifier|(1,10)-(1,12) Syntax error: expected identifier|"
                + "(1,16)-(1,17) Syntax error: expected expression|(3,4)-(3,5) Syntax error: unexpected ')'", Errors(pd));
            // Here all four errors are syntax errors.
            Assert.Equal(pd.Errors.Count(), pd.SyntaxErrors.Count());
            // The skipped statement spans the skipped tokens; the next statement spans through its ';'.
            IAstNode list = Statements(pd);
            Assert.Equal(") junk;".Length, list.Children[0].Length);
            Assert.Equal("x := 2;".Length, list.Children[1].Length);

            // Without a dispatcher the text is parsed at once.
            var dispatcher = AmbientParseRequestDispatcherProvider.Dispatcher;
            // The dispatcher is static ambient state, so it is restored in finally for the other
            // tests.
            AmbientParseRequestDispatcherProvider.Dispatcher = null;
            try
            {
                Assert.True(RapidParser.ParseModuleText("MODULE M\nENDMODULE").IsCompleted);
            }
            finally
            {
                AmbientParseRequestDispatcherProvider.Dispatcher = dispatcher;
            }
        }

        // Expression shapes: precedence, left association, NOT as Unary, no node for parentheses or a lone operand.
        [Theory]
        [InlineData("a - b - c", "AddSub(AddSub(Variable(a),-,Variable(b)),-,Variable(c))")]
        [InlineData("a + b * c DIV d", "AddSub(Variable(a),+,MulDiv(MulDiv(Variable(b),*,Variable(c)),DIV,Variable(d)))")]
        [InlineData("(a + b) MOD c", "MulDiv(AddSub(Variable(a),+,Variable(b)),MOD,Variable(c))")]
        [InlineData("NOT a AND b OR c XOR d", "LogicalNotOrXor(LogicalNotOrXor(Unary(NOT,LogicalAnd(Variable(a),AND,Variable(b))),OR,Variable(c)),XOR,Variable(d))")]
        [InlineData("a AND NOT b", "LogicalAnd(Variable(a),AND,Unary(NOT,Variable(b)))")]
        [InlineData("-1 + x * -2 <= 3", "<=(AddSub(Unary(-,1),+,MulDiv(Variable(x),*,Unary(-,2))),3)")]
        [InlineData("f(1, \\x:=2, \\sw) + a{1,i}.c.d", "AddSub(FunctionCall(f,ArgumentList(RequiredArg(1),OptionalArg(x,2),OptionalArg(sw))),+,Variable(IndexedVariable(a,1,Variable(i)),DottedComponents(c,d)))")]
        [InlineData("[1, [\"s\", TRUE]]", "Aggregate(1,Aggregate(StringLiteral,BoolLiteral))")]
        public void Parse_ExpressionShapes(string expr, string expected)
        {
            // The expression becomes the right side of x := ...; Children[1] of the first
            // statement is that side, Children[0] being Variable(x).
            RapidParseData pd = Parse("MODULE m PROC p() x := " + expr + "; ENDPROC ENDMODULE");
            Assert.Empty(pd.Errors);
            // Rows to note: NOT binds looser than AND, so NOT a AND b gives
            // Unary(NOT,LogicalAnd(...)). OR and XOR share LogicalNotOrXor and associate left. A
            // comparison node is named by its operator, as <=.
            Assert.Equal(expected, S(Statements(pd).Children[0].Children[1]));
        }

        // Statement forms and the LL decisions at a statement's start.
        [Theory]
        [InlineData("IF a Stop;", "CompactIfStatement(Variable(a),ProcedureCall(Stop,ArgumentList))")]
        [InlineData("IF a THEN ELSEIF b THEN x := 1; ELSE ENDIF", "IfStatement(Variable(a),StatementList,ElseIfStatement(Variable(b),StatementList(Assignment(Variable(x),1))),ElseStatement(StatementList))")]
        [InlineData("TEST x CASE 1, 2: EXIT; DEFAULT: RETRY; ENDTEST", "TestStatement(Variable(x),TestCase(CaseValues(1,2),StatementList(ExitStatement)),DefaultCase(StatementList(RetryStatement)))")]
        [InlineData("FOR i FROM 1 TO 9 STEP 2 DO ENDFOR", "ForStatement(i,1,9,2,StatementList)")]
        [InlineData("MoveJ \\Conc, p1, v \\T?t;", "ProcedureCall(MoveJ,ArgumentList(OptionalArg(Conc),RequiredArg(Variable(p1)),RequiredArg(Variable(v)),ConditionalArg(T,t)))")]
        [InlineData("MoveL <ARG>,<ARG>;", "ProcedureCall(MoveL,ArgumentList(RequiredArg(<ARG>),RequiredArg(<ARG>)))")]
        [InlineData("lbl: GOTO lbl;", "Label(lbl)|GotoStatement(lbl)")]
        [InlineData("RETURN; RAISE 5; CONNECT i WITH t;", "ReturnStatement|RaiseStatement(5)|ConnectStatement(Variable(i),t)")]
        [InlineData("<VAR> := <EXP>; <SMT>;", "Assignment(<VAR>,<EXP>)|<SMT>")]
        public void Parse_StatementForms(string stmts, string expected)
        {
            RapidParseData pd = Parse("MODULE m PROC p() " + stmts + " ENDPROC ENDMODULE");
            Assert.Empty(pd.Errors);
            // Statements are joined with | one per entry, which shows lbl: and GOTO lbl; as two
            // separate statements.
            Assert.Equal(expected, string.Join("|", Statements(pd).Children.Select(S)));
        }

        // Declarations: LOCAL/TASK go after the value; parameters keep the 4-child layout; handlers; offsets.
        [Fact]
        public void Parse_DeclarationLayoutAndSpans()
        {
            string text = "MODULE m(SYSMODULE)\n  LOCAL RECORD pt num x; ENDRECORD\n  LOCAL PERS num a{2,3} := 1;\n"
                + "  PROC p(\\num b | switch c, INOUT num d{*}, <PAR>)\n  ENDPROC\n  LOCAL FUNC num f()\n    RETURN 1;\n  ERROR (56, E)\n    RAISE;\n  ENDFUNC\nENDMODULE";
            RapidParseData pd = Parse(text);
            Assert.Empty(pd.Errors);
            // Alternatives joined by | are grouped under OptionalParamDecl, AccessMode stays an
            // empty node when no mode is written, and the ERROR clause becomes an ErrorHandler
            // after the statements.
            Assert.Equal("Module(ModuleInfo(m,SYSMODULE),TypeDefinitions(RecordDefinition(pt,Components(ComponentDeclaration(num,x)),LOCAL)),"
                + "DataDeclarations(PersistentDeclaration(num,a,DimList(2,3),1,LOCAL)),RoutineDeclarations("
                + "ProcedureDeclaration(p,ParameterList(OptionalParamDecl(ParamDecl(AccessMode,num,b,DimList),ParamDecl(AccessMode,switch,c,DimList)),"
                + "ParamDecl(AccessMode(INOUT),num,d,DimList(*)),<PAR>),DataDeclarations,StatementList),"
                + "FunctionDeclaration(num,f,ParameterList,DataDeclarations,StatementList(ReturnStatement(1)),"
                + "ErrorHandler(ErrorNumberList(56,Variable(E)),StatementList(RaiseStatement)),LOCAL)))", S(pd.Ast));

            IAstNode decl = pd.Ast.ChildNode("DataDeclarations").Children[0];
            // StartOffset and Length span the whole declaration, from LOCAL through the closing ;.
            Assert.Equal("LOCAL PERS num a{2,3} := 1;", text.Substring(decl.StartOffset.Value, decl.Length));
            // An empty statement list is zero-length at the end of the preceding token.
            IAstNode proc = pd.Ast.ChildNode("RoutineDeclarations").Children[0];
            IAstNode empty = proc.ChildNode("StatementList");
            Assert.Equal(0, empty.Length);
            // Here that token is the ')' of '<PAR>)', so the list starts right after it.
            Assert.Equal(text.IndexOf("<PAR>)") + "<PAR>)".Length, empty.StartOffset.Value);
            // The routine's span runs through its ENDPROC keyword.
            Assert.EndsWith("ENDPROC", text.Substring(proc.StartOffset.Value, proc.Length));
        }

        // Order errors: declarations after routines or statements, missing END keywords, trailing text.
        [Theory]
        [InlineData("MODULE m PROC p() ENDPROC VAR num x; ENDMODULE", "(0,26)-(0,29) Syntax error: declarations must come before the routines")]
        [InlineData("MODULE m PROC p() x := 1; VAR num y; ENDPROC ENDMODULE", "(0,26)-(0,29) Syntax error: declarations must come before the statements")]
        [InlineData("MODULE m PROC p() IF a THEN x := 1; ENDPROC ENDMODULE", "(0,36)-(0,43) Syntax error: expected ENDIF")]
        [InlineData("MODULE m PROC p() Foo 1 2; ENDPROC ENDMODULE", "(0,24)-(0,25) Syntax error: expected ';'")]
        [InlineData("MODULE m ENDMODULE junk", "(0,19)-(0,23) Syntax error: unexpected 'junk'")]
        [InlineData("MODULE m PROC p() ENDPROC", "(0,25)-(0,25) Syntax error: expected ENDMODULE")]
        public void Parse_SyntaxErrorPositions(string text, string expected)
        {
            RapidParseData pd = Parse(text);
            // Even with an error, the parse returns a tree.
            Assert.NotNull(pd.Ast);
            // The missing ENDMODULE is reported zero-length at (0,25), the end of the 25-character
            // text. A missing ENDIF is reported on the ENDPROC found instead, (0,36)-(0,43).
            Assert.Equal(expected, Errors(pd));
        }

        // A document opened in a task context gets the symbols of every kind, with duplicate and too-long errors.
        [Fact]
        public void ModuleSymbols_AllKindsAndErrors()
        {
            // 33 characters, one more than the length the next test accepts.
            string longName = new string('a', 33);
            string text = "MODULE SymMod\n  RECORD pt\n    num x;\n    num y;\n  ENDRECORD\n  LOCAL ALIAS num level;\n"
                + "  VAR num cnt;\n  LOCAL PERS num arr{2,3} := [[1,2,3],[4,5,6]];\n  TASK PERS num tp := 1;\n  VAR num cnt;\n"
                + "  VAR num " + longName + ";\n"
                + "  PROC p(num a, \\num b | string c, \\switch d, INOUT num e{*}, VAR num v)\n    VAR num loc;\n"
                + "    FOR i FROM 1 TO 2 DO\n      FOR j FROM 1 TO 2 DO\n      ENDFOR\n    ENDFOR\n    FOR i FROM 1 TO 2 DO\n    ENDFOR\n"
                + "    lbl:\n    GOTO lbl;\n  ENDPROC\n  FUNC num f(PERS num q)\n    RETURN q;\n  ENDFUNC\n  TRAP t1\n  ENDTRAP\nENDMODULE";
            // Symbol URLs below start with /RAPID/T_ROB1/SymMod, the task and module the document
            // is opened under.
            RapidParseData pd = TestHost.Open(TestHost.Offline(), "SymMod", text, out ICodeDocument doc);

            Func<RapidSymbol, string> describe = s =>
            {
                // Strips RapidSymbol from the type name and shortens the module URL to ~, so a row
                // reads, for example, Procedure ~/p @/RAPID/T_ROB1 L11.
                string d = (s.GetType().Name.Replace("RapidSymbol", "") + " " + s.Url + " @" + s.ScopeUrl + " L" + s.SourceLine).Replace("/RAPID/T_ROB1/SymMod", "~");
                var p = s as RapidSymbolParameter;
                if (p != null)
                    return d + " #" + p.ParameterNum + (p.Required ? " req " : " opt ") + p.TransferMode + " " + p.DataType + " dims" + p.NumDimensions;
                var v = s as RapidSymbolDataDeclaration;
                return v != null ? d + " " + v.Kind + " " + v.DataType + " dims" + v.NumDimensions : d;
            };
            // LOCAL symbols are scoped to the module (~) while plain and TASK PERS ones get the
            // task scope. The second cnt has no entry, yet the too-long name keeps one.
            // Alternatives b and c share parameter number 2. Each FOR opens its own scope,
            // numbered FOR#1, FOR#2 within its parent, and holds its loop variable as Var num.
            Assert.Equal(new[]
            {
                "Module ~ @/RAPID/T_ROB1 L0",
                "RecordType ~/pt @/RAPID/T_ROB1 L1",
                "RecordComponent ~/pt/x @~/pt L2",
                "RecordComponent ~/pt/y @~/pt L3",
                "Alias ~/level @~ L5",
                "DataDeclaration ~/cnt @/RAPID/T_ROB1 L6 Var num dims0",
                "DataDeclaration ~/arr @~ L7 Pers num dims2",
                "DataDeclaration ~/tp @/RAPID/T_ROB1 L8 TaskPers num dims0",
                "DataDeclaration ~/" + longName + " @/RAPID/T_ROB1 L10 Var num dims0",
                "Procedure ~/p @/RAPID/T_ROB1 L11",
                "Parameter ~/p/a @~/p L11 #1 req In num dims0",
                "Parameter ~/p/b @~/p L11 #2 opt In num dims0",
                "Parameter ~/p/c @~/p L11 #2 opt In string dims0",
                "Parameter ~/p/d @~/p L11 #3 opt In switch dims0",
                "Parameter ~/p/e @~/p L11 #4 req InOut num dims1",
                "Parameter ~/p/v @~/p L11 #5 req Var num dims0",
                "DataDeclaration ~/p/loc @~/p L12 Var num dims0",
                "For ~/p/FOR#1 @~/p L13",
                "DataDeclaration ~/p/FOR#1/i @~/p/FOR#1 L13 Var num dims0",
                "For ~/p/FOR#1/FOR#1 @~/p/FOR#1 L14",
                "DataDeclaration ~/p/FOR#1/FOR#1/j @~/p/FOR#1/FOR#1 L14 Var num dims0",
                "For ~/p/FOR#2 @~/p L17",
                "DataDeclaration ~/p/FOR#2/i @~/p/FOR#2 L17 Var num dims0",
                "Label ~/p/lbl @~/p L19",
                "Function ~/f @/RAPID/T_ROB1 L22",
                "Parameter ~/f/q @~/f L22 #1 req Pers num dims0",
                "Trap ~/t1 @/RAPID/T_ROB1 L25",
            }, pd.Symbols.Values.Select(describe));
            Assert.Equal("SymMod", pd.ModuleSymbolName);
            Assert.All(pd.Symbols.Values, s => Assert.Equal(doc.GetDocumentId(), s.ModuleDocumentId));
            Assert.Equal("(9,10)-(9,13) Duplicate symbol 'cnt'.|(10,10)-(10,43) The identifier is too long.", Errors(pd));
            // Every symbol maps to its declaring node and its name node.
            RapidSymbol proc = pd.Symbols["/RAPID/T_ROB1/SymMod/P"];
            // The lookup uses P although the source declares p, so the Symbols key comparison
            // ignores case.
            Assert.Equal("ProcedureDeclaration", pd.SymbolToAstNodeMap[proc].Value);
            Assert.Equal("p", pd.SymbolUrlToAstNameNodeMap["/RAPID/T_ROB1/SymMod/p"].Value);
            // FindSymbolFromAstNode maps the name node back to the same symbol instance.
            Assert.Same(proc, pd.FindSymbolFromAstNode<RapidSymbolProcedure>(pd.SymbolUrlToAstNameNodeMap["/RAPID/T_ROB1/SymMod/p"]));
        }

        // Scopes decide what is a duplicate; names of exactly 32 characters are allowed; <ID> names are skipped.
        [Fact]
        public void ModuleSymbols_ScopesAndLimits()
        {
            string text = "MODULE Scopes\n  RECORD r1 num x; ENDRECORD\n  RECORD r2 num x; ENDRECORD\n  VAR num " + new string('b', 32) + ";\n"
                + "  VAR num := 1;\n  PROC p(num a)\n    VAR num a;\n    VAR num k;\n  ENDPROC\n  PROC q()\n    VAR num k;\n  ENDPROC\n"
                + "  PROC p()\n  ENDPROC\nENDMODULE";
            RapidParseData pd = TestHost.Open(TestHost.Offline(), "Scopes", text, out ICodeDocument doc);
            // The same component name in two records and the same local name in two routines are
            // not duplicates, since each record and routine is its own scope.
            Assert.Contains("/RAPID/T_ROB1/Scopes/r2/x", pd.Symbols.Keys);
            Assert.Contains("/RAPID/T_ROB1/Scopes/q/k", pd.Symbols.Keys);
            // VAR num := 1; parses with <ID> for the missing name, and that placeholder never
            // becomes a symbol.
            Assert.DoesNotContain(pd.Symbols.Keys, k => k.Contains("<ID>"));
            Assert.Equal(new[] { "(4,10)-(4,12) Syntax error: expected identifier", "(6,12)-(6,13) Duplicate symbol 'a'.", "(12,7)-(12,8) Duplicate symbol 'p'." },
                pd.Errors.Select(e => e.PositionRange.StartPosition + "-" + e.PositionRange.EndPosition + " " + e.Description));
            // The first of two duplicates keeps its symbol.
            Assert.Equal(5, pd.Symbols["/RAPID/T_ROB1/Scopes/p"].SourceLine);
        }
    }
}
