using ActiproSoftware.Text.Parsing;
using System.Linq;
using System.Xml.Linq;

namespace RobotStudio.Services.Rapid.Language
{
    /// <summary>
    /// Identifier in a RAPID program. An identifier can be e.g. the name of a procedure, name of a variable.
    /// However, it is not an arbitrary expression that has data type/value, thus it is not derived from expression.
    /// Example: In RAPID instruction GripLoad obj_mass, cog; then obj_mass and cog are identifier elements.
    /// But in GripLoad loadArr{1}, 0.8; then loadArr{1} is a variable expression, [0.8] is a literal expression. GripLoad is still an identifier element.
    /// </summary>
    public class RapidDomIdentifierElement : RapidDomElement
    {
        /// <summary>
        /// Registering the symbol in the document map keyed by start offset means a later
        /// identifier at the same offset replaces the earlier entry.
        /// </summary>
        public RapidDomIdentifierElement(RapidDomDocument doc, IAstNode node, RapidSymbol symbol)
            : base(doc, node)
        {
            this.Symbol = symbol;
            // StartOffset is nullable; this line requires the node to carry an offset.
            doc.IdentifierSymbolMap[node.StartOffset.Value] = symbol;
        }

        public RapidSymbol Symbol { get; private set; }

        protected override void ToXmlCore(XElement elem)
        {
            // Symbol must not be null here, unlike the nullable children written by expression
            // nodes.
            elem.Add(new XAttribute("symbol", this.Symbol.Url));
        }
    }
}
