using ActiproSoftware.Text;
using ActiproSoftware.Text.Parsing;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace RobotStudio.Services.Rapid.Language
{
    /// <summary>
    /// Helper class that encapsulates calling and waiting for parse data.
    /// </summary>
    internal class RapidParseDataAwaiter
    {
        private readonly ICodeDocument _doc;

        public RapidParseDataAwaiter(ICodeDocument doc)
        {
            _doc = doc;
        }

        /// <summary>
        /// Each get starts a new wait.
        /// </summary>
        public Task<RapidParseData> ParseDataTask
        {
            get
            {
                return WaitForParseData();
            }
        }

        /// <summary>
        /// Polls the document until parse data for the current snapshot is complete.
        /// </summary>
        async Task<RapidParseData> WaitForParseData()
        {
            while (true)
            {
                var parseData = _doc.ParseData as RapidParseData;
                // Parse data from an older snapshot is skipped, so edits made while waiting
                // restart the wait.
                if (parseData != null && parseData.Snapshot == _doc.CurrentSnapshot)
                {
                    if (parseData.PendingHiddenSymbolsTask != null)
                    {
                        // The hidden-symbols task may return different parse data, so the checks
                        // below use its result.
                        parseData = await parseData.PendingHiddenSymbolsTask;
                    }

                    // Errors, a missing AST or failed analysis also end the wait; otherwise it
                    // would never end when no DOM can be built.
                    if (parseData.Errors.Any() || parseData.Ast == null || parseData.DomDocument != null || parseData.SemanticAnalysisFailed)
                    {
                        return parseData;
                    }
                }
                // Polls every 20 ms without a timeout, so it waits as long as the document keeps
                // being edited.
                await Task.Delay(20);
            }
        }
    }
}
