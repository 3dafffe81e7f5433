/*
 * Parses RAPID module text into RapidParseData, which holds the LL syntax results together with
 * symbol maps, semantic errors and warnings. ParseModuleText wraps the text in a request with a
 * new parser and a RapidParseTarget. The returned task completes when the target's
 * NotifyParseComplete runs. During parsing, CreateTokenReader feeds the grammar from a RapidLexer
 * through RapidParserTokenReader, which drops whitespace, line breaks, headers and comments.
 * CreateParseData then builds symbols and runs semantic analysis, but only when the snapshot's
 * document has a task context and an AST was produced.
 */
using System;
using System.Security;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Parsing;
using ActiproSoftware.Text.Parsing.Implementation;
using ActiproSoftware.Text.Parsing.LLParser;
using ActiproSoftware.Text.Parsing.LLParser.Implementation;
using ActiproSoftware.Text.Implementation;
using ActiproSoftware.Text.Lexing;

namespace RobotStudio.Services.Rapid.Language
{
    public class RapidParseData : LLParseData, IParseErrorProvider
    {

        // Normal parse data
        public RapidParseData()
        {
            // Symbol names and symbol URLs are matched case-insensitively, so "MyProc" and
            // "MYPROC" find the same entry.
            Symbols = new Dictionary<string, RapidSymbol>(StringComparer.OrdinalIgnoreCase);
            AstNodeToSymbolMap = new Dictionary<IAstNode, RapidSymbol>();
            SymbolToAstNodeMap = new Dictionary<RapidSymbol, IAstNode>();
            SymbolUrlToAstNameNodeMap = new Dictionary<string, IAstNode>(StringComparer.OrdinalIgnoreCase);
            SemanticErrors = new List<IParseError>();
            Warnings = new List<IParseError>();
        }

        /// <summary>
        /// A shallow copy: symbol maps and syntax results are shared with the source,
        /// while semantic errors and warnings start empty and no pending hidden-symbols task is carried over.
        /// </summary>
        internal RapidParseData Copy()
        {
            // MemberwiseClone copies references, so the copy and the source share the same
            // dictionaries, AST and DomDocument; changing Symbols through one is seen through the
            // other.
            RapidParseData copy = (RapidParseData)MemberwiseClone();
            copy.SemanticErrors = new List<IParseError>();
            copy.Warnings = new List<IParseError>();
            copy.PendingHiddenSymbolsTask = null;

            return copy;
        }

        /// <summary>
        /// This hides the base property rather than overriding it. It yields syntax errors, then
        /// semantic errors, then warnings. Code holding the object as LLParseData still sees only
        /// the syntax errors.
        /// </summary>
        new public IEnumerable<IParseError> Errors
        {
            get
            {
                return base.Errors.Concat(SemanticErrors).Concat(Warnings);
            }
        }

        public IEnumerable<IParseError> SyntaxErrors
        {
            get
            {
                return base.Errors;
            }
        }

        /// <summary>
        /// Set by CreateParseData when the analyzer returns null; the data then carries only syntax
        /// results and any symbols built before analysis.
        /// </summary>
        internal bool SemanticAnalysisFailed { get; set; }
        public Dictionary<string, RapidSymbol> Symbols { get; private set; }
        public string ModuleSymbolName { get; internal set; }
        internal List<IParseError> SemanticErrors { get; private set; }
        internal List<IParseError> Warnings { get; private set; }
        public Dictionary<IAstNode, RapidSymbol> AstNodeToSymbolMap { get; private set; }
        public Dictionary<RapidSymbol, IAstNode> SymbolToAstNodeMap { get; private set; }
        public Dictionary<string, IAstNode> SymbolUrlToAstNameNodeMap { get; private set; }
        public RapidDomDocument DomDocument { get; internal set; }

        public bool SemanticUpdateOnly { get; set; }

        /// <summary>
        /// This task will turn into semantic parse job for hidden symbols, run
        /// once parsing is finished
        /// </summary>
        public Task<RapidParseData> PendingHiddenSymbolsTask { get; set; }

        public T FindSymbolFromAstNode<T>(IAstNode node) where T : class
        {
            RapidSymbol symbol = null;
            // TryGetValue leaves symbol null on a miss. The result is null both when the node has
            // no symbol and when the symbol is not a T.
            AstNodeToSymbolMap.TryGetValue(node, out symbol);
            return symbol as T;
        }
    }

    public partial class RapidParser : LLParserBase
    {
        #region Constructors
        public RapidParser() : base(new RapidGrammar())
        {
        }
        #endregion

        // Starts parse of module text.
        public static Task<RapidParseData> ParseModuleText(string text)
        {
            // A new GUID per call gives every request its own key, even for identical text.
            string key = Guid.NewGuid().ToString();
            var reader = new StringTextBufferReader(text);
            var parser = new RapidParser();
            var parseTarget = new RapidParseTarget();

            var request = new ParseRequest(key, reader, parser, parseTarget);
            // With no ambient dispatcher, the parse runs on the calling thread, and the returned
            // task is already completed.
            if (AmbientParseRequestDispatcherProvider.Dispatcher != null)
                AmbientParseRequestDispatcherProvider.Dispatcher.QueueRequest(request);
            else
                parseTarget.NotifyParseComplete(request, parser.Parse(request));

            return parseTarget.CompletionTask;
        }

        #region CreateTokenReader
        public override ITokenReader CreateTokenReader(ITextBufferReader reader)
        {
            // Each token reader gets its own RapidLexer instance.
            return new RapidParserTokenReader(reader, new RapidLexer());
        }
        #endregion

        #region CreateParseData
        protected override IParseData CreateParseData(IParseRequest request, IParserState state)
        {
            RapidParseData parseData = new RapidParseData();

            InitializeParseData(parseData, state);

            // Semantic work needs a snapshot, a task context on its document and a non-null AST.
            // If any is missing, plain syntax data is returned and SemanticAnalysisFailed stays
            // false.
            if (state.Snapshot != null)
            {
                RapidTaskContext rapidTaskContext = state.Snapshot.Document.RapidTaskContext();
                if (rapidTaskContext != null && parseData.Ast != null)
                {
                    RapidParserSymbolSource symbolSource = new RapidParserSymbolSource(
                        parseData, rapidTaskContext.TaskUrl, state, (ICodeDocument)state.Snapshot.Document);
                    // The symbol source is built over parseData before the analyzer is created
                    // over that same parseData.
                    symbolSource.Build();

                    RapidSemanticAnalyzer analyzer = new RapidSemanticAnalyzer(parseData, rapidTaskContext, (ICodeDocument)state.Snapshot.Document);
                    
                    // On success the analyzer's result replaces parseData entirely, so the object
                    // returned is not the one InitializeParseData filled.
                    RapidParseData newData = analyzer.PerformSemanticAnalysis();
                    if (newData != null)
                    {
                        parseData = newData;
                    } 
                    else
                    {
                        parseData.SemanticAnalysisFailed = true;
                    }
                }
            }

            return parseData;
        }
        #endregion
    }

    public class RapidParserTokenReader : MergableTokenReader
    {
        #region Constructors
        public RapidParserTokenReader(ITextBufferReader reader, IMergableLexer lexer) : base(reader, lexer)
        {
        }
        #endregion

        #region GetNextToken
        protected override IToken GetNextToken()
        {
            // Skip whitespace, newlines, headers and comments
            IToken token;
            // IsAtEnd is tested only after each read. Once it is true, the last token read is
            // returned as is, whatever its kind, so a trailing comment or line break can still
            // come out.
            for (token = base.GetNextToken(); (!IsAtEnd); token = base.GetNextToken())
            {
                if (token.Id == RapidTokenId.Whitespace ||
                    token.Id == RapidTokenId.LineTerminator ||
                    token.Id == RapidTokenId.Header ||
                    token.Id == RapidTokenId.Comment)
                {
                    continue;
                }
                else
                {
                    return token;
                }
            }
            return token;
        }
        #endregion
    }
}
