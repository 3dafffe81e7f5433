/*
 * Builds the rules that drive RAPID instruction templates and palettes, either from a controller's
 * "MMC" configuration domain together with the known symbols, or from an XML stream. Init fills
 * the case-insensitive instruction map and the palette list in a fixed order, because later steps
 * read what earlier ones added. GetInstructionText and GetArgumentTextForCompletion then combine
 * these rules with the task's symbol table and the document's parse data. FindLastParameterUse
 * reuses a variable already passed in an earlier call. GenerateDefaultValueForType is static and
 * builds literal default values recursively for a data type.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Parsing;
using RobotStudio.API.Internal;
using RobotStudio.Services.Rapid.Language;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.RobApi.Retained;

namespace RobotStudio.Services.Rapid
{
    [ExcludeFromCodeCoverage]
    public class RapidRules
    {
        /// <summary>
        /// Awaits the retained "MMC" domain. When it is null the rules stay empty, so no lookup
        /// finds an instruction and GetInstructionText falls back to the plain required-parameter
        /// signature.
        /// </summary>
        internal static async Task<RapidRules> Create(RobControllerConnection conn, List<RapidSymbol> symbols)
        {
            var rules = new RapidRules();

            var mmcDomain = await conn.GetRetained().GetCfgDomain("MMC");

            if (mmcDomain!=null)
                rules.Init(mmcDomain,symbols);

            return rules;
        }

        /// <summary>
        /// Expects a root with Instructions/Instruction and Palettes/Palette children. A missing
        /// attribute or element makes the chained .Value or .Elements call throw a
        /// NullReferenceException.
        /// </summary>
        internal static RapidRules Load(Stream stream)
        {
            var xdoc = XDocument.Load(stream);

            // The LINQ query is lazy, so nothing is parsed until the foreach below enumerates it.
            var instructions = xdoc.Root.Element("Instructions").Elements("Instruction").Select(e =>
                {
                    var instruction = new RapidRulesInstruction();

                    instruction.Name = e.Attribute("name").Value;
                    instruction.Hidden = Boolean.Parse(e.Attribute("hidden").Value);
                    // An empty attribute gives a null structure, which sends GetInstructionText to
                    // its fallback branch; "1,0,2" becomes [1,0,2], and any non-numeric part
                    // throws in int.Parse.
                    instruction.ParameterStructure =
                        String.IsNullOrEmpty(e.Attribute("parameterStructure").Value)
                            ? null
                            : e.Attribute("parameterStructure")
                                .Value.Split(',')
                                .Select(s => int.Parse(s))
                                .ToArray();

                    instruction.Parameters = e.Element("Parameters").Elements("Parameter").Select(p => new RapidRulesParameter()
                    {
                        Name = p.Attribute("name").Value,
                        DefaultName = p.Attribute("defaultName").Value,
                        NameRule = (RapidParameterNameRule)Enum.Parse(typeof(RapidParameterNameRule), p.Attribute("nameRule").Value),
                    }).ToList();
                    return instruction;
                });

            // Also lazy; it is enumerated only by the AddRange call below.
            var palettes = xdoc.Root.Element("Palettes").Elements("Palette").Select(e => new RapidRulesPalette()
                {
                    Name = e.Attribute("name").Value,
                    Items = e.Element("Items").Elements("Item").Select(i => new RapidRulesPaletteItem()
                        {
                            Name = i.Attribute("name").Value,
                            MotionTaskOnly = Boolean.Parse(i.Attribute("motionTaskOnly").Value),
                        }).ToList(),
                });

            var rules = new RapidRules();
            foreach (var instruction in instructions)
                rules.Instructions.Add(instruction.Name, instruction);
            rules.Palettes.AddRange(palettes);
            return rules;
        }

        /// <summary>
        /// Returns the live dictionary, not a copy; callers see and can change the same map that
        /// GetInstructionText reads.
        /// </summary>
        public Dictionary<string,RapidRulesInstruction> Instructions
        {
            get { return _instructions; }
        }

        public List<RapidRulesPalette> Palettes
        {
            get { return _palettes; }
        }


        #region Private methods


        /// <summary>
        /// The order matters: routines must exist before their parameters are attached, "common"
        /// parameters must be collected before they are copied, and wobj overrides need the parsed
        /// ParameterStructure arrays.
        /// </summary>
        private void Init(RobRetainedCfgDomain mmcDomain, List<RapidSymbol> symbols)
        {
            foreach(var instrInst in mmcDomain.Types["MMC_REAL_ROUTINE"].Instances)
            {
                var instruction = new RapidRulesInstruction();

                instruction.Name = instrInst.Name;
                instruction.Hidden = instrInst.GetValue<bool>("hidden",false);
                // For example, "0,1,0" gives [0,1,0]; an empty or non-numeric entry makes
                // int.Parse throw.
                var defaultStruct =  instrInst.GetValue("default_struct").Split(',');
                instruction.ParameterStructure = defaultStruct.Select(p=>int.Parse(p)).ToArray();
                
                // Names are compared ignoring case, so a duplicate routine instance throws here.
                _instructions.Add(instruction.Name,instruction);
            }

            // This is a hidden pseudo-instruction that gathers the MMC_REAL_PARAM entries named
            // "common_<param>". The MMC_COMMON_PARAM pass then copies them onto real instructions.
            var commonInstruction = new RapidRulesInstruction()
                {
                    Name = "common",
                    Hidden = true,
                };

            _instructions.Add("common",commonInstruction);

            foreach (var paramInst in mmcDomain.Types["MMC_REAL_PARAM"].Instances)
            {
                // The name is split only at the first underscore: "MoveL_ToPoint" gives
                // ["MoveL","ToPoint"] and "MoveL_a_b" gives ["MoveL","a_b"]. A name without an
                // underscore yields one part and is skipped below.
                var names = paramInst.Name.Split(new [] { '_' }, 2);

                RapidRulesInstruction instruction; 
                // TryGetValue leaves instruction null for an unknown prefix, so parameters of
                // undeclared routines are dropped.
                _instructions.TryGetValue(names[0], out instruction);

                if (instruction!=null && names.Length>1)
                {
                    var param = new RapidRulesParameter();

                    param.Name = names[1];
                    param.DefaultName = paramInst["def_name"];

                    // Parameters without a configured default name get the "<ARG>" placeholder,
                    // which is also what FindLastParameterUse returns when it finds nothing
                    // better.
                    if (String.IsNullOrEmpty(param.DefaultName))
                        param.DefaultName = "<ARG>";

                    var nameRuleStr = paramInst["name_rule"];

                    // A string outside these six cases leaves NameRule untouched by this switch.
                    switch (nameRuleStr)
                    {
                        case "NONE":
                            param.NameRule = RapidParameterNameRule.None;
                            break;
                        case "CUR":
                            param.NameRule = RapidParameterNameRule.Current;
                            break;
                        case "DEF":
                            param.NameRule = RapidParameterNameRule.Default;
                            break;
                        case "SEQ":
                            param.NameRule = RapidParameterNameRule.Sequence;
                            break;
                        case "LAST":
                            param.NameRule = RapidParameterNameRule.Last;
                            break;
                        case "VAL":
                            param.NameRule = RapidParameterNameRule.Value;
                            break;
                    }

                    instruction.Parameters.Add(param);
                }                
            }

            // This runs after the MMC_REAL_PARAM pass, so it holds every common parameter, keyed
            // "common_<name>" ignoring case. Duplicate keys would make ToDictionary throw.
            var commonParams = commonInstruction.Parameters.ToDictionary(p=>"common_"+p.Name, StringComparer.OrdinalIgnoreCase);

            foreach (var paramInst in mmcDomain.Types["MMC_COMMON_PARAM"].Instances)
            {
                var names = paramInst.Name.Split(new [] { '_' }, 2);

                RapidRulesInstruction instruction; 
                _instructions.TryGetValue(names[0], out instruction);

                if (instruction!=null && names.Length>1)
                {
                 
                    var commonSpaceName = paramInst["common_space_name"];
                    RapidRulesParameter commonParam;
                    // Copy(names[1]) attaches the shared rule under this instruction's own
                    // parameter name. Unknown common_space_name values are skipped.
                    if (commonParams.TryGetValue(commonSpaceName, out commonParam))
                        instruction.Parameters.Add(commonParam.Copy(names[1]));
                }                
            }

            // #1285 Rebuild parameters able to take workobj things.
            foreach (var paramInst in mmcDomain.Types["MMC_INSTR_WITH_WOBJ"].Instances)
            {
                RapidRulesInstruction instruction; 
                // The lookup uses the whole instance name, unlike the parameter passes, which
                // split on the underscore.
                _instructions.TryGetValue(paramInst.Name, out instruction);
                if (instruction!=null )
                {
                    // param_nr is 1-based: a value of 3 sets index 2 to 1, so that position is
                    // always emitted using its first alternative. A value outside 1..Length makes
                    // the indexer throw.
                    var paramNr = int.Parse(paramInst["param_nr"]);
                    instruction.ParameterStructure[paramNr - 1] = 1; // generate; ARG
                }
            }

            // Build list of all known declared symbol names.
            var symNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Palette entries are kept only if the name is declared in the given symbols, compared
            // ignoring case.
            foreach (var item in symbols)
            {
                symNames.Add(item.Name);
            }

            // Each palette head names, in its "type" field, another domain type whose instances
            // are that palette's entries.
            foreach (var paletteHead in mmcDomain.Types["MMC_PALETTE_HEAD"].Instances)
            {
                var palette = new RapidRulesPalette();
                palette.Name = paletteHead["name"];
                var type = paletteHead["type"];
                // A missing type gives null here, and that palette is skipped entirely and not
                // added.
                var itemType = mmcDomain.Types[type];
                if (itemType == null)
                    continue; // no entries for this palette, strange, but OK!
                // All the editable instructions defined in the palette
                foreach (var item in itemType.Instances)
                {
                    if (!symNames.Contains(item.Name))
                        continue;
                    var paletteItem = new RapidRulesPaletteItem();
                    paletteItem.Name = item.Name;
                    // only_mec_task defaults to false when absent.
                    paletteItem.MotionTaskOnly = item.GetValue<bool>("only_mec_task",false);
                    palette.Items.Add(paletteItem);
                }
                // ToHashSet uses the default ordinal comparer, which is case-sensitive, unlike
                // symNames.
                var usedSymNames = palette.Items.Select(i=>i.Name).ToHashSet();

                // Find out the classification keys for the symboltable lookups
                var keyMotion = PaletteTypeToClassificationKey(type,true);
                // The two keys differ only for MMC_SETTINGS, MMC_MOTION, MMC_MOTSETADV and
                // MMC_MOTIONADV; for every other type, and for unknown types (None), they are
                // equal.
                var keyAlways = PaletteTypeToClassificationKey(type,false);

                // All instructions in symbol table with the motion key (including declared ones that are not in palettes)
                var paletteSyms = symbols.OfType<RapidSymbolRoutine>()
                    .Where(r=>r.ClassificationKey==keyMotion)
                    // Filter out all non-eligible
                    .Where(r => !usedSymNames.Contains(r.Name))
                    ;

                // This adds every routine symbol carrying the motion key that the configured items
                // did not already list.
                var items = paletteSyms.Select(r =>new RapidRulesPaletteItem(){Name=r.Name}).ToList();
                palette.Items.AddRange(items);
                
                // Any motion task only instructions that are eligible?
                if (keyMotion != keyAlways)
                {
                    var otherSyms = symbols.OfType<RapidSymbolRoutine>()
                        .Where(r=>r.ClassificationKey==keyAlways);

                    // Each routine has a single ClassificationKey and the keys differ here, so the
                    // two sequences share no routine. Every item added from the symbol table for
                    // this palette therefore becomes motion-task-only.
                    foreach (var item in paletteSyms.Except(otherSyms).Select(r=>items.First(it=>it.Name==r.Name)))
                        {
                            item.MotionTaskOnly = true;
                        }
                }
                // Configured and symbol-table items are merged into one list ordered by name,
                // ignoring case.
                palette.Items.Sort((a,b)=>String.Compare(a.Name,b.Name,true));
                _palettes.Add(palette);
            }
        }
        /// <summary>
        /// Builds the text inserted for an instruction, such as "MoveL &lt;ARG&gt;,&lt;ARG&gt;". It
        /// returns null when there is no symbol table, when the name does not resolve to a routine,
        /// or when it resolves to a trap.
        /// </summary>
        public string GetInstructionText(string name, RapidTaskContext taskCtx, TextSnapshotOffset offset)
        {
            RapidRulesInstruction instruction = null;
            _instructions.TryGetValue(name, out instruction);

            var symTable = taskCtx.SymbolTable;
            if (symTable==null)
            {
                return null;
            }
            // The cast tolerates null parse data, because FindLastParameterUse checks for it.
            var pd = (RapidParseData)((ICodeDocument)offset.Snapshot.Document).ParseData;

            var routine = symTable.FindSymbolFromLocation(name, taskCtx.TaskUrl,null) as RapidSymbolRoutine;
            if (routine==null)
                return null;
            if (routine is RapidSymbolTrap)
            {
                return null;
            }

            var sb = new StringBuilder(routine.Name);

            // Each structure entry covers the parameters with ParameterNum i+1. A value of 0 emits
            // that position only if its first alternative is required, and n>0 emits the nth
            // alternative. For example, [0,2] writes position 1 only if required and always writes
            // the second alternative of position 2.
            if (instruction!= null && instruction.ParameterStructure != null)
            {
                for (int i = 0; i < instruction.ParameterStructure.Length; i++)
                {
                    var generateVal = instruction.ParameterStructure[i];
                    var parameters = routine.Parameters.Where(p=>p.ParameterNum==i+1).ToArray();

                    // Positions the routine does not declare are skipped, so a structure longer
                    // than the parameter list is harmless.
                    if (parameters.Length==0) continue;

                    // default value for zero is the first paramter
                    var parameter = generateVal>0 ? parameters[generateVal-1] : parameters[0];

                    if (generateVal!=0 || parameter.Required)
                    {

                        if (parameter.DataType == "switch")
                        {
                            // A switch argument is written as "\Name" and takes no value.
                            sb.Append("\\"+parameter.Name);
                        }
                        else
                        {
                            // An optional argument is written as "\Name:=value". A required one is
                            // preceded by a space if only the routine name has been written so
                            // far, and by a comma otherwise.
                            if (!parameter.Required)
                            {
                                sb.Append(@"\" + parameter.Name + ":=");
                            }
                            else
                            {
                                sb.Append(sb.Length > name.Length ? "," : " ");
                            }

                            // Rules are matched by parameter name ignoring case; a parameter with
                            // no rule gets "<ARG>".
                            var paramRule = instruction.Parameters.FirstOrDefault(p=>String.Equals(p.Name,parameter.Name,StringComparison.InvariantCultureIgnoreCase));

                            if (paramRule!=null)
                            {
                                // Current and Last both reuse the nearest earlier argument for the
                                // parameter. None, Value, Sequence and any other value write the
                                // "<ARG>" placeholder.
                                switch (paramRule.NameRule)
                                {
                                    case RapidParameterNameRule.None:
                                    case RapidParameterNameRule.Value:
                                        sb.Append("<ARG>");
                                        break;
                                    case RapidParameterNameRule.Default:
                                        sb.Append(paramRule.DefaultName);
                                        break;
                                    case RapidParameterNameRule.Current:
                                        sb.Append(FindLastParameterUse(parameter, paramRule, offset, pd, symTable));
                                        break;
                                    case RapidParameterNameRule.Last:
                                        sb.Append(FindLastParameterUse(parameter, paramRule, offset, pd, symTable));
                                        break;
                                    case RapidParameterNameRule.Sequence:
                                        sb.Append("<ARG>");
                                        break;
                                    default:
                                        sb.Append("<ARG>");
                                        break;
                                }
                            }
                            else
                            {
                                sb.Append("<ARG>");
                            }
                        }
                    }
                }
            }
            else
            {
                // There is one "<ARG>" per distinct required position, so alternatives sharing a
                // ParameterNum count once. A procedure with two positions gives "Name <ARG>,<ARG>"
                // and a function gives "Name(<ARG>,<ARG>)".
                var   distinctParameters = routine.Parameters.Where(p=>p.Required).Select(p=>p.ParameterNum).Distinct();
                var argsSignature = string.Join(",",distinctParameters.Select(pn=>"<ARG>"));

                if (routine is RapidSymbolProcedure) 
                    sb.Append(" "+argsSignature);
                else
                    sb.Append("("+argsSignature+")");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Walks the module's routines and their call statements in order. It stops at the first
        /// routine starting after the caret and, inside a routine, at the first call ending after
        /// it. The last match seen, the nearest preceding call, wins. An argument counts only if
        /// its parameter has the same name and data type ignoring case and its value is a bare
        /// variable.
        /// </summary>
        private string FindLastParameterUse(RapidSymbolParameter parameter, RapidRulesParameter paramRule, TextSnapshotOffset offset, RapidParseData pd, RapidSymbolTable symTable)
        {
            // Without a parsed module there is nothing to scan, so the configured default name is
            // used.
            if (pd == null || pd.DomDocument == null || pd.DomDocument.Module == null)
                return paramRule.DefaultName;
            string match = null;

            foreach (var routine in pd.DomDocument.Module.Routines)
            {
                if (routine.AstNode.StartOffset > offset.Offset)
                    break;
                foreach (var call in routine.Statements.OfType<RapidDomCallStatement>())
                {
                    if (call.AstNode.EndOffset > offset.Offset)
                        break;
                    
                    var argMatching = call.Arguments.FirstOrDefault(
                        a => a.ParameterSymbol != null && 
                        String.Equals(a.ParameterSymbol.Name, parameter.Name, StringComparison.InvariantCultureIgnoreCase) &&
                        String.Equals(a.ParameterSymbol.DataType, parameter.DataType, StringComparison.InvariantCultureIgnoreCase)
                        );


                    if (argMatching!=null 
                            && argMatching.ValueAstNode.Value == "Variable"
                            && argMatching.ValueAstNode.Children.Count==1)
                    {
                        match = argMatching.ValueAstNode.Children[0].Value;

                    }
                }
            }

            if (match != null)
                return match;

            // With no earlier use, tool and work-object parameters fall back to tool0 and wobj0
            // before the configured default name.
            if (parameter.DataType == "tooldata")
                return "tool0";
            if (parameter.DataType == "wobjdata")
                return "wobj0";



            return paramRule.DefaultName;
        }
        /// <summary>
        /// Yields ProcedureCall and FunctionCall nodes depth-first, each node before its
        /// descendants, walking the whole subtree beneath parent.
        /// </summary>
        private IEnumerable<IAstNode> FindCallNodes(IAstNode parent)
        {
            if (parent.Value=="ProcedureCall" || parent.Value=="FunctionCall")
                yield return parent;

            foreach (var child in parent.Children)
                foreach (var cc in FindCallNodes(child))
                    yield return cc;
        }

        /// <summary>
        /// Only the four settings and motion types use the motion flag to choose between two keys.
        /// Every other listed type ignores it, and unknown types map to None.
        /// </summary>
        private RobClassificationKey PaletteTypeToClassificationKey(string type,bool motion)
       {
           switch (type) {
                case "MMC_PROG_FLOW":
                    return RobClassificationKey.CommonInstructions;
                case "MMC_VARIOUS":
                    return RobClassificationKey.CommonFunctionsAndProcedures;
                case "MMC_SETTINGS":
                    return (motion ? 
                        RobClassificationKey.CommonMotionSettingsGeneralPositionSpecificInstructions
                        : RobClassificationKey.CommonMotionSettings);
                case "MMC_MOTION":
                    return motion ? RobClassificationKey.CommonMotionFunctionsAndTaskExecutingInstructions : RobClassificationKey.CommonMotionInstructions;
                case "MMC_IO":
                    return RobClassificationKey.CommonInputOutputInstructions;
                case "MMC_COMMUNICATE":
                    return RobClassificationKey.CommonCommunicationAndErrorhandlingInstructions;
                case "MMC_INTER":
                    return RobClassificationKey.CommonInteractionInstructions;
                case "MMC_ERROR":
                    return RobClassificationKey.CommonErrorHandlingInstructions;
                case "MMC_SYSTEM":
                    return RobClassificationKey.CommonSystemInstructions;
                case "MMC_MATH":
                    return RobClassificationKey.CommonMathInstructions;
                case "MMC_MOTSETADV":
                    return (motion ? 
                        RobClassificationKey.AdvancedMotionSettingsGeneralPositionSpecificInstructions
                        : RobClassificationKey.AdvancedMotionSettings);
                case "MMC_MOTIONADV":
                    return motion ? RobClassificationKey.AdvancedMotionFunctionsAndTaskExecutingInstructions : RobClassificationKey.AdvancedMotionInstructions;
                case "MMC_EXTCOMP":
                    return RobClassificationKey.AdvancedExternalComputerCommunicationInstructions;
                case "MMC_MULTI":
                    return RobClassificationKey.MultitaskingInstructions;
                case "MMC_RAPID":
                    return RobClassificationKey.RobData;
                case "MMC_SERVICE":
                    return RobClassificationKey.ServiceRoutines;
                default:
                    return RobClassificationKey.None;
            }
       }

        /// <summary>
        /// Gives the suggested text for one argument during completion. Unlike GetInstructionText,
        /// the None, Value and Sequence rules return null here rather than "&lt;ARG&gt;". It also
        /// returns null when parse data, the symbol table, the instruction or the rule is missing.
        /// </summary>
        public string GetArgumentTextForCompletion(string instructionName, RapidSymbolParameter parameter, TextSnapshotOffset offset)
        {
            var doc = (ICodeDocument)offset.Snapshot.Document;
            var taskCtx = doc.RapidTaskContext();
            RapidParseData pd = (RapidParseData)doc.ParseData;
            if (pd==null)
                return null;
            var symTable = taskCtx.SymbolTable;
            if (symTable==null)
            {
                return null;
            }
            
            RapidRulesInstruction instruction = null;

            if (Instructions.TryGetValue(instructionName, out instruction))
            {
                var paramRule = instruction.Parameters.FirstOrDefault(p=>String.Equals(p.Name,parameter.Name,StringComparison.InvariantCultureIgnoreCase));

                if (paramRule!=null)
                {
                    switch (paramRule.NameRule)
                    {
                        case RapidParameterNameRule.Default:
                            return paramRule.DefaultName;
                        case RapidParameterNameRule.Current:
                            return FindLastParameterUse(parameter, paramRule, offset, pd, symTable);
                        case RapidParameterNameRule.Last:
                            return FindLastParameterUse(parameter, paramRule, offset, pd, symTable);
                        case RapidParameterNameRule.Sequence:
                            return null;
                        default:
                            break;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Resolves the type name in scope and returns null if it is not a data type. Aliases
        /// recurse to their target type, and records recurse per component: a record of num and
        /// bool gives "[0,FALSE]". A component that resolves to null becomes an empty element,
        /// because string.Join treats null as empty.
        /// </summary>
        public static string GenerateDefaultValueForType(string dtName, RapidSymbolTable symTable, string scopeUrl)
        {
            var dtSymbol = symTable.FindSymbolFromLocation(dtName, scopeUrl, null) as RapidSymbolDataType;

            if (dtSymbol==null)
                return null;

            var aliasSymbol = dtSymbol as RapidSymbolAlias;

            if (aliasSymbol!=null)
            {
                return GenerateDefaultValueForType(aliasSymbol.DataType,symTable, scopeUrl);
            }

            switch (dtSymbol.Name)
            {
                case "num":
                        return "0";
                case "dnum":
                        return "0";
                case "errnum":
                        return "0";
                case "string":
                        return "\"\"";
                case "bool":
                        return "FALSE";
                case "orient":
                        return "[1,0,0,0]";
                case "extjoint":
                        return "[9E9,9E9,9E9,9E9,9E9,9E9]";
                default:
                    {
                        var recordSymbol = dtSymbol as RapidSymbolRecordType;
                        if (recordSymbol!=null)
                        {
                            return "["+string.Join(",", recordSymbol.Components.Select(c=>GenerateDefaultValueForType(c.DataType,symTable, scopeUrl)))+"]";
                        }
                        // Any data type that is neither a listed atomic type nor a record gets the
                        // expression placeholder.
                        return "<EXP>";
                    }
            }
        }

        #endregion

        /// <summary>
        /// Keys ignore case, so "movel" and "MoveL" find the same instruction.
        /// </summary>
        private Dictionary<string, RapidRulesInstruction> _instructions = new Dictionary<string, RapidRulesInstruction>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Palettes are kept in the order their heads appear in the MMC domain or the XML.
        /// </summary>
        private List<RapidRulesPalette> _palettes = new List<RapidRulesPalette>();
    }
}
