/*
 * Represents a reference to a variable, built from a base identifier plus any array index
 * expressions and dotted component identifiers. Both collections are created empty, with this
 * expression passed to them, so they are filled after construction. The XML form writes the three
 * groups under separate elements.
 */
using ActiproSoftware.Text.Parsing;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace RobotStudio.Services.Rapid.Language
{
    public class RapidDomVariableExpression : RapidDomExpression
    {
        public RapidDomVariableExpression(RapidDomDocument doc, IAstNode node, RapidDomDataType dt, RapidDomIdentifierElement baseIdentifier)
            : base(doc, node, dt)
        {
            this.BaseIdentifier = baseIdentifier;
            this.ArrayIndices = new RapidDomCollection<RapidDomExpression>(this);
            this.DottedComponents = new RapidDomCollection<RapidDomIdentifierElement>(this);
        }

        public RapidDomIdentifierElement BaseIdentifier { get; private set; }
        public RapidDomCollection<RapidDomExpression> ArrayIndices { get; private set; }
        public RapidDomCollection<RapidDomIdentifierElement> DottedComponents { get; private set; }

        /// <summary>
        /// Groups come out in a fixed order: for arr{2}.x, with 2 in ArrayIndices and x in
        /// DottedComponents, this yields arr, then 2, then x, since all indices are listed before
        /// any component.
        /// </summary>
        public override IEnumerable<RapidDomElement> GetChildren()
        {
            yield return BaseIdentifier;
            foreach (var c in ArrayIndices)
                yield return c;
            foreach (var c in DottedComponents)
                yield return c;
        }

        protected override void ToXmlCore(XElement elem)
        {
            base.ToXmlCore(elem);

            elem.Add(
                new XElement("BaseIdentifier", BaseIdentifier?.ToXml()),
                new XElement("ArrayIndices", ArrayIndices.Select(x => x.ToXml())),
                new XElement("DottedComponents", DottedComponents.Select(x => x.ToXml())));
        }
    }
}
