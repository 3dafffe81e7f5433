/*
 * Represents a literal constant whose data type is built from the given symbol type. Value is not
 * stored; it is read from the document snapshot over the node's start offset and length, so it is
 * the literal's exact source text.
 */
using ActiproSoftware.Text.Parsing;
using System.Xml.Linq;

namespace RobotStudio.Services.Rapid.Language
{
    public class RapidDomLiteralExpression : RapidDomExpression
    {
        internal RapidDomLiteralExpression(RapidDomDocument doc, IAstNode node, RapidSymbolDataType dataType)
            : base(doc, node, new RapidDomDataType(dataType,0))
        {
        }

        public override bool IsSimple { get { return true; } }

        /// <summary>
        /// Needs both the snapshot and the node offset at read time.
        /// </summary>
        public string Value { get { return this.DomDocument.Snapshot.GetSubstring(this.AstNode.StartOffset.Value, this.AstNode.Length); } }

        protected override void ToXmlCore(XElement elem)
        {
            base.ToXmlCore(elem);

            elem.Add(new XAttribute("value", this.Value));
        }
    }
}
