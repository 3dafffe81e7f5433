/*
 * Models a unary operator expression: the operator text and one operand, with the result data type
 * handed to the base expression. Its single child is the operand, which may be null. ToXmlCore
 * writes the operator as an attribute and the operand inside an Operand element.
 */
using ActiproSoftware.Text.Parsing;
using System.Collections.Generic;
using System.Xml.Linq;

namespace RobotStudio.Services.Rapid.Language
{
    public class RapidDomUnaryOperatorExpression : RapidDomExpression
    {
        public RapidDomUnaryOperatorExpression(RapidDomDocument doc, IAstNode node, RapidDomDataType dataType, string op, RapidDomExpression expr)
            : base(doc, node, dataType)
        {
            this.Operator = op;
            this.Operand = expr;
        }

        public string Operator { get; private set; }
        public RapidDomExpression Operand { get; private set; }

        public override IEnumerable<RapidDomElement> GetChildren()
        {
            yield return this.Operand;
        }

        protected override void ToXmlCore(XElement elem)
        {
            elem.Add(
                new XAttribute("operator", this.Operator),
                new XElement("Operand", this.Operand?.ToXml())
                );
        }
    }
}
