using ActiproSoftware.Text.Parsing;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace RobotStudio.Services.Rapid.Language
{
    /// <summary>
    /// An aggregate "[...]" in an array slot; each element has one dimension fewer than DataType.
    /// </summary>
    public class RapidDomArrayExpression : RapidDomExpression
    {
        public RapidDomArrayExpression(RapidDomDocument doc, IAstNode node, RapidDomDataType dataType)
            : base(doc, node, dataType)
        {
            this.Elements = new RapidDomCollection<RapidDomExpression>(this);
        }

        public RapidDomCollection<RapidDomExpression> Elements { get; private set; }

        public override IEnumerable<RapidDomElement> GetChildren()
        {
            return Children(this.Elements);
        }

        protected override void ToXmlCore(XElement elem)
        {
            base.ToXmlCore(elem);
            elem.Add(new XElement("Elements", this.Elements.Select(x => x.ToXml())));
        }
    }

    /// <summary>
    /// An aggregate "[...]" of a record type; one element per record component, in order.
    /// </summary>
    public class RapidDomAggregateExpression : RapidDomExpression
    {
        public RapidDomAggregateExpression(RapidDomDocument doc, IAstNode node, RapidDomDataType dataType)
            : base(doc, node, dataType)
        {
            this.Elements = new RapidDomCollection<RapidDomExpression>(this);
        }

        public RapidDomCollection<RapidDomExpression> Elements { get; private set; }

        public override IEnumerable<RapidDomElement> GetChildren()
        {
            return Children(this.Elements);
        }

        protected override void ToXmlCore(XElement elem)
        {
            base.ToXmlCore(elem);
            elem.Add(new XElement("Elements", this.Elements.Select(x => x.ToXml())));
        }
    }

    /// <summary>
    /// An expression kept as plain text: either source the analyzer could not type (the node may be
    /// null, e.g. an optional switch argument) or replacement text given by an edit.
    /// </summary>
    public class RapidDomCustomExpression : RapidDomExpression
    {
        private readonly string _text;

        public RapidDomCustomExpression(RapidDomDocument doc, IAstNode node, RapidDomDataType dataType)
            : base(doc, node, dataType)
        {
        }

        public RapidDomCustomExpression(string text)
            : base(null, null, null)
        {
            _text = text;
        }

        public override string ToString()
        {
            return _text ?? base.ToString();
        }

        protected override void ToXmlCore(XElement elem)
        {
            base.ToXmlCore(elem);
            elem.Add(new XAttribute("text", this.ToString()));
        }
    }
}
