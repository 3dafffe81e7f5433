/*
 * DOM elements for RAPID statements: calls, assignments, FOR, WHILE, both IF forms with their
 * ELSEIF branches, TEST with its CASE blocks, CONNECT, GOTO, labels, RAISE and the bare EXIT,
 * RETRY and TRYNEXT. Each constructor takes the document, the AST node and already built
 * sub-elements, and creates empty collections for nested bodies that are filled later through Add
 * until the document freezes. GetChildren returns the parts in the order they are written in the
 * statement, skipping nulls, and ToXmlCore writes one element per part, left empty for a null
 * part. None of them call base.ToXmlCore, but the one they inherit is empty, so nothing is lost.
 */
using ActiproSoftware.Text.Parsing;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace RobotStudio.Services.Rapid.Language
{
    /// <summary>
    /// A procedure call, or the call inside a function call expression. Name is the routine's name.
    /// </summary>
    public class RapidDomCallStatement : RapidDomStatement
    {
        /// <summary>
        /// routine must not be null: Name and ToXmlCore read it without a check, and the XML
        /// routine attribute is its Url.
        /// </summary>
        public RapidDomCallStatement(RapidDomDocument doc, IAstNode node, RapidSymbolRoutine routine)
            : base(doc, node)
        {
            this.RoutineSymbol = routine;
            // Arguments start empty and belong to this call, so adding one after the document
            // freezes throws.
            this.Arguments = new RapidDomCollection<RapidDomArgument>(this);
        }

        public RapidSymbolRoutine RoutineSymbol { get; private set; }
        public RapidDomCollection<RapidDomArgument> Arguments { get; private set; }

        public override string Name { get { return this.RoutineSymbol.Name; } }

        public override IEnumerable<RapidDomElement> GetChildren()
        {
            // Only the arguments are children; the called routine is held as a symbol, not as a
            // DOM element, so a walk does not visit the routine name.
            return Children(this.Arguments);
        }

        protected override void ToXmlCore(XElement elem)
        {
            // The Arguments element is written even for a call without arguments, as an empty
            // element.
            elem.Add(
                new XAttribute("routine", this.RoutineSymbol.Url),
                new XElement("Arguments", this.Arguments.Select(x => x.ToXml())));
        }
    }

    public class RapidDomAssignmentStatement : RapidDomStatement
    {
        /// <summary>
        /// target and value may be null; GetChildren then skips them and the XML keeps an empty
        /// Target or Value element.
        /// </summary>
        public RapidDomAssignmentStatement(RapidDomDocument doc, IAstNode node, RapidDomVariableExpression target, RapidDomExpression value)
            : base(doc, node)
        {
            this.Target = target;
            this.Value = value;
        }

        public RapidDomVariableExpression Target { get; private set; }
        public RapidDomExpression Value { get; private set; }

        public override IEnumerable<RapidDomElement> GetChildren()
        {
            return Children(this.Target, this.Value);
        }

        protected override void ToXmlCore(XElement elem)
        {
            elem.Add(
                new XElement("Target", this.Target?.ToXml()),
                new XElement("Value", this.Value?.ToXml()));
        }
    }

    /// <summary>
    /// FOR loop; Symbol is the FOR scope symbol, Step is null when no STEP was written.
    /// </summary>
    public class RapidDomForStatement : RapidDomStatement
    {
        /// <summary>
        /// symbol must not be null, as ToXmlCore reads its Url; from, to and step may be null and
        /// are written as empty elements.
        /// </summary>
        public RapidDomForStatement(RapidDomDocument doc, IAstNode node, RapidSymbolFor symbol, RapidDomExpression from, RapidDomExpression to, RapidDomExpression step)
            : base(doc, node)
        {
            this.Symbol = symbol;
            this.From = from;
            this.To = to;
            this.Step = step;
            // The body list starts empty; the bounds are fixed at construction and cannot be
            // replaced, as their setters are private.
            this.Statements = new RapidDomCollection<RapidDomStatement>(this);
        }

        public RapidSymbolFor Symbol { get; private set; }
        public RapidDomExpression From { get; private set; }
        public RapidDomExpression To { get; private set; }
        public RapidDomExpression Step { get; private set; }
        public RapidDomCollection<RapidDomStatement> Statements { get; private set; }

        public override IEnumerable<RapidDomElement> GetChildren()
        {
            // Step is null without STEP and is then skipped, so "FOR i FROM 1 TO 10 DO" yields
            // From, To and then the body statements.
            return Children(this.From, this.To, this.Step, this.Statements);
        }

        protected override void ToXmlCore(XElement elem)
        {
            elem.Add(
                new XAttribute("symbol", this.Symbol.Url),
                new XElement("From", this.From?.ToXml()),
                new XElement("To", this.To?.ToXml()),
                new XElement("Step", this.Step?.ToXml()),
                new XElement("Statements", this.Statements.Select(x => x.ToXml())));
        }
    }

    /// <summary>
    /// WHILE loop; Condition is null when it failed analysis.
    /// </summary>
    public class RapidDomWhileStatement : RapidDomStatement
    {
        public RapidDomWhileStatement(RapidDomDocument doc, IAstNode node, RapidDomExpression condition)
            : base(doc, node)
        {
            // A null condition is left out of the children and written as an empty Condition
            // element.
            this.Condition = condition;
            this.Statements = new RapidDomCollection<RapidDomStatement>(this);
        }

        public RapidDomExpression Condition { get; private set; }
        public RapidDomCollection<RapidDomStatement> Statements { get; private set; }

        public override IEnumerable<RapidDomElement> GetChildren()
        {
            return Children(this.Condition, this.Statements);
        }

        protected override void ToXmlCore(XElement elem)
        {
            // Condition and Statements elements are always written, empty when the condition is
            // null or the body has no statements.
            elem.Add(
                new XElement("Condition", this.Condition?.ToXml()),
                new XElement("Statements", this.Statements.Select(x => x.ToXml())));
        }
    }

    public class RapidDomIfStatement : RapidDomStatement
    {
        public RapidDomIfStatement(RapidDomDocument doc, IAstNode node, RapidDomExpression condition)
            : base(doc, node)
        {
            this.Condition = condition;
            // THEN, ELSEIF and ELSE lists all start empty; an IF without ELSE keeps an empty
            // ElseStatements rather than null.
            this.ThenStatements = new RapidDomCollection<RapidDomStatement>(this);
            this.ElseIfBlocks = new RapidDomCollection<RapidDomElseIfBlock>(this);
            this.ElseStatements = new RapidDomCollection<RapidDomStatement>(this);
        }

        public RapidDomExpression Condition { get; private set; }
        public RapidDomCollection<RapidDomStatement> ThenStatements { get; private set; }
        public RapidDomCollection<RapidDomElseIfBlock> ElseIfBlocks { get; private set; }
        public RapidDomCollection<RapidDomStatement> ElseStatements { get; private set; }

        public override IEnumerable<RapidDomElement> GetChildren()
        {
            // Each ELSEIF block appears as one child; its condition and statements are reached
            // through that block's own GetChildren, not flattened here.
            return Children(this.Condition, this.ThenStatements, this.ElseIfBlocks, this.ElseStatements);
        }

        protected override void ToXmlCore(XElement elem)
        {
            // All four elements are always written, so an IF without ELSEIF or ELSE still has
            // empty ElseIfBlocks and ElseStatements.
            elem.Add(
                new XElement("Condition", this.Condition?.ToXml()),
                new XElement("ThenStatements", this.ThenStatements.Select(x => x.ToXml())),
                new XElement("ElseIfBlocks", this.ElseIfBlocks.Select(x => x.ToXml())),
                new XElement("ElseStatements", this.ElseStatements.Select(x => x.ToXml())));
        }
    }

    /// <summary>
    /// One ELSEIF branch of an IF statement (not a statement itself).
    /// </summary>
    public class RapidDomElseIfBlock : RapidDomElement
    {
        /// <summary>
        /// It derives from RapidDomElement, not RapidDomStatement, so it fits
        /// RapidDomCollection&lt;RapidDomElseIfBlock&gt; but not a statement list.
        /// </summary>
        public RapidDomElseIfBlock(RapidDomDocument doc, IAstNode node, RapidDomExpression condition)
            : base(doc, node)
        {
            this.Condition = condition;
            this.Statements = new RapidDomCollection<RapidDomStatement>(this);
        }

        public RapidDomExpression Condition { get; private set; }
        public RapidDomCollection<RapidDomStatement> Statements { get; private set; }

        public override IEnumerable<RapidDomElement> GetChildren()
        {
            // Condition first, then the branch statements, as in the ELSEIF line and its body.
            return Children(this.Condition, this.Statements);
        }

        protected override void ToXmlCore(XElement elem)
        {
            elem.Add(
                new XElement("Condition", this.Condition?.ToXml()),
                new XElement("Statements", this.Statements.Select(x => x.ToXml())));
        }
    }

    /// <summary>
    /// "IF cond stmt;" with a single statement and no THEN.
    /// </summary>
    public class RapidDomCompactIfStatement : RapidDomStatement
    {
        public RapidDomCompactIfStatement(RapidDomDocument doc, IAstNode node, RapidDomExpression condition, RapidDomStatement statement)
            : base(doc, node)
        {
            this.Condition = condition;
            // The single statement is held directly, not in a collection, and is null-checked like
            // the condition in GetChildren and the XML.
            this.Statement = statement;
        }

        public RapidDomExpression Condition { get; private set; }
        public RapidDomStatement Statement { get; private set; }

        public override IEnumerable<RapidDomElement> GetChildren()
        {
            return Children(this.Condition, this.Statement);
        }

        protected override void ToXmlCore(XElement elem)
        {
            elem.Add(
                new XElement("Condition", this.Condition?.ToXml()),
                new XElement("Statement", this.Statement?.ToXml()));
        }
    }

    /// <summary>
    /// RETURN; Value is null in a procedure or trap.
    /// </summary>
    public class RapidDomReturnStatement : RapidDomStatement
    {
        public RapidDomReturnStatement(RapidDomDocument doc, IAstNode node, RapidDomExpression value)
            : base(doc, node)
        {
            // A null value is skipped, so a RETURN without a value has no children.
            this.Value = value;
        }

        public RapidDomExpression Value { get; private set; }

        public override IEnumerable<RapidDomElement> GetChildren()
        {
            return Children(this.Value);
        }

        protected override void ToXmlCore(XElement elem)
        {
            elem.Add(new XElement("Value", this.Value?.ToXml()));
        }
    }

    public class RapidDomTestStatement : RapidDomStatement
    {
        public RapidDomTestStatement(RapidDomDocument doc, IAstNode node, RapidDomExpression expression)
            : base(doc, node)
        {
            this.Expression = expression;
            // CaseBlocks keeps the CASE branches in order, and DefaultStatements the DEFAULT body;
            // both start empty.
            this.CaseBlocks = new RapidDomCollection<RapidDomTestCaseBlock>(this);
            this.DefaultStatements = new RapidDomCollection<RapidDomStatement>(this);
        }

        public RapidDomExpression Expression { get; private set; }
        public RapidDomCollection<RapidDomTestCaseBlock> CaseBlocks { get; private set; }
        public RapidDomCollection<RapidDomStatement> DefaultStatements { get; private set; }

        public override IEnumerable<RapidDomElement> GetChildren()
        {
            // The tested expression comes first, then each case block as one child, then the
            // default statements.
            return Children(this.Expression, this.CaseBlocks, this.DefaultStatements);
        }

        protected override void ToXmlCore(XElement elem)
        {
            elem.Add(
                new XElement("Expression", this.Expression?.ToXml()),
                new XElement("CaseBlocks", this.CaseBlocks.Select(x => x.ToXml())),
                new XElement("DefaultStatements", this.DefaultStatements.Select(x => x.ToXml())));
        }
    }

    /// <summary>
    /// One CASE of a TEST statement: its values and statements.
    /// </summary>
    public class RapidDomTestCaseBlock : RapidDomElement
    {
        public RapidDomTestCaseBlock(RapidDomDocument doc, IAstNode node)
            : base(doc, node)
        {
            // One block can hold several values, e.g. "CASE 1, 2, 3:" would fill Values with three
            // expressions before its statements.
            this.Values = new RapidDomCollection<RapidDomExpression>(this);
            this.Statements = new RapidDomCollection<RapidDomStatement>(this);
        }

        public RapidDomCollection<RapidDomExpression> Values { get; private set; }
        public RapidDomCollection<RapidDomStatement> Statements { get; private set; }

        public override IEnumerable<RapidDomElement> GetChildren()
        {
            // Values come before Statements, matching the order they are written in the CASE.
            return Children(this.Values, this.Statements);
        }

        protected override void ToXmlCore(XElement elem)
        {
            elem.Add(
                new XElement("Values", this.Values.Select(x => x.ToXml())),
                new XElement("Statements", this.Statements.Select(x => x.ToXml())));
        }
    }

    /// <summary>
    /// "CONNECT intno WITH trap;"
    /// </summary>
    public class RapidDomConnectStatement : RapidDomStatement
    {
        public RapidDomConnectStatement(RapidDomDocument doc, IAstNode node, RapidDomVariableExpression variable, RapidDomIdentifierElement trap)
            : base(doc, node)
        {
            this.Variable = variable;
            // The trap is an identifier element rather than an expression, and either part may be
            // null, giving an empty Variable or Trap element.
            this.Trap = trap;
        }

        public RapidDomVariableExpression Variable { get; private set; }
        public RapidDomIdentifierElement Trap { get; private set; }

        public override IEnumerable<RapidDomElement> GetChildren()
        {
            return Children(this.Variable, this.Trap);
        }

        protected override void ToXmlCore(XElement elem)
        {
            elem.Add(
                new XElement("Variable", this.Variable?.ToXml()),
                new XElement("Trap", this.Trap?.ToXml()));
        }
    }

    public class RapidDomGotoStatement : RapidDomStatement
    {
        public RapidDomGotoStatement(RapidDomDocument doc, IAstNode node, RapidDomIdentifierElement label)
            : base(doc, node)
        {
            // Label may be null; GetChildren then yields nothing and the XML has an empty Label
            // element.
            this.Label = label;
        }

        public RapidDomIdentifierElement Label { get; private set; }

        public override IEnumerable<RapidDomElement> GetChildren()
        {
            return Children(this.Label);
        }

        protected override void ToXmlCore(XElement elem)
        {
            elem.Add(new XElement("Label", this.Label?.ToXml()));
        }
    }

    /// <summary>
    /// A label definition ("lbl:").
    /// </summary>
    public class RapidDomLabelStatement : RapidDomStatement
    {
        public RapidDomLabelStatement(RapidDomDocument doc, IAstNode node, RapidDomIdentifierElement label)
            : base(doc, node)
        {
            // Same shape as GOTO, but this element defines the label rather than jumping to it.
            this.Label = label;
        }

        public RapidDomIdentifierElement Label { get; private set; }

        public override IEnumerable<RapidDomElement> GetChildren()
        {
            return Children(this.Label);
        }

        protected override void ToXmlCore(XElement elem)
        {
            elem.Add(new XElement("Label", this.Label?.ToXml()));
        }
    }

    /// <summary>
    /// RAISE; ErrorNumber is null when no error number was written.
    /// </summary>
    public class RapidDomRaiseStatement : RapidDomStatement
    {
        public RapidDomRaiseStatement(RapidDomDocument doc, IAstNode node, RapidDomExpression errorNumber)
            : base(doc, node)
        {
            // Without an error number GetChildren yields nothing and ErrorNumber is written as an
            // empty element.
            this.ErrorNumber = errorNumber;
        }

        public RapidDomExpression ErrorNumber { get; private set; }

        public override IEnumerable<RapidDomElement> GetChildren()
        {
            return Children(this.ErrorNumber);
        }

        protected override void ToXmlCore(XElement elem)
        {
            elem.Add(new XElement("ErrorNumber", this.ErrorNumber?.ToXml()));
        }
    }

    /// <summary>
    /// No parts: the inherited GetChildren yields nothing and ToXml gives an empty "ExitStatement"
    /// element, the class name without "RapidDom".
    /// </summary>
    public class RapidDomExitStatement : RapidDomStatement
    {
        public RapidDomExitStatement(RapidDomDocument doc, IAstNode node)
            : base(doc, node)
        {
        }
    }

    /// <summary>
    /// Like EXIT, RETRY has no parts; its XML is an empty "RetryStatement" element.
    /// </summary>
    public class RapidDomRetryStatement : RapidDomStatement
    {
        public RapidDomRetryStatement(RapidDomDocument doc, IAstNode node)
            : base(doc, node)
        {
        }
    }

    /// <summary>
    /// Also without parts; ToXml names the element "TryNextStatement".
    /// </summary>
    public class RapidDomTryNextStatement : RapidDomStatement
    {
        public RapidDomTryNextStatement(RapidDomDocument doc, IAstNode node)
            : base(doc, node)
        {
        }
    }
}
