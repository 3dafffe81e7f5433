/*
 * Writes a RAPID task's contents from a controller into a target directory. It first writes
 * symbols.xml from the symbol dumper. Then, for each module that is not flagged as a user module,
 * it writes the source text and, when the parser produced them, the AST and DOM as XML. Each
 * module is read through a document opened from the task context and released afterwards.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml.Linq;
using DRAVEVIO.Robotics.RobotStudio;
using ActiproSoftware.Text;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.Rapid.Language;
using static RobotStudio.Services.Rapid.RapidModuleTools;

namespace RobotStudio.Services.Rapid
{
    public class RapidTaskDump
    {
        RobControllerConnection _conn;
        string _taskName;
        string _targetDir;


        public RapidTaskDump(RobControllerConnection conn, string taskName, string targetDirectory)
        {
            _conn = conn;
            _taskName = taskName;
            _targetDir = targetDirectory;
            // Creating the directory here lets every later write assume it exists, and
            // CreateDirectory does nothing if it is already present.
            System.IO.Directory.CreateDirectory(_targetDir);
        }

        public async Task ExecuteAsync()
        {
            Logger.AddMessage($"Dumping symbols for task {_taskName}");
            var symbolDumper = new RapidSymbolDumper(_conn, _taskName);
            var symbols = symbolDumper.Dump(new HashSet<string>(), new XElement[0]);
            System.IO.File.WriteAllText(System.IO.Path.Combine(_targetDir, "symbols.xml"), symbols.ToString(SaveOptions.None));

            // Modules are awaited one by one, so only one controller document is open at a time.
            var modules = await _conn.GetChildren($"RAPID/{_taskName}");
            foreach(var mod in modules)
            {
                Logger.AddMessage($"Dumping module {_taskName}/{mod.Name}");
                await DumpModule(mod.Name);
            }
            Logger.AddMessage("RAPID Dump complete");
        }

        async Task DumpModule(string moduleName)
        {
            var attr = await _conn.Rapid.GetModuleAttributes(_taskName, moduleName);
            // User modules are skipped entirely and get no files at all.
            if (attr.HasFlag(RobModuleAttributes.UserModule)) return;
            var ctx = Language.ControllerSymbolManager.GetTaskContext(_conn, _taskName);
            var doc = await ctx.OpenDocumentFromController(moduleName);
            try
            {
                var parseData = await doc.WaitForCurrentParseData();
                // System modules get .sys and all others .mod; a module named Base with the
                // SystemModule flag is written as Base.sys.
                var ext = attr.HasFlag(RobModuleAttributes.SystemModule) ? ".sys" : ".mod";
                // The source is written whatever the parse produced, with CR LF line endings. The
                // AST and DOM files follow only when the parse data holds them.
                System.IO.File.WriteAllText(System.IO.Path.Combine(_targetDir, moduleName + ext), doc.CurrentSnapshot.GetText(LineTerminator.CarriageReturnNewline));
                if (parseData?.Ast != null)
                {
                    System.IO.File.WriteAllText(System.IO.Path.Combine(_targetDir, moduleName + ".ast.xml"), parseData.Ast.ToXml().ToString(SaveOptions.None));
                }
                if (parseData?.DomDocument != null)
                {
                    System.IO.File.WriteAllText(System.IO.Path.Combine(_targetDir, moduleName + ".dom.xml"), parseData.DomDocument.Module.ToXml().ToString(SaveOptions.None));
                }
            }
            finally
            {
                // The document is released even when a step above throws.
                ctx.ReleaseDocument(doc);
            }
        }
    }
}
