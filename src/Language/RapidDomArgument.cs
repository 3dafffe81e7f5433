/*
 * Represents one argument of a RAPID call in the DOM, pairing the matched parameter symbol, the
 * argument kind and the value expression with the AST node of that value. Either the parameter or
 * the value may be null. The XML form leaves out the parameter attribute when no parameter was
 * matched, and writes an empty Value element when there is no value.
 */
using ActiproSoftware.Text.Parsing;
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace RobotStudio.Services.Rapid.Language
{
    public class RapidDomArgument : RapidDomElement
    {
        internal RapidDomArgument(RapidDomDocument doc, IAstNode node, IAstNode valueNode, RapidDomExpression value, RapidSymbolParameter symbol, RapidDomArgumentType type)
            : base(doc, node)
        {
            this.ParameterSymbol = symbol;
            // value can be null if this an omitted optional parameter.
            this.ValueAstNode = valueNode;
            this.Value = value;
            this.Type = type;
        }

        public RapidDomArgumentType Type { get; private set; }
        public RapidSymbolParameter ParameterSymbol { get; private set; }
        public IAstNode ValueAstNode { get; private set; }
        public RapidDomExpression Value { get; private set; }

        /// <summary>
        /// The argument is named after its parameter; null when no parameter was matched.
        /// </summary>
        public override string Name { get { return this.ParameterSymbol?.Name; } }

        public override IEnumerable<RapidDomElement> GetChildren()
        {
            // Yields the value even when it is null, so code walking the children must allow a
            // null entry here.
            yield return Value;
        }

        protected override void ToXmlCore(XElement elem)
        {
            elem.Add(
                new XAttribute("argumentType", this.Type),
                this.ParameterSymbol == null ? null : new XAttribute("parameter", this.ParameterSymbol.Url),
                new XElement("Value", this.Value?.ToXml()));
        }
    }
}
