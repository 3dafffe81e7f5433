// Stand-in for the text framework (not the real library): text model values, document/snapshot interfaces, utilities.
using System;
using System.Collections.Generic;
using System.Text;
using ActiproSoftware.Text.Implementation;
using ActiproSoftware.Text.Lexing;
using ActiproSoftware.Text.Parsing;
using ActiproSoftware.Text.Utility;

namespace ActiproSoftware.Text
{
    // 0-based line and character.
    public struct TextPosition
    {
        public TextPosition(int line, int character)
        {
            Line = line;
            Character = character;
        }

        public int Line { get; }
        public int Character { get; }

        public override string ToString()
        {
            return "(" + Line + "," + Character + ")";
        }
    }

    public struct TextPositionRange
    {
        public TextPositionRange(TextPosition start, TextPosition end)
        {
            StartPosition = start;
            EndPosition = end;
        }

        public TextPosition StartPosition { get; }
        public TextPosition EndPosition { get; }
    }

    // [StartOffset, EndOffset), EndOffset exclusive.
    public struct TextRange
    {
        public TextRange(int offset) : this(offset, offset)
        {
        }

        public TextRange(int startOffset, int endOffset)
        {
            StartOffset = startOffset;
            EndOffset = endOffset;
        }

        public int StartOffset { get; }
        public int EndOffset { get; }
        public int Length { get { return EndOffset - StartOffset; } }
        public bool IsZeroLength { get { return StartOffset == EndOffset; } }
    }

    public enum TextOffsetTrackingMode { Default }

    public enum LineTerminator { Newline, CarriageReturnNewline }

    /// <summary>
    /// Only Typing is defined in this stub, while the library's enumeration has many more kinds of
    /// change.
    /// </summary>
    public enum TextChangeTypes { Typing }

    public struct TextSnapshotOffset
    {
        public TextSnapshotOffset(ITextSnapshot snapshot, int offset)
        {
            Snapshot = snapshot;
            Offset = offset;
        }

        public ITextSnapshot Snapshot { get; }
        public int Offset { get; }
        public TextPosition Position { get { return Snapshot.OffsetToPosition(Offset); } }

        // Moves the offset through the document's change history (forwards or backwards). An offset inside a
        // replaced range goes to the start of the change; an insertion exactly at the offset pushes it past the
        // inserted text.
        public TextSnapshotOffset TranslateTo(ITextSnapshot snapshot, TextOffsetTrackingMode mode)
        {
            if (ReferenceEquals(snapshot, Snapshot))
                return this;
            var from = Snapshot as TextSnapshot;
            var to = snapshot as TextSnapshot;
            if (from == null || to == null || from.Document != to.Document)
                throw new ArgumentException("The snapshots do not belong to the same document.");
            return new TextSnapshotOffset(snapshot, ((CodeDocument)from.Document).TranslateOffset(Offset, from.Version, to.Version));
        }
    }

    public interface IClassificationType
    {
        string Key { get; }
    }

    /// <summary>
    /// Empty in this stub, unlike the library's language interface, which has many members.
    /// </summary>
    public interface ISyntaxLanguage
    {
    }

    public interface ITextBufferReader
    {
        int Offset { get; }
        bool IsAtEnd { get; }
        char Read();
        char Peek();
        char Peek(int distance);
        char ReadReverse();
        void ReadThrough(char ch);
        string GetSubstring(int offset, int length);
    }

    public interface ITextDocument
    {
        ITextSnapshot CurrentSnapshot { get; }
        bool AutoConvertTabsToSpaces { get; }
        int TabSize { get; }
        PropertyDictionary Properties { get; }
        ITextChange CreateTextChange(TextChangeTypes type, TextChangeOptions options);
        void SetText(string text);
        void LoadFile(string path, Encoding encoding);
    }

    public interface ICodeDocument : ITextDocument
    {
        ISyntaxLanguage Language { get; set; }
        IParseData ParseData { get; set; }
        event EventHandler<ParseDataPropertyChangedEventArgs> ParseDataChanged;
    }

    // Immutable; text is stored with '\n' line ends.
    public interface ITextSnapshot
    {
        ITextDocument Document { get; }
        int Version { get; }
        TextRange TextRange { get; }
        string GetText(LineTerminator lineTerminator);
        string GetSubstring(int offset, int length);
        TextPosition OffsetToPosition(int offset);
        int PositionToOffset(TextPosition position);
        ITextSnapshotReader GetReader(int offset);
    }

    // Walks the tokens the document language's lexer produces over a snapshot (all of them, incl. whitespace).
    public interface ITextSnapshotReader
    {
        int Offset { get; set; }
        IToken Token { get; }
        bool GoToNextToken();
        bool GoToPreviousToken();
        bool GoToNextTokenWithId(int tokenId);
        bool GoToPreviousTokenWithId(int tokenId);
        IToken ReadTokenReverse();
    }

    // A set of replacements in the coordinates of the snapshot it was created on; Apply() makes the new snapshot.
    public interface ITextChange
    {
        void ReplaceText(int offset, int length, string text);
        ITextSnapshot Apply();
    }
}

namespace ActiproSoftware.Text.Implementation
{
    public class TextChangeOptions
    {
        public object CustomData { get; set; }
    }

    public class ClassificationType : IClassificationType
    {
        public ClassificationType(string key)
        {
            Key = key;
        }

        public string Key { get; }
    }

    public class StringTextBufferReader : ITextBufferReader
    {
        private readonly string _text;
        private int _offset;

        public StringTextBufferReader(string text)
        {
            _text = text ?? string.Empty;
        }

        public int Offset { get { return _offset; } }
        public bool IsAtEnd { get { return _offset >= _text.Length; } }

        // '\0' at the end, without advancing.
        public char Read()
        {
            return IsAtEnd ? '\0' : _text[_offset++];
        }

        public char Peek()
        {
            return Peek(1);
        }

        // 1-based: Peek(1) is the next character.
        public char Peek(int distance)
        {
            int i = _offset + distance - 1;
            return i >= 0 && i < _text.Length ? _text[i] : '\0';
        }

        public char ReadReverse()
        {
            return _offset > 0 ? _text[--_offset] : '\0';
        }

        public void ReadThrough(char ch)
        {
            while (!IsAtEnd && Read() != ch)
            {
            }
        }

        public string GetSubstring(int offset, int length)
        {
            offset = Math.Max(0, Math.Min(offset, _text.Length));
            return _text.Substring(offset, Math.Max(0, Math.Min(length, _text.Length - offset)));
        }
    }
}

namespace ActiproSoftware.Text.Utility
{
    // Thread-safe key/object bag; a missing key reads as null.
    public class PropertyDictionary
    {
        public delegate T Creator<T>();

        private readonly Dictionary<object, object> _items = new Dictionary<object, object>();

        public object this[object key]
        {
            get { lock (_items) { object v; return _items.TryGetValue(key, out v) ? v : null; } }
            set { lock (_items) { _items[key] = value; } }
        }

        public bool Remove(object key)
        {
            lock (_items) { return _items.Remove(key); }
        }

        public T GetOrCreateSingleton<T>(object key, Creator<T> creator)
        {
            lock (_items)
            {
                object v;
                if (!_items.TryGetValue(key, out v))
                {
                    v = creator();
                    _items[key] = v;
                }
                return (T)v;
            }
        }
    }

    public static class StringHelper
    {
        public static string GetIndentText(bool autoConvertTabsToSpaces, int tabSize, int columns)
        {
            if (autoConvertTabsToSpaces || tabSize <= 0)
                return new string(' ', columns);
            return new string('\t', columns / tabSize) + new string(' ', columns % tabSize);
        }
    }
}
