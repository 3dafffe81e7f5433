/*
 * Declaration elements of the DOM: the module and the type, data, routine and parameter
 * declarations inside it. Each constructor picks the AST child that holds the name, by a fixed
 * index or through ModuleInfo for the module, and passes it to RapidDomDeclaration, which makes
 * NameElement only when both that child and the symbol exist. Nested lists start as empty
 * RapidDomCollections owned by the element and are filled later through Add, which throws once the
 * document is frozen. GetChildren puts the name first and then the lists, and ToXmlCore adds the
 * base symbol attribute before one element per list, written even when the list is empty.
 */
using ActiproSoftware.Text.Parsing;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace RobotStudio.Services.Rapid.Language
{
    /// <summary>
    /// The module; its node is the AST root and its name is the first child of ModuleInfo.
    /// </summary>
    public class RapidDomModule : RapidDomDeclaration
    {
        /// <summary>
        /// Null-safe lookup: a null node, no ModuleInfo child or an empty ModuleInfo each give a
        /// null name node, and then the module has no NameElement.
        /// </summary>
        public RapidDomModule(RapidDomDocument doc, IAstNode node, RapidSymbolModule symbol)
            : base(doc, node, symbol, ChildAt(node?.ChildNode("ModuleInfo"), 0))
        {
            this.TypeDefinitions = new RapidDomCollection<RapidDomTypeDefinition>(this);
            this.DataDeclarations = new RapidDomCollection<RapidDomDataDeclaration>(this);
            this.Routines = new RapidDomCollection<RapidDomRoutine>(this);
        }

        public RapidDomCollection<RapidDomTypeDefinition> TypeDefinitions { get; private set; }
        public RapidDomCollection<RapidDomDataDeclaration> DataDeclarations { get; private set; }
        public RapidDomCollection<RapidDomRoutine> Routines { get; private set; }

        public override IEnumerable<RapidDomElement> GetChildren()
        {
            // Children skips a null NameElement, so a module without a resolved name starts its
            // children with the type definitions.
            return Children(this.NameElement, this.TypeDefinitions, this.DataDeclarations, this.Routines);
        }

        protected override void ToXmlCore(XElement elem)
        {
            base.ToXmlCore(elem);
            // Each list gets its element even when empty, so the XML of an empty module still has
            // all three.
            elem.Add(
                new XElement("TypeDefinitions", this.TypeDefinitions.Select(x => x.ToXml())),
                new XElement("DataDeclarations", this.DataDeclarations.Select(x => x.ToXml())),
                new XElement("Routines", this.Routines.Select(x => x.ToXml())));
        }
    }

    /// <summary>
    /// RECORD definition; the name is child [0] of the node.
    /// </summary>
    public class RapidDomRecordTypeDefinition : RapidDomTypeDefinition
    {
        /// <summary>
        /// The record name is the first child; Components holds one element per component and, like
        /// the other lists, starts empty.
        /// </summary>
        public RapidDomRecordTypeDefinition(RapidDomDocument doc, IAstNode node, RapidSymbolRecordType symbol)
            : base(doc, node, symbol, ChildAt(node, 0))
        {
            this.Components = new RapidDomCollection<RapidDomRecordComponent>(this);
        }

        public RapidDomCollection<RapidDomRecordComponent> Components { get; private set; }

        public override IEnumerable<RapidDomElement> GetChildren()
        {
            return Children(this.NameElement, this.Components);
        }

        protected override void ToXmlCore(XElement elem)
        {
            base.ToXmlCore(elem);
            elem.Add(new XElement("Components", this.Components.Select(x => x.ToXml())));
        }
    }

    /// <summary>
    /// One component of a record ("num x;"): type at [0], name at [1].
    /// </summary>
    public class RapidDomRecordComponent : RapidDomDeclaration
    {
        public RapidDomRecordComponent(RapidDomDocument doc, IAstNode node, RapidSymbolRecordComponent symbol, RapidSymbolDataType dataType)
            : base(doc, node, symbol, ChildAt(node, 1))
        {
            // DataType is built with zero dimensions, so DisplayName is the bare type name, e.g.
            // "num", or "" when dataType is null.
            this.DataType = new RapidDomDataType(dataType, 0);
        }

        public RapidDomDataType DataType { get; private set; }

        protected override void ToXmlCore(XElement elem)
        {
            base.ToXmlCore(elem);
            elem.Add(new XAttribute("dataType", this.DataType.DisplayName));
        }
    }

    /// <summary>
    /// ALIAS definition ("ALIAS num level;"): aliased type at [0], name at [1]. DataType is the
    /// aliased type.
    /// </summary>
    public class RapidDomAliasTypeDefinition : RapidDomTypeDefinition
    {
        public RapidDomAliasTypeDefinition(RapidDomDocument doc, IAstNode node, RapidSymbolAlias symbol, RapidSymbolDataType dataType)
            : base(doc, node, symbol, ChildAt(node, 1))
        {
            // The alias DataType is also scalar: the aliased type is recorded without dimensions.
            this.DataType = new RapidDomDataType(dataType, 0);
        }

        public RapidDomDataType DataType { get; private set; }

        protected override void ToXmlCore(XElement elem)
        {
            base.ToXmlCore(elem);
            elem.Add(new XAttribute("dataType", this.DataType.DisplayName));
        }
    }

    /// <summary>
    /// PROC, FUNC or TRAP; the name is child [0], or [1] for a FUNC (after the return type).
    /// </summary>
    public class RapidDomRoutine : RapidDomDeclaration
    {
        /// <summary>
        /// The index follows the node kind: for "FUNC num f()" child [0] is the return type and [1]
        /// the name; any other kind, or a null node, uses [0], and ChildAt returns null for a null
        /// node anyway.
        /// </summary>
        public RapidDomRoutine(RapidDomDocument doc, IAstNode node, RapidSymbolRoutine symbol)
            : base(doc, node, symbol, ChildAt(node, node != null && node.Value == "FunctionDeclaration" ? 1 : 0))
        {
            // All seven lists start empty and belong to this routine, so Add on any of them checks
            // this routine's document for freezing.
            this.Parameters = new RapidDomCollection<RapidDomParameter>(this);
            this.DataDeclarations = new RapidDomCollection<RapidDomDataDeclaration>(this);
            this.Statements = new RapidDomCollection<RapidDomStatement>(this);
            this.BackwardStatements = new RapidDomCollection<RapidDomStatement>(this);
            this.ErrorNumbers = new RapidDomCollection<RapidDomExpression>(this);
            this.ErrorStatements = new RapidDomCollection<RapidDomStatement>(this);
            this.UndoStatements = new RapidDomCollection<RapidDomStatement>(this);
        }

        public RapidDomCollection<RapidDomParameter> Parameters { get; private set; }
        public RapidDomCollection<RapidDomDataDeclaration> DataDeclarations { get; private set; }
        public RapidDomCollection<RapidDomStatement> Statements { get; private set; }
        public RapidDomCollection<RapidDomStatement> BackwardStatements { get; private set; }
        public RapidDomCollection<RapidDomExpression> ErrorNumbers { get; private set; }
        public RapidDomCollection<RapidDomStatement> ErrorStatements { get; private set; }
        public RapidDomCollection<RapidDomStatement> UndoStatements { get; private set; }

        public override IEnumerable<RapidDomElement> GetChildren()
        {
            // ErrorNumbers are expressions but still come between BackwardStatements and
            // ErrorStatements, so a walk over the children sees them in that position.
            return Children(this.NameElement, this.Parameters, this.DataDeclarations, this.Statements,
                this.BackwardStatements, this.ErrorNumbers, this.ErrorStatements, this.UndoStatements);
        }

        protected override void ToXmlCore(XElement elem)
        {
            base.ToXmlCore(elem);
            elem.Add(
                new XElement("Parameters", this.Parameters.Select(x => x.ToXml())),
                new XElement("DataDeclarations", this.DataDeclarations.Select(x => x.ToXml())),
                new XElement("Statements", this.Statements.Select(x => x.ToXml())),
                new XElement("BackwardStatements", this.BackwardStatements.Select(x => x.ToXml())),
                new XElement("ErrorNumbers", this.ErrorNumbers.Select(x => x.ToXml())),
                new XElement("ErrorStatements", this.ErrorStatements.Select(x => x.ToXml())),
                new XElement("UndoStatements", this.UndoStatements.Select(x => x.ToXml())));
        }
    }

    /// <summary>
    /// A routine parameter ("INOUT num a{*}"): name at [2]. dims is null for a scalar; only its
    /// length counts, as a parameter has open dimensions.
    /// </summary>
    public class RapidDomParameter : RapidDomDeclaration
    {
        public RapidDomParameter(RapidDomDocument doc, IAstNode node, RapidSymbolParameter symbol, RapidSymbolDataType dataType, int[] dims)
            : base(doc, node, symbol, ChildAt(node, 2))
        {
            // Only the count of dimensions is kept: dims of length 2 gives NumDimensions 2 and the
            // display name "num{*,*}", while null gives a scalar.
            this.DataType = new RapidDomDataType(dataType, dims != null ? dims.Length : 0);
        }

        public RapidDomDataType DataType { get; private set; }

        protected override void ToXmlCore(XElement elem)
        {
            base.ToXmlCore(elem);
            elem.Add(new XAttribute("dataType", this.DataType.DisplayName));
        }
    }

    /// <summary>
    /// CONST, PERS or VAR declaration: type at [0], name at [1]. Dimensions holds the declared
    /// sizes (null for a scalar); Value is the initial value, if any.
    /// </summary>
    public class RapidDomDataDeclaration : RapidDomDeclaration
    {
        public RapidDomDataDeclaration(RapidDomDocument doc, IAstNode node, RapidSymbolDataDeclaration symbol, RapidSymbolDataType dataType, int[] dims)
            : base(doc, node, symbol, ChildAt(node, 1))
        {
            // The array is stored as given, not copied, so later changes to it show in Dimensions
            // and in the XML.
            this.Dimensions = dims;
            // dims {3,4} gives NumDimensions 2 here, while Dimensions keeps the sizes, written as
            // "3,4" by ToXmlCore.
            this.DataType = new RapidDomDataType(dataType, dims != null ? dims.Length : 0);
        }

        public RapidDomDataType DataType { get; private set; }
        public int[] Dimensions { get; private set; }
        /// <summary>
        /// Settable only within the assembly, after construction; it stays null for a declaration
        /// without an initial value.
        /// </summary>
        public RapidDomExpression Value { get; internal set; }

        public override IEnumerable<RapidDomElement> GetChildren()
        {
            // A null Value is skipped, so a declaration without an initial value has at most its
            // name as a child.
            return Children(this.NameElement, this.Value);
        }

        protected override void ToXmlCore(XElement elem)
        {
            base.ToXmlCore(elem);
            elem.Add(new XAttribute("dataType", this.DataType.DisplayName));
            // A scalar, with null Dimensions, gets no dimensions attribute at all.
            if (this.Dimensions != null)
                elem.Add(new XAttribute("dimensions", string.Join(",", this.Dimensions)));
            // An empty Value element stands for a declaration without an initial value.
            elem.Add(new XElement("Value", this.Value?.ToXml()));
        }
    }
}
