// Stand-in for the text framework (not the real library): tokens, token reader and mergable lexer bases.
using System.Collections.Generic;
using ActiproSoftware.Text.Lexing.Implementation;
using ActiproSoftware.Text.RegularExpressions;

namespace ActiproSoftware.Text.Lexing
{
    public interface IToken
    {
        int Id { get; }
        int StartOffset { get; }
        int EndOffset { get; }   // exclusive
        string Text { get; }     // the token's source text
        TextPosition StartPosition { get; }
        TextPosition EndPosition { get; }
    }

    public interface ITokenReader
    {
        // The next token, or null at the end of the input.
        IToken Read();
    }

    public interface ILexicalState
    {
    }

    public interface IMergableLexer
    {
        ILexicalState DefaultLexicalState { get; }
        MergableLexerResult GetNextToken(ITextBufferReader reader, ILexicalState lexicalState);
    }

    internal sealed class LexedToken : IToken
    {
        public int Id { get; set; }
        public int StartOffset { get; set; }
        public int EndOffset { get; set; }
        public string Text { get; set; }
        public TextPosition StartPosition { get; set; }
        public TextPosition EndPosition { get; set; }
    }

    // Runs the lexer over the reader; text the lexer does not match becomes one-character tokens with id 0.
    // Positions are counted from the reader's start offset ('\n' starts a line).
    public class MergableTokenReader : ITokenReader
    {
        private readonly ITextBufferReader _reader;
        private readonly IMergableLexer _lexer;
        private int _scanned, _line, _lineStart;

        public MergableTokenReader(ITextBufferReader reader, IMergableLexer lexer)
        {
            _reader = reader;
            _lexer = lexer;
            _scanned = _lineStart = reader.Offset;
        }

        public bool IsAtEnd { get { return _reader.IsAtEnd; } }

        public IToken Read()
        {
            return GetNextToken();
        }

        protected virtual IToken GetNextToken()
        {
            if (_reader.IsAtEnd)
                return null;
            int start = _reader.Offset;
            var result = _lexer.GetNextToken(_reader, _lexer.DefaultLexicalState);
            int id = 0;
            if (result != null && result.MatchType == MergableLexerBase.MatchType.ExactMatch && _reader.Offset > start)
                id = result.LexerData.TokenId;
            else
            {
                while (_reader.Offset > start)
                    _reader.ReadReverse();
                _reader.Read();
            }
            var token = new LexedToken { Id = id, StartOffset = start, EndOffset = _reader.Offset };
            token.Text = _reader.GetSubstring(start, token.EndOffset - start);
            token.StartPosition = PositionOf(start);
            token.EndPosition = PositionOf(token.EndOffset);
            return token;
        }

        private TextPosition PositionOf(int offset)
        {
            if (offset > _scanned)
            {
                string s = _reader.GetSubstring(_scanned, offset - _scanned);
                for (int i = 0; i < s.Length; i++)
                {
                    if (s[i] == '\n')
                    {
                        _line++;
                        _lineStart = _scanned + i + 1;
                    }
                }
                _scanned = offset;
            }
            return new TextPosition(_line, offset - _lineStart);
        }
    }
}

namespace ActiproSoftware.Text.Lexing.Implementation
{
    public abstract class MergableLexerBase : IMergableLexer
    {
        // Nested so that it does not clash with System.IO.MatchType in files importing System.IO.
        public enum MatchType { NoMatch, ExactMatch }

        protected MergableLexerBase()
        {
        }

        protected ILexicalState DefaultLexicalStateCore { get; set; }

        public ILexicalState DefaultLexicalState { get { return DefaultLexicalStateCore; } }

        public abstract IEnumerable<ILexicalStateTransition> GetAllLexicalStateTransitions();

        public abstract MergableLexerResult GetNextToken(ITextBufferReader reader, ILexicalState lexicalState);
    }

    public class MergableLexerResult
    {
        public static readonly MergableLexerResult NoMatch = new MergableLexerResult(MergableLexerBase.MatchType.NoMatch, null);

        public MergableLexerResult(MergableLexerBase.MatchType matchType, LexicalStateTokenData lexerData)
        {
            MatchType = matchType;
            LexerData = lexerData;
        }

        public MergableLexerBase.MatchType MatchType { get; }
        public LexicalStateTokenData LexerData { get; }
    }

    public class LexicalStateTokenData
    {
        /// <summary>
        /// The lexicalState argument is dropped in this stub, so only TokenId is kept, while the
        /// library's token data also keeps the lexical state it was given.
        /// </summary>
        public LexicalStateTokenData(ILexicalState lexicalState, int tokenId)
        {
            TokenId = tokenId;
        }

        public int TokenId { get; }
    }

    public class LexicalStateCollection
    {
        private readonly List<ILexicalState> _states = new List<ILexicalState>();

        /// <summary>
        /// The lexer argument is ignored in this stub, whereas the library's collection belongs to
        /// the lexer passed in.
        /// </summary>
        public LexicalStateCollection(IMergableLexer lexer)
        {
        }

        public ILexicalState this[int index] { get { return _states[index]; } }

        public void Add(ILexicalState state)
        {
            _states.Add(state);
        }

        // Programmatic states have no transitions.
        public IEnumerable<ILexicalStateTransition> GetAllLexicalStateTransitions()
        {
            return new ILexicalStateTransition[0];
        }
    }

    public class ProgrammaticLexicalState : ILexicalState
    {
        /// <summary>
        /// Both id and key are discarded in this stub, so the state exposes neither, unlike the
        /// library's programmatic state, which keeps its id and key.
        /// </summary>
        public ProgrammaticLexicalState(int id, string key)
        {
        }
    }
}

namespace ActiproSoftware.Text.RegularExpressions
{
    public interface ILexicalStateTransition
    {
    }
}
