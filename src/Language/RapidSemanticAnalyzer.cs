/*
 * Checks a parsed module's meaning and builds a typed DOM tree for it. It registers the module's
 * symbols in the task symbol table, then walks type definitions, data declarations and routines in
 * that order, turning AST nodes into declarations, statements and expressions attached to a copy
 * of the parse data, which is frozen at the end. Each expression is checked against an expected
 * RapidDomDataType passed down the recursion, and aliases and hardware-backed atomic types are
 * resolved before types are compared. Diagnostics go to the copied parse data unless the
 * _suppressErrorReporting counter is positive, so several candidate types can be tried silently
 * before one analysis is re-run with reporting on. Names not found while a non-low-bandwidth
 * controller connection exists are collected and passed to the ControllerSymbolManager once the
 * walk finishes.
 */
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Parsing;
using RobotStudio.Resources;
using RobotStudio.Services.RobApi;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace RobotStudio.Services.Rapid.Language
{
  internal class RapidSemanticAnalyzer
  {
    /// <summary>
    /// Input parse data: the AST, the symbol maps and the snapshot used to place diagnostics are
    /// read from here, while results are written to _newParseData.
    /// </summary>
    private RapidParseData _pd;
    /// <summary>
    /// Copy of _pd that receives the DOM and all diagnostics; ReportDiagnostic creates it itself if
    /// it is still null when the first diagnostic arrives.
    /// </summary>
    private RapidParseData _newParseData;
    private RapidTaskContext _ctx;
    private ICodeDocument _doc;
    private RapidSymbolTable _symTable;
    private RapidDomDocument _domDocument;
    /// <summary>
    /// A counter rather than a flag, so nested silent analyses (an operator inside a comparison, an
    /// argument tried against several alternatives) each add and remove one level; ReportDiagnostic
    /// drops diagnostics while it is above zero.
    /// </summary>
    private int _suppressErrorReporting = 0;
    /// <summary>
    /// Type and identifier names that resolved neither locally nor from the controller's cached
    /// hidden symbols; kept free of repeats and handed to HandleMissingHiddenSymbols after the
    /// walk.
    /// </summary>
    private List<string> _missingHiddenSymbols = new List<string>();
    /// <summary>
    /// The built-in types below are fetched once per pass from fixed URLs; later code compares
    /// symbols to them by reference, so they must be the same instances the symbol table returns.
    /// </summary>
    private RapidSymbolDataType _numType;
    private RapidSymbolDataType _dnumType;
    private RapidSymbolDataType _boolType;
    private RapidSymbolDataType _stringType;
    private RapidSymbolDataType _posType;
    private RapidSymbolDataType _orientType;
    /// <summary>
    /// The ANYTYPE# symbol, used as the expected type when any type is acceptable; VerifyType
    /// accepts every type against it by name.
    /// </summary>
    private RapidSymbolDataType _anyType;

    /// <summary>
    /// Operators allowed when both operands are num or dnum; DIV and MOD match because MulDiv
    /// operators are upper-cased before the lookup.
    /// </summary>
    private static HashSet<string> _numOperators;
    /// <summary>
    /// Per-pass cache of resolved data types, keyed by symbol; a failed lookup is stored as null
    /// too, so it is not retried.
    /// </summary>
    private Dictionary<IRapidSymbolWithDataType, RapidSymbolDataType> _typeDict = new Dictionary<IRapidSymbolWithDataType, RapidSymbolDataType>();
    /// <summary>
    /// Consulted by GetRoutineParameterInfo; when a routine has no entry, a new
    /// RoutineParameterInfo is built from the routine symbol.
    /// </summary>
    private Dictionary<RapidSymbolRoutine, RoutineParameterInfo> _parameterInfoMap = new Dictionary<RapidSymbolRoutine, RoutineParameterInfo>();

    /// <summary>
    /// Only stores its inputs; nothing is analysed until PerformSemanticAnalysis is called.
    /// </summary>
    public RapidSemanticAnalyzer(RapidParseData pd, RapidTaskContext ctx, ICodeDocument doc)
    {
      _pd = pd;
      _ctx = ctx;
      _doc = doc;
      _numOperators = new HashSet<string>() { "+", "-", "*", "/", "DIV", "MOD" };
    }

    /// <summary>
    /// Returns the copied parse data with the DOM and diagnostics, or null when the module has no
    /// name, the symbol table is incomplete, or any exception occurs.
    /// </summary>
    public RapidParseData PerformSemanticAnalysis()
    {
      try
      {
        if (string.IsNullOrEmpty(_pd.ModuleSymbolName))
          return null;
        // Module URL is the task URL plus "/" plus the module name, e.g. task "/T" and module "M"
        // give "/T/M"; routine and data scopes are built below it.
        var modUrl = (string)_ctx.TaskUrl + "/" + _pd.ModuleSymbolName;
        // Registers this document's symbols under the module URL; when the resulting table is not
        // complete the pass ends with null before any DOM is built.
        var symbolTable = _ctx.SymbolTable.SetDocumentSymbols(_doc.GetDocumentId(), _pd.Symbols.Values, modUrl);
        if (!symbolTable.IsComplete)
          return null;

        _symTable = symbolTable;
        _numType = (RapidSymbolDataType)_symTable.GetSymbolFromUrl("/RAPID/num");
        _dnumType = (RapidSymbolDataType)_symTable.GetSymbolFromUrl("/RAPID/dnum");
        _boolType = (RapidSymbolDataType)_symTable.GetSymbolFromUrl("/RAPID/bool");
        _stringType = (RapidSymbolDataType)_symTable.GetSymbolFromUrl("/RAPID/string");
        _posType = (RapidSymbolDataType)_symTable.GetSymbolFromUrl("/RAPID/pos");
        _orientType = (RapidSymbolDataType)_symTable.GetSymbolFromUrl("/RAPID/orient");
        _anyType = (RapidSymbolDataType)_symTable.GetSymbolFromUrl("/RAPID/ANYTYPE#");
        // When the table has no dnum, a new atomic type named dnum is created so _dnumType is
        // never null; it is not the same object as any table symbol.
        if (_dnumType == null)
          _dnumType = new RapidSymbolAtomicType() { Name = "dnum", Url = "/RAPID/dnum", ScopeUrl = "/RAPID" };

        // Everything produced from here on is attached to the copy, so _pd itself gets no DOM.
        _newParseData = _pd.Copy();
        _domDocument = new RapidDomDocument();
        // The module DOM element wraps the copied AST root and the module symbol looked up by the
        // module URL.
        var module = new RapidDomModule(_domDocument, _newParseData.Ast, (RapidSymbolModule)symbolTable.GetSymbolFromUrl(modUrl));
        _domDocument.Module = module;
        _domDocument.Snapshot = _newParseData.Snapshot;
        _newParseData.DomDocument = _domDocument;

        // Each of the three sections adds only the elements that analysed to a non-null result, so
        // the DOM holds only declarations whose symbols and types resolved.
        var typeDefList = _pd.Ast.ChildNode("TypeDefinitions");
        module.TypeDefinitions.AstNode = typeDefList;
        foreach (var td in typeDefList.Children)
        {
          var domTypeDef = AnalyzeTypeDefinition(td);
          if (domTypeDef != null)
            module.TypeDefinitions.Add(domTypeDef);
        }

        var dataDecls = _pd.Ast.ChildNode("DataDeclarations");
        module.DataDeclarations.AstNode = dataDecls;
        foreach (var dd in dataDecls.Children)
        {
          var domDataDecl = AnalyzeDataDeclaration(dd);
          if (domDataDecl != null)
            module.DataDeclarations.Add(domDataDecl);
        }

        var routineDecls = _pd.Ast.ChildNode("RoutineDeclarations");
        module.Routines.AstNode = routineDecls;
        // AnalyzeRoutine adds each routine to module.Routines itself and returns nothing.
        foreach (var rd in routineDecls.Children)
          AnalyzeRoutine(modUrl, rd);

        // The task returned for the missing names is stored on the parse data for the caller and
        // is not awaited here.
        if (_missingHiddenSymbols.Any())
          _newParseData.PendingHiddenSymbolsTask = ControllerSymbolManager.GetManager(_ctx.RobControllerConnection).HandleMissingHiddenSymbols(_doc, _ctx, _missingHiddenSymbols);

        // Freeze runs after every child has been added.
        _domDocument.Freeze();

        return _newParseData;
      }
      catch (Exception ex)
      {
        // Any failure during the pass is logged once and leads to null, the same result as an
        // incomplete symbol table.
        ApplicationLogger.LogExceptionOnce(ex, false);
        return null;
      }
    }

    /// <summary>
    /// Only record and alias definitions produce DOM nodes; any other node kind gives null. Child 0
    /// is the type name node and is used as the location of a duplicate-name error.
    /// </summary>
    private RapidDomTypeDefinition AnalyzeTypeDefinition(IAstNode tdNode)
    {
      if (tdNode.Value == "RecordDefinition")
      {
        var symbol = _pd.FindSymbolFromAstNode<RapidSymbolRecordType>(tdNode);
        if (symbol == null)
          return null;
        // A duplicate is reported but the definition is still analysed and added, unlike a
        // duplicate routine.
        CheckForSymbolDuplicate(tdNode.Children[0], symbol);
        var domTypeDef = new RapidDomRecordTypeDefinition(_domDocument, tdNode, symbol);
        var compsNode = tdNode.ChildNode("Components");
        foreach (var compNode in compsNode.Children)
        {
          var compSym = _pd.FindSymbolFromAstNode<RapidSymbolRecordComponent>(compNode);
          // A component whose symbol or type cannot be found discards the whole record definition,
          // not just that component.
          if (compSym == null)
            return null;

          var compType = compSym.FindDataType(_symTable);
          if (compType == null)
            return null;

          var domComp = new RapidDomRecordComponent(_domDocument, compNode, compSym, compType);
          domTypeDef.Components.Add(domComp);
        }
        return domTypeDef;
      }
      else if (tdNode.Value == "AliasDefinition")
      {
        var symbol = _pd.FindSymbolFromAstNode<RapidSymbolAlias>(tdNode);
        if (symbol == null)
          return null;

        CheckForSymbolDuplicate(tdNode.Children[0], symbol);

        // The aliased target type must resolve in the symbol table or the alias definition is
        // dropped.
        var symType = symbol.FindDataType(_symTable);
        if (symType == null)
          return null;

        return new RapidDomAliasTypeDefinition(_domDocument, tdNode, symbol, symType);
      }
      return null;
    }

    /// <summary>
    /// Finds the routine's name node, builds its DOM entry and analyses parameters, local data and
    /// the body, backward, error and undo handlers in that order.
    /// </summary>
    private void AnalyzeRoutine(string moduleUrl, IAstNode rdNode)
    {
      // Fewer than two children means the declaration is incomplete and nothing is built.
      if (rdNode.Children.Count < 2)
        return;

      IAstNode nameNode;
      if (rdNode.Value == "ProcedureDeclaration")
        nameNode = rdNode.Children[0];
      else if (rdNode.Value == "TrapDeclaration")
        nameNode = rdNode.Children[0];
      else if (rdNode.Value == "FunctionDeclaration")
      {
        // Functions have the return type at child 0 and the name at child 1; procedures and traps
        // have the name at child 0.
        nameNode = rdNode.Children[1];
        // Only reports a return type that is not a known data type; the returned symbol is not
        // kept.
        CheckIdentifierExists<RapidSymbolDataType>(rdNode.Children[0], moduleUrl);
      }
      else
        return;

      // "<ID>" marks a missing name in the AST; such routines are skipped, as
      // CheckIdentifierExists also skips that value.
      if (nameNode.Value == "<ID>")
        return;

      // This URL is the lookup scope for every expression in the routine's body and handlers.
      var routineUrl = new RapidUrl(moduleUrl + "/" + nameNode.Value);
      var symbol = _pd.FindSymbolFromAstNode<RapidSymbolRoutine>(rdNode);
      if (symbol == null)
        return;
      // A routine whose name clashes with one from another document is not added to the DOM, so
      // its body is not analysed.
      if (CheckForSymbolDuplicate(nameNode, symbol))
        return;
      var domRoutine = new RapidDomRoutine(_domDocument, rdNode, symbol);
      _domDocument.Module.Routines.Add(domRoutine);

      // A parameter is left out of the DOM when it has no AST node in SymbolToAstNodeMap or its
      // type does not resolve.
      foreach (var param in symbol.Parameters)
      {
        IAstNode paramNode;
        if (_pd.SymbolToAstNodeMap.TryGetValue(param, out paramNode))
        {
          var dims = AnalyzeDeclarationDimensions(paramNode);

          var paramType = GetSymbolType(param);
          if (paramType == null)
            continue;

          var domParameter = new RapidDomParameter(_domDocument, paramNode, param, paramType, dims);
          domRoutine.Parameters.Add(domParameter);
        }
      }

      // Routine-local declarations are optional; when present they go through the same analysis as
      // module-level data.
      var dataDecls = rdNode.ChildNode("DataDeclarations");
      if (dataDecls != null)
      {
        domRoutine.DataDeclarations.AstNode = dataDecls;
        foreach (var dd in dataDecls.Children)
        {
          var domDataDecl = AnalyzeDataDeclaration(dd);
          if (domDataDecl != null)
            domRoutine.DataDeclarations.Add(domDataDecl);
        }
      }

      var stmListNode = rdNode.ChildNode("StatementList");
      domRoutine.Statements.AstNode = stmListNode;
      AnalyzeStatements(stmListNode, domRoutine.Statements, routineUrl, symbol);

      // Backward and undo handler bodies are analysed with the same routine scope as the main
      // body.
      var backHandlerNode = rdNode.ChildNode("BackwardHandler");
      if (backHandlerNode != null)
        AnalyzeStatements(backHandlerNode.ChildNode("StatementList"), domRoutine.BackwardStatements, routineUrl, symbol);

      var errHandlerNode = rdNode.ChildNode("ErrorHandler");
      if (errHandlerNode != null)
      {
        // Each error number is analysed as num; only a literal or a variable is accepted, e.g. 42
        // or a variable name, while 1+2 is reported as invalid. A null result, already reported,
        // falls into the error branch as well.
        var numListNode = errHandlerNode.ChildNode("ErrorNumberList");
        if (numListNode != null)
        {
          foreach (var numNode in numListNode.Children)
          {
            var domExp = AnalyzeExpression(numNode, routineUrl, new RapidDomDataType(_numType, 0));
            if (domExp is RapidDomLiteralExpression || domExp is RapidDomVariableExpression)
              domRoutine.ErrorNumbers.Add(domExp);
            else
              ReportError(numNode, Resource.SemanticErrorInvalidExpression);
          }
        }
        AnalyzeStatements(errHandlerNode.ChildNode("StatementList"), domRoutine.ErrorStatements, routineUrl, symbol);
      }

      var undoHandlerNode = rdNode.ChildNode("UndoHandler");
      if (undoHandlerNode != null)
        AnalyzeStatements(undoHandlerNode.ChildNode("StatementList"), domRoutine.UndoStatements, routineUrl, symbol);
    }

    /// <summary>
    /// Checks value rules and resolves the type of one data declaration. The node needs at least
    /// three children: child 0 is the type name, child 1 the name, and a fourth child, when present
    /// and not a LOCAL or TASK marker, is the initial value.
    /// </summary>
    private RapidDomDataDeclaration AnalyzeDataDeclaration(IAstNode ddNode)
    {
      if (ddNode.Value == "DataDeclaration")
        return null;
      if (ddNode.Children.Count < 3)
        return null;

      // A fourth child counts as a value only when it is not a LOCAL or TASK marker; e.g. four
      // children whose fourth is LOCAL give hasValue false.
      var hasValue = ddNode.Children.Count > 3 && !ddNode.Children[3].HasValue("LOCAL") && !ddNode.Children[3].HasValue("TASK");

      var isTask = ddNode.ChildNode("TASK") != null;
      var isLocal = ddNode.ChildNode("LOCAL") != null;

      // Constants always need a value; persistents need one only when declared TASK or LOCAL.
      if (ddNode.Value == "ConstantDeclaration" && !hasValue)
      {
        ReportError(ddNode, Resource.SemanticErrorPersConstNeedValue);
        return null;
      }

      if (ddNode.Value == "PersistentDeclaration" && !hasValue && (isTask || isLocal))
      {
        ReportError(ddNode, Resource.SemanticErrorPersConstNeedValue);
        return null;
      }

      // These two combinations are reported but analysis continues and the declaration can still
      // be built.
      if (isTask && ddNode.Value == "ConstantDeclaration")
        ReportError(ddNode, Resource.ParseErrorDataDeclarationSyntaxError);
      if (isTask && isLocal)
        ReportError(ddNode, Resource.ParseErrorDataDeclarationSyntaxError);

      var symbol = _pd.FindSymbolFromAstNode<RapidSymbolDataDeclaration>(ddNode);
      if (symbol == null)
        return null;
      CheckForSymbolDuplicate(ddNode.Children[1], symbol);

      // Unresolved type: with a connection that is not low bandwidth, the type name is queued
      // unless the controller's cache already holds it. The error is reported when no cached
      // symbol was found, except on low-bandwidth connections. The declaration is dropped in every
      // case.
      var symbolType = symbol.FindDataType(_symTable);
      if (symbolType == null)
      {
        var connection = _ctx.RobControllerConnection;
        RapidSymbol hiddenSym = null;
        if (connection != null)
        {
          if (!connection.LowBandwidthConnection && !ControllerSymbolManager.GetManager(connection).GetCachedHiddenSymbol(symbol.DataType, out hiddenSym))
          {
            if (!_missingHiddenSymbols.Contains(symbol.DataType))
              _missingHiddenSymbols.Add(symbol.DataType);
          }
        }
        if (hiddenSym == null)
        {
          // Don't spoil the offline experience
          if (connection == null || !connection.LowBandwidthConnection)
            ReportError(ddNode.Children[0], Resource.SemanticErrorTypeNotFound, symbol.DataType);
        }
        return null;
      }

      // Null when the declaration has no dimensions.
      int[] dims = AnalyzeDeclarationDimensions(ddNode);

      var domDataDecl = new RapidDomDataDeclaration(_domDocument, ddNode, symbol, symbolType, dims);

      // The initial value is analysed in the symbol's own URL scope, against the declared type and
      // dimension count, so an array declaration expects a nested aggregate.
      if (hasValue)
        domDataDecl.Value = AnalyzeExpression(ddNode.Children[3], symbol.Url, new RapidDomDataType(symbolType, symbol.NumDimensions));

      return domDataDecl;
    }

    /// <summary>
    /// Turns DimList children into sizes. Returns null when the list is empty; an entry whose text
    /// is not an integer stays 0, e.g. children "3" and "N" give [3, 0]. A DimList child must
    /// exist.
    /// </summary>
    private static int[] AnalyzeDeclarationDimensions(IAstNode ddNode)
    {
      int[] dims = null;
      var dimListNode = ddNode.ChildNode("DimList");
      if (dimListNode.HasChildren)
      {
        dims = new int[dimListNode.Children.Count];
        for (int i = 0; i < dimListNode.Children.Count; i++)
        {
          int dim;
          if (int.TryParse(dimListNode.Children[i].Value, out dim))
            dims[i] = dim;
        }
      }
      return dims;
    }

    /// <summary>
    /// Statements that analyse to null are not added, so a failing statement disappears from the
    /// DOM while its siblings remain.
    /// </summary>
    private void AnalyzeStatements(IAstNode statementListNode, RapidDomCollection<RapidDomStatement> statements, RapidUrl scopeUrl, RapidSymbolRoutine owningRoutine)
    {
      foreach (var stmNode in statementListNode.Children)
      {
        var stm = AnalyzeStatement(stmNode, scopeUrl, owningRoutine);
        if (stm != null)
          statements.Add(stm);
      }
    }

    /// <summary>
    /// Dispatches on the AST node kind. "&lt;SMT&gt;" marks a statement the parser could not read
    /// and yields null without a diagnostic.
    /// </summary>
    private RapidDomStatement AnalyzeStatement(IAstNode stmNode, RapidUrl scopeUrl, RapidSymbolRoutine owningRoutine)
    {
      switch (stmNode.Value)
      {
        case "ProcedureCall": return AnalyzeRoutineCall<RapidSymbolProcedure>(stmNode, scopeUrl);
        case "Assignment": return AnalyzeAssignment(stmNode, scopeUrl);
        case "ForStatement": return AnalyzeForStatement(stmNode, scopeUrl, owningRoutine);
        case "WhileStatement": return AnalyzeWhileStatement(stmNode, scopeUrl, owningRoutine);
        case "IfStatement": return AnalyzeIfStatement(stmNode, scopeUrl, owningRoutine);
        case "CompactIfStatement": return AnalyzeCompactIfStatement(stmNode, scopeUrl, owningRoutine);
        case "ReturnStatement": return AnalyzeReturnStatement(stmNode, scopeUrl, owningRoutine);
        case "LateBoundProcedureCall": return AnalyzeLateBoundProcedureCall(stmNode, scopeUrl);
        case "TestStatement": return AnalyzeTestStatement(stmNode, scopeUrl, owningRoutine);
        case "ConnectStatement": return AnalyzeConnectStatement(stmNode, scopeUrl);
        case "GotoStatement": return AnalyzeGotoStatement(stmNode, scopeUrl);
        case "Label": return AnalyzeLabelStatement(stmNode, scopeUrl);
        case "RaiseStatement": return AnalyzeRaiseStatement(stmNode, scopeUrl);
        case "ExitStatement": return new RapidDomExitStatement(_domDocument, stmNode);
        case "RetryStatement": return new RapidDomRetryStatement(_domDocument, stmNode);
        case "TryNextStatement": return new RapidDomTryNextStatement(_domDocument, stmNode);
        case "<SMT>":
          return null;
        default:
          // Unknown statement kinds stop at an assertion only in debug builds; otherwise they
          // yield null.
          Debug.Assert(false);
          break;
      }
      return null;
    }

    /// <summary>
    /// RAISE may have no argument; when it has one, the argument must analyse as num or the
    /// statement is dropped.
    /// </summary>
    private RapidDomStatement AnalyzeRaiseStatement(IAstNode stmNode, RapidUrl scopeUrl)
    {
      RapidDomExpression domExpNum = null;
      if (stmNode.Children.Count > 0)
      {
        domExpNum = AnalyzeExpression(stmNode.Children[0], scopeUrl, new RapidDomDataType(_numType, 0));
        if (domExpNum == null)
          return null;
      }
      return new RapidDomRaiseStatement(_domDocument, stmNode, domExpNum);
    }

    /// <summary>
    /// The label name is resolved as a RapidSymbolLabel from the current scope; an unknown name is
    /// reported and the statement dropped.
    /// </summary>
    private RapidDomStatement AnalyzeLabelStatement(IAstNode stmNode, RapidUrl scopeUrl)
    {
      var symbol = CheckIdentifierExists<RapidSymbolLabel>(stmNode.Children[0], scopeUrl);
      if (symbol == null)
        return null;
      return new RapidDomLabelStatement(_domDocument, stmNode, new RapidDomIdentifierElement(_domDocument, stmNode.Children[0], symbol));
    }

    /// <summary>
    /// GOTO targets resolve the same way as label statements, so a jump to an undeclared label is
    /// reported as an unknown identifier.
    /// </summary>
    private RapidDomStatement AnalyzeGotoStatement(IAstNode stmNode, RapidUrl scopeUrl)
    {
      var symbol = CheckIdentifierExists<RapidSymbolLabel>(stmNode.Children[0], scopeUrl);
      if (symbol == null)
        return null;
      return new RapidDomGotoStatement(_domDocument, stmNode, new RapidDomIdentifierElement(_domDocument, stmNode.Children[0], symbol));
    }

    /// <summary>
    /// Child 0 must be a variable and child 1 must name a trap routine visible from the scope.
    /// </summary>
    private RapidDomStatement AnalyzeConnectStatement(IAstNode stmNode, RapidUrl scopeUrl)
    {
      var domVar = AnalyzeVariableExpression(stmNode.Children[0], scopeUrl);
      if (domVar == null)
        return null;
      var symTrap = CheckIdentifierExists<RapidSymbolTrap>(stmNode.Children[1], scopeUrl);
      if (symTrap == null)
        return null;
      var domTrapRef = new RapidDomIdentifierElement(_domDocument, stmNode.Children[1], symTrap);
      return new RapidDomConnectStatement(_domDocument, stmNode, domVar, domTrapRef);
    }

    /// <summary>
    /// The tested expression is analysed against ANYTYPE#, then every CASE value must match that
    /// expression's type; one failing value drops the whole TEST statement. In a case node, child 0
    /// holds the values and child 1 the statements.
    /// </summary>
    private RapidDomStatement AnalyzeTestStatement(IAstNode stmNode, RapidUrl scopeUrl, RapidSymbolRoutine owningRoutine)
    {
      var domExp = AnalyzeExpression(stmNode.Children[0], scopeUrl, new RapidDomDataType(_anyType, 0));
      if (domExp == null)
        return null;
      var domTestStm = new RapidDomTestStatement(_domDocument, stmNode, domExp);

      foreach (var caseNode in stmNode.Children.Where(n => n.Value == "TestCase"))
      {
        var domTestCaseBlock = new RapidDomTestCaseBlock(_domDocument, caseNode);
        foreach (var valueNode in caseNode.Children[0].Children)
        {
          var domCaseValExp = AnalyzeExpression(valueNode, scopeUrl, domExp.DataType);
          if (domCaseValExp == null)
            return null;
          domTestCaseBlock.Values.Add(domCaseValExp);
        }
        AnalyzeStatements(caseNode.Children[1], domTestCaseBlock.Statements, scopeUrl, owningRoutine);
        domTestStm.CaseBlocks.Add(domTestCaseBlock);
      }

      var defaultNode = stmNode.ChildNode("DefaultCase");
      if (defaultNode != null)
        AnalyzeStatements(defaultNode.Children[0], domTestStm.DefaultStatements, scopeUrl, owningRoutine);

      return domTestStm;
    }

    private RapidDomStatement AnalyzeLateBoundProcedureCall(IAstNode stmNode, RapidUrl scopeUrl)
    {
      return null;
    }

    /// <summary>
    /// Inside a function a RETURN needs a value of the function's return type; inside a procedure
    /// or trap any value is an error.
    /// </summary>
    private RapidDomStatement AnalyzeReturnStatement(IAstNode stmNode, RapidUrl scopeUrl, RapidSymbolRoutine owningRoutine)
    {
      RapidDomExpression returnExpression = null;
      var function = owningRoutine as RapidSymbolFunction;

      if (function != null)
      {
        if (stmNode.Children.Count == 0)
        {
          ReportError(stmNode, Resource.SemanticErrorMissingReturnValue);
          return null;
        }
        // A return type that cannot be resolved drops the statement without a further diagnostic.
        var retType = GetSymbolType(function);
        if (retType == null)
          return null;

        returnExpression = AnalyzeExpression(stmNode.Children[0], scopeUrl, new RapidDomDataType(retType, 0));
        if (returnExpression == null)
          return null;
      }
      else if (stmNode.Children.Count > 0)
      {
        ReportError(stmNode.Children[0], Resource.SemanticErrorUnexpectedReturnValue);
        return null;
      }
      return new RapidDomReturnStatement(_domDocument, stmNode, returnExpression);
    }

    /// <summary>
    /// Compact IF needs a bool condition and one statement; if either fails the statement is
    /// dropped.
    /// </summary>
    private RapidDomStatement AnalyzeCompactIfStatement(IAstNode stmNode, RapidUrl scopeUrl, RapidSymbolRoutine owningRoutine)
    {
      if (stmNode.Children.Count < 2)
        return null;
      var expression = AnalyzeExpression(stmNode.Children[0], scopeUrl, new RapidDomDataType(_boolType, 0));
      if (expression == null)
        return null;
      var domStatement = AnalyzeStatement(stmNode.Children[1], scopeUrl, owningRoutine);
      if (domStatement == null)
        return null;
      return new RapidDomCompactIfStatement(_domDocument, stmNode, expression, domStatement);
    }

    /// <summary>
    /// Child 0 is the condition and child 1 the THEN list; ELSEIF blocks are handled in order and
    /// one bad ELSEIF condition drops the whole IF.
    /// </summary>
    private RapidDomStatement AnalyzeIfStatement(IAstNode stmNode, RapidUrl scopeUrl, RapidSymbolRoutine owningRoutine)
    {
      RapidDomExpression domExpression = AnalyzeExpression(stmNode.Children[0], scopeUrl, new RapidDomDataType(_boolType, 0));
      if (domExpression == null)
        return null;
      var domIfStm = new RapidDomIfStatement(_domDocument, stmNode, domExpression);
      AnalyzeStatements(stmNode.Children[1], domIfStm.ThenStatements, scopeUrl, owningRoutine);

      foreach (var elseifNode in stmNode.Children.Where(n => n.Value == "ElseIfStatement"))
      {
        var elseifExp = AnalyzeExpression(elseifNode.Children[0], scopeUrl, new RapidDomDataType(_boolType, 0));
        if (elseifExp == null)
          return null;

        var domElseIfBlock = new RapidDomElseIfBlock(_domDocument, elseifNode, elseifExp);
        AnalyzeStatements(elseifNode.Children[1], domElseIfBlock.Statements, scopeUrl, owningRoutine);
        domIfStm.ElseIfBlocks.Add(domElseIfBlock);
      }

      var elseNode = stmNode.ChildNode("ElseStatement");
      if (elseNode != null)
        AnalyzeStatements(elseNode.Children[0], domIfStm.ElseStatements, scopeUrl, owningRoutine);

      return domIfStm;
    }

    /// <summary>
    /// The target is analysed first; the value is then expected to have the target's underlying
    /// type, so an alias of num expects num.
    /// </summary>
    private RapidDomStatement AnalyzeAssignment(IAstNode stmNode, RapidUrl scopeUrl)
    {
      if (stmNode.Children.Count != 2)
        return null;
      var domLVal = AnalyzeVariableExpression(stmNode.Children[0], scopeUrl);
      if (domLVal == null)
        return null;

      var domExp = AnalyzeExpression(stmNode.Children[1], scopeUrl, GetUnderlyingValueType(domLVal.DataType));
      if (domExp == null)
        return null;

      return new RapidDomAssignmentStatement(_domDocument, stmNode, domLVal, domExp);
    }

    /// <summary>
    /// Child 1 is the start value, child 2 the end, and child 3 either the STEP expression or
    /// directly the statement list when there is no STEP. All must be num. The body is analysed in
    /// the loop symbol's URL scope so the loop variable resolves there.
    /// </summary>
    private RapidDomStatement AnalyzeForStatement(IAstNode stmNode, RapidUrl scopeUrl, RapidSymbolRoutine owningRoutine)
    {
      var symbol = (RapidSymbolFor)_pd.AstNodeToSymbolMap[stmNode];
      var domExpFrom = AnalyzeExpression(stmNode.Children[1], scopeUrl, new RapidDomDataType(_numType, 0));
      if (domExpFrom == null)
        return null;
      var domExpTo = AnalyzeExpression(stmNode.Children[2], scopeUrl, new RapidDomDataType(_numType, 0));
      if (domExpTo == null)
        return null;
      RapidDomExpression domExpStep = null;
      if (stmNode.Children[3].Value != "StatementList")
      {
        domExpStep = AnalyzeExpression(stmNode.Children[3], scopeUrl, new RapidDomDataType(_numType, 0));
        if (domExpStep == null)
          return null;
      }

      var domFor = new RapidDomForStatement(_domDocument, stmNode, symbol, domExpFrom, domExpTo, domExpStep);
      var stmNodeList = stmNode.ChildNode("StatementList");
      if (stmNodeList != null)
        AnalyzeStatements(stmNodeList, domFor.Statements, symbol.Url, owningRoutine);
      return domFor;
    }

    /// <summary>
    /// The condition is expected to be bool; the body list is optional.
    /// </summary>
    private RapidDomStatement AnalyzeWhileStatement(IAstNode stmNode, RapidUrl scopeUrl, RapidSymbolRoutine owningRoutine)
    {
      var expression = AnalyzeExpression(stmNode.Children[0], scopeUrl, new RapidDomDataType(_boolType, 0));
      var domWhile = new RapidDomWhileStatement(_domDocument, stmNode, expression);
      var stmNodeList = stmNode.ChildNode("StatementList");
      if (stmNodeList != null)
        AnalyzeStatements(stmNodeList, domWhile.Statements, scopeUrl, owningRoutine);
      return domWhile;
    }

    private RoutineParameterInfo GetRoutineParameterInfo(RapidSymbolRoutine routine)
    {
      RoutineParameterInfo paramInfo;
      if (!_parameterInfoMap.TryGetValue(routine, out paramInfo))
        paramInfo = new RoutineParameterInfo(routine);
      return paramInfo;
    }

    /// <summary>
    /// Matches a call's arguments to the routine's parameters. Parameters come as groups of
    /// alternatives whose first member decides whether the group is required, and
    /// routineParamsIndex walks the groups in order. The result is null when the routine or its
    /// parameters cannot be found, or when there are too many required arguments.
    /// </summary>
    private RapidDomCallStatement AnalyzeRoutineCall<T>(IAstNode procCall, RapidUrl scopeUrl) where T : RapidSymbolRoutine
    {
      RapidDomCallStatement domProcCall = null;
      var symbol = CheckIdentifierExists<T>(procCall.Children[0], scopeUrl);
      if (symbol != null && symbol.Parameters != null)
      {
        domProcCall = new RapidDomCallStatement(_domDocument, procCall, symbol);
        // Instruction metadata is used only for the limit check further down and may be null.
        var metaDataProc = _ctx.MetaData.GetInstruction(domProcCall.Name);
        var paramInfo = GetRoutineParameterInfo(symbol);
        var argNodes = procCall.ChildCollection("ArgumentList");
        var remainingRoutineParams = paramInfo.Parameters;
        int routineParamsIndex = 0;
        RapidDomArgument domArg;
        foreach (var argNode in argNodes)
        {
          // E.g. parameters (\Opt, a, b) and required arguments x, y: x skips \Opt and binds to a,
          // and y binds to b.
          if (argNode.Value == "RequiredArg" && argNode.HasChildren)
          {
            // Required arg, skip all over optional parameters to find the next required one.
            for (; routineParamsIndex < remainingRoutineParams.Count; routineParamsIndex++)
            {
              if (remainingRoutineParams[routineParamsIndex][0].Required)
                break;
            }
            // Running past the last group means more required arguments than required parameters,
            // so the call is reported and dropped.
            if (routineParamsIndex >= remainingRoutineParams.Count)
            {
              ReportError(procCall, Resource.SemanticErrorArgCount, procCall.Children[0].Value);
              return null;
            }
            var param = remainingRoutineParams[routineParamsIndex];
            routineParamsIndex++;
            // A single parameter: an argument that fails analysis is replaced by a custom
            // expression of the parameter's type, so it still appears in the DOM.
            if (param.Count == 1)
            {
              var typeSym = GetSymbolType(param[0]);
              var analExp = AnalyzeExpression(argNode.Children[0], scopeUrl, new RapidDomDataType(typeSym, param[0].NumDimensions));
              if (analExp == null)
                analExp = new RapidDomCustomExpression(_domDocument, argNode.Children[0], new RapidDomDataType(typeSym, param[0].NumDimensions));
              
              domArg = new RapidDomArgument(_domDocument, argNode, argNode.Children[0], analExp, param[0], RapidDomArgumentType.Required);
            }
            else
            {
              // Several alternatives are tried silently in order and the first whose type fits
              // wins; if none fits, the error lists every alternative type, e.g. "num,pos".
              domArg = null;
              _suppressErrorReporting++;
              foreach(var alternative in param)
              {
                var dataType = new RapidDomDataType(GetSymbolType(alternative), alternative.NumDimensions);
                var domExp = AnalyzeExpression(argNode.Children[0], scopeUrl, dataType);
                if (domExp != null)
                {
                  domArg = new RapidDomArgument(_domDocument, argNode, argNode.Children[0], domExp, alternative, RapidDomArgumentType.Required);
                  break;
                }
              }
              _suppressErrorReporting--;
              if (domArg == null)
              {
                domArg = new RapidDomArgument(_domDocument, argNode, argNode.Children[0], null, null, RapidDomArgumentType.Required);
                var dataTypes = string.Join(",", param.Select(p => GetSymbolType(p).Name));
                ReportError(argNode, Resource.SemanticErrorTypeMismatch, dataTypes);
              }
            }
            
            if (domArg != null && domArg.Value != null)
            {
              // An INOUT parameter needs a variable as its argument, not a literal or a computed
              // value.
              if (domArg.ParameterSymbol.TransferMode.HasFlag(RobSymbolTransferMode.InOut) && !(domArg.Value is RapidDomVariableExpression))
                ReportError(domArg.AstNode, Resource.SemanticErrorInOutMustBeVariable);
            }
          }
          else if (argNode.Value == "ConditionalArg")
          {
            // Conditional arguments are neither added to the DOM nor counted against a parameter.
            continue;
          }
          else if (argNode.Value == "OptionalArg" && argNode.Children.Count > 0)
          {
            // Look for optional argument with corresponding name.
            string paramName = argNode.Children[0].Value;
            RapidSymbolParameter foundParam = null;
            // The search stops at the first required group or once a name matches, ignoring case;
            // the index then ends one past the matched group.
            for (; routineParamsIndex < remainingRoutineParams.Count && (!remainingRoutineParams[routineParamsIndex][0].Required && foundParam == null); routineParamsIndex++)
              foundParam = remainingRoutineParams[routineParamsIndex].FirstOrDefault(p => string.Equals(p.Name, paramName, StringComparison.OrdinalIgnoreCase));

            if (foundParam == null)
              ReportError(argNode, Resource.SemanticErrorInvalidOptArg);
            var domParamType = GetSymbolType(foundParam);
            var exprNode = argNode.Children.Count > 1 ? argNode.Children[1] : null;
            var dataType = new RapidDomDataType(domParamType, (foundParam != null ? foundParam.NumDimensions : 0));
            var analExp = exprNode != null ? AnalyzeExpression(exprNode, scopeUrl, dataType) : null;
            if (analExp == null)
              analExp = new RapidDomCustomExpression(_domDocument, exprNode, dataType);
            domArg = new RapidDomArgument(_domDocument, argNode, exprNode, analExp, foundParam, RapidDomArgumentType.Optional);
          }
          else
          {
            // No-value optional argument (a placeholder)
            for (; routineParamsIndex < remainingRoutineParams.Count && !remainingRoutineParams[routineParamsIndex][0].Required; routineParamsIndex++) ;
            // The placeholder takes the next required group, skipping optional ones, just as a
            // required argument with a value would.
            if (routineParamsIndex >= remainingRoutineParams.Count)
            {
              ReportError(procCall, Resource.SemanticErrorArgCount, procCall.Children[0].Value);
              return null;
            }
            domArg = new RapidDomArgument(_domDocument, argNode, null, null, null, RapidDomArgumentType.Placeholder);
            routineParamsIndex++;
          }

          // Only literal num or dnum arguments with metadata are range-checked; the literal text
          // is parsed with the invariant culture, and a value out of range gives a warning that
          // shows the allowed limits.
          var arg = metaDataProc?.GetArgument(domArg.Name);
          if (arg != null)
          {
            var literal = domArg.Value as RapidDomLiteralExpression;
            if (literal != null)
            {
              if (literal.DataType == _numType || literal.DataType == _dnumType)
              {
                double val;
                if (double.TryParse(literal.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out val))
                {
                  if (!arg.InLimits(val))
                    ReportDiagnostic(ParseErrorLevel.Warning, domArg.AstNode, Resource.WarningOutsideLimits + ": " + arg.LimitsText);
                }
              }
            }
          }

          domProcCall.Arguments.Add(domArg);
        }
        // If there are unfilled required parameters after validating all of the 
        // given arguments, report errors.
        for (; routineParamsIndex < remainingRoutineParams.Count; routineParamsIndex++)
        {
          // Only the first unfilled required parameter is reported, because of the break.
          var param = remainingRoutineParams[routineParamsIndex][0];
          if (param.Required)
          {
            ReportError(procCall, Resource.SemanticErrorMissingRequiredArgument, param.Name);
            break;
          }
        }
      }
      return domProcCall;
    }

    /// <summary>
    /// Wraps the real analysis with VerifyType; a type mismatch is reported there unless
    /// suppressed, and the expression becomes null.
    /// </summary>
    private RapidDomExpression AnalyzeExpression(IAstNode node, RapidUrl refUrl, RapidDomDataType expectedType)
    {
      var domExp = AnalyzeExpressionInternal(node, refUrl, expectedType);
      if (domExp != null && !VerifyType(node, domExp.DataType, expectedType))
        return null;
      return domExp;
    }

    private RapidDomExpression AnalyzeExpressionInternal(IAstNode node, RapidUrl refUrl, RapidDomDataType expectedType)
    {
      // When the expected type has no symbol, the node is accepted as a custom expression of that
      // type without any checks.
      if (expectedType.Symbol == null)
      {
        // We could not determine type information, most likely due to missing hidden symbels
        return new RapidDomCustomExpression(_domDocument, node, expectedType);
      }


      // An array is expected: anything but a variable must be an aggregate, and each element is
      // analysed with one dimension fewer, so num{2,3} expects two aggregates of three nums each.
      if (expectedType.NumDimensions > 0 && node.Value != "Variable")
      {
        if (node.Value != "Aggregate")
        {
          ReportError(node, Resource.SemanticErrorNotArray);
          return null;
        }
        var aggregateDomExp = new RapidDomArrayExpression(_domDocument, node, expectedType);
        var reducedType = expectedType.ReduceDimension();
        for (int i = 0; i < node.Children.Count; i++)
        {
          var domExp = AnalyzeExpression(node.Children[i], refUrl, reducedType);
          if (domExp == null)
            return null;
          aggregateDomExp.Elements.Add(domExp);
        }
        return aggregateDomExp;
      }

      // A scalar aggregate is a record literal: aliases are followed one level, the component
      // count must match exactly, and each element is checked against its component's type, which
      // is resolved from the record's URL.
      if (node.Value == "Aggregate")
      {
        var recType = expectedType.Symbol as RapidSymbolRecordType;
        if (recType == null)
        {
          // Check if expected type symbol is an alias
          var aliasType = expectedType.Symbol as RapidSymbolAlias;
          if (aliasType != null)
            recType = _symTable.FindSymbolFromLocation(aliasType.DataType, refUrl, null) as RapidSymbolRecordType;
        }
        if (recType == null)
        {
          ReportError(node, Resource.SemanticErrorNotRecord, expectedType.DisplayName);
          return null;
        }

        if (node.Children.Count != recType.Components.Count)
        {
          ReportError(node, Resource.SemanticErrorNumComponents);
          return null;
        }
        var aggregateDomExp = new RapidDomAggregateExpression(_domDocument, node, expectedType);
        for (int i = 0; i < node.Children.Count; i++)
        {
          var type = _symTable.FindSymbolFromLocation(recType.Components[i].DataType, recType.Url, null) as RapidSymbolDataType;
          if (type == null)
            return null;
          var dataType = new RapidDomDataType(type, 0);
          var domExp = AnalyzeExpression(node.Children[i], refUrl, dataType);
          if (domExp == null)
            return null;
          aggregateDomExp.Elements.Add(domExp);
        }
        return aggregateDomExp;
      }

      switch (node.Value)
      {
        case "StringLiteral": return new RapidDomLiteralExpression(_domDocument, node, _stringType);
        case "Variable": return AnalyzeVariableExpression(node, refUrl);
        case "Unary":
          // A signed numeric literal such as -1.5 becomes one literal, dnum when dnum is expected
          // and num otherwise.
          if (IsNumNode(node.Children[1]))
          {
            if (node.Children[0].Value == "-" || node.Children[0].Value == "+")
              return new RapidDomLiteralExpression(_domDocument, node, expectedType.Symbol == _dnumType ? _dnumType : _numType);
          }
          return AnalyzeUnaryOperatorExpression(node, refUrl, expectedType);
        case "AddSub": return AnalyzeBinaryOperatorExpression(node, node.Children[1].Value, node.Children[0], node.Children[2], refUrl, expectedType);
        // Keyword operators are upper-cased so the AND, OR, XOR, DIV and MOD checks in
        // AnalyzeBinaryOperatorExpression ignore case.
        case "LogicalAnd": return AnalyzeBinaryOperatorExpression(node, node.Children[1].Value.ToUpperInvariant(), node.Children[0], node.Children[2], refUrl, expectedType);
        case "LogicalNotOrXor": return AnalyzeBinaryOperatorExpression(node, node.Children[1].Value.ToUpperInvariant(), node.Children[0], node.Children[2], refUrl, expectedType);
        case "MulDiv": return AnalyzeBinaryOperatorExpression(node, node.Children[1].Value.ToUpperInvariant(), node.Children[0], node.Children[2], refUrl, expectedType);
        case "BoolLiteral": return new RapidDomLiteralExpression(_domDocument, node, _boolType);
        case "=":
        case "<>":
        case "<":
        case ">":
        case "<=":
        case ">=":
          // Comparisons always produce bool, whatever type is expected.
          return AnalyzeConditionalExpression(node, node.Value, node.Children[0], node.Children[1], refUrl);
        case "FunctionCall": return AnalyzeFunctionCall(node, refUrl);
        // "<EXP>" marks an unreadable expression and yields null without a diagnostic.
        case "<EXP>": return null;
        default:
          // Numeric text such as "0x1F" or "3.5" becomes a num or dnum literal; any other node
          // becomes a custom expression of the expected type.
          if (IsNumNode(node))
            return new RapidDomLiteralExpression(_domDocument, node, expectedType.Symbol == _dnumType ? _dnumType : _numType);
          return new RapidDomCustomExpression(_domDocument, node, expectedType);
      }
    }

    /// <summary>
    /// The operand is checked against the same expected type, and the result takes the operand's
    /// type.
    /// </summary>
    private RapidDomExpression AnalyzeUnaryOperatorExpression(IAstNode node, RapidUrl refUrl, RapidDomDataType expectedType)
    {
      var op = node.Children[0].Value;
      var exp = AnalyzeExpression(node.Children[1], refUrl, expectedType);
      if (exp == null)
        return null;
      return new RapidDomUnaryOperatorExpression(_domDocument, node, exp.DataType, op, exp);
    }

    /// <summary>
    /// The call is matched as a function, and the result type is the function's return type with no
    /// dimensions.
    /// </summary>
    private RapidDomExpression AnalyzeFunctionCall(IAstNode node, RapidUrl refUrl)
    {
      var call = AnalyzeRoutineCall<RapidSymbolFunction>(node, refUrl);
      if (call == null)
        return null;
      var symbol = (RapidSymbolFunction)call.RoutineSymbol;
      var retType = GetSymbolType(symbol);
      return new RapidDomFunctionCallExpression(_domDocument, node, call, new RapidDomDataType(retType, 0));
    }

    /// <summary>
    /// Both sides are first analysed silently as ANYTYPE#. A side that fails is re-analysed against
    /// the other side's underlying type with reporting on, so its own error appears; when both
    /// fail, the left side is re-analysed as ANYTYPE#.
    /// </summary>
    private RapidDomExpression AnalyzeConditionalExpression(IAstNode node, string op, IAstNode lhs, IAstNode rhs, RapidUrl refUrl)
    {
      _suppressErrorReporting++;
      var left = AnalyzeExpression(lhs, refUrl, new RapidDomDataType(_anyType, 0));
      var right = AnalyzeExpression(rhs, refUrl, new RapidDomDataType(_anyType, 0));
      _suppressErrorReporting--;
      if (left == null && right != null)
      {
        left = AnalyzeExpression(lhs, refUrl, GetUnderlyingValueType(right.DataType));
        if (left == null)
          return null;
      }
      else if (left != null && right == null)
      {
        right = AnalyzeExpression(rhs, refUrl, GetUnderlyingValueType(left.DataType));
        if (right == null)
          return null;
      }
      else if (left == null && right == null)
      {
        left = AnalyzeExpression(lhs, refUrl, new RapidDomDataType(_anyType, 0));
        if (left == null)
          return null;
      }

      var leftTypeUnderlying = GetUnderlyingValueType(left.DataType);
      var rightTypeUnderlying = GetUnderlyingValueType(right.DataType);
      // Different underlying types are allowed only when both are num or dnum and at least one
      // side is a literal; e.g. a dnum variable against 1 passes, while a num variable against a
      // dnum variable is reported.
      if (leftTypeUnderlying != rightTypeUnderlying)
      {
        if (!(IsNumericType(leftTypeUnderlying.Symbol) && IsNumericType(rightTypeUnderlying.Symbol) && ( (left is RapidDomLiteralExpression) || (right is RapidDomLiteralExpression))))
        {
          ReportError(node, Resource.SemanticErrorTypeMismatch, left.DataType.DisplayName);
          return null;
        }
      }

      // Ordering operators need scalar num or dnum operands, checked on the left side's type.
      if (op == "<" || op == ">" || op == "<=" || op == ">=")
      {
        var typeUnderlying = GetUnderlyingValueType(left.DataType);
        if (typeUnderlying.NumDimensions > 0 || (typeUnderlying.Symbol != _numType && typeUnderlying.Symbol != _dnumType))
        {
          ReportError(node, Resource.SemanticErrorTypeMismatch, "num");
          return null;
        }
      }

      return new RapidDomBinaryOperatorExpression(_domDocument, node, new RapidDomDataType(_boolType, 0), op, left, right);
    }

    /// <summary>
    /// Checks an operator against its operand types. Array-typed expectations give null without a
    /// diagnostic, so operators never produce arrays.
    /// </summary>
    private RapidDomExpression AnalyzeBinaryOperatorExpression(IAstNode node, string op, IAstNode lhs, IAstNode rhs, RapidUrl refUrl, RapidDomDataType expectedType)
    {
      if (expectedType.NumDimensions != 0)
        return null;
      
      // Both operands are first tried silently against the expected type.
      _suppressErrorReporting++;
      var left = AnalyzeExpression(lhs, refUrl, expectedType);
      var right = AnalyzeExpression(rhs, refUrl, expectedType);
      _suppressErrorReporting--;
      RapidDomDataType inputType = expectedType;
      // With no particular expected type, the operand types decide: equal underlying types are
      // used as they are, and num times pos in either order gives pos. A side that failed is
      // re-analysed against the other side's type, and with "*" and a num on the other side it is
      // also tried as pos.
      if (expectedType == _anyType)
      {
        if (left != null && right != null)
        {
          var lType = GetUnderlyingValueType(left.DataType);
          if (lType == GetUnderlyingValueType(right.DataType))
            inputType = lType;
          else if (op == "*" && left.DataType == _numType && right.DataType == _posType)
            inputType = right.DataType;
          else if (op == "*" && left.DataType == _posType && right.DataType == _numType)
            inputType = left.DataType;
          else
          {
            ReportError(node, Resource.SemanticErrorInvalidExpression);
            return null;
          }
        }
        else if (left == null && right != null)
        {
          left = AnalyzeExpression(lhs, refUrl, right.DataType);
          if (left == null && op == "*" && right.DataType == _numType)
          {
            inputType = new RapidDomDataType(_posType, 0);
            _suppressErrorReporting++;
            left = AnalyzeExpression(lhs, refUrl, inputType);
            _suppressErrorReporting--;
          }
          else
            inputType = right.DataType;
        }
        else if (left != null && right == null)
        {
          right = AnalyzeExpression(rhs, refUrl, left.DataType);
          if (right == null && op == "*" && left.DataType == _numType)
          {
            inputType = new RapidDomDataType(_posType, 0);
            _suppressErrorReporting++;
            right = AnalyzeExpression(rhs, refUrl, inputType);
            _suppressErrorReporting--;
          }
          else
            inputType = left.DataType;
        }
        else
          return null;
      }

      // Aliases and hardware types are resolved before the operator check.
      inputType = GetUnderlyingValueType(inputType);

      // Allowed operators per type: num and dnum use + - * / DIV MOD, pos uses + - *, orient uses
      // *, string uses +, and bool uses AND OR XOR. Other types are not restricted here.
      if (inputType.Symbol == _numType || inputType.Symbol == _dnumType)
      {
        if (!_numOperators.Contains(op))
        {
          ReportError(node, Resource.SemanticErrorInvalidExpression);
          return null;
        }
      }
      else if (inputType.Symbol == _posType)
      {
        if (op != "*" && op != "+" && op != "-")
        {
          ReportError(node, Resource.SemanticErrorInvalidExpression);
          return null;
        }
        // For pos multiplication, the side that still failed is retried as num.
        if (op == "*")
        {
          if (left == null && right != null)
            left = AnalyzeExpression(lhs, refUrl, new RapidDomDataType(_numType, 0));
          if (left != null && right == null)
            right = AnalyzeExpression(rhs, refUrl, new RapidDomDataType(_numType, 0));
        }
      }
      else if (inputType.Symbol == _orientType)
      {
        if (op != "*")
        {
          ReportError(node, Resource.SemanticErrorInvalidExpression);
          return null;
        }
      }
      else if (inputType.Symbol == _stringType)
      {
        if (op != "+")
        {
          ReportError(node, Resource.SemanticErrorInvalidExpression);
          return null;
        }
      }
      else if (inputType.Symbol == _boolType)
      {
        if (op != "AND" && op != "OR" && op != "XOR")
        {
          ReportError(node, Resource.SemanticErrorInvalidExpression);
          return null;
        }
      }

      if (left == null)
      {
        // Lowers the counter one level below the caller's, so the failing side is re-analysed with
        // reporting on when at most one outer silent level is active; the counter is then restored
        // and null returned.
        _suppressErrorReporting--;
        if (_suppressErrorReporting <= 0)
          AnalyzeExpression(lhs, refUrl, inputType);
        _suppressErrorReporting++;
        return null;
      }
      if (right == null)
      {
        _suppressErrorReporting--;
        if (_suppressErrorReporting <= 0)
          AnalyzeExpression(rhs, refUrl, inputType);
        _suppressErrorReporting++;
        return null;
      }

      return new RapidDomBinaryOperatorExpression(_domDocument, node, inputType, op, left, right);
    }

    /// <summary>
    /// Child 0 is either the name or an IndexedVariable holding the name followed by num index
    /// expressions. The name must be a data declaration visible from refUrl. The remaining
    /// dimensions are the declared count minus the index count, e.g. arr{3,4} used as arr{1} has
    /// one dimension left.
    /// </summary>
    private RapidDomVariableExpression AnalyzeVariableExpression(IAstNode node, RapidUrl refUrl)
    {
      if (node.Children.Count == 0)
        return null;
      var varNode = node.Children[0];
      List<RapidDomExpression> indices = null;
      IAstNode refNode;
      if (varNode.Value == "IndexedVariable" && varNode.Children.Count >= 1)
      {
        indices = new List<RapidDomExpression>();
        refNode = varNode.Children[0];
        foreach (var dimNode in varNode.Children.Skip(1))
        {
          var index = AnalyzeExpression(dimNode, refUrl, new RapidDomDataType(_numType, 0));
          if (index == null)
            return null;
          indices.Add(index);
        }
      }
      else
        refNode = varNode;

      var symbol = CheckIdentifierExists<RapidSymbolDataDeclaration>(refNode, refUrl);
      if (symbol == null)
        return null;

      var symbolType = GetSymbolType(symbol);
      if (symbolType == null)
      {
        // An unresolved type is queued as a possible hidden symbol and always reported, even on
        // low-bandwidth connections.
        CheckForHiddenSymbol(symbol.DataType);
        ReportError(node, Resource.SemanticErrorTypeNotFound, symbol.DataType);
        return null;
      }

      int idxCount = indices != null ? indices.Count : 0;
      if (symbol != null && symbol.NumDimensions < idxCount)
      {
        ReportError(node, "<<<LOC>>> Wrong array dimensions");
        return null;
      }

      var identifier = new RapidDomIdentifierElement(_domDocument, refNode, symbol);
      int numDims = symbol.NumDimensions - idxCount;

      List<RapidDomIdentifierElement> components = null;
      if (node.Children.Count > 1 && node.Children[1].Value == "DottedComponents")
      {
        // Record components can only be taken from a scalar, so a partly indexed array followed by
        // a dot is invalid.
        if (numDims > 0)
        {
          ReportError(node, Resource.SemanticErrorInvalidExpression);
          return null;
        }
        // Alias chains are followed until a non-alias type is reached, which is a record when
        // components can be applied.
        while (symbolType is RapidSymbolAlias)
          symbolType = GetSymbolType((RapidSymbolAlias)symbolType);

        var record = symbolType as RapidSymbolRecordType;

        components = new List<RapidDomIdentifierElement>();

        foreach (var compNode in node.Children[1].Children)
        {
          if (record == null)
          {
            ReportError(node, Resource.SemanticErrorNotRecord, new RapidDomDataType(symbolType, 0).DisplayName);
            return null;
          }
          var compName = compNode.Value;
          // Component names match ignoring case; an unknown component is reported at its own node.
          var comp = record.Components.FirstOrDefault(c => string.Equals(c.Name, compName, StringComparison.OrdinalIgnoreCase));
          if (comp == null)
          {
            ReportError(compNode, Resource.SemanticErrorInvalidExpression);
            return null;
          }
          components.Add(new RapidDomIdentifierElement(_domDocument, compNode, comp));
          // symbolType keeps the component's declared type, possibly an alias, for the result,
          // while sym is resolved only to find the record for the next component.
          symbolType = GetSymbolType(comp);
          var sym = symbolType;
          while (sym is RapidSymbolAlias)
            sym = GetSymbolType((RapidSymbolAlias)sym);

          record = sym as RapidSymbolRecordType;
        }
      }

      var domExp = new RapidDomVariableExpression(_domDocument, node, new RapidDomDataType(symbolType, numDims), identifier);
      if (indices != null)
      {
        foreach (var index in indices)
          domExp.ArrayIndices.Add(index);
      }
      if (components != null)
      {
        foreach (var comp in components)
          domExp.DottedComponents.Add(comp);
      }
      return domExp;
    }

    /// <summary>
    /// Returns the cached type when present; otherwise resolves it once through the symbol table
    /// and caches the result, null included. A null symbol gives null.
    /// </summary>
    private RapidSymbolDataType GetSymbolType(IRapidSymbolWithDataType sym)
    {
      if (sym == null)
        return null;
      RapidSymbolDataType type;
      if (!_typeDict.TryGetValue(sym, out type))
      {
        type = sym.FindDataType(_symTable);
        _typeDict.Add(sym, type);
      }
      return type;
    }

    /// <summary>
    /// ANYTYPE# accepts everything by name; otherwise the dimension counts must match, alias chains
    /// are resolved on both sides, and a hardware atomic type with an underlying type name is
    /// replaced by that type once. The types are then compared by reference and a mismatch names
    /// the expected type.
    /// </summary>
    private bool VerifyType(IAstNode nodeExtentForReport, RapidDomDataType type, RapidDomDataType expectedType)
    {
      if (expectedType.Name == "ANYTYPE#")
        return true;
      if (type.NumDimensions != expectedType.NumDimensions)
      {
        ReportError(nodeExtentForReport, Resource.SemanticErrorTypeMismatch, expectedType.DisplayName);
        return false;
      }
      var symType = type.Symbol;
      var symExpType = expectedType.Symbol;
      while (symType is RapidSymbolAlias)
        symType = _symTable.FindSymbolFromLocation(((RapidSymbolAlias)symType).DataType, symType.Url, null) as RapidSymbolDataType;
      while (symExpType is RapidSymbolAlias)
        symExpType = _symTable.FindSymbolFromLocation(((RapidSymbolAlias)symExpType).DataType, symExpType.Url, null) as RapidSymbolDataType;

      var dt = symType as RapidSymbolAtomicType;
      if (dt != null && symType != symExpType && symType.ValueType == RobSymbolValueType.Hardware && !string.IsNullOrEmpty(dt.DataType))
      {
        symType = GetSymbolType(dt);
        if (symType is RapidSymbolAlias)
          symType = GetSymbolType((RapidSymbolAlias)symType);
      }

      if (symType != symExpType)
        ReportError(nodeExtentForReport, Resource.SemanticErrorTypeMismatch, symExpType.Name);
      return symType == symExpType;
    }

    /// <summary>
    /// Same resolution as VerifyType but without reporting anything; the dimension count is kept,
    /// and a hardware type that maps to an alias is resolved recursively.
    /// </summary>
    private RapidDomDataType GetUnderlyingValueType(RapidDomDataType type)
    {
      var typeSymbol = type.Symbol;
      while (typeSymbol is RapidSymbolAlias)
        typeSymbol = _symTable.FindSymbolFromLocation(((RapidSymbolAlias)typeSymbol).DataType, typeSymbol.Url, null) as RapidSymbolDataType;
      var dt = typeSymbol as RapidSymbolAtomicType;
      if (dt != null && typeSymbol.ValueType == RobSymbolValueType.Hardware && !string.IsNullOrEmpty(dt.DataType))
      {
        typeSymbol = GetSymbolType(dt);
        if (typeSymbol is RapidSymbolAlias)
          typeSymbol = GetUnderlyingValueType(new RapidDomDataType(typeSymbol, type.NumDimensions)).Symbol;
      }
      return new RapidDomDataType(typeSymbol, type.NumDimensions);
    }

    /// <summary>
    /// Numbers with a 0x, 0b or 0o prefix are accepted by prefix alone; all other text must parse
    /// as an invariant-culture float, so "1E3" is a number and "1,5" is not.
    /// </summary>
    private bool IsNumNode(IAstNode node)
    {
      // Handling some special non-standard numbers

      if (node.Value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        return true;
      if (node.Value.StartsWith("0b", StringComparison.OrdinalIgnoreCase))
        return true;
      if (node.Value.StartsWith("0o", StringComparison.OrdinalIgnoreCase))
        return true;

      double x;
      return double.TryParse(node.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out x);
    }

    /// <summary>
    /// Reports a clash only with a symbol of the same name and the same scope URL that belongs to a
    /// different document; returns true when one was reported.
    /// </summary>
    private bool CheckForSymbolDuplicate(IAstNode reportNode, RapidSymbol sym)
    {
      var existing = _symTable.FindSymbolFromLocation(sym.Name, sym.ScopeUrl, sym);
      if (existing != null && existing.ModuleDocumentId != sym.ModuleDocumentId && (string)existing.ScopeUrl == (string)sym.ScopeUrl)
      {
        ReportError(reportNode, Resource.SemanticErrorDuplicateSymbol, sym.Name);
        return true;
      }
      return false;
    }

    /// <summary>
    /// Looks a name up from fromUrl and casts the result to T. A symbol of a different kind counts
    /// as not found, so a procedure name used where a variable is expected is reported as an
    /// unknown identifier.
    /// </summary>
    private T CheckIdentifierExists<T>(IAstNode identifierNode, RapidUrl fromUrl) where T : RapidSymbol
    {
      if (identifierNode.Value == "<ID>")
        return null;

      var symbol = _symTable.FindSymbolFromLocation(identifierNode.Value, fromUrl, null) as T;
      if (symbol == null)
      {
        CheckForHiddenSymbol(identifierNode.Value);

        // On low-bandwidth connections the error is not shown, since the name may exist on the
        // controller only.
        if (_ctx.RobControllerConnection == null || !_ctx.RobControllerConnection.LowBandwidthConnection)
          ReportError(identifierNode, Resource.SemanticErrorIdentifierNotFound, identifierNode.Value);
      }
      return symbol;
    }

    /// <summary>
    /// Queues the name only when a connection exists, it is not low bandwidth, and the controller's
    /// hidden symbol cache does not already hold the name.
    /// </summary>
    private void CheckForHiddenSymbol(string name)
    {
      if (_ctx.RobControllerConnection == null)
        return;
      if (_ctx.RobControllerConnection.LowBandwidthConnection)
        return;
      RapidSymbol liveSym = null;
      if (!ControllerSymbolManager.GetManager(_ctx.RobControllerConnection).GetCachedHiddenSymbol(name, out liveSym))
      {
        if (!_missingHiddenSymbols.Contains(name))
          _missingHiddenSymbols.Add(name);
      }
    }

    private void ReportError(IAstNode nodeExtent, string textFormat, params object[] args)
    {
      ReportDiagnostic(ParseErrorLevel.Error, nodeExtent, textFormat, args);
    }

    /// <summary>
    /// Does nothing while the counter is positive. A node without both a start and an end offset
    /// gets a default range. Errors go to SemanticErrors with no classification; every other level
    /// goes to Warnings with the warning classification.
    /// </summary>
    private void ReportDiagnostic(ParseErrorLevel level, IAstNode nodeExtent, string textFormat, params object[] args)
    {
      if (_suppressErrorReporting > 0)
        return;
      var textRange = new TextPositionRange();
      if (nodeExtent.StartOffset.HasValue)
      {
        if (nodeExtent.EndOffset.HasValue)
        {
          var start = _pd.Snapshot.OffsetToPosition(nodeExtent.StartOffset.Value);
          var end = _pd.Snapshot.OffsetToPosition(nodeExtent.EndOffset.Value);
          textRange = new TextPositionRange(start, end);
        }
      }
      // textFormat is used as a composite format string, so braces in it are read as placeholders
      // for args.
      var description = string.Format(textFormat, args);
      IClassificationType classification = (level == ParseErrorLevel.Error) ? null : RapidClassificationTypeProvider.Warning;
      var error = new SemanticError() { ClassificationType = classification, Description = description, Level = level, PositionRange = textRange };
      if (_newParseData == null)
        _newParseData = _pd.Copy();
      if (level == ParseErrorLevel.Error)
        _newParseData.SemanticErrors.Add(error);
      else
        _newParseData.Warnings.Add(error);
    }

    /// <summary>
    /// Reference comparison against the two numeric type instances found at the start of the pass.
    /// </summary>
    private bool IsNumericType(RapidSymbolDataType dt)
    {
      return dt == _numType || dt == _dnumType;
    }
  }
}
