using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace RobotStudio.Services.Rapid.Language
{
    /// <summary>
    /// Immutable table of the symbols one task context sees. It is made of segments: global
    /// (/RAPID), task (controller or symbol files), one per open document, and hidden (names
    /// fetched on demand). Every mutator returns a new table that shares the untouched segments.
    /// A document hides, in every other segment, the symbols under its module URL (the
    /// controller's copy of the module being edited); of two documents for one module the one
    /// set last wins. Task symbols whose ModuleDocumentId equals a document id are hidden too.
    /// Precedence for the same name in the same scope: documents (last set first), task, hidden,
    /// global. Names and URLs compare ignoring case.
    /// </summary>
    public class RapidSymbolTable
    {
        const int TaskLevel = -1, HiddenLevel = -2, GlobalLevel = -3;

        static readonly StringComparer Cmp = StringComparer.OrdinalIgnoreCase;
        static readonly Segment Empty = new Segment(null, null, null);

        Segment _global = Empty;
        Segment _task = Empty;
        Segment _hidden = Empty;
        Segment[] _documents = new Segment[0];
        bool _globalSet;
        bool _taskSet;

        /// <summary>
        /// An empty table; it is not complete until both global and task symbols have been set.
        /// </summary>
        public RapidSymbolTable()
        {
        }

        /// <summary>
        /// A complete table from symbol files: URLs directly under /RAPID are global, deeper ones
        /// belong to the task. Of symbols with the same URL the first one wins.
        /// </summary>
        public RapidSymbolTable(IEnumerable<RapidXmlSymbolSet> symbolSets)
        {
            var urls = new HashSet<string>(Cmp);
            var all = symbolSets.SelectMany(set => set.SymbolMap.Values).Where(s => urls.Add(s.Url)).ToList();
            _global = new Segment(null, null, all.Where(s => s.Url.ModuleName == null));
            _task = new Segment(null, null, all.Where(s => s.Url.ModuleName != null));
            _globalSet = true;
            _taskSet = true;
        }

        /// <summary>
        /// True once both the global and the task segment have been set (either may be empty).
        /// </summary>
        public bool IsComplete
        {
            get { return _globalSet && _taskSet; }
        }

        public RapidSymbolTable SetGlobalSymbols(IEnumerable<RapidSymbol> symbols)
        {
            var table = Clone();
            table._global = new Segment(null, null, symbols);
            table._globalSet = true;
            return table;
        }

        /// <summary>
        /// The symbols carry full URLs, so taskUrl is not needed to place them.
        /// </summary>
        public RapidSymbolTable SetTaskSymbols(IEnumerable<RapidSymbol> symbols, RapidUrl taskUrl)
        {
            var table = Clone();
            table._task = new Segment(null, null, symbols);
            table._taskSet = true;
            return table;
        }

        public RapidSymbolTable SetDocumentSymbols(string docId, IEnumerable<RapidSymbol> symbols, string moduleUrl)
        {
            var table = Clone();
            table._documents = _documents.Where(d => !Cmp.Equals(d.DocId, docId))
                .Concat(new[] { new Segment(docId, moduleUrl, symbols) }).ToArray();
            return table;
        }

        public RapidSymbolTable RemoveDocumentSymbols(string docId)
        {
            if (!_documents.Any(d => Cmp.Equals(d.DocId, docId)))
                return this;
            var table = Clone();
            table._documents = _documents.Where(d => !Cmp.Equals(d.DocId, docId)).ToArray();
            return table;
        }

        public RapidSymbolTable AddHiddenSymbols(IEnumerable<RapidSymbol> symbols)
        {
            var table = Clone();
            table._hidden = new Segment(null, null, _hidden.Symbols.Concat(symbols));
            return table;
        }

        public RapidSymbolTable ClearHiddenSymbols()
        {
            var table = Clone();
            table._hidden = Empty;
            return table;
        }

        /// <summary>
        /// Exactly the symbols last given to SetTaskSymbols.
        /// </summary>
        public IEnumerable<RapidSymbol> GetTaskSymbolSegment()
        {
            return _task.Symbols;
        }

        /// <summary>
        /// Every visible symbol, in precedence order.
        /// </summary>
        public IEnumerable<RapidSymbol> GetAllSymbols()
        {
            return Ordered().SelectMany(p => p.Segment.Symbols.Where(s => IsVisible(s, p.Level))).ToArray();
        }

        public RapidSymbol GetSymbolFromUrl(RapidUrl url)
        {
            if (url.Url == null)
                return null;
            foreach (var p in Ordered())
            {
                RapidSymbol s;
                if (p.Segment.ByUrl.TryGetValue(url.Url, out s) && IsVisible(s, p.Level))
                    return s;
            }
            return null;
        }

        /// <summary>
        /// Looks the name up in the scope fromUrl, then in each parent scope up to /RAPID. Record
        /// components are never found by name (they are read through their record), so a component
        /// named like a type does not hide the type.
        /// </summary>
        public RapidSymbol FindSymbolFromLocation(string name, RapidUrl fromUrl, RapidSymbol exclude)
        {
            if (string.IsNullOrEmpty(name) || fromUrl.Url == null)
                return null;
            var segments = Ordered().ToArray();
            string scope = fromUrl.Url;
            while (true)
            {
                foreach (var p in segments)
                {
                    List<RapidSymbol> candidates;
                    if (!p.Segment.ByName.TryGetValue(name, out candidates))
                        continue;
                    foreach (var s in candidates)
                    {
                        if (!ReferenceEquals(s, exclude) && Cmp.Equals(s.ScopeUrl.Url, scope) && IsVisible(s, p.Level))
                            return s;
                    }
                }
                string parent = new RapidUrl(scope).GetParentUrl();
                if (Cmp.Equals(parent, scope))
                    return null;
                scope = parent;
            }
        }

        RapidSymbolTable Clone()
        {
            return (RapidSymbolTable)MemberwiseClone();
        }

        /// <summary>
        /// The segments in precedence order; Level is the document index, or a segment constant.
        /// </summary>
        IEnumerable<(int Level, Segment Segment)> Ordered()
        {
            for (int i = _documents.Length - 1; i >= 0; i--)
                yield return (i, _documents[i]);
            yield return (TaskLevel, _task);
            yield return (HiddenLevel, _hidden);
            yield return (GlobalLevel, _global);
        }

        bool IsVisible(RapidSymbol s, int level)
        {
            if (level == GlobalLevel)
                return true;
            // A document is hidden only by documents set after it; other segments by every document.
            for (int i = level >= 0 ? level + 1 : 0; i < _documents.Length; i++)
            {
                var doc = _documents[i];
                if (doc.Covers(s))
                    return false;
                if (level == TaskLevel && s.ModuleDocumentId != null && Cmp.Equals(s.ModuleDocumentId, doc.DocId))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// An immutable list of symbols with lookup maps built on first use; tables share segments.
        /// </summary>
        sealed class Segment
        {
            public readonly string DocId;
            readonly string _moduleUrl;
            readonly RapidUrl _moduleRapidUrl;
            public readonly RapidSymbol[] Symbols;
            Dictionary<string, RapidSymbol> _byUrl;
            Dictionary<string, List<RapidSymbol>> _byName;

            public Segment(string docId, string moduleUrl, IEnumerable<RapidSymbol> symbols)
            {
                DocId = docId;
                _moduleUrl = moduleUrl;
                if (moduleUrl != null)
                    _moduleRapidUrl = new RapidUrl(moduleUrl);
                Symbols = symbols == null ? new RapidSymbol[0] : symbols.ToArray();
            }

            /// <summary>
            /// True when the symbol's URL is this document's module URL or lies under it.
            /// </summary>
            public bool Covers(RapidSymbol s)
            {
                return _moduleUrl != null && s.Url.Url != null && s.Url.StartsWith(_moduleRapidUrl);
            }

            public Dictionary<string, RapidSymbol> ByUrl
            {
                get
                {
                    return LazyInitializer.EnsureInitialized(ref _byUrl, () =>
                    {
                        var map = new Dictionary<string, RapidSymbol>(Cmp);
                        foreach (var s in Symbols)
                        {
                            if (s.Url.Url != null)
                                map.TryAdd(s.Url.Url, s);
                        }
                        return map;
                    });
                }
            }

            public Dictionary<string, List<RapidSymbol>> ByName
            {
                get
                {
                    return LazyInitializer.EnsureInitialized(ref _byName, () =>
                    {
                        var map = new Dictionary<string, List<RapidSymbol>>(Cmp);
                        foreach (var s in Symbols)
                        {
                            if (s.Name == null || s is RapidSymbolRecordComponent)
                                continue;
                            List<RapidSymbol> list;
                            if (!map.TryGetValue(s.Name, out list))
                                map.Add(s.Name, list = new List<RapidSymbol>());
                            list.Add(s);
                        }
                        return map;
                    });
                }
            }
        }
    }
}
