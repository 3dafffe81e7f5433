using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Implementation;
using ActiproSoftware.Text.Parsing;
using ActiproSoftware.Text.Parsing.Implementation;
using RobotStudio.API.Internal;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.Rapid.Language;
using Xunit;

// The library keeps process-wide state (static symbol caches, managers keyed by system id, the
// data directory), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Rapid.Tests
{
    /// <summary>
    /// Does the host IDE's part, as the example does: the parse dispatcher, the document factory
    /// and the syntax language.
    /// </summary>
    internal static class TestHost
    {
        [ModuleInitializer]
        internal static void Init()
        {
            AmbientParseRequestDispatcherProvider.Dispatcher = new ThreadedParseRequestDispatcher();
            RapidTaskContext.CodeDocumentFactory = () => new CodeDocument();
            RapidTaskContext.SyntaxLanguageFactory = (_, _) => new SyntaxLanguage(new RapidLexer(), new RapidParser(), new RapidTokenTaggerProvider());
        }

        /// <summary>An offline task context over the default data directory (BaseSys.xml only).</summary>
        public static RapidTaskContext Offline()
        {
            return new RapidTaskContext("T_ROB1", ApiConfiguration.DataDirectory, false);
        }

        /// <summary>Opens a module text in the context and waits for its analysed parse data.</summary>
        public static RapidParseData Open(RapidTaskContext context, string moduleName, string text, out ICodeDocument doc)
        {
            doc = context.OpenDocumentFromText(moduleName, text);
            return Wait(doc);
        }

        public static RapidParseData Wait(ICodeDocument doc)
        {
            Task<RapidParseData> task = doc.WaitForCurrentParseData();
            Assert.True(task.Wait(TimeSpan.FromSeconds(20)), "parse data did not arrive");
            return task.Result;
        }
    }
}
