using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using RobotStudio.Services.RobApi;

namespace RobotStudio.Services.Rapid.Language
{
    /// <summary>
    /// Reads a symbol file in the format RapidSymbolDumper writes (root "Symbols"). SymbolMap holds
    /// the top-level symbols keyed by URL; parameters and record components stay inside their
    /// owners. Derived fields follow the controller symbol conversion: ScopeUrl is /RAPID for
    /// symbols directly under /RAPID and the grandparent URL otherwise, Local is false (the format
    /// has no flag), and ModuleDocumentId is the module name except for #SYS.
    /// </summary>
    public class RapidXmlSymbolSet
    {
        readonly RapidUrl? _taskUrl;

        /// <summary>
        /// With a taskUrl, the URLs of task-level symbols (/RAPID/&lt;task&gt;/...) are moved under that
        /// task, so a file dumped from one task serves any task. A null taskUrl keeps the URLs.
        /// </summary>
        public RapidXmlSymbolSet(XElement root, string taskUrl)
        {
            if (taskUrl != null)
                _taskUrl = new RapidUrl(taskUrl);

            foreach (var e in root.Elements("AtomicTypes").Elements("AtomicType"))
            {
                Add(e, new RapidSymbolAtomicType
                {
                    ValueType = ParseEnum<RobSymbolValueType>(e, "valueType"),
                    DataType = (string)e.Attribute("dataType"),
                });
            }
            foreach (var e in root.Elements("RecordTypes").Elements("RecordType"))
            {
                var rec = new RapidSymbolRecordType { ValueType = ParseEnum<RobSymbolValueType>(e, "valueType") };
                Add(e, rec);
                foreach (var c in e.Elements("RecordComponent"))
                {
                    rec.Components.Add(new RapidSymbolRecordComponent
                    {
                        Name = (string)c.Attribute("name"),
                        Url = ChildUrl(rec, (string)c.Attribute("url")),
                        DataType = (string)c.Attribute("dataType"),
                        RecordType = rec,
                        ScopeUrl = rec.Url,
                    });
                }
            }
            foreach (var e in root.Elements("Aliases").Elements("Alias"))
                Add(e, new RapidSymbolAlias { DataType = (string)e.Attribute("dataType") });
            AddDeclarations(root, "ConstantDeclarations", "ConstantDeclaration", RapidSymbolDataDeclarationKind.Const);
            AddDeclarations(root, "PersistentDeclarations", "PersistentDeclaration", RapidSymbolDataDeclarationKind.Pers);
            AddDeclarations(root, "VariableDeclarations", "VariableDeclaration", RapidSymbolDataDeclarationKind.Var);
            foreach (var e in root.Elements("Functions").Elements("Function"))
                AddRoutine(e, new RapidSymbolFunction { DataType = (string)e.Attribute("dataType") });
            foreach (var e in root.Elements("Procedures").Elements("Procedure"))
                AddRoutine(e, new RapidSymbolProcedure());
            foreach (var e in root.Elements("Traps").Elements("Trap"))
                AddRoutine(e, new RapidSymbolTrap());
        }

        public Dictionary<string, RapidSymbol> SymbolMap { get; } = new Dictionary<string, RapidSymbol>(StringComparer.OrdinalIgnoreCase);

        public static RapidXmlSymbolSet Load(string path)
        {
            return new RapidXmlSymbolSet(XElement.Load(path), null);
        }

        void AddDeclarations(XElement root, string group, string name, RapidSymbolDataDeclarationKind kind)
        {
            foreach (var e in root.Elements(group).Elements(name))
            {
                Add(e, new RapidSymbolDataDeclaration
                {
                    Kind = kind,
                    DataType = (string)e.Attribute("dataType"),
                    NumDimensions = ParseInt(e, "numDimensions"),
                });
            }
        }

        void AddRoutine(XElement e, RapidSymbolRoutine routine)
        {
            routine.ClassificationKey = ParseEnum<RobClassificationKey>(e, "classification");
            Add(e, routine);
            routine.Parameters = e.Elements("Parameter")
                .OrderBy(p => ParseInt(p, "paramNum")).ThenBy(p => ParseInt(p, "altParamNum"))
                .Select(p => new RapidSymbolParameter
                {
                    Name = (string)p.Attribute("name"),
                    Url = ChildUrl(routine, (string)p.Attribute("url")),
                    ScopeUrl = routine.Url,
                    DataType = (string)p.Attribute("dataType"),
                    Kind = RapidSymbolDataDeclarationKind.Parameter,
                    Required = ParseBool(p, "required"),
                    ParameterNum = ParseInt(p, "paramNum"),
                    TransferMode = ParseEnum<RobSymbolTransferMode>(p, "transferMode"),
                    NumDimensions = ParseInt(p, "numDimensions"),
                }).ToList();
        }

        /// <summary>
        /// Sets the common fields and adds the symbol; of two symbols with one URL the first stays.
        /// </summary>
        void Add(XElement e, RapidSymbol sym)
        {
            RapidUrl url = MapUrl((string)e.Attribute("url"));
            string parent = url.GetParentUrl();
            sym.Name = (string)e.Attribute("name");
            sym.Url = url;
            sym.ScopeUrl = string.Equals(parent, "/RAPID", StringComparison.OrdinalIgnoreCase) ? parent : new RapidUrl(parent).GetParentUrl();
            if (url.ModuleName != "#SYS")
                sym.ModuleDocumentId = url.ModuleName;
            SymbolMap.TryAdd(url, sym);
        }

        string MapUrl(string url)
        {
            var parts = new RapidUrl(url).Parts;
            if (_taskUrl == null || parts.Count < 3)
                return url;
            return _taskUrl.Value.Append(string.Join("/", parts.Skip(2)));
        }

        // A parameter or component URL follows its owner's URL (it is re-rooted only when the owner is).
        static RapidUrl ChildUrl(RapidSymbol owner, string url)
        {
            return owner.Url.Append(new RapidUrl(url).Parts.Last());
        }

        static int ParseInt(XElement e, string name)
        {
            var value = (string)e.Attribute(name);
            return value == null ? 0 : int.Parse(value, CultureInfo.InvariantCulture);
        }

        static bool ParseBool(XElement e, string name)
        {
            var value = (string)e.Attribute(name);
            return value != null && bool.Parse(value);
        }

        static T ParseEnum<T>(XElement e, string name) where T : struct
        {
            var value = (string)e.Attribute(name);
            return value == null ? default(T) : Enum.Parse<T>(value, true);
        }
    }
}
