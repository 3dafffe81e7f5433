/*
 * Walks the parse tree of one RAPID module and registers a symbol for the module, each record type
 * and component, each alias, each module-level and routine-level data declaration, each routine
 * and parameter, each FOR loop with its loop variable, and each label. Each symbol is keyed by a
 * URL built from the task URL, the module name and the nested names. Build is the entry point; it
 * sets _moduleUrl before creating any child symbol, so the other members rely on Build having
 * started. All symbols pass through AddSymbol, which fills the lookup maps shared through the
 * parse data and reports semantic errors through ReportError. AddForSymbolsRec numbers FOR loops
 * within each scope.
 */
using ActiproSoftware.Text;
using ActiproSoftware.Text.Parsing;
using ActiproSoftware.Text.Parsing.LLParser;
using DRAVEVIO.Robotics.RobotStudio;
using RobotStudio.Services.RobApi;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RobotStudio.Services.Rapid.Language
{
  internal class RapidParserSymbolSource
  {
    IParserState _parserState;
    RapidUrl _taskUrl;
    /// <summary>
    /// Set by Build to the task URL plus "/" plus the module name; module-level symbol URLs are
    /// this value plus "/" plus their name.
    /// </summary>
    string _moduleUrl;
    RapidParseData _parseData;
    ICodeDocument _document;
    /// <summary>
    /// Read once from the controller connection of the document's task context; AddSymbol reports
    /// any name longer than this.
    /// </summary>
    int _maxIdentifierLength;

    /// <summary>
    /// Only stores its inputs; no symbols exist until Build is called.
    /// </summary>
    public RapidParserSymbolSource(RapidParseData pd, RapidUrl taskUrl, IParserState state, ICodeDocument doc)
    {
      _taskUrl = taskUrl;
      _parserState = state;
      _parseData = pd;
      _document = doc;
      _maxIdentifierLength = RapidLanguageUtils.GetMaxRapidIdentifierLength(doc.RapidTaskContext().RobControllerConnection);
    }

    /// <summary>
    /// Expects the root to hold TypeDefinitions, DataDeclarations, RoutineDeclarations and
    /// ModuleInfo nodes; results are written into the parse data's symbol table and node maps
    /// rather than returned.
    /// </summary>
    public void Build()
    {
      IAstNode root = _parseData.Ast;
      IAstNode types = root.ChildNode("TypeDefinitions");
      IAstNode dataDecls = root.ChildNode("DataDeclarations");
      IAstNode routineDecls = root.ChildNode("RoutineDeclarations");
      IAstNode moduleInfo = root.ChildNode("ModuleInfo");

      // The first child of ModuleInfo holds the module name, which also becomes the last segment
      // of _moduleUrl.
      string moduleName = moduleInfo.Children[0].Value;
      _parseData.ModuleSymbolName = moduleName;

      // Create module symbol
      _moduleUrl = (string)_taskUrl + "/" + moduleName;
      RapidSymbolModule modSym = new RapidSymbolModule();
      modSym.Name = moduleName;
      // The module is scoped to the task, e.g. task URL T and module M give scope T and URL T/M.
      modSym.ScopeUrl = _taskUrl;
      modSym.Url = _moduleUrl;
      this.AddSymbol(root, moduleInfo.Children[0], modSym);

      // Create record symbols
      foreach (IAstNode recordNode in types.Children.Where(n => n.Value == "RecordDefinition"))
      {
        RapidSymbolRecordType recordSym = new RapidSymbolRecordType();
        recordSym.Name = recordNode.Children[0].Value;
        // A LOCAL child narrows visibility to the module; otherwise the record is visible
        // task-wide, but its URL always sits under the module.
        bool isLocal = (recordNode.ChildNode("LOCAL") != null);
        recordSym.ScopeUrl = isLocal ? _moduleUrl : _taskUrl.Url;
        recordSym.Url = _moduleUrl + "/" + recordSym.Name;
        recordSym.Local = isLocal;
        this.AddSymbol(recordNode, recordNode.Children[0], recordSym);

        // Create record component symbols
        IAstNode componentsNode = recordNode.ChildNode("Components");
        // Each component node holds its data type at index 0 and its name at index 1; the URL
        // nests under the record, e.g. module T/M, record R and component c give T/M/R/c.
        foreach (IAstNode comp in componentsNode.Children)
        {
          RapidSymbolRecordComponent recordComp = new RapidSymbolRecordComponent();
          recordComp.RecordType = recordSym;
          recordComp.Name = comp.Children[1].Value;
          recordComp.DataType = comp.Children[0].Value;
          recordComp.ScopeUrl = recordSym.Url;
          recordComp.Url = (string)recordComp.ScopeUrl + "/" + recordComp.Name;
          recordSym.Components.Add(recordComp);
          this.AddSymbol(comp, comp.Children[1], recordComp);
        }
      }

      foreach (IAstNode aliasNode in types.Children.Where(n => n.Value == "AliasDefinition"))
      {
        RapidSymbolAlias aliasSym = new RapidSymbolAlias();
        // Alias nodes put the base type first and the new name second, so the name node passed to
        // AddSymbol is Children[1].
        aliasSym.DataType = aliasNode.Children[0].Value;
        aliasSym.Name = aliasNode.Children[1].Value;
        bool isLocal = (aliasNode.ChildNode("LOCAL") != null);
        aliasSym.ScopeUrl = isLocal ? _moduleUrl : _taskUrl.Url;
        aliasSym.Url = _moduleUrl + "/" + aliasSym.Name;
        aliasSym.Local = isLocal;
        this.AddSymbol(aliasNode, aliasNode.Children[1], aliasSym);
      }

      // Create module-level data declarations
      foreach (IAstNode dataDecl in dataDecls.Children)
      {
        // A declaration node with no children has nothing to name and is skipped.
        if (!dataDecl.HasChildren)
          continue;

        bool isLocal = (dataDecl.ChildNode("LOCAL") != null);
        RapidSymbolDataDeclarationKind kind = this.GetDataDeclarationKind(dataDecl);
        // Node kinds other than persistent, constant or variable declarations map to Unknown and
        // produce no symbol.
        if (kind != RapidSymbolDataDeclarationKind.Unknown)
        {
          RapidSymbolDataDeclaration dataDeclSym = new RapidSymbolDataDeclaration();
          dataDeclSym.Kind = kind;
          dataDeclSym.DataType = dataDecl.Children[0].Value;
          dataDeclSym.Name = dataDecl.Children[1].Value;
          dataDeclSym.ScopeUrl = isLocal ? _moduleUrl : _taskUrl.Url;
          dataDeclSym.Url = _moduleUrl + "/" + dataDeclSym.Name;
          dataDeclSym.Local = isLocal;
          var dimList = dataDecl.ChildNode("DimList");
          if(dimList != null)
          {
            // NumDimensions is the number of DimList entries, e.g. two bounds give 2; without a
            // DimList it keeps its default.
            dataDeclSym.NumDimensions = dimList.Children.Count;
          }
          this.AddSymbol(dataDecl, dataDecl.Children[1], dataDeclSym);
        }
      }

      // Create routine symbols
      foreach (IAstNode routineDecl in routineDecls.Children)
      {
        bool isLocal = routineDecl.ChildNode("LOCAL") != null;
        string scopeUrl = isLocal ? _moduleUrl : _taskUrl.Url;
        RapidSymbolRoutine routineSymbol = null;
        List<RapidSymbolParameter> parameters = null;
        IAstNode nameNode;

        // Procedures and traps carry the name first, while functions put the return type first and
        // the name second. Other node kinds are skipped, and traps leave parameters null so the
        // parameter pass does not run for them.
        switch (routineDecl.Value)
        {
          case "ProcedureDeclaration":
            var procSym = new RapidSymbolProcedure();
            parameters = procSym.Parameters;
            routineSymbol = procSym;
            nameNode = routineDecl.Children[0];
            break;
          case "FunctionDeclaration":
            var funcSym = new RapidSymbolFunction();
            parameters = funcSym.Parameters;
            routineSymbol = funcSym;
            nameNode = routineDecl.Children[1];
            funcSym.DataType = routineDecl.Children[0].Value;
            break;
          case "TrapDeclaration":
            routineSymbol = new RapidSymbolTrap();
            nameNode = routineDecl.Children[0];
            break;
          default:
            continue;
        }
        // A routine whose name is still the placeholder is skipped whole, including its locals,
        // FOR loops and labels.
        if (nameNode.Value == "<ID>")
          continue;

        routineSymbol.Name = nameNode.Value;
        routineSymbol.Local = isLocal;
        routineSymbol.ScopeUrl = scopeUrl;
        // Routine URLs sit under the module whatever their visibility, and nested symbols use this
        // URL as their scope.
        routineSymbol.Url = _moduleUrl + "/" + routineSymbol.Name;

        this.AddSymbol(routineDecl, nameNode, routineSymbol);

        if (parameters != null)
        {
          // Parameters are numbered from 1 by position in ParameterList; every alternative inside
          // one optional group shares a number because paramNum rises only once per list entry.
          int paramNum = 1;
          foreach (var paramList in routineDecl.ChildCollection("ParameterList"))
          {
            if(paramList.Value == "ParamDecl")
            {
              RapidSymbolParameter paramSym = new RapidSymbolParameter();
              // ParamDecl children are mode, type, name and dimension list in that order; the
              // dimension count is the number of children at index 3.
              paramSym.Name = paramList.Children[2].Value;
              paramSym.DataType = paramList.Children[1].Value;
              paramSym.Required = true;
              paramSym.ScopeUrl = routineSymbol.Url;
              paramSym.Url = paramSym.ScopeUrl.Append(paramSym.Name);
              paramSym.Kind = RapidSymbolDataDeclarationKind.Parameter;
              paramSym.ParameterNum = paramNum;
              paramSym.NumDimensions = paramList.Children[3].Children.Count;
              // The mode keyword is upper-cased before matching, so any letter case of VAR, PERS
              // or INOUT gives the same mode.
              if (paramList.Children[0].HasChildren)
              {
                // Each mode keeps its own transfer mode; a parameter without one is stored as In.
                // Any other mode text leaves TransferMode at its default.
                switch (paramList.Children[0].Children[0].Value.ToUpperInvariant())
                {
                  case "VAR":
                    paramSym.TransferMode = RobSymbolTransferMode.Var;
                    break;
                  case "PERS":
                    paramSym.TransferMode = RobSymbolTransferMode.Pers;
                    break;
                  case "INOUT":
                    paramSym.TransferMode = RobSymbolTransferMode.InOut;
                    break;
                  default: break;
                }
              }
              else
                paramSym.TransferMode = RobSymbolTransferMode.In;
              parameters.Add(paramSym);
              this.AddSymbol(paramList, paramList.Children[2], paramSym);
            }
            else if (paramList.Value == "OptionalParamDecl")
            {
              // An optional group can list several alternative declarations separated by <ALT>
              // nodes; each non-separator child becomes its own optional parameter.
              foreach (var paramDeclNode in paramList.Children)
              {
                if (paramDeclNode.Value != "<ALT>")
                {
                  RapidSymbolParameter paramSym = new RapidSymbolParameter();
                  paramSym.Name = paramDeclNode.Children[2].Value;
                  paramSym.DataType = paramDeclNode.Children[1].Value;
                  // Alternatives are recorded as not required, unlike plain ParamDecl entries.
                  paramSym.Required = false;
                  paramSym.ScopeUrl = routineSymbol.Url;
                  paramSym.Url = paramSym.ScopeUrl.Append(paramSym.Name);
                  paramSym.Kind = RapidSymbolDataDeclarationKind.Parameter;
                  paramSym.ParameterNum = paramNum;
                  paramSym.NumDimensions = paramDeclNode.Children[3].Children.Count;
                  if (paramDeclNode.Children[0].HasChildren)
                  {
                    switch (paramDeclNode.Children[0].Children[0].Value.ToUpperInvariant())
                    {
                      case "VAR":
                        paramSym.TransferMode = RobSymbolTransferMode.Var;
                        break;
                      case "PERS":
                        paramSym.TransferMode = RobSymbolTransferMode.Pers;
                        break;
                      case "INOUT":
                        paramSym.TransferMode = RobSymbolTransferMode.InOut;
                        break;
                      default: break;
                    }
                  }
                  else
                    paramSym.TransferMode = RobSymbolTransferMode.In;
                  parameters.Add(paramSym);
                  this.AddSymbol(paramDeclNode, paramDeclNode.Children[2], paramSym);
                }
              }
            }
            paramNum++;
          }
          
        }

        // Walk the routine body to find data declarations,
        // FOR-loops and labels.
        foreach (IAstNode dataDecl in routineDecl.ChildCollection("DataDeclarations"))
        {
          // Routine-level declarations are scoped to the routine URL and get no Local flag, e.g.
          // variable x in routine R of T/M becomes T/M/R/x.
          if (dataDecl.HasChildren)
          {
            RapidSymbolDataDeclarationKind kind = this.GetDataDeclarationKind(dataDecl);
            if (kind != RapidSymbolDataDeclarationKind.Unknown)
            {
              RapidSymbolDataDeclaration dataDeclSym = new RapidSymbolDataDeclaration();
              dataDeclSym.Kind = kind;
              dataDeclSym.DataType = dataDecl.Children[0].Value;
              dataDeclSym.Name = dataDecl.Children[1].Value;
              dataDeclSym.ScopeUrl = routineSymbol.Url;
              dataDeclSym.Url = dataDeclSym.ScopeUrl.Append(dataDeclSym.Name);
              var dimList = dataDecl.ChildNode("DimList");
              if (dimList != null)
              {
                dataDeclSym.NumDimensions = dimList.Children.Count;
              }

              this.AddSymbol(dataDecl, dataDecl.Children[1], dataDeclSym);
            }
          }
        }

        // FOR numbering starts again at 1 in each routine.
        this.AddForSymbolsRec(routineDecl, routineSymbol.Url, 1);

        // Labels are found at any depth; only a Label with exactly one child, its name, becomes a
        // symbol.
        foreach (IAstNode labelNode in routineDecl.FindNodesRec("Label"))
        {
          if (labelNode.Children.Count == 1)
          {
            RapidSymbolLabel labelSym = new RapidSymbolLabel();
            labelSym.Name = labelNode.Children[0].Value;
            labelSym.ScopeUrl = routineSymbol.Url;
            labelSym.Url = routineSymbol.Url.Append(labelSym.Name);
            this.AddSymbol(labelNode, labelNode.Children[0], labelSym);
          }
        }
      } // foreach
    }

    /// <summary>
    /// Depth-first walk that names each FOR statement FOR#n, counting FOR statements in order
    /// within one scope, and returns the next unused number so loops inside non-FOR blocks keep
    /// counting with their siblings. A FOR inside another FOR restarts at 1 under the outer loop's
    /// URL, e.g. two loops in routine R become R/FOR#1 and R/FOR#2, and a loop inside the first
    /// becomes R/FOR#1/FOR#1.
    /// </summary>
    int AddForSymbolsRec(IAstNode parentNode, RapidUrl parentUrl, int counter)
    {
      foreach (var node in parentNode.Children)
      {
        if (node.Value == "ForStatement")
        {
          var name = "FOR#" + counter++;
          var sym = new RapidSymbolFor();
          sym.Name = name;
          sym.ScopeUrl = parentUrl;
          sym.Url = sym.ScopeUrl.Append(name);
          // The FOR node serves as both declaring node and name node, so AddSymbol makes only one
          // node-map entry for it.
          this.AddSymbol(node, node, sym);

          // The loop variable is the first child and is recorded as a num Var scoped to its own
          // loop, so same-named loop variables in different loops get distinct URLs.
          var identName = node.Children[0].Value;
          var identSym = new RapidSymbolDataDeclaration();
          identSym.Kind = RapidSymbolDataDeclarationKind.Var;
          identSym.DataType = "num";
          identSym.Name = identName;
          identSym.ScopeUrl = sym.Url;
          identSym.Url = identSym.ScopeUrl.Append(identSym.Name);
          this.AddSymbol(node.Children[0], node.Children[0], identSym);
          if (node.HasChildren)
          {
            // The number returned from inside the loop body is discarded; the outer count
            // continues from its own value.
            AddForSymbolsRec(node, sym.Url, 1);
          }
        }
        else if (node.HasChildren)
        {
          counter = AddForSymbolsRec(node, parentUrl, counter);
        }
      }

      return counter;
    }

    /// <summary>
    /// The range stays at its default unless the node has both start and end offsets, which are
    /// converted to positions through the parse data's snapshot.
    /// </summary>
    void ReportError(IAstNode nodeExtent, string text)
    {
      TextPositionRange posRange = new TextPositionRange();
      if (nodeExtent.StartOffset != null)
      {
        if (nodeExtent.EndOffset != null)
        {
          TextPosition start = _parseData.Snapshot.OffsetToPosition(nodeExtent.StartOffset.Value);
          TextPosition end = _parseData.Snapshot.OffsetToPosition(nodeExtent.EndOffset.Value);
          posRange = new TextPositionRange(start, end);
        }
      }
      SemanticError err = new SemanticError()
      {
        ClassificationType = null,
        Description = text,
        Level = ParseErrorLevel.Error,
        PositionRange = posRange
      };
      _parserState.ReportError(err);
    }

    /// <summary>
    /// Placeholder names are dropped silently; a URL already in Symbols yields a duplicate-name
    /// error at the name node and keeps the first symbol. Otherwise the symbol enters Symbols, both
    /// node maps and the URL-to-name-node map.
    /// </summary>
    void AddSymbol(IAstNode node, IAstNode nameNode, RapidSymbol sym)
    {
      if (sym.Name == "<ID>")
        return;
      if (_parseData.Symbols.ContainsKey(sym.Url))
      {
        this.ReportError(nameNode, string.Format(Resource.SemanticErrorDuplicateSymbol, sym.Name));
        return;
      }

      // The document id ties the symbol to the document of this module.
      sym.ModuleDocumentId = _document.GetDocumentId();

      _parseData.Symbols.Add(sym.Url, sym);
      _parseData.AstNodeToSymbolMap.Add(node, sym);
      if (nameNode != node)
      {
        _parseData.AstNodeToSymbolMap.Add(nameNode, sym);
      }
      if (node.StartOffset != null)
      {
        // SourceLine comes from the start of the declaring node, not the name node; without a
        // start offset it keeps its prior value.
        sym.SourceLine = _parseData.Snapshot.OffsetToPosition(node.StartOffset.Value).Line;
      }
      _parseData.SymbolToAstNodeMap.Add(sym, node);
      _parseData.SymbolUrlToAstNameNodeMap.Add(sym.Url, nameNode);
      // The length check runs after registration, so an overlong name is still a usable symbol
      // that also carries an error.
      if (sym.Name.Length > _maxIdentifierLength)
      {
        ReportError(nameNode, Resource.SemanticErrorIdentifierTooLong);
      }
    }

    /// <summary>
    /// A TASK child turns persistent and variable declarations into their task-wide kinds, while
    /// constants have a single kind.
    /// </summary>
    RapidSymbolDataDeclarationKind GetDataDeclarationKind(IAstNode node)
    {
      switch (node.Value)
      {
        case "PersistentDeclaration":
          if (node.ChildNode("TASK") != null)
            return RapidSymbolDataDeclarationKind.TaskPers;
          else
            return RapidSymbolDataDeclarationKind.Pers;
        case "ConstantDeclaration":
          return RapidSymbolDataDeclarationKind.Const;
        case "VariableDeclaration":
          if (node.ChildNode("TASK") != null)
            return RapidSymbolDataDeclarationKind.TaskVar;
          else
            return RapidSymbolDataDeclarationKind.Var;
        default:
          return RapidSymbolDataDeclarationKind.Unknown;
      }
    }
  }

}
