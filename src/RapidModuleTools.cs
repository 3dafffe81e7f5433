/*
 * Makes sure a RAPID module, and optionally a procedure inside it, exists in a controller task,
 * and creates whatever is missing. EnsureProcedureExists first runs EnsureModuleExists and then
 * fills in the same CreateResult, so one object tells the caller whether each level was created or
 * which symbols blocked it. Both checks use a recursive regex symbol search. Any hit other than
 * the single expected symbol counts as a conflict.
 */
using RobotStudio.Services.RobApi;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace RobotStudio.Services.Rapid
{
    [ExcludeFromCodeCoverage]
    public static class RapidModuleTools
    {
        /// <summary>
        /// Success false with a conflict array set means nothing was created at that level.
        /// ModuleCreated and ProcedureCreated tell which steps actually wrote to the controller.
        /// </summary>
        public class CreateResult
        {
            public bool Success;
            public bool ModuleCreated;
            public bool ProcedureCreated;
            public RobSymbol[] ModuleConflictSymbols;
            public RobSymbol[] ProcedureConflictSymbols;
        }

        public static Task<CreateResult> EnsureModuleExists(RobControllerConnection conn, string taskName, string moduleName)
            => EnsureModuleExists(conn, taskName, moduleName, RobModuleAttributes.None);

        /// <summary>
        /// The module name is used as a regular expression over the whole task, searched
        /// recursively, so every matching symbol comes back and not only modules. A single module
        /// hit means the module is already there. Any other non-empty result is returned as a
        /// conflict and nothing is created.
        /// </summary>
        public static async Task<CreateResult> EnsureModuleExists(RobControllerConnection conn, string taskName, string moduleName, RobModuleAttributes attributes)
        {
            var searchProps = new RobSymbolSearchProperties(RobSymbolType.All, RobSymbolSearchMethod.Regex);
            searchProps.BlockUrl = $"RAPID/{taskName}";
            searchProps.Url = searchProps.BlockUrl;
            searchProps.Recursive = true;
            searchProps.RegEx = moduleName;

            var result = await conn.Rapid.SearchSymbols(searchProps);
            if (result.Length == 1 && result[0].Type == RobSymbolType.Module)
            {
                return new CreateResult { Success = true };
            }
            if (result.Length > 0)
            {
                return new CreateResult {  ModuleConflictSymbols = result };
            }
            // Reached only when the search matched nothing, so the new module cannot collide with
            // a matching symbol.
            await conn.Rapid.CreateEmptyModule(taskName, moduleName, attributes);

            return new CreateResult { Success = true, ModuleCreated = true };
        }

        public static async Task<CreateResult> EnsureProcedureExists(RobControllerConnection conn, string taskName, string moduleName, string procedureName, bool asLocal)
        {
            // The module step's result object is reused, so its ModuleCreated flag stays set even
            // when the procedure step later fails.
            var result = await EnsureModuleExists(conn, taskName, moduleName);
            if (!result.Success) return result;

            var searchProps = new RobSymbolSearchProperties(RobSymbolType.All, RobSymbolSearchMethod.Regex);
            searchProps.BlockUrl = $"RAPID/{taskName}/{moduleName}";
            searchProps.Recursive = true;
            searchProps.RegEx = procedureName;

            var searchResult = await conn.Rapid.SearchSymbols(searchProps);
            if (searchResult.Length == 1 && searchResult[0].Type == RobSymbolType.Procedure)
            {
                // An existing procedure with the wrong LOCAL setting is reported as a conflict,
                // not changed; for example, asLocal true against a global procedure gives Success
                // false.
                if (asLocal != ((RobSymbolProcedure)searchResult[0]).Local)
                {
                    result.Success = false;
                    result.ProcedureConflictSymbols = searchResult;
                }
                return result;
            }
            if (searchResult.Length > 0)
            {
                result.Success = false;
                result.ProcedureConflictSymbols = searchResult;
                return result;
            }

            await CreateProcedure(conn, taskName, moduleName, procedureName, asLocal);
            result.ProcedureCreated = true;

            return result;
        }


        static async Task CreateProcedure(RobControllerConnection conn, string taskName, string moduleName, string procedureName, bool asLocal)
        {
            var moduleUrl = "/RAPID/" + taskName + "/" + moduleName;

            // The declarations block's extents give the insert point: the new text goes right
            // after its last object.
            var extents = await conn.Rapid.GetObjectListExtents(taskName, moduleName, moduleUrl, RobRapidObjectListType.DeclarationsBlock);

            //if the module doesn't have any declaration or symbols, the header will be 
            //placed before the first character in the document, and we don't want to end up 
            //with the declaration lines overlapping each other
            if (extents.LastObject.StartPos.Line == 0)
            {
                extents.LastObject.EndPos = extents.Range.EndPos;
            }
            var prefix = asLocal ? "LOCAL " : string.Empty;
            // The leading and trailing newlines keep PROC and ENDPROC off the neighbouring text;
            // for procedureName Foo with asLocal true, this inserts LOCAL PROC Foo() and ENDPROC
            // on lines of their own.
            var text = $"\n{prefix}PROC {procedureName}()\nENDPROC\n";
            await conn.Rapid.SetTextRange(taskName, moduleName, RobReplaceMode.InsertAfter, extents.LastObject, text, RobQueryMode.False);
        }


    }
}
