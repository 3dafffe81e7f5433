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
                    // The hidden-symbols task may return different parse data with a pending task
                    // of its own, so the tasks are followed until one returns the parse data it was
                    // taken from, and the checks below use the last result.
                    while (parseData.PendingHiddenSymbolsTask != null)
                    {
                        var next = await parseData.PendingHiddenSymbolsTask;
                        if (next == parseData)
                            break;
                        parseData = next;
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
