/*
 * Records edits to a parsed RAPID document as deferred actions and turns them into new source text
 * only when Apply runs. Apply replays the actions over a singly linked list of TextEditNode
 * objects. The list starts as one node spanning the original text. Each action splits nodes at
 * offsets into that text, inserts zero-length nodes that carry new text, or unlinks the nodes of a
 * removed span, and the surviving nodes are then joined in order. Offsets always refer to the
 * original text captured by the constructor, so every action is located against the unedited
 * document whatever ran before it. The shared per-run state lets later actions skip children of
 * elements that were already deleted or replaced, and refer to elements inserted earlier. The
 * static helpers reduce two full texts to the single changed span between their common prefix and
 * suffix.
 */
using ActiproSoftware.Text.Utility;
using RobotStudio.Services.Rapid.Language;
using System;
using System.Collections.Generic;

namespace RobotStudio.Services.Rapid
{
    public class RapidEditTransaction
    {
        /// <summary>
        /// The document whose snapshot supplies the original text and offsets. The head node _first
        /// is rebuilt on every Apply.
        /// </summary>
        private RapidDomDocument _document;
        private TextEditNode _first;
        private string _originalText;
        private string _indent;

        /// <summary>
        /// Queued edits run in the order they were added, and only inside Apply.
        /// </summary>
        private List<Action> _operations = new List<Action>();
        /// <summary>
        /// Per-run state, cleared by Apply. It holds the inserted node for each new element, the
        /// node after which the next append to a collection goes, and the nodes left out of the
        /// output: collection placeholders and inserted elements deleted later. It also holds every
        /// element removed so far, including the descendants of removed elements.
        /// </summary>
        private Dictionary<RapidDomElement, TextEditNode> _insertedElements = new Dictionary<RapidDomElement, TextEditNode>();
        private Dictionary<IRapidDomCollection, TextEditNode> _lastCollectionNodeDict = new Dictionary<IRapidDomCollection, TextEditNode>();
        private HashSet<TextEditNode> _tempNodes = new HashSet<TextEditNode>();
        private HashSet<RapidDomElement> _removedElements = new HashSet<RapidDomElement>();

        public RapidEditTransaction(RapidDomDocument doc)
        {
            _document = doc;
            // The text uses '\n' line ends, which the newline scans in GetRange, GetIndentText and
            // InsertCollectionPlaceHolderNode depend on.
            _originalText = _document.Snapshot.GetText(ActiproSoftware.Text.LineTerminator.Newline);
            var textDocument = _document.Snapshot.Document;            
            // One indent step built from the document's tab settings. It is used once for
            // module-level placeholders and twice for routine statements.
            _indent = StringHelper.GetIndentText(textDocument.AutoConvertTabsToSpaces, textDocument.TabSize, textDocument.TabSize);
        }

        public bool IsEmpty
        {
            get { return _operations.Count == 0; }
        }

        public RapidDomDocument DomDocument
        {
            get { return _document; }
        }

        public string OriginalText
        {
            get { return _originalText; }
        }

        /// <summary>
        /// Rebuilds the list from one span covering the whole snapshot and clears the per-run state,
        /// so each call replays every queued operation from scratch and returns the complete new text.
        /// </summary>
        public string Apply()
        {
            _first = new TextEditNode();
            _first.Range = _document.Snapshot.TextRange;
            _insertedElements.Clear();
            _lastCollectionNodeDict.Clear();
            _tempNodes.Clear();
            _removedElements.Clear();

            foreach (var op in _operations)
            {
                op();
            }

            var sb = new System.Text.StringBuilder();

            // Nodes with a nonzero range copy original text. Zero-length nodes carrying NewText
            // are insertions, unless they are placeholders or were deleted. Unlinked spans are
            // never visited.
            for (var node = _first; node != null; node = node.Next)
            {
                if (node.Range.Length > 0)
                {
                    sb.Append(_originalText.Substring(node.Range.StartOffset, node.Range.Length));
                }
                else if (node.NewText != null && !_tempNodes.Contains(node))
                {
                    sb.Append(node.NewText);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns null when the texts are equal. Example: old "abcdef" and new "abXYef" share the
        /// prefix "ab" and the suffix "ef", so the change replaces 2 characters at offset 2 with
        /// "XY".
        /// </summary>
        public static ActiproSoftware.Text.ITextChange CreateTextChange(ActiproSoftware.Text.ITextDocument doc, string oldText, string newText, object customData = null)
        {
            if (newText == oldText)
            {
                return null;
            }

            int prefix = 0;

            while (prefix < newText.Length && prefix < oldText.Length && newText[prefix] == oldText[prefix])
            {
                prefix++;
            }

            int postfix = 0;

            // The suffix scan is capped by what remains after the prefix, so the two cannot
            // overlap. For old "aa" and new "aaa", the prefix is 2 and the suffix is 0, which
            // gives a pure insertion of "a" at offset 2.
            while (postfix < newText.Length - prefix && postfix < oldText.Length - prefix && oldText[oldText.Length - postfix - 1] == newText[newText.Length - postfix - 1])
            {
                postfix++;
            }

            string delta = newText.Substring(prefix, newText.Length - (postfix + prefix));

            var change = doc.CreateTextChange(ActiproSoftware.Text.TextChangeTypes.Typing, new ActiproSoftware.Text.Implementation.TextChangeOptions() { CustomData = customData });
            change.ReplaceText(prefix, oldText.Length - prefix - postfix, delta);

            return change;
        }

        /// <summary>
        /// Same prefix and suffix reduction as CreateTextChange, but it returns the offset, the
        /// replaced length and the new text instead of building a change. Equal texts throw instead
        /// of returning null.
        /// </summary>
        public static void CalculateEditTextRange(string oldText, string newText, out string deltaText, out int startIdx, out int length)
        {
            if (newText == oldText)
            {
                throw new ArgumentException("oldText and newText must be different");
            }

            startIdx = 0;

            while (startIdx < newText.Length && startIdx < oldText.Length && newText[startIdx] == oldText[startIdx])
            {
                startIdx++;
            }

            int postfix = 0;

            while (postfix < newText.Length - startIdx && postfix < oldText.Length - startIdx && oldText[oldText.Length - postfix - 1] == newText[newText.Length - postfix - 1])
            {
                postfix++;
            }

            deltaText = newText.Substring(startIdx, newText.Length - postfix - startIdx);
            length = oldText.Length - postfix - startIdx;
        }

        public void InsertElementBefore(RapidDomElement newElement, RapidDomElement reference)
        {
            _operations.Add(() => ExecuteInsertElementBefore(newElement, reference));
        }

        /// <summary>
        /// The collection is wrapped now, when the edit is queued. Its position and placeholder are
        /// resolved only when Apply runs.
        /// </summary>
        public void InsertElementLast(RapidDomElement newElement, IRapidDomCollection collection)
        {
            RapidDomElement reference = new RapidDomCollectionElem(collection);
            _operations.Add(() => ExecuteInsertElementLast(newElement, reference));
        }

        public void DeleteElement(RapidDomElement element)
        {
            _operations.Add(() => ExecuteDeleteElement(element));
        }

        public void ReplaceElement(RapidDomElement newElement, RapidDomElement oldElement)
        {
            _operations.Add(() => ExecuteReplaceElement(newElement, oldElement));
        }

        /// <summary>
        /// The raw text is wrapped in a custom expression so it can go through the same path as an
        /// element replacement.
        /// </summary>
        public void ReplaceElement(string newText, RapidDomElement oldElement)
        {
            var newElement = new RapidDomCustomExpression(newText);
            _operations.Add(() => ExecuteReplaceElement(newElement, oldElement));
        }

        public void ReplaceElementHeader(RapidDomDeclaration element, string newText)
        {
            // This check runs when the edit is queued. The AST offsets are read later, during
            // Apply, and must be set then.
            if (element.NameElement == null)
            {
                throw new ArgumentException("Incomplete element");
            }

            _operations.Add(() =>
            {
                int start = element.AstNode.StartOffset.Value;
                int end = element.NameElement.AstNode.EndOffset.Value;
                // Replaces from the declaration's start through the end of its name, so text after
                // the name is kept.
                this.ReplaceText(new ActiproSoftware.Text.TextRange(start, end), newText);
            });
        }
        
        private void ExecuteInsertElementBefore(RapidDomElement element, RapidDomElement reference)
        {
            // With whitespace extension, the offset for a statement, declaration or routine moves
            // back to the start of its line, so the new element lands on a line of its own before
            // it.
            int offset = GetRange(reference, true).StartOffset;
            var node = _first.Find(offset);
            var next = node.Split(offset);
            // The new element copies the indentation of the text that follows the cut, which is
            // normally the reference line.
            string elementText = element.ToString(GetIndentText(next));
            var insert = node.InsertAfter(elementText);
            // Add throws if the same element is inserted twice within one Apply.
            _insertedElements.Add(element, insert);
        }

        private void ExecuteInsertElementLast(RapidDomElement element, RapidDomElement reference)
        {
            var coll = ((RapidDomCollectionElem)reference).Collection;
            // The first append to a collection anchors on a placeholder. Later appends anchor on
            // the previous append, so the elements come out in the order they were queued.
            var node = GetCollectionNode(coll);
            string elementText = element.ToString(GetIndentText(node));
            var insert = node.InsertAfter(elementText);
            _insertedElements.Add(element, insert);
            _lastCollectionNodeDict[coll] = insert;
        }

        private TextEditNode GetCollectionNode(IRapidDomCollection coll)
        {
            TextEditNode node;
            if (_lastCollectionNodeDict.TryGetValue(coll, out node))
            {
                return node;
            }

            // Placeholders for a module's data declarations and routines are created together, at
            // one indent level. A routine's statements get a double indent, and any other
            // collection throws.
            var module = coll.Parent as RapidDomModule;            
            if (module != null)
            {
                InsertCollectionPlaceHolderNode(module.DataDeclarations, _indent);
                InsertCollectionPlaceHolderNode(module.Routines, _indent);

                return _lastCollectionNodeDict[coll];
            }

            var routine = coll.Parent as RapidDomRoutine;
            if (routine != null && coll == routine.Statements)
            {
                InsertCollectionPlaceHolderNode(coll, _indent + _indent);

                return _lastCollectionNodeDict[coll];
            }

            throw new NotImplementedException();
        }

        private void InsertCollectionPlaceHolderNode(IRapidDomCollection coll, string indent)
        {
            // Skips spaces and tabs after the collection's end, then one '\n'. For example, an end
            // at 40 followed by "  \nX" gives offset 43, the start of the next line.
            int offset = coll.AstNode.EndOffset.Value;
            // find first eol
            while (offset < _originalText.Length && (_originalText[offset] == ' ' || _originalText[offset] == '\t'))
            {
                offset++;
            }

            if (offset < _originalText.Length && _originalText[offset] == '\n')
            {
                offset++;
            }

            var node = _first.Find(offset);
            node.Split(offset);
            // The placeholder text is indent plus "\n". It is never written out, because it is in
            // _tempNodes, but GetIndentText reads it to indent the appended elements.
            var insert = node.InsertAfter(indent + "\n");
            _lastCollectionNodeDict[coll] = insert;
            _tempNodes.Add(insert);
        }

        /// <summary>
        /// Reads from the node's own NewText, or from the original text at the node's start. It
        /// skips leading '\n's, then returns the run of non-newline whitespace. A placeholder "
        /// \n" gives four spaces, and "\n\tIF" gives a tab.
        /// </summary>
        private string GetIndentText(TextEditNode node)
        {
            int idx = 0;

            string s = node.NewText;
            if (s == null)
            {
                 s = _originalText;
                 idx = node.Range.StartOffset;
            }
           
            while (idx < s.Length && s[idx] == '\n')
            {
                idx++;
            }

            int end = idx;

            while (end < s.Length && char.IsWhiteSpace(s[end]) && s[end] != '\n')
            {
                end++;
            }

            if (end == idx)
            {
                return "";
            }

            return s.Substring(idx, end - idx);
        }

        private void ExecuteDeleteElement(RapidDomElement element)
        {
            if (_removedElements.Contains(element))
            {
                // Element has been removed as a child of another deleted element
                return;
            }

            // Marks the element and all its descendants, so a later delete or replace of any of
            // them does nothing.
            AddRemovedElement(element);

            var range = this.GetRange(element, true);
            if (range.IsZeroLength)
            {
                // An element inserted earlier in this transaction is skipped like a placeholder.
                TextEditNode inserted;
                if (_insertedElements.TryGetValue(element, out inserted))
                    _tempNodes.Add(inserted);
                return;
            }

            var startNode = _first.Find(range.StartOffset);
            startNode.Split(range.StartOffset);
            // The search continues from startNode because the end lies at or after the start. The
            // nodes between the two cut points are unlinked, which drops that text, along with any
            // text inserted inside it.
            var endNode = startNode.Find(range.EndOffset).Split(range.EndOffset);

            startNode.Next = endNode;
        }

        private void AddRemovedElement(RapidDomElement element)
        {
            _removedElements.Add(element);

            foreach (var child in element.GetChildren())
            {
                AddRemovedElement(child);
            }
        }

        private void ExecuteReplaceElement(RapidDomElement newElement, RapidDomElement oldElement)
        {
            if (_removedElements.Contains(oldElement))
            {
                // Element has been removed as a child of another deleted element
                return;
            }

            AddRemovedElement(oldElement);

            // There is no whitespace extension here, so the surrounding layout stays and only the
            // element's exact span is replaced.
            var range = this.GetRange(oldElement, false);
            var insert = this.ReplaceText(range, newElement.ToString());
            _insertedElements.Add(newElement, insert);
        }

        private TextEditNode ReplaceText(ActiproSoftware.Text.TextRange range, string insertText)
        {
            var startNode = _first.Find(range.StartOffset);
            startNode.Split(range.StartOffset);
            // The search for the end starts from startNode, because the end lies at or after the
            // start.
            var endNode = startNode.Find(range.EndOffset).Split(range.EndOffset);
          
            var insert = startNode.InsertAfter(insertText);
            // Linking straight to endNode removes the original span without deleting the inserted
            // text in the same step.
            insert.Next = endNode;

            return insert;
        }


        /// <summary>
        /// An element with an AST node uses its source span. An element inserted in this run uses
        /// its zero-length node's range. Anything else throws NotSupportedException.
        /// </summary>
        private ActiproSoftware.Text.TextRange GetRange(RapidDomElement elem, bool extendWhitespace)
        {
            if (elem.AstNode != null)
            {
                int start = elem.AstNode.StartOffset.Value;
                int end = elem.AstNode.EndOffset.Value;

                // Extend the text range to include leading and trailing whitespace (which should be removed too)

                if (extendWhitespace && ExtendWhitespace(elem))
                {
                    while (start > 0)
                    {
                        if (_originalText[start - 1] == '\n')
                        {
                            break;
                        }
                        else if (char.IsWhiteSpace(_originalText[start - 1]))
                        {
                            start--;
                        }
                        else
                        {
                            start = elem.AstNode.StartOffset.Value;
                            break;
                        }
                    }

                    while (end < _originalText.Length)
                    {
                        if (_originalText[end] == '\n')
                        {
                            end++;
                            break;
                        }
                        else if (char.IsWhiteSpace(_originalText[end]))
                        {
                            end++;
                        }
                        else
                        {
                            end = elem.AstNode.EndOffset.Value;
                            break;
                        }
                    }
                }

                return new ActiproSoftware.Text.TextRange(start, end);
            }
            else
            {
                TextEditNode node;
                if (_insertedElements.TryGetValue(elem, out node))
                {
                    return node.Range;
                }

                throw new NotSupportedException();
            }
        }

        private bool ExtendWhitespace(RapidDomElement elem)
        {
            // Only these kinds are removed or inserted as whole lines. Expressions and other parts
            // keep their exact spans.
            return elem is RapidDomStatement || elem is RapidDomDataDeclaration || elem is RapidDomRoutine || elem is RapidDomCollectionElem;
        }
        

        /// <summary>
        /// Lets a collection stand in as an element, so that InsertElementLast can queue it. It
        /// borrows the collection's AST node and parent document and adds nothing to XML output.
        /// </summary>
        private class RapidDomCollectionElem : RapidDomElement
        {
            public RapidDomCollectionElem(IRapidDomCollection coll) : base(coll.Parent.DomDocument, coll.AstNode)
            {
                this.Collection = coll;
            }

            public IRapidDomCollection Collection { get; private set; }

            protected override void ToXmlCore(System.Xml.Linq.XElement elem)
            {
            }
        }
    }

    /// <summary>
    /// A list node that covers a range of the original text. A node with NewText is an insertion
    /// whose range has zero length at the point where it sits.
    /// </summary>
    class TextEditNode
    {
        public ActiproSoftware.Text.TextRange Range;
        public string NewText;
        public TextEditNode Next;

        /// <summary>
        /// Cuts this node at the offset and returns the part after it. Splitting [0,10) at 4 leaves
        /// [0,4) and returns [4,10). At the end offset with a following node, it returns that node,
        /// so no empty node is added.
        /// </summary>
        public TextEditNode Split(int offset)
        {
            if (Range.EndOffset == offset && Next != null)
            {
                return Next;
            }

            var next = new TextEditNode();
            next.Range = new ActiproSoftware.Text.TextRange(offset, Range.EndOffset);
            Range = new ActiproSoftware.Text.TextRange(Range.StartOffset, offset);

            next.Next = Next;
            this.Next = next;

            return next;
        }

        /// <summary>
        /// An offset equal to this node's end returns this node only when nothing follows, or when
        /// the next node starts later, after an unlinked gap. Where an original span starts at the
        /// offset, the search passes over zero-length nodes that end there and returns that span.
        /// Running past the last node throws.
        /// </summary>
        public TextEditNode Find(int offset)
        {
            if (offset >= Range.StartOffset && offset < Range.EndOffset)
            {
                return this;
            }
            else if (offset == Range.EndOffset)
            {
                if (Next == null || Next.Range.StartOffset > offset)
                {
                    return this;
                }
            }

            if (Next == null)
            {
                throw new InvalidOperationException();
            }

            return Next.Find(offset);
        }

        public TextEditNode InsertAfter(string text)
        {
            var insert = new TextEditNode();
            insert.NewText = text;
            // The inserted node takes a zero-length range at this node's end, so its position
            // stays tied to the original text.
            insert.Range = new ActiproSoftware.Text.TextRange(Range.EndOffset);
            insert.Next = Next;

            Next = insert;

            return insert;
        }

        /// <summary>
        /// A debug dump of this node and every node after it, one per line. It shows the range, the
        /// length of NewText (-1 when there is none) and the text itself.
        /// </summary>
        public override string ToString()
        {
            string s = string.Format("[{0}, {1}] [{2}] {3}", Range.StartOffset, Range.EndOffset, NewText?.Length ?? -1, NewText);

            if (Next != null)
            {
                s += "\r\n" + Next.ToString();
            }

            return s;
        }
    }
}
