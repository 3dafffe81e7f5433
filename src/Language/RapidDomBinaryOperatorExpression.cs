/*
 * Models a binary operator expression: the operator text, a left and a right operand, and the
 * result data type handed to the base expression. GetChildren yields the left operand and then the
 * right one. ToXmlCore writes the operator as an attribute and nests each operand in its own
 * element, which stays empty when that operand is null.
 */
using ActiproSoftware.Text.Parsing;
using System.Collections.Generic;
using System.Xml.Linq;

namespace RobotStudio.Services.Rapid.Language
{
    public class RapidDomBinaryOperatorExpression : RapidDomExpression
    {
        public RapidDomBinaryOperatorExpression(RapidDomDocument doc, IAstNode node, RapidDomDataType dataType, string op, RapidDomExpression lhs, RapidDomExpression rhs)
            : base(doc, node, dataType)
        {
            this.Operator = op;
            this.FirstOperand = lhs;
            this.SecondOperand = rhs;
        }

        public string Operator { get; private set; }
        public RapidDomExpression FirstOperand { get; private set; }
        public RapidDomExpression SecondOperand { get; private set; }

        public override IEnumerable<RapidDomElement> GetChildren()
        {
            yield return FirstOperand;
            yield return SecondOperand;
        }

        protected override void ToXmlCore(XElement elem)
        {
            elem.Add(
                new XAttribute("operator", this.Operator),
                new XElement("FirstOperand", this.FirstOperand?.ToXml()),
                new XElement("SecondOperand", this.SecondOperand?.ToXml())
                );
        }
    }
}
