/*
 * Parses the tokens of one RAPID module into a tree of AstNode objects whose Value strings name
 * each construct, and reports syntax errors through the parser state. Parse drops layout and
 * comment tokens and hands the rest to a fresh Run. Run's methods share one token cursor and
 * descend from ParseModule through type, data and routine declarations, statement lists and an
 * expression precedence ladder. Each node-building method records the token index where it began
 * and closes its node with Done, which derives the offsets from the tokens consumed since then.
 * Error recovery relies on sync keywords, on per-terminator counts of open blocks that tell a
 * statement list where to stop, and on placeholder nodes that keep each node's child layout when
 * text is missing or skipped.
 */
using System;
using System.Collections.Generic;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Lexing;
using ActiproSoftware.Text.Parsing;
using ActiproSoftware.Text.Parsing.LLParser;
using ActiproSoftware.Text.Parsing.LLParser.Implementation;

namespace RobotStudio.Services.Rapid.Language
{
    /// <summary>
    /// Hand-written recursive-descent parser for one RAPID module. It builds the AST that
    /// RapidParserSymbolSource and RapidSemanticAnalyzer read: fixed child layouts by index, offsets
    /// on every node (empty lists are zero-length at the end of the preceding token), and
    /// placeholder nodes (&lt;ID&gt;, &lt;EXP&gt;, &lt;SMT&gt;, ...) where the text has syntax errors.
    /// </summary>
    public class RapidGrammar : Grammar
    {
        #region Token ids (see RapidLexer)
        /// <summary>
        /// These ids are compared against IToken.Id, so they have to agree with the ids the lexer
        /// gives its tokens. Eof is -1, so PeekId past the end never equals a real token id.
        /// </summary>
        private const int Eof = -1, Num = 1, Assign = 4, Colon = 6, Quest = 7, Backslash = 8, Comma = 9, Semi = 10,
            Dot = 11, Bar = 12, LParen = 13, RParen = 14, LBrace = 15, RBrace = 16, LBrack = 17, RBrack = 18, Percent = 19;
        private const int Module = 20, EndModule = 21, Func = 22, EndFunc = 23, Proc = 24, EndProc = 25, Trap = 26,
            EndTrap = 27, Case = 28, Connect = 29, Default = 30, Do = 31, Else = 32, ElseIf = 33, EndFor = 34, EndIf = 35,
            EndTest = 36, EndWhile = 37, Exit = 38, For = 39, From = 40, If = 41, Retry = 42, Step = 43, Test = 44,
            Then = 45, To = 46, TryNext = 47, While = 48, With = 49, Goto = 50, Return = 51, Raise = 52, ModuleAttribute = 53,
            Alias = 54, Record = 55, EndRecord = 56, Local = 57, Task = 58, Pers = 59, Var = 60, Const = 61,
            Backward = 62, Error = 63, InOut = 64, Undo = 65, Div = 66, Mod = 67, And = 68, Xor = 69, Or = 70, Not = 71,
            Bool = 72;
        /// <summary>
        /// Ids starting with P are placeholder tokens from the lexer. Each is consumed as a leaf
        /// carrying the matching placeholder value, so the surrounding node keeps its usual child
        /// layout.
        /// </summary>
        private const int PAlt = 101, PArg = 102, PCse = 103, PDdn = 104, PDim = 105, PEit = 106, PExp = 107, PId = 108,
            PPar = 109, PRdn = 110, PSmt = 111, PTdn = 112, PVar = 113;
        /// <summary>
        /// AddOp and RelOp each stand for a group of operators, so the parser takes the operator
        /// from the token text (through Take, or Cur.Text in Relation) rather than from the id.
        /// </summary>
        private const int AddOp = 121, Slash = 122, Star = 123, RelOp = 124, Ident = 130, Str = 160;

        /// <summary>
        /// While an IF is open, StatementList stops at any of these, so an ELSE or ELSEIF ends the
        /// list of the branch before it.
        /// </summary>
        private static readonly int[] IfEnds = { ElseIf, Else, EndIf, PEit };
        /// <summary>
        /// While a TEST is open, CASE or DEFAULT ends the list of the previous case, and ENDTEST
        /// ends the last one.
        /// </summary>
        private static readonly int[] TestEnds = { Case, Default, EndTest, PCse };
        #endregion

        /// <summary>
        /// Collects the kept tokens into a list first, so the parser can look ahead by index and
        /// reread earlier tokens for offsets. The result is always a Module node with its four
        /// children present, even for empty or broken input.
        /// </summary>
        public override IAstNode Parse(ITokenReader tokens, IParserState state)
        {
            List<IToken> list = new List<IToken>();
            for (IToken token = tokens.Read(); token != null; token = tokens.Read())
            {
                // Whitespace, newline, header and comment tokens can still come through at the end.
                if (token.Id != RapidTokenId.Whitespace && token.Id != RapidTokenId.LineTerminator && token.Id != RapidTokenId.Header && token.Id != RapidTokenId.Comment)
                    list.Add(token);
            }
            return new Run(list, state).ParseModule();
        }

        /// <summary>
        /// The state of one parse. The grammar object itself keeps none, so one parser can serve
        /// several requests at once.
        /// </summary>
        private class Run
        {
            /// <summary>
            /// Nothing in Run moves _pos backwards; all lookahead goes through PeekId instead of
            /// stepping back.
            /// </summary>
            private readonly List<IToken> _tokens;
            private readonly IParserState _state;
            private int _pos;
            /// <summary>
            /// Token index of the last reported error, compared with _pos by ReportError; -1 means
            /// none has been reported yet.
            /// </summary>
            private int _lastErrorPos = -1;
            // How many open constructs (IF, FOR, WHILE, TEST) accept each terminator keyword; a
            // statement list stops at a terminator that some open construct accepts.
            private readonly int[] _open = new int[256];

            public Run(List<IToken> tokens, IParserState state)
            {
                _tokens = tokens;
                _state = state;
            }

            #region Token helpers
            /// <summary>
            /// Null past the last token; callers check Id first, since Id reads Eof there.
            /// </summary>
            private IToken Cur { get { return _pos < _tokens.Count ? _tokens[_pos] : null; } }
            private int Id { get { return PeekId(0); } }

            /// <summary>
            /// Returns Eof for any index past the end, so lookahead near the end of the text needs
            /// no bounds checks; every call here passes k of 0 or more.
            /// </summary>
            private int PeekId(int k)
            {
                return _pos + k < _tokens.Count ? _tokens[_pos + k].Id : Eof;
            }

            // End of the last consumed token: where zero-length nodes go.
            private int PrevEnd
            {
                get
                {
                    // With no token consumed yet, zero-length nodes sit at the start of the first
                    // token; with an empty token list they sit at offset 0.
                    if (_pos > 0)
                        return _tokens[_pos - 1].EndOffset;
                    return _tokens.Count > 0 ? _tokens[0].StartOffset : 0;
                }
            }

            // True when the current token starts a later line than the previous token ends.
            private bool OnNewLine
            {
                // Compares the current token's start line with the previous token's end line, so a
                // token following a multi-line token counts only if it starts after that token's
                // last line. It is false at the first token and at the end of input.
                get { return _pos > 0 && _pos < _tokens.Count && _tokens[_pos].StartPosition.Line > _tokens[_pos - 1].EndPosition.Line; }
            }

            private bool Accept(int id)
            {
                if (Id != id)
                    return false;
                _pos++;
                return true;
            }

            /// <summary>
            /// Consumes or skips nothing on failure, so the caller carries on at the same token and
            /// builds its node with the part missing.
            /// </summary>
            private bool Expect(int id, string what)
            {
                if (Accept(id))
                    return true;
                ReportError("expected " + what);
                return false;
            }

            // Id of the first token after any LOCAL/TASK prefix.
            private int AfterModifiers()
            {
                // Looks past any run of LOCAL/TASK without consuming it, so callers can choose
                // between type, data and routine parsing before Modifiers eats the prefix; for
                // example, LOCAL TASK PROC gives Proc.
                int k = 0;
                while (PeekId(k) == Local || PeekId(k) == Task)
                    k++;
                return PeekId(k);
            }

            private bool IsDataStart()
            {
                int id = AfterModifiers();
                // PDdn counts as a data start, so a placeholder declaration stays in the
                // declaration list instead of ending it.
                return id == Var || id == Pers || id == Const || id == PDdn;
            }

            private bool IsRoutineStart()
            {
                int id = AfterModifiers();
                return id == Proc || id == Func || id == Trap || id == PRdn;
            }

            /// <summary>
            /// RETURN and RAISE use this to decide whether a value follows, and ArgumentList uses
            /// it to decide whether any argument follows. A sign or NOT can lead an expression, so
            /// AddOp and Not are included.
            /// </summary>
            private static bool IsExprStart(int id)
            {
                switch (id)
                {
                    case Num: case Str: case Bool: case Ident: case PId: case LParen: case LBrack:
                    case PExp: case PVar: case PArg: case AddOp: case Not:
                        return true;
                }
                return false;
            }

            // Tokens where skipping after a syntax error stops: statement keywords, block and
            // routine keywords, declaration keywords.
            private static bool IsSync(int id)
            {
                // Block and routine terminators are included so that recovery inside a statement
                // never swallows the ENDIF, ENDPROC or ENDMODULE that an enclosing construct still
                // has to read.
                switch (id)
                {
                    case If: case For: case While: case Test: case Return: case Raise: case Exit: case Retry:
                    case TryNext: case Connect: case Goto: case PSmt:
                    case EndIf: case Else: case ElseIf: case PEit: case EndFor: case EndWhile: case EndTest:
                    case Case: case Default: case PCse: case Backward: case Error: case Undo:
                    case EndProc: case EndFunc: case EndTrap: case EndModule: case EndRecord:
                    case Module: case Proc: case Func: case Trap: case Local: case Task: case Record: case Alias:
                    case Var: case Pers: case Const: case PRdn: case PTdn: case PDdn:
                        return true;
                }
                return false;
            }

            // Skips to the next sync token, or past the next ';'.
            private void SkipToSync()
            {
                // A ';' is consumed and ends the skip, but a sync token is never consumed, so the
                // construct that owns that keyword can still read it; at Eof it stops with nothing
                // consumed.
                while (Id != Eof && !IsSync(Id))
                {
                    if (_tokens[_pos++].Id == Semi)
                        break;
                }
            }
            #endregion

            #region Node helpers
            // A leaf for the current token, which is consumed.
            private AstNode Leaf(string value)
            {
                // Takes the current token without checking it; every caller has already tested Id,
                // so the token exists.
                IToken token = _tokens[_pos++];
                AstNode node = new AstNode(value);
                node.StartOffset = token.StartOffset;
                node.EndOffset = token.EndOffset;
                return node;
            }

            // A leaf holding the current token's source text.
            private AstNode Take()
            {
                return Leaf(Cur.Text);
            }

            // A zero-length node at the end of the last consumed token.
            private AstNode Mark(string value)
            {
                // A Mark consumes nothing, so parsing resumes at the token that failed and the
                // next construct can start there.
                AstNode node = new AstNode(value);
                node.StartOffset = PrevEnd;
                node.EndOffset = PrevEnd;
                return node;
            }

            // Sets the node's range to the tokens consumed since index start; with none consumed it is
            // zero-length at the end of the previous token. Zero-length children (placeholders) that
            // fall outside are moved to the nearer edge, so ranges stay tight and nested.
            private AstNode Done(AstNode node, int start)
            {
                // The end is always the end of the last consumed token, so text skipped during
                // recovery falls inside the node. For example, with s = 10 and e = 20, a child at
                // 5..5 becomes 10..10 and one at 25..25 becomes 20..20, together with its own
                // children.
                int s = PrevEnd, e = PrevEnd;
                if (_pos > start)
                    s = _tokens[start].StartOffset;
                foreach (IAstNode child in node.Children)
                {
                    if (child.StartOffset < s)
                        Move(child, s);
                    else if (child.EndOffset > e)
                        Move(child, e);
                }
                node.StartOffset = s;
                node.EndOffset = e;
                return node;
            }

            /// <summary>
            /// Collapses the whole subtree to one offset, so no descendant is left outside its
            /// moved parent.
            /// </summary>
            private static void Move(IAstNode node, int offset)
            {
                AstNode n = (AstNode)node;
                n.StartOffset = n.EndOffset = offset;
                foreach (IAstNode child in n.Children)
                    Move(child, offset);
            }

            /// <summary>
            /// C# evaluates the arguments left to right and each Name() consumes a token, so
            /// Node("X", Name(), Name()) reads the first name and then the second. The argument
            /// order is also the child index order that readers rely on.
            /// </summary>
            private static AstNode Node(string value, params IAstNode[] children)
            {
                AstNode node = new AstNode(value);
                foreach (IAstNode child in children)
                    node.AddChild(child);
                return node;
            }

            /// <summary>
            /// Counts per terminator let nested blocks of one kind stack: two nested FORs give
            /// _open[EndFor] == 2, and the inner ENDFOR leaves 1 for the outer. Every +1 is paired
            /// with a -1 on the same path; a leftover count would make later statement lists stop
            /// at a stray terminator.
            /// </summary>
            private void Open(int delta, params int[] ids)
            {
                foreach (int id in ids)
                    _open[id] += delta;
            }
            #endregion

            #region Errors
            // Reports a syntax error at the current token; a second error at the same token is dropped.
            private void ReportError(string message)
            {
                if (_pos == _lastErrorPos)
                    return;
                _lastErrorPos = _pos;
                TextPositionRange range;
                // At the end of input the error sits zero-length after the last token; with no
                // tokens at all it sits at 0,0.
                if (_pos < _tokens.Count)
                    range = new TextPositionRange(_tokens[_pos].StartPosition, _tokens[_pos].EndPosition);
                else if (_tokens.Count > 0)
                    range = new TextPositionRange(_tokens[_tokens.Count - 1].EndPosition, _tokens[_tokens.Count - 1].EndPosition);
                else
                    range = new TextPositionRange(new TextPosition(0, 0), new TextPosition(0, 0));
                // The error is wrapped as a SemanticError at Error level with a "Syntax error: "
                // prefix, and parsing goes on afterwards.
                _state.ReportError(new SemanticError
                {
                    Description = "Syntax error: " + message,
                    Level = ParseErrorLevel.Error,
                    PositionRange = range
                });
            }

            private void Unexpected()
            {
                // At Eof Cur is null, so this check must come before Cur.Text is read.
                if (Id == Eof)
                {
                    ReportError("unexpected end of text");
                    return;
                }
                string text = Cur.Text ?? "";
                // Token text longer than 20 characters is cut to its first 20 characters followed
                // by "...".
                ReportError("unexpected '" + (text.Length > 20 ? text.Substring(0, 20) + "..." : text) + "'");
            }

            // Ends a simple statement or declaration. A missing ';' before a sync token or a new line
            // is only reported; otherwise the rest is skipped and false is returned (the caller then
            // degrades the node).
            private bool EndSemi()
            {
                // For example, "a := 1" followed by "b := 2;" on the next line gives one error and
                // the assignment is kept. "a := 1 2;" reports at 2, skips through the ';', and
                // returns false.
                if (Accept(Semi))
                    return true;
                ReportError("expected ';'");
                if (Id == Eof || IsSync(Id) || OnNewLine)
                    return true;
                SkipToSync();
                return false;
            }

            // A placeholder token (<SMT>, <RDN>, ...) as a leaf, with an optional ';'.
            private AstNode PlaceholderItem(string value)
            {
                // The placeholder token is consumed unconditionally; callers only come here when
                // Id is that placeholder.
                int start = _pos;
                _pos++;
                Accept(Semi);
                return Done(new AstNode(value), start);
            }
            #endregion

            #region Module
            public AstNode ParseModule()
            {
                // ModuleInfo holds the name or an <ID> at [0], followed by one leaf per attribute
                // with its source text. Its range runs from MODULE through ')' or the last token
                // read for it.
                int start = _pos;
                AstNode info = new AstNode("ModuleInfo");
                if (Expect(Module, "MODULE"))
                    info.AddChild(Name());
                else
                    info.AddChild(Mark("<ID>"));
                if (Accept(LParen))
                {
                    // At the first token that is not an attribute, the rest is skipped up to ')'
                    // or a sync token and the loop ends; ')' is still expected afterwards.
                    do
                    {
                        if (Id != ModuleAttribute)
                        {
                            ReportError("expected module attribute");
                            while (Id != Eof && Id != RParen && !IsSync(Id))
                                _pos++;
                            break;
                        }
                        info.AddChild(Take());
                    }
                    while (Accept(Comma));
                    Expect(RParen, "')'");
                }
                // The children are always [0] ModuleInfo, [1] TypeDefinitions, [2]
                // DataDeclarations and [3] RoutineDeclarations, because each list is built even
                // when it is empty.
                AstNode root = new AstNode("Module");
                root.AddChild(Done(info, start));
                root.AddChild(TypeDefinitions());
                root.AddChild(DataDeclarations());
                root.AddChild(RoutineDeclarations());
                Expect(EndModule, "ENDMODULE");
                // The range is set before the trailing check, so it ends at ENDMODULE or the last
                // token consumed. Tokens after it give one error at the first of them and are left
                // out of the tree.
                Done(root, start);
                if (Id != Eof)
                    Unexpected();
                return root;
            }

            private AstNode Name()
            {
                // An <ID> placeholder token becomes an <ID> leaf over that token. A missing name
                // becomes a zero-length <ID> and consumes nothing, so the caller still sees the
                // next token.
                if (Id == Ident)
                    return Take();
                if (Id == PId)
                    return Leaf("<ID>");
                ReportError("expected identifier");
                return Mark("<ID>");
            }

            // LOCAL/TASK prefix leaves, normalised to upper case; TASK is refused where not allowed.
            private List<AstNode> Modifiers(bool allowTask)
            {
                // The leaves are in source order. Callers append them after the fixed children, so
                // their index depends on any optional children before them.
                List<AstNode> list = new List<AstNode>();
                while (Id == Local || Id == Task)
                {
                    // A refused TASK is reported and dropped without a leaf, and the loop goes on
                    // with the next prefix token.
                    if (Id == Task && !allowTask)
                    {
                        Unexpected();
                        _pos++;
                        continue;
                    }
                    list.Add(Leaf(Id == Local ? "LOCAL" : "TASK"));
                }
                return list;
            }

            private AstNode TypeDefinitions()
            {
                int start = _pos;
                AstNode list = new AstNode("TypeDefinitions");
                while (true)
                {
                    // A <TDN> placeholder is recognised only without a LOCAL/TASK prefix, because
                    // it is tested on the current token rather than on the token after the prefix.
                    int id = AfterModifiers();
                    if (id == Record || id == Alias)
                        list.AddChild(TypeDefinition());
                    else if (Id == PTdn)
                        list.AddChild(PlaceholderItem("<TDN>"));
                    else
                        break;
                }
                return Done(list, start);
            }

            private AstNode TypeDefinition()
            {
                int start = _pos;
                // TASK is refused here, so a type definition keeps only LOCAL leaves.
                List<AstNode> modifiers = Modifiers(false);
                AstNode node;
                if (Accept(Record))
                {
                    // The layout is [0] name, [1] Components, then the modifier leaves. Components
                    // are read while the next token is an identifier or <ID>, each with [0] type
                    // and [1] name.
                    node = Node("RecordDefinition", Name());
                    int compStart = _pos;
                    AstNode components = new AstNode("Components");
                    while (Id == Ident || Id == PId)
                    {
                        int s = _pos;
                        AstNode comp = Node("ComponentDeclaration", Name(), Name());
                        // A failed ';' does not turn the component into a placeholder; it keeps
                        // its two names and its range covers the skipped text.
                        EndSemi();
                        components.AddChild(Done(comp, s));
                    }
                    node.AddChild(Done(components, compStart));
                    Expect(EndRecord, "ENDRECORD");
                }
                else
                {
                    // Only ALIAS can reach this branch: the caller found RECORD or ALIAS after the
                    // prefix, and Modifiers has consumed that prefix.
                    _pos++;
                    // Two names in source order followed by ';'; the names are kept even when the
                    // ';' is missing.
                    node = Node("AliasDefinition", Name(), Name());
                    EndSemi();
                }
                foreach (AstNode modifier in modifiers)
                    node.AddChild(modifier);
                return Done(node, start);
            }

            private AstNode DataDeclarations()
            {
                int start = _pos;
                AstNode list = new AstNode("DataDeclarations");
                // Stops at the first token that is not a data start after LOCAL/TASK. Declarations
                // after that point are treated as stray text by RoutineDeclarations.
                while (IsDataStart())
                    list.AddChild(DataDeclaration());
                return Done(list, start);
            }

            // [0] type, [1] name, [2] DimList, [3] value?, then the LOCAL/TASK leaves.
            private AstNode DataDeclaration()
            {
                int start = _pos;
                // Unlike types and routines, data declarations accept TASK.
                List<AstNode> modifiers = Modifiers(true);
                // A childless node with value DataDeclaration stands for a placeholder here and
                // also replaces a declaration whose ending failed below, so a node with this value
                // never has children.
                if (Accept(PDdn))
                {
                    Accept(Semi);
                    return Done(new AstNode("DataDeclaration"), start);
                }
                // IsDataStart guarantees VAR, PERS or CONST here, so any kind other than VAR or
                // PERS is named as a constant.
                int kind = Cur.Id;
                _pos++;
                AstNode node = new AstNode(kind == Var ? "VariableDeclaration" : kind == Pers ? "PersistentDeclaration" : "ConstantDeclaration");
                node.AddChild(Name());
                node.AddChild(Name());
                node.AddChild(DimList(false));
                // Because the initial value is optional, the modifier leaves start at index 3 or
                // 4. For example, "LOCAL VAR num n := 5;" gives [num, n, DimList, 5, LOCAL].
                if (Accept(Assign))
                    node.AddChild(Expression());
                foreach (AstNode modifier in modifiers)
                    node.AddChild(modifier);
                // When EndSemi had to skip text, the parsed declaration is dropped. An empty
                // DataDeclaration then covers the declaration plus the skipped tokens.
                if (!EndSemi())
                    return Done(new AstNode("DataDeclaration"), start);
                return Done(node, start);
            }

            // "{ dim, ... }": expressions (or "*" leaves for parameters); empty when absent.
            private AstNode DimList(bool parameter)
            {
                int start = _pos;
                AstNode list = new AstNode("DimList");
                // Entries are separated by ','; a missing '}' is reported, but the entries read so
                // far are kept.
                if (Accept(LBrace))
                {
                    do
                    {
                        // In a parameter, only '*' or <DIM> is valid. Anything else ends the list
                        // with an error and is left for the '}' check.
                        if (Id == PDim)
                            list.AddChild(Leaf("<DIM>"));
                        else if (!parameter)
                            list.AddChild(Expression());
                        else if (Id == Star)
                            list.AddChild(Take());
                        else
                        {
                            ReportError("expected '*'");
                            break;
                        }
                    }
                    while (Accept(Comma));
                    Expect(RBrace, "'}'");
                }
                // Without '{' the list is empty and zero-length at the end of the previous token,
                // which is normally right after the declared name.
                return Done(list, start);
            }

            private AstNode RoutineDeclarations()
            {
                int start = _pos;
                AstNode list = new AstNode("RoutineDeclarations");
                while (Id != Eof && Id != EndModule)
                {
                    int id = AfterModifiers();
                    if (id == Proc || id == Func || id == Trap)
                        list.AddChild(Routine());
                    else if (Id == PRdn)
                        list.AddChild(PlaceholderItem("<RDN>"));
                    else
                    {
                        // Declarations after the routines, or stray text: skipped up to the next routine.
                        int s = _pos;
                        // The error text depends on what the stray text looks like: a declaration
                        // placed too late, or anything else.
                        if (IsDataStart() || id == Record || id == Alias)
                            ReportError("declarations must come before the routines");
                        else
                            Unexpected();
                        // The do-while consumes at least one token, so the outer loop makes
                        // progress even when the stray token is a sync keyword.
                        do
                        {
                            _pos++;
                        }
                        while (Id != Eof && Id != EndModule && !IsRoutineStart());
                        // Each skipped region becomes one <RDN> node that spans it.
                        list.AddChild(Done(new AstNode("<RDN>"), s));
                    }
                }
                return Done(list, start);
            }
            #endregion

            #region Routines
            private AstNode Routine()
            {
                int start = _pos;
                List<AstNode> modifiers = Modifiers(false);
                // Modifiers has refused any TASK, and the caller checked through AfterModifiers
                // that PROC, FUNC or TRAP follows the prefix.
                int kind = Cur.Id;
                _pos++;
                // Layouts are FUNC [0] type, [1] name, [2] ParameterList; PROC [0] name, [1]
                // ParameterList; TRAP [0] name. Each is followed by DataDeclarations,
                // StatementList, the handlers in source order and the modifier leaves.
                AstNode node = new AstNode(kind == Proc ? "ProcedureDeclaration" : kind == Func ? "FunctionDeclaration" : "TrapDeclaration");
                if (kind == Func)
                    node.AddChild(Name());
                node.AddChild(Name());
                if (kind != Trap)
                    node.AddChild(ParameterList());
                node.AddChild(DataDeclarations());
                node.AddChild(StatementList());

                // stage holds the order of the last handler read: BACKWARD 1, ERROR 2, UNDO 3. A
                // handler whose order is not higher, or a BACKWARD outside a PROC, is reported but
                // still parsed, and stage takes its order; for example, ERROR, BACKWARD, UNDO
                // reports only the BACKWARD.
                int stage = 0;
                while (Id == Backward || Id == Error || Id == Undo)
                {
                    int s = _pos;
                    int handler = Id;
                    int order = handler == Backward ? 1 : handler == Error ? 2 : 3;
                    if (order <= stage || (handler == Backward && kind != Proc))
                        Unexpected();
                    stage = order;
                    _pos++;
                    AstNode h = new AstNode(handler == Backward ? "BackwardHandler" : handler == Error ? "ErrorHandler" : "UndoHandler");
                    // Only ERROR takes a parenthesised number list, which becomes the handler's
                    // first child, before its StatementList.
                    if (handler == Error && Id == LParen)
                    {
                        int ls = _pos;
                        _pos++;
                        AstNode numbers = new AstNode("ErrorNumberList");
                        do
                        {
                            numbers.AddChild(Expression());
                        }
                        while (Accept(Comma));
                        Expect(RParen, "')'");
                        h.AddChild(Done(numbers, ls));
                    }
                    h.AddChild(StatementList());
                    node.AddChild(Done(h, s));
                }

                string end = kind == Proc ? "ENDPROC" : kind == Func ? "ENDFUNC" : "ENDTRAP";
                // Any of the three end keywords is consumed, even one for another routine kind, so
                // a mismatch costs one error and does not swallow the next routine; a missing end
                // keyword consumes nothing.
                if (Id == EndProc || Id == EndFunc || Id == EndTrap)
                {
                    if (Id != (kind == Proc ? EndProc : kind == Func ? EndFunc : EndTrap))
                        ReportError("expected " + end);
                    _pos++;
                }
                else
                    ReportError("expected " + end);
                foreach (AstNode modifier in modifiers)
                    node.AddChild(modifier);
                return Done(node, start);
            }

            private static bool IsParamStart(int id)
            {
                // A parameter can start with its access mode or directly with its type name.
                return id == Var || id == Pers || id == InOut || id == Ident || id == PId;
            }

            // "( entry, ... )": ParamDecl | OptionalParamDecl | <PAR>. The list's range excludes the parentheses.
            private AstNode ParameterList()
            {
                AstNode list = new AstNode("ParameterList");
                // Without '(' the list is empty and zero-length, and nothing is consumed.
                if (!Expect(LParen, "'('"))
                    return Done(list, _pos);
                int start = _pos;
                if (Id != RParen)
                {
                    while (true)
                    {
                        int s = _pos;
                        if (Id == Backslash)
                            list.AddChild(OptionalParamDecl());
                        else if (Id == PPar)
                            list.AddChild(Leaf("<PAR>"));
                        else if (IsParamStart(Id))
                            list.AddChild(ParamDecl());
                        else
                        {
                            ReportError("expected parameter");
                            // Skipping stops at anything that could start or end the next entry,
                            // so the loop can continue there; the skipped text becomes one <PAR>.
                            while (Id != Eof && Id != Comma && Id != RParen && Id != Backslash && !IsSync(Id))
                                _pos++;
                            list.AddChild(Done(new AstNode("<PAR>"), s));
                        }
                        // The loop continues after ',' or before a '\', because an optional
                        // parameter needs no comma in front of it. For example, "(num a \num b,
                        // num c)" gives ParamDecl, OptionalParamDecl, ParamDecl.
                        if (!Accept(Comma) && Id != Backslash)
                            break;
                    }
                }
                // Done runs before ')' is read, so the list ends at its last entry and both
                // parentheses stay outside its range.
                Done(list, start);
                Expect(RParen, "')'");
                return list;
            }

            // "\ alt | alt ...": alternatives are ParamDecl nodes or <ALT> leaves; '|' gives no node.
            private AstNode OptionalParamDecl()
            {
                int start = _pos;
                // Consumes the '\'. Each '|' that follows adds one more alternative, and without
                // '|' there is a single alternative.
                _pos++;
                AstNode group = new AstNode("OptionalParamDecl");
                do
                {
                    if (Id == PAlt)
                        group.AddChild(Leaf("<ALT>"));
                    else if (IsParamStart(Id))
                        group.AddChild(ParamDecl());
                    else
                    {
                        ReportError("expected parameter");
                        break;
                    }
                }
                while (Accept(Bar));
                return Done(group, start);
            }

            // [0] access mode (empty when not written), [1] type, [2] name, [3] DimList.
            private AstNode ParamDecl()
            {
                int start = _pos;
                AstNode mode;
                if (Id == Var || Id == Pers || Id == InOut)
                    mode = Done(Node("AccessMode", Take()), start);
                else
                {
                    mode = new AstNode("AccessMode");
                    // An unwritten mode is placed zero-length at the start of the type token
                    // rather than at PrevEnd, so it lies inside the ParamDecl range and Done
                    // leaves it where it is.
                    mode.StartOffset = mode.EndOffset = Cur.StartOffset;
                }
                AstNode node = Node("ParamDecl", mode, Name(), Name());
                node.AddChild(DimList(true));
                return Done(node, start);
            }
            #endregion

            #region Statements
            // Statements up to a keyword that ends the list (a routine or module keyword, or a
            // terminator of an open IF/FOR/WHILE/TEST).
            private AstNode StatementList()
            {
                int start = _pos;
                AstNode list = new AstNode("StatementList");
                while (Id != Eof)
                {
                    int s = _pos;
                    // A declaration among statements is parsed only to get past it and then
                    // discarded; an <SMT> node over its text takes its place.
                    if (IsDataStart())
                    {
                        ReportError("declarations must come before the statements");
                        DataDeclaration();
                        list.AddChild(Done(new AstNode("<SMT>"), s));
                    }
                    else if (IsListEnd(Id))
                        break;
                    else
                        list.AddChild(Statement());
                }
                return Done(list, start);
            }

            /// <summary>
            /// Routine, module and handler keywords always end a list, while block terminators end
            /// it only while some open construct accepts them. For example, in "FOR ... IF c THEN
            /// x; ENDFOR", the IF body stops at ENDFOR, IF reports ENDIF as expected, and FOR still
            /// finds its ENDFOR.
            /// </summary>
            private bool IsListEnd(int id)
            {
                switch (id)
                {
                    case EndModule: case Module: case Proc: case Func: case Trap: case Record: case Alias:
                    case PRdn: case PTdn: case Local: case Task:
                    case Backward: case Error: case Undo: case EndProc: case EndFunc: case EndTrap:
                        return true;
                    case EndIf: case Else: case ElseIf: case PEit: case EndFor: case EndWhile:
                    case EndTest: case Case: case Default: case PCse:
                        return _open[id] > 0;
                }
                return false;
            }

            // Closes a simple statement at its ';', or degrades it to <SMT> over the skipped text.
            private AstNode EndStatement(AstNode node, int start)
            {
                return EndSemi() ? Done(node, start) : Done(new AstNode("<SMT>"), start);
            }

            private AstNode Statement()
            {
                int start = _pos;
                AstNode node;
                switch (Id)
                {
                    case Ident:
                    case PId:
                        // One token of lookahead decides: ':=', '{' or '.' after the name means an
                        // assignment target, ':' means a label, and anything else means a
                        // procedure call whose arguments follow without parentheses.
                        int next = PeekId(1);
                        if (next == Assign || next == LBrace || next == Dot)
                            return Assignment();
                        if (next == Colon)
                        {
                            node = Node("Label", Name());
                            // A label consumes its ':' and needs no ';'.
                            _pos++;
                            return Done(node, start);
                        }
                        node = Node("ProcedureCall", Name(), ArgumentList());
                        return EndStatement(node, start);
                    case PVar:
                        return Assignment();
                    case Percent:
                        // The procedure is named by an expression between two '%'; the layout is
                        // [0] that expression, [1] ArgumentList.
                        _pos++;
                        node = Node("LateBoundProcedureCall", Expression());
                        Expect(Percent, "'%'");
                        node.AddChild(ArgumentList());
                        return EndStatement(node, start);
                    case If:
                        return IfStatement();
                    case For:
                        _pos++;
                        // Layout: [0] loop variable, [1] FROM value, [2] TO value, [3] STEP value
                        // when written, then the body StatementList last at index 3 or 4.
                        // Expression always returns a node, so the FROM and TO children are
                        // present even when the text is missing.
                        Open(1, EndFor);
                        node = Node("ForStatement", Name());
                        Expect(From, "FROM");
                        node.AddChild(Expression());
                        Expect(To, "TO");
                        node.AddChild(Expression());
                        if (Accept(Step))
                            node.AddChild(Expression());
                        Expect(Do, "DO");
                        node.AddChild(StatementList());
                        Open(-1, EndFor);
                        Expect(EndFor, "ENDFOR");
                        return Done(node, start);
                    case While:
                        _pos++;
                        Open(1, EndWhile);
                        // The layout is [0] condition, [1] body StatementList.
                        node = Node("WhileStatement", Expression());
                        Expect(Do, "DO");
                        node.AddChild(StatementList());
                        Open(-1, EndWhile);
                        Expect(EndWhile, "ENDWHILE");
                        return Done(node, start);
                    case Test:
                        return TestStatement();
                    case Return:
                    case Raise:
                        // No value means no child; never an <EXP> here.
                        node = new AstNode(Id == Return ? "ReturnStatement" : "RaiseStatement");
                        _pos++;
                        if (IsExprStart(Id))
                            node.AddChild(Expression());
                        return EndStatement(node, start);
                    case Exit:
                    case Retry:
                    case TryNext:
                        node = new AstNode(Id == Exit ? "ExitStatement" : Id == Retry ? "RetryStatement" : "TryNextStatement");
                        _pos++;
                        return EndStatement(node, start);
                    case Connect:
                        _pos++;
                        // The layout is [0] Variable, [1] the name after WITH.
                        node = Node("ConnectStatement", Variable());
                        Expect(With, "WITH");
                        node.AddChild(Name());
                        return EndStatement(node, start);
                    case Goto:
                        _pos++;
                        // The layout is [0] the label name.
                        return EndStatement(Node("GotoStatement", Name()), start);
                    case PSmt:
                        return PlaceholderItem("<SMT>");
                    default:
                        // Unparsable statement: skip to a resync point.
                        Unexpected();
                        bool sync = IsSync(Id);
                        _pos++;
                        if (!sync)
                            SkipToSync();
                        return Done(new AstNode("<SMT>"), start);
                }
            }

            // [0] Variable (or <VAR>), [1] expression.
            private AstNode Assignment()
            {
                int start = _pos;
                // A <VAR> placeholder token stands for the whole target, so no Variable node wraps
                // it.
                AstNode node = Node("Assignment", Id == PVar ? Leaf("<VAR>") : Variable());
                Expect(Assign, "':='");
                node.AddChild(Expression());
                return EndStatement(node, start);
            }

            /// <summary>
            /// Only simple statements may follow a condition without THEN; IF, FOR, WHILE and TEST
            /// are not in this set, so they never form a compact IF.
            /// </summary>
            private static bool IsCompactIfStart(int id)
            {
                switch (id)
                {
                    case Ident: case PId: case PVar: case Percent: case PSmt: case Return: case Raise: case Exit:
                    case Retry: case TryNext: case Connect: case Goto:
                        return true;
                }
                return false;
            }

            private AstNode IfStatement()
            {
                int start = _pos;
                _pos++;
                AstNode condition = Expression();
                // For example, "IF a > 0 x := 1;" gives CompactIfStatement [condition,
                // Assignment]. The THEN form opens its terminators only after this choice, so a
                // compact IF leaves _open untouched.
                if (Id != Then && IsCompactIfStart(Id))
                    return Done(Node("CompactIfStatement", condition, Statement()), start);
                Expect(Then, "THEN");
                Open(1, IfEnds);
                // The layout is [0] condition, [1] THEN list, then one child per ELSEIF, ELSE or
                // <EIT> in source order.
                AstNode node = Node("IfStatement", condition, StatementList());
                bool hasElse = false;
                while (true)
                {
                    int s = _pos;
                    if (Id == PEit)
                        node.AddChild(Leaf("<EIT>"));
                    else if (Id == ElseIf || Id == Else)
                    {
                        // A branch after ELSE is reported but still parsed and added, so the tree
                        // keeps every branch.
                        if (hasElse)
                            Unexpected();
                        if (Accept(Else))
                        {
                            hasElse = true;
                            node.AddChild(Done(Node("ElseStatement", StatementList()), s));
                            continue;
                        }
                        _pos++;
                        AstNode elseIf = Node("ElseIfStatement", Expression());
                        Expect(Then, "THEN");
                        elseIf.AddChild(StatementList());
                        node.AddChild(Done(elseIf, s));
                    }
                    else
                        break;
                }
                Open(-1, IfEnds);
                Expect(EndIf, "ENDIF");
                return Done(node, start);
            }

            private AstNode TestStatement()
            {
                int start = _pos;
                _pos++;
                // The layout is [0] tested expression, then TestCase, DefaultCase or <CSE>
                // children in source order; each TestCase holds [0] CaseValues and [1]
                // StatementList.
                AstNode node = Node("TestStatement", Expression());
                // The terminators open only after the tested expression, so CASE, DEFAULT and
                // ENDTEST end each case's statement list.
                Open(1, TestEnds);
                while (true)
                {
                    int s = _pos;
                    if (Id == PCse)
                        node.AddChild(Leaf("<CSE>"));
                    else if (Accept(Case))
                    {
                        int vs = _pos;
                        AstNode values = new AstNode("CaseValues");
                        do
                        {
                            values.AddChild(Expression());
                        }
                        while (Accept(Comma));
                        AstNode testCase = Node("TestCase", Done(values, vs));
                        Expect(Colon, "':'");
                        testCase.AddChild(StatementList());
                        node.AddChild(Done(testCase, s));
                    }
                    else if (Accept(Default))
                    {
                        Expect(Colon, "':'");
                        node.AddChild(Done(Node("DefaultCase", StatementList()), s));
                    }
                    else
                        break;
                }
                Open(-1, TestEnds);
                Expect(EndTest, "ENDTEST");
                return Done(node, start);
            }
            #endregion

            #region Arguments
            // Arguments of a call: after the first, a required argument needs a ',' and an
            // optional one may leave it out. Empty when the next token cannot start an argument.
            private AstNode ArgumentList()
            {
                int start = _pos;
                AstNode list = new AstNode("ArgumentList");
                // A call without arguments gets an empty, zero-length list at the end of its name,
                // and so does a function call with ')' right after '('.
                if (IsExprStart(Id) || Id == Backslash)
                {
                    list.AddChild(Argument());
                    while (true)
                    {
                        // For example, "P a, b \sw" gives RequiredArg, RequiredArg, OptionalArg. A
                        // ',' before '\' works too, because Argument handles both forms.
                        if (Accept(Comma))
                            list.AddChild(Argument());
                        else if (Id == Backslash)
                            list.AddChild(Argument());
                        else
                            break;
                    }
                }
                return Done(list, start);
            }

            private AstNode Argument()
            {
                int start = _pos;
                // Layouts: RequiredArg [0] expression; ConditionalArg [0] name, [1] the name after
                // '?'; OptionalArg [0] name and [1] value when ':=' follows, so a bare switch has
                // a single child.
                if (!Accept(Backslash))
                    return Done(Node("RequiredArg", Expression()), start);
                AstNode name = Name();
                if (Accept(Quest))
                    return Done(Node("ConditionalArg", name, Name()), start);
                AstNode node = Node("OptionalArg", name);
                if (Accept(Assign))
                    node.AddChild(Expression());
                return Done(node, start);
            }
            #endregion

            #region Expressions
            // expr = [NOT] andx {(OR|XOR) [NOT] andx}
            private AstNode Expression()
            {
                int start = _pos;
                // Precedence from loosest to tightest: OR/XOR, AND, one relation, +/-, then * /
                // DIV MOD, then primary. The first operand here goes through
                // NotOperand(AndExpression), so "NOT a AND b" becomes Unary(NOT, LogicalAnd(a, op,
                // b)), while "a AND NOT b" negates only b.
                AstNode left = NotOperand(AndExpression);
                while (Id == Or || Id == Xor)
                    left = Binary("LogicalNotOrXor", left, start, () => NotOperand(AndExpression));
                return left;
            }

            // NOT becomes Unary("NOT", operand).
            private AstNode NotOperand(Func<AstNode> operand)
            {
                if (Id != Not)
                    return operand();
                int start = _pos;
                AstNode op = Leaf("NOT");
                // "NOT NOT x" nests two Unary nodes. The operator leaf carries the fixed value
                // NOT, not the source text.
                return Done(Node("Unary", op, NotOperand(operand)), start);
            }

            private AstNode AndExpression()
            {
                int start = _pos;
                AstNode left = Relation();
                while (Id == And)
                    left = Binary("LogicalAnd", left, start, () => NotOperand(Relation));
                return left;
            }

            // Non-associative: the node's Value is the operator text.
            private AstNode Relation()
            {
                int start = _pos;
                AstNode left = Sum();
                if (Id != RelOp)
                    return left;
                string op = Cur.Text;
                _pos++;
                // The children are [0] lhs and [1] rhs with no operator leaf, unlike Binary nodes.
                // Only one relational operator is read, so in "a < b < c" the second '<' is left
                // for the caller.
                return Done(Node(op, left, Sum()), start);
            }

            // A leading sign is Unary over the first term.
            private AstNode Sum()
            {
                int start = _pos;
                // A leading sign covers only the first Term: "-a * b + c" gives AddSub(Unary(-,
                // MulDiv(a, *, b)), +, c).
                AstNode left = Id == AddOp ? Signed(Term) : Term();
                while (Id == AddOp)
                    left = Binary("AddSub", left, start, Term);
                return left;
            }

            private AstNode Signed(Func<AstNode> operand)
            {
                int start = _pos;
                // The sign leaf keeps its source text, so '+' and '-' both produce a Unary node
                // with the operator at [0].
                AstNode op = Take();
                return Done(Node("Unary", op, operand()), start);
            }

            private AstNode Term()
            {
                int start = _pos;
                AstNode left = Primary();
                while (Id == Star || Id == Slash || Id == Div || Id == Mod)
                    left = Binary("MulDiv", left, start, Primary);
                return left;
            }

            // Left-nested binary node: [0] lhs, [1] operator leaf (source text), [2] rhs.
            private AstNode Binary(string value, AstNode left, int start, Func<AstNode> right)
            {
                // The operator token is consumed before right() runs; callers come here only when
                // the current token is one of their operators.
                AstNode op = Take();
                return Done(Node(value, left, op, right()), start);
            }

            private AstNode Primary()
            {
                int start = _pos;
                switch (Id)
                {
                    case Num:
                        // A number leaf keeps its source text as its value. String and boolean
                        // leaves get the fixed values StringLiteral and BoolLiteral, so their text
                        // is not stored in the value.
                        return Take();
                    case Str:
                        return Leaf("StringLiteral");
                    case Bool:
                        return Leaf("BoolLiteral");
                    case PExp:
                        return Leaf("<EXP>");
                    case PVar:
                        return Leaf("<VAR>");
                    case PArg:
                        return Leaf("<ARG>");
                    case AddOp:
                        // Reached for a sign after '*', '/', DIV or MOD, as in "a * -b", because
                        // Sum already handles a sign at the start of a Term.
                        return Signed(Primary);
                    case LParen:
                        _pos++;
                        AstNode inner = Expression();
                        Expect(RParen, "')'");
                        // No node wraps a parenthesised expression: the inner node is returned,
                        // and its range excludes the parentheses.
                        return inner;
                    case LBrack:
                        _pos++;
                        // The children are the element expressions in order. "[ ]" yields one
                        // <EXP> element plus an error, because Expression always returns a node.
                        AstNode aggregate = new AstNode("Aggregate");
                        do
                        {
                            aggregate.AddChild(Expression());
                        }
                        while (Accept(Comma));
                        Expect(RBrack, "']'");
                        return Done(aggregate, start);
                    case Ident:
                    case PId:
                        // An identifier directly followed by '(' is a function call with layout
                        // [0] name, [1] ArgumentList; anything else is read as a Variable.
                        if (PeekId(1) != LParen)
                            return Variable();
                        AstNode call = Node("FunctionCall", Name());
                        _pos++;
                        call.AddChild(ArgumentList());
                        Expect(RParen, "')'");
                        return Done(call, start);
                    default:
                        // The failing token is not consumed, and the zero-length <EXP> keeps the
                        // parent's child count intact.
                        ReportError("expected expression");
                        return Mark("<EXP>");
                }
            }

            // [0] name or IndexedVariable[name, index...], [1] DottedComponents when a '.' follows.
            private AstNode Variable()
            {
                int start = _pos;
                AstNode node = new AstNode("Variable");
                AstNode name = Name();
                // For example, "a{i, 2}.x.y" gives Variable[IndexedVariable[a, i, 2],
                // DottedComponents[x, y]].
                if (Accept(LBrace))
                {
                    AstNode indexed = Node("IndexedVariable", name);
                    do
                    {
                        indexed.AddChild(Expression());
                    }
                    while (Accept(Comma));
                    Expect(RBrace, "'}'");
                    // The IndexedVariable range starts at the name, because it shares its start
                    // index with the Variable.
                    node.AddChild(Done(indexed, start));
                }
                else
                    node.AddChild(name);
                if (Id == Dot)
                {
                    int s = _pos;
                    AstNode components = new AstNode("DottedComponents");
                    // Each '.' is followed by one Name. A missing name gives a zero-length <ID>,
                    // and the loop continues at the next '.'.
                    while (Accept(Dot))
                        components.AddChild(Name());
                    node.AddChild(Done(components, s));
                }
                return Done(node, start);
            }
            #endregion
        }
    }
}
