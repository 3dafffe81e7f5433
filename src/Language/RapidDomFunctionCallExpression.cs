/*
 * Wraps a call used as a value: the call statement supplies the routine and its arguments, and the
 * return type becomes this expression's data type. Its only child is that statement. The XML form
 * adds the base expression output first and then nests the call under FunctionCall.
 */
using ActiproSoftware.Text.Parsing;
using System.Collections.Generic;
using System.Xml.Linq;

namespace RobotStudio.Services.Rapid.Language
{
    public class RapidDomFunctionCallExpression : RapidDomExpression
    {
        public RapidDomFunctionCallExpression(RapidDomDocument doc, IAstNode node, RapidDomCallStatement funcCall, RapidDomDataType returnType)
            : base(doc, node, returnType)
        {
            this.FunctionCall = funcCall;
        }

        public RapidDomCallStatement FunctionCall { get; private set; }

        public override IEnumerable<RapidDomElement> GetChildren()
        {
            yield return FunctionCall;
        }

        protected override void ToXmlCore(XElement elem)
        {
            base.ToXmlCore(elem);
            elem.Add(
                new XElement(
                    "FunctionCall", this.FunctionCall?.ToXml()
                     )
            );
        }
    }
}
