using ActiproSoftware.Text;
using ActiproSoftware.Text.Parsing;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace RobotStudio.Services.Rapid.Language
{
    /// <summary>
    /// Base of every DOM node. An element built by the analyzer refers to its document and AST node;
    /// an element built by hand (e.g. a custom expression from text) has neither.
    /// </summary>
    public abstract class RapidDomElement
    {
        protected RapidDomElement(RapidDomDocument doc, IAstNode node)
        {
            this.DomDocument = doc;
            this.AstNode = node;
        }

        public RapidDomDocument DomDocument { get; private set; }
        public IAstNode AstNode { get; private set; }

        public virtual string Name { get { return null; } }

        public virtual IEnumerable<RapidDomElement> GetChildren()
        {
            yield break;
        }

        /// <summary>
        /// The element is named after the class without the "RapidDom" prefix.
        /// </summary>
        public XElement ToXml()
        {
            var name = this.GetType().Name;
            var elem = new XElement(name.StartsWith("RapidDom", StringComparison.Ordinal) ? name.Substring("RapidDom".Length) : name);
            ToXmlCore(elem);
            return elem;
        }

        protected virtual void ToXmlCore(XElement elem)
        {
        }

        /// <summary>
        /// The source text of the element, or "" when it has no AST node.
        /// </summary>
        public override string ToString()
        {
            if (this.AstNode == null)
                return "";
            return this.DomDocument.Snapshot.GetSubstring(this.AstNode.StartOffset.Value, this.AstNode.Length);
        }

        /// <summary>
        /// The text for insertion at a line start: every line loses the indentation of the line the
        /// element started on (as far as it has it) and gets indent instead; empty lines stay empty,
        /// and the result ends in "\n".
        /// </summary>
        public string ToString(string indent)
        {
            var oldIndent = GetLineIndent();
            var sb = new StringBuilder();
            foreach (var rawLine in ToString().TrimEnd('\r', '\n').Split('\n'))
            {
                var line = rawLine.TrimEnd('\r');
                int n = 0;
                while (n < line.Length && n < oldIndent.Length && line[n] == oldIndent[n])
                    n++;
                if (n < line.Length)
                    sb.Append(indent).Append(line, n, line.Length - n);
                sb.Append('\n');
            }
            return sb.ToString();
        }

        // Leading blanks of the source line the element starts on ("" without an AST node).
        private string GetLineIndent()
        {
            if (this.AstNode == null)
                return "";
            var snapshot = this.DomDocument.Snapshot;
            int start = this.AstNode.StartOffset.Value;
            int column = snapshot.OffsetToPosition(start).Character;
            var prefix = snapshot.GetSubstring(start - column, column);
            int n = 0;
            while (n < prefix.Length && (prefix[n] == ' ' || prefix[n] == '\t'))
                n++;
            return prefix.Substring(0, n);
        }

        /// <summary>
        /// Flattens single elements and collections into one child sequence, skipping nulls.
        /// </summary>
        protected static IEnumerable<RapidDomElement> Children(params object[] parts)
        {
            foreach (var part in parts)
            {
                if (part is RapidDomElement)
                    yield return (RapidDomElement)part;
                else if (part is IEnumerable<RapidDomElement>)
                {
                    foreach (var elem in (IEnumerable<RapidDomElement>)part)
                    {
                        if (elem != null)
                            yield return elem;
                    }
                }
            }
        }

        protected static IAstNode ChildAt(IAstNode node, int index)
        {
            return node != null && node.Children.Count > index ? node.Children[index] : null;
        }
    }

    /// <summary>
    /// An element that has a value of a data type.
    /// </summary>
    public abstract class RapidDomExpression : RapidDomElement
    {
        protected RapidDomExpression(RapidDomDocument doc, IAstNode node, RapidDomDataType dataType)
            : base(doc, node)
        {
            this.DataType = dataType;
        }

        public RapidDomDataType DataType { get; private set; }

        public virtual bool IsSimple { get { return false; } }

        protected override void ToXmlCore(XElement elem)
        {
            if (this.DataType is not null)
                elem.Add(new XAttribute("dataType", this.DataType.DisplayName));
        }
    }

    public abstract class RapidDomStatement : RapidDomElement
    {
        protected RapidDomStatement(RapidDomDocument doc, IAstNode node)
            : base(doc, node)
        {
        }
    }

    /// <summary>
    /// A named declaration. NameElement covers the name leaf (it ends the declaration header) and
    /// registers the symbol at that offset; it is null when there is no name node or no symbol.
    /// </summary>
    public abstract class RapidDomDeclaration : RapidDomElement
    {
        protected RapidDomDeclaration(RapidDomDocument doc, IAstNode node, RapidSymbol symbol, IAstNode nameNode)
            : base(doc, node)
        {
            this.Symbol = symbol;
            if (symbol != null && nameNode != null)
                this.NameElement = new RapidDomIdentifierElement(doc, nameNode, symbol);
        }

        public RapidSymbol Symbol { get; private set; }
        public RapidDomElement NameElement { get; private set; }

        public override string Name { get { return this.Symbol?.Name; } }

        public override IEnumerable<RapidDomElement> GetChildren()
        {
            return Children(this.NameElement);
        }

        protected override void ToXmlCore(XElement elem)
        {
            if (this.Symbol != null)
                elem.Add(new XAttribute("symbol", this.Symbol.Url));
        }
    }

    public abstract class RapidDomTypeDefinition : RapidDomDeclaration
    {
        protected RapidDomTypeDefinition(RapidDomDocument doc, IAstNode node, RapidSymbol symbol, IAstNode nameNode)
            : base(doc, node, symbol, nameNode)
        {
        }
    }

    public interface IRapidDomCollection
    {
        RapidDomElement Parent { get; }
        IAstNode AstNode { get; }
    }

    /// <summary>
    /// An ordered list of child elements owned by Parent. AstNode is the list node in the source
    /// (null when the list has none). Add throws once the document is frozen.
    /// </summary>
    public class RapidDomCollection<T> : IRapidDomCollection, IEnumerable<T> where T : RapidDomElement
    {
        private readonly List<T> _items = new List<T>();

        public RapidDomCollection(RapidDomElement parent)
        {
            this.Parent = parent;
        }

        public RapidDomElement Parent { get; private set; }
        public IAstNode AstNode { get; set; }

        public void Add(T item)
        {
            var doc = this.Parent?.DomDocument;
            if (doc != null && doc.IsFrozen)
                throw new InvalidOperationException("The DOM document is frozen.");
            _items.Add(item);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// The DOM of one analysed module. Freeze makes the collections and the identifier map read-only,
    /// so the finished DOM can be shared between threads.
    /// </summary>
    public class RapidDomDocument
    {
        public RapidDomDocument()
        {
            this.IdentifierSymbolMap = new Dictionary<int, RapidSymbol>();
        }

        public RapidDomModule Module { get; set; }
        public ITextSnapshot Snapshot { get; set; }

        /// <summary>
        /// Start offset of each resolved identifier to its symbol.
        /// </summary>
        public IDictionary<int, RapidSymbol> IdentifierSymbolMap { get; private set; }

        internal bool IsFrozen { get; private set; }

        public void Freeze()
        {
            if (this.IsFrozen)
                return;
            this.IsFrozen = true;
            this.IdentifierSymbolMap = new ReadOnlyDictionary<int, RapidSymbol>(this.IdentifierSymbolMap);
        }
    }

    /// <summary>
    /// A data type with array dimensions. Symbol may be null when the type is unknown. Equality is
    /// the same Symbol reference and the same NumDimensions; against a RapidSymbolDataType, the
    /// type must be scalar and have that symbol.
    /// </summary>
    public class RapidDomDataType
    {
        public RapidDomDataType(RapidSymbolDataType symbol, int numDimensions)
        {
            this.Symbol = symbol;
            this.NumDimensions = numDimensions;
        }

        public RapidSymbolDataType Symbol { get; private set; }
        public int NumDimensions { get; private set; }

        public string Name { get { return this.Symbol?.Name; } }

        /// <summary>
        /// The name with one "*" per dimension, e.g. "num{*,*}"; never null.
        /// </summary>
        public string DisplayName
        {
            get
            {
                var name = this.Name ?? "";
                if (this.NumDimensions <= 0)
                    return name;
                return name + "{" + string.Join(",", Enumerable.Repeat("*", this.NumDimensions)) + "}";
            }
        }

        public RapidDomDataType ReduceDimension()
        {
            return new RapidDomDataType(this.Symbol, this.NumDimensions - 1);
        }

        public static bool operator ==(RapidDomDataType a, RapidDomDataType b)
        {
            if (ReferenceEquals(a, b))
                return true;
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
                return false;
            return ReferenceEquals(a.Symbol, b.Symbol) && a.NumDimensions == b.NumDimensions;
        }

        public static bool operator !=(RapidDomDataType a, RapidDomDataType b)
        {
            return !(a == b);
        }

        public static bool operator ==(RapidDomDataType a, RapidSymbolDataType b)
        {
            if (ReferenceEquals(a, null))
                return ReferenceEquals(b, null);
            return a.NumDimensions == 0 && ReferenceEquals(a.Symbol, b);
        }

        public static bool operator !=(RapidDomDataType a, RapidSymbolDataType b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return this == obj as RapidDomDataType;
        }

        public override int GetHashCode()
        {
            return (this.Symbol == null ? 0 : this.Symbol.GetHashCode()) ^ this.NumDimensions;
        }
    }

    public enum RapidDomArgumentType
    {
        Required,
        Optional,
        Placeholder,
    }
}
