// A short host for the library: it does the host IDE's part (parse dispatcher, document factory,
// syntax language) and prints each module's errors, warnings and DOM.
using System;
using System.Linq;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Implementation;
using ActiproSoftware.Text.Parsing;
using ActiproSoftware.Text.Parsing.Implementation;
using RobotStudio.API.Internal;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.Rapid.Language;

namespace RapidExample
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Parse requests from every document go through this dispatcher, so it is set before
            // any document is opened.
            AmbientParseRequestDispatcherProvider.Dispatcher = new ThreadedParseRequestDispatcher();
            // The task context builds its documents and syntax language through these factories;
            // both lambdas ignore their arguments, and each call yields a new language built from
            // the same lexer, parser and tagger types.
            RapidTaskContext.CodeDocumentFactory = () => new CodeDocument();
            RapidTaskContext.SyntaxLanguageFactory = (_, _) => new SyntaxLanguage(new RapidLexer(), new RapidParser(), new RapidTokenTaggerProvider());

            var context = new RapidTaskContext("T_ROB1", ApiConfiguration.DataDirectory, false);
            foreach (string file in args)
            {
                ICodeDocument doc = context.OpenDocumentFromFile(file);
                // Result blocks until the parse data is ready; a failed task throws an
                // AggregateException here and ends the loop.
                RapidParseData parseData = doc.WaitForCurrentParseData().Result;
                Console.WriteLine("Module " + parseData.ModuleSymbolName + " (" + file + ")");
                foreach (IParseError error in parseData.Errors)
                {
                    Console.WriteLine("  {0} at line {1}, column {2}: {3}", error.Level,
                        error.PositionRange.StartPosition.Line + 1, error.PositionRange.StartPosition.Character + 1, error.Description);
                }
                if (parseData.DomDocument != null)
                    Console.WriteLine(parseData.DomDocument.Module.ToXml());
            }
            // Returns 0 whether or not errors were printed.
            return 0;
        }
    }
}
