// Stand-in for the text framework (not the real library): code document, snapshots, text changes, snapshot reader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using ActiproSoftware.Text.Lexing;
using ActiproSoftware.Text.Parsing;
using ActiproSoftware.Text.Parsing.Implementation;
using ActiproSoftware.Text.Tagging;
using ActiproSoftware.Text.Utility;

namespace ActiproSoftware.Text.Implementation
{
    public class SyntaxLanguage : ISyntaxLanguage
    {
        public SyntaxLanguage(IMergableLexer lexer, IParser parser, ICodeDocumentTaggerProvider taggerProvider)
        {
            Lexer = lexer;
            Parser = parser;
            TaggerProvider = taggerProvider;
        }

        public IMergableLexer Lexer { get; }
        public IParser Parser { get; }
        public ICodeDocumentTaggerProvider TaggerProvider { get; }
    }

    // Holds a versioned, immutable snapshot per text change. After each change (SetText, LoadFile, an applied
    // ITextChange) the new snapshot is parsed with the SyntaxLanguage's parser: through the ambient dispatcher
    // when one is set, else synchronously. A result for a snapshot older than the last result is dropped.
    public class CodeDocument : ICodeDocument, IParseTarget
    {
        // One replacement: Length characters at Offset became NewLength characters.
        private struct Edit
        {
            public int Offset, Length, NewLength;

            public int Map(int p)
            {
                return p < Offset ? p : p >= Offset + Length ? p + NewLength - Length : Offset;
            }
        }

        private readonly object _sync = new object();
        private readonly List<Edit[]> _history = new List<Edit[]> { new Edit[0] };
        private readonly Guid _id = Guid.NewGuid();
        private TextSnapshot _current;
        private IParseData _parseData;
        private int _parsedVersion = -1;

        public CodeDocument()
        {
            _current = new TextSnapshot(this, 0, string.Empty);
        }

        public ITextSnapshot CurrentSnapshot { get { return _current; } }
        public bool AutoConvertTabsToSpaces { get; set; }
        public int TabSize { get; set; } = 4;
        public PropertyDictionary Properties { get; } = new PropertyDictionary();
        public ISyntaxLanguage Language { get; set; }

        public IParseData ParseData
        {
            get { return _parseData; }
            set
            {
                _parseData = value;
                RaiseParseDataChanged(value);
            }
        }

        public event EventHandler<ParseDataPropertyChangedEventArgs> ParseDataChanged;

        /// <summary>
        /// The type and options arguments are ignored in this stub, unlike the library, whose text
        /// change carries the type and options it was created with.
        /// </summary>
        public ITextChange CreateTextChange(TextChangeTypes type, TextChangeOptions options)
        {
            return new TextChange(this, _current);
        }

        // Recorded in the history as one replacement between the common prefix and suffix.
        public void SetText(string text)
        {
            text = Normalize(text);
            TextSnapshot snapshot;
            lock (_sync)
            {
                string old = _current.Text;
                int prefix = 0, suffix = 0;
                while (prefix < old.Length && prefix < text.Length && old[prefix] == text[prefix])
                    prefix++;
                while (suffix < old.Length - prefix && suffix < text.Length - prefix && old[old.Length - suffix - 1] == text[text.Length - suffix - 1])
                    suffix++;
                snapshot = Commit(text, new[] { new Edit { Offset = prefix, Length = old.Length - prefix - suffix, NewLength = text.Length - prefix - suffix } });
            }
            Reparse(snapshot);
        }

        public void LoadFile(string path, Encoding encoding)
        {
            SetText(File.ReadAllText(path, encoding));
        }

        internal ITextSnapshot ApplyChange(TextSnapshot baseSnapshot, List<Tuple<int, int, string>> replacements)
        {
            TextSnapshot snapshot;
            lock (_sync)
            {
                if (baseSnapshot != _current)
                    throw new InvalidOperationException("The text change was made on a snapshot that is no longer current.");
                // Applied from the highest offset down, so every replacement keeps the base snapshot's coordinates.
                var edits = new List<Edit>();
                var sb = new StringBuilder(_current.Text);
                foreach (var r in replacements.OrderByDescending(r => r.Item1))
                {
                    string text = Normalize(r.Item3);
                    sb.Remove(r.Item1, r.Item2).Insert(r.Item1, text);
                    edits.Add(new Edit { Offset = r.Item1, Length = r.Item2, NewLength = text.Length });
                }
                snapshot = Commit(sb.ToString(), edits.ToArray());
            }
            Reparse(snapshot);
            return snapshot;
        }

        internal int TranslateOffset(int offset, int fromVersion, int toVersion)
        {
            lock (_sync)
            {
                for (int v = fromVersion + 1; v <= toVersion; v++)
                    foreach (var e in _history[v])
                        offset = e.Map(offset);
                for (int v = fromVersion; v > toVersion; v--)
                    foreach (var e in _history[v].Reverse())
                        offset = new Edit { Offset = e.Offset, Length = e.NewLength, NewLength = e.Length }.Map(offset);
            }
            return offset;
        }

        private static string Normalize(string text)
        {
            return (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n');
        }

        private TextSnapshot Commit(string text, Edit[] edits)
        {
            _history.Add(edits);
            _current = new TextSnapshot(this, _history.Count - 1, text);
            return _current;
        }

        private void Reparse(TextSnapshot snapshot)
        {
            var language = Language as SyntaxLanguage;
            if (language == null || language.Parser == null)
                return;
            var request = new ParseRequest(_id.ToString(), snapshot, language.Parser, this);
            var dispatcher = AmbientParseRequestDispatcherProvider.Dispatcher;
            if (dispatcher != null)
                dispatcher.QueueRequest(request);
            else
                ((IParseTarget)this).NotifyParseComplete(request, language.Parser.Parse(request));
        }

        private void RaiseParseDataChanged(IParseData value)
        {
            var handler = ParseDataChanged;
            if (handler != null)
                handler(this, new ParseDataPropertyChangedEventArgs(value));
        }

        Guid IParseTarget.UniqueId { get { return _id; } }

        void IParseTarget.NotifyParseComplete(IParseRequest request, IParseData result)
        {
            lock (_sync)
            {
                if (request.Snapshot.Version < _parsedVersion)
                    return;
                _parsedVersion = request.Snapshot.Version;
                _parseData = result;
            }
            RaiseParseDataChanged(result);
        }
    }

    internal sealed class TextChange : ITextChange
    {
        private readonly CodeDocument _document;
        private readonly TextSnapshot _snapshot;
        private readonly List<Tuple<int, int, string>> _replacements = new List<Tuple<int, int, string>>();

        public TextChange(CodeDocument document, TextSnapshot snapshot)
        {
            _document = document;
            _snapshot = snapshot;
        }

        public void ReplaceText(int offset, int length, string text)
        {
            if (offset < 0 || length < 0 || offset + length > _snapshot.Text.Length)
                throw new ArgumentOutOfRangeException(nameof(offset));
            _replacements.Add(Tuple.Create(offset, length, text));
        }

        public ITextSnapshot Apply()
        {
            return _document.ApplyChange(_snapshot, _replacements);
        }
    }

    internal sealed class TextSnapshot : ITextSnapshot
    {
        private readonly CodeDocument _document;
        private readonly int[] _lineStarts;
        private IToken[] _tokens;

        public TextSnapshot(CodeDocument document, int version, string text)
        {
            _document = document;
            Version = version;
            Text = text;
            var starts = new List<int> { 0 };
            for (int i = 0; i < text.Length; i++)
                if (text[i] == '\n')
                    starts.Add(i + 1);
            _lineStarts = starts.ToArray();
        }

        public ITextDocument Document { get { return _document; } }
        public int Version { get; }
        public string Text { get; }
        public TextRange TextRange { get { return new TextRange(0, Text.Length); } }

        public string GetText(LineTerminator lineTerminator)
        {
            return lineTerminator == LineTerminator.CarriageReturnNewline ? Text.Replace("\n", "\r\n") : Text;
        }

        public string GetSubstring(int offset, int length)
        {
            return Text.Substring(offset, length);
        }

        public TextPosition OffsetToPosition(int offset)
        {
            if (offset < 0 || offset > Text.Length)
                throw new ArgumentOutOfRangeException(nameof(offset));
            int line = Array.BinarySearch(_lineStarts, offset);
            if (line < 0)
                line = ~line - 1;
            return new TextPosition(line, offset - _lineStarts[line]);
        }

        // A character past the end of its line is clamped to the line end; a line out of range throws.
        public int PositionToOffset(TextPosition position)
        {
            if (position.Line < 0 || position.Line >= _lineStarts.Length)
                throw new ArgumentOutOfRangeException(nameof(position));
            int start = _lineStarts[position.Line];
            int end = position.Line + 1 < _lineStarts.Length ? _lineStarts[position.Line + 1] - 1 : Text.Length;
            return start + Math.Max(0, Math.Min(position.Character, end - start));
        }

        public ITextSnapshotReader GetReader(int offset)
        {
            return new SnapshotReader(Tokens, Text.Length) { Offset = offset };
        }

        // Every token the document language's lexer produces over the whole text (none without a SyntaxLanguage).
        internal IToken[] Tokens
        {
            get
            {
                return LazyInitializer.EnsureInitialized(ref _tokens, () =>
                {
                    var language = _document.Language as SyntaxLanguage;
                    var tokens = new List<IToken>();
                    if (language != null && language.Lexer != null)
                    {
                        var reader = new MergableTokenReader(new StringTextBufferReader(Text), language.Lexer);
                        for (var t = reader.Read(); t != null; t = reader.Read())
                            tokens.Add(t);
                    }
                    return tokens.ToArray();
                });
            }
        }
    }

    internal sealed class SnapshotReader : ITextSnapshotReader
    {
        private readonly IToken[] _tokens;
        private readonly int _length;
        private int _offset, _index;

        public SnapshotReader(IToken[] tokens, int length)
        {
            _tokens = tokens;
            _length = length;
        }

        public int Offset
        {
            get { return _offset; }
            set
            {
                _offset = Math.Max(0, Math.Min(value, _length));
                _index = IndexAt(_offset);
            }
        }

        // Null at or after the end of the text.
        public IToken Token { get { return _index < _tokens.Length ? _tokens[_index] : null; } }

        public bool GoToNextToken()
        {
            return _index + 1 < _tokens.Length && MoveTo(_index + 1);
        }

        public bool GoToPreviousToken()
        {
            return _index > 0 && MoveTo(_index - 1);
        }

        public bool GoToNextTokenWithId(int tokenId)
        {
            for (int i = _index + 1; i < _tokens.Length; i++)
                if (_tokens[i].Id == tokenId)
                    return MoveTo(i);
            return false;
        }

        public bool GoToPreviousTokenWithId(int tokenId)
        {
            for (int i = Math.Min(_index, _tokens.Length) - 1; i >= 0; i--)
                if (_tokens[i].Id == tokenId)
                    return MoveTo(i);
            return false;
        }

        // The token holding the character before Offset; moves to its start. Null at offset 0.
        public IToken ReadTokenReverse()
        {
            if (_offset == 0)
                return null;
            int i = IndexAt(_offset - 1);
            if (i >= _tokens.Length)
                return null;
            MoveTo(i);
            return _tokens[i];
        }

        private bool MoveTo(int index)
        {
            _index = index;
            _offset = _tokens[index].StartOffset;
            return true;
        }

        private int IndexAt(int offset)
        {
            int lo = 0, hi = _tokens.Length - 1;
            while (lo <= hi)
            {
                int mid = (lo + hi) / 2;
                if (_tokens[mid].EndOffset <= offset)
                    lo = mid + 1;
                else if (_tokens[mid].StartOffset > offset)
                    hi = mid - 1;
                else
                    return mid;
            }
            return _tokens.Length;
        }
    }
}
