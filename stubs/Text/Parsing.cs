// Stand-in for the text framework (not the real library): AST, parse requests, dispatcher and LL parser bases.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using ActiproSoftware.Text.Implementation;
using ActiproSoftware.Text.Lexing;
using ActiproSoftware.Text.Parsing.LLParser;

namespace ActiproSoftware.Text.Parsing
{
    public interface IAstNode
    {
        string Value { get; }
        IList<IAstNode> Children { get; }
        bool HasChildren { get; }
        IAstNode Parent { get; }
        int? StartOffset { get; }
        int? EndOffset { get; }   // exclusive
        int Length { get; }
    }

    public class AstNode : IAstNode
    {
        private readonly List<IAstNode> _children = new List<IAstNode>();

        public AstNode(string value)
        {
            Value = value;
        }

        public string Value { get; set; }
        public IList<IAstNode> Children { get { return _children; } }
        public bool HasChildren { get { return _children.Count > 0; } }
        public IAstNode Parent { get; private set; }
        public int? StartOffset { get; set; }
        public int? EndOffset { get; set; }
        public int Length { get { return StartOffset.HasValue && EndOffset.HasValue ? EndOffset.Value - StartOffset.Value : 0; } }

        public void AddChild(IAstNode child)
        {
            _children.Add(child);
            var node = child as AstNode;
            if (node != null)
                node.Parent = this;
        }
    }

    public interface IParseData
    {
    }

    public interface IParseTarget
    {
        Guid UniqueId { get; }
        void NotifyParseComplete(IParseRequest request, IParseData result);
    }

    public interface IParser
    {
        IParseData Parse(IParseRequest request);
    }

    public interface IParseRequest
    {
        string ParseHashKey { get; }
        ITextBufferReader TextBufferReader { get; }
        ITextSnapshot Snapshot { get; }
        IParser Parser { get; }
        IParseTarget Target { get; }
    }

    public interface IParseRequestDispatcher
    {
        void QueueRequest(IParseRequest request);
    }

    public static class AmbientParseRequestDispatcherProvider
    {
        public static IParseRequestDispatcher Dispatcher { get; set; }
    }

    public enum ParseErrorLevel { Error, Warning }

    public interface IParseError
    {
        IClassificationType ClassificationType { get; }
        string Description { get; }
        ParseErrorLevel Level { get; }
        TextPositionRange PositionRange { get; }
    }

    public interface IParseErrorProvider
    {
        IEnumerable<IParseError> Errors { get; }
    }

    public class ParseDataPropertyChangedEventArgs : EventArgs
    {
        public ParseDataPropertyChangedEventArgs(IParseData newValue)
        {
            NewValue = newValue;
        }

        public IParseData NewValue { get; }
    }
}

namespace ActiproSoftware.Text.Parsing.Implementation
{
    public class ParseRequest : IParseRequest
    {
        public ParseRequest(string parseHashKey, ITextBufferReader textBufferReader, IParser parser, IParseTarget target)
        {
            ParseHashKey = parseHashKey;
            TextBufferReader = textBufferReader;
            Parser = parser;
            Target = target;
        }

        public ParseRequest(string parseHashKey, ITextSnapshot snapshot, IParser parser, IParseTarget target)
        {
            ParseHashKey = parseHashKey;
            Snapshot = snapshot;
            Parser = parser;
            Target = target;
        }

        public string ParseHashKey { get; }
        public ITextBufferReader TextBufferReader { get; }
        public ITextSnapshot Snapshot { get; }
        public IParser Parser { get; }
        public IParseTarget Target { get; }
    }

    // Parses each request on the thread pool, one at a time in queue order, then notifies the request's target once with the result.
    // A parse that throws is traced and its target is not notified.
    public class ThreadedParseRequestDispatcher : IParseRequestDispatcher
    {
        private readonly object _sync = new object();
        private Task _last = Task.CompletedTask;

        /// <summary>
        /// Every queued request is parsed in turn in this stub, while the library's dispatcher
        /// drops a still-pending request once another with the same ParseHashKey is queued.
        /// </summary>
        public void QueueRequest(IParseRequest request)
        {
            lock (_sync)
                _last = _last.ContinueWith(_ =>
                {
                    try
                    {
                        IParseData result = request.Parser.Parse(request);
                        if (request.Target != null)
                            request.Target.NotifyParseComplete(request, result);
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceError("Parse request {0} failed: {1}", request.ParseHashKey, ex);
                    }
                }, TaskScheduler.Default);
        }
    }
}

namespace ActiproSoftware.Text.Parsing.LLParser
{
    public interface IParserState
    {
        ITextSnapshot Snapshot { get; }
        void ReportError(IParseError error);
    }
}

namespace ActiproSoftware.Text.Parsing.LLParser.Implementation
{
    public abstract class Grammar
    {
        public abstract IAstNode Parse(ITokenReader tokens, IParserState state);
    }

    internal sealed class ParserState : IParserState
    {
        public ParserState(ITextSnapshot snapshot)
        {
            Snapshot = snapshot;
        }

        public ITextSnapshot Snapshot { get; }
        public IAstNode Ast { get; set; }
        public List<IParseError> Errors { get; } = new List<IParseError>();

        public void ReportError(IParseError error)
        {
            Errors.Add(error);
        }
    }

    public class LLParseData : IParseData, IParseErrorProvider
    {
        public IAstNode Ast { get; internal set; }
        public ITextSnapshot Snapshot { get; internal set; }
        // The parser state's own error list: errors reported after InitializeParseData show up here too.
        public IEnumerable<IParseError> Errors { get; internal set; } = new IParseError[0];
    }

    public abstract class LLParserBase : IParser
    {
        private readonly Grammar _grammar;

        protected LLParserBase(Grammar grammar)
        {
            _grammar = grammar;
        }

        public IParseData Parse(IParseRequest request)
        {
            ITextBufferReader reader = request.TextBufferReader;
            if (reader == null)
            {
                if (request.Snapshot == null)
                    throw new ArgumentException("The request has neither a reader nor a snapshot.");
                reader = new StringTextBufferReader(request.Snapshot.GetText(LineTerminator.Newline));
            }
            var state = new ParserState(request.Snapshot);
            state.Ast = _grammar.Parse(CreateTokenReader(reader), state);
            return CreateParseData(request, state);
        }

        public abstract ITokenReader CreateTokenReader(ITextBufferReader reader);

        protected virtual IParseData CreateParseData(IParseRequest request, IParserState state)
        {
            var parseData = new LLParseData();
            InitializeParseData(parseData, state);
            return parseData;
        }

        protected void InitializeParseData(LLParseData parseData, IParserState state)
        {
            var s = (ParserState)state;
            parseData.Ast = s.Ast;
            parseData.Snapshot = s.Snapshot;
            parseData.Errors = s.Errors;
        }
    }
}
