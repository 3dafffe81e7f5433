/*
 * Tracks one RAPID task's symbol table and rules, and the code documents opened against that task.
 * Documents are reference counted. The first reference to a document subscribes to its parse-data
 * changes, which merge that module's symbols into the table and rerun semantic analysis on the
 * other open documents. The public constructors work without a connection, either from XML symbol
 * files and embedded default rules cached in statics or from a given table. The internal
 * constructor binds a controller connection and loads rules once a complete symbol table has been
 * assigned. Table and document-map updates mostly happen under one private lock, while analysis
 * and events run outside it.
 */
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Parsing;
using ActiproSoftware.Text.Utility;
using RobotStudio.API.Internal;
using RobotStudio.Services.Rapid.Language;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.RobApi.Internal;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace RobotStudio.Services.Rapid
{
  public class RapidTaskContext
  {
    private RobControllerConnection _conn;

    private RapidUrl _taskUrl;

    /// <summary>
    /// Shared by every instance built through the file-loading constructor: the first such instance
    /// fills it, and later ones reuse it whatever task name, directory or flag they pass.
    /// </summary>
    private static RapidSymbolTable _staticSymbols;

    private static RapidRules _staticRules;

    private object _lock = new object();

    private RapidSymbolTable _symboltable = new RapidSymbolTable();

    /// <summary>
    /// Completed the first time a table whose IsComplete is true is assigned through SymbolTable;
    /// InitRapidRules waits on it.
    /// </summary>
    private TaskCompletionSource<object> _baseSymbolTableComplete = new TaskCompletionSource<object>();

    /// <summary>
    /// Open documents and how many callers hold each; the key set is also what analysis and the
    /// lookups walk.
    /// </summary>
    private Dictionary<ICodeDocument, int> _codeDocumentRefCounts = new Dictionary<ICodeDocument, int>();

    internal RapidTaskContext(RobControllerConnection conn, string taskUrl)
    {
      _taskUrl = taskUrl;
      // The connection must be set before InitRapidRules, which reads it straight away.
      SetConnection(conn);
      InitRapidRules();
      MetaData = ControllerSymbolManager.GetManager(conn).MetaData;
    }

    /// <summary>
    /// On a reconnect this drops the current rules and starts loading them again; disconnects are
    /// ignored.
    /// </summary>
    private void _conn_ConnectionStateChanged(object sender, EventArgs e)
    {
      if (_conn.IsConnected)
      {
        lock (_lock)
        {
          RapidRules = null;
        }
        InitRapidRules();
      }
    }

    public RapidTaskContext(string taskName, string dataDirectory, bool loadAllSymbols)
    {
      _taskUrl = "/RAPID/" + taskName;
      if (_staticSymbols == null)
      {
        List<RapidSymbol> global = new List<RapidSymbol>();
        List<RapidSymbol> task = new List<RapidSymbol>();
        foreach (string symbolDefFile in Directory.GetFiles(Path.Combine(dataDirectory, "Symbols"), "*.xml"))
        {
          // any 'implementation-only' symbols are excluded by default
          if (!loadAllSymbols)
          {
            if (Path.GetFileName(symbolDefFile) != "BaseSys.xml")
              continue;
          }
          RapidXmlSymbolSet symset = new RapidXmlSymbolSet(XElement.Load(symbolDefFile), _taskUrl);
          var symdictionary = symset.SymbolMap;
          // A symbol is task-local when its URL starts with the task URL, e.g.
          // "/RAPID/T_ROB1/..."; everything else is global.
          global.AddRange(symdictionary.Values.Where(s => !s.Url.StartsWith(_taskUrl)));
          task.AddRange(symdictionary.Values.Where(s => s.Url.StartsWith(_taskUrl)));
        }
        // Symbols defined in more than one file are kept only once
        LambdaComparer<RapidSymbol> symbolComparer = new LambdaComparer<RapidSymbol>((a, b) => string.Equals(a.Url, b.Url, StringComparison.OrdinalIgnoreCase));
        _staticSymbols = new RapidSymbolTable()
          .SetGlobalSymbols(global.Distinct(symbolComparer))
          .SetTaskSymbols(task.Distinct(symbolComparer), _taskUrl);
      }
      if (_staticRules == null)
      {
        // The embedded default rules are read once, so every later instance gets the same
        // RapidRules object.
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("RobotStudio.Services.Rapid.Language.DefaultRules.xml"))
        {
          _staticRules = RapidRules.Load(stream);
        }
      }
      // Assigning through the setter runs analysis and signals BaseSymbolTableComplete when the
      // cached table is complete.
      SymbolTable = _staticSymbols;
      RapidRules = _staticRules;
      MetaData = new RapidMetaData();
    }

    public RapidTaskContext() : this("T_ROB1", ApiConfiguration.DataDirectory, true)
    {
    }

    /// <summary>
    /// Stores the table directly, bypassing the setter, so there is no analysis, no completion
    /// signal and no event; RapidRules stays null.
    /// </summary>
    public RapidTaskContext(RapidSymbolTable symTable, string taskUrl)
    {
      _taskUrl = taskUrl;
      _symboltable = symTable;
      MetaData = new RapidMetaData();
    }

    public RapidUrl TaskUrl
    {
      get { return _taskUrl; }
    }

    public RapidSymbolTable SymbolTable
    {
      get
      {
        lock (_lock)
        {
          return _symboltable;
        }
      }
      set
      {
        // The flag is captured inside the lock so that analysis, completion and the event can all
        // run without holding it.
        bool complete = false;
        if (value == null)
          throw new ArgumentNullException();
        lock (_lock)
        {
          // In debug builds, replacing a complete table with an incomplete one trips this assert.
          if (_symboltable.IsComplete)
            System.Diagnostics.Debug.Assert(value.IsComplete, "cannot reset symbol table for existing task context");
          _symboltable = value;
          if (_symboltable.IsComplete)
            complete = true;
        }
        // Analysis runs before waiters on BaseSymbolTableComplete are released, so open documents
        // are checked against the new table first.
        PerformSemanticAnalysis();
        if (complete)
          _baseSymbolTableComplete.TrySetResult(null);
        RaiseSymbolTableChanged();
      }
    }

    public RapidMetaData MetaData { get; private set; }

    private void RaiseSymbolTableChanged()
    {
      SymbolTableChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Both factories must be assigned before any document is created, because EnsureDocument calls
    /// them without a check.
    /// </summary>
    public static Func<bool, bool, ISyntaxLanguage> SyntaxLanguageFactory { get; set; }

    public static Func<ICodeDocument> CodeDocumentFactory { get; set; }

    public virtual Task BaseSymbolTableComplete
    {
      get { return _baseSymbolTableComplete.Task; }
    }

    public RobControllerConnection RobControllerConnection
    {
      get { return _conn; }
    }

    public RapidRules RapidRules { get; private set; }

    public event Action<RapidTaskContext, ICodeDocument> ParseDataChanged;

    internal event EventHandler SymbolTableChanged;

    /// <summary>
    /// Because this is async void, callers cannot await it or see its failures, so every exception
    /// is logged here; low-bandwidth connections never load controller rules.
    /// </summary>
    private async void InitRapidRules()
    {
      try
      {
        if (_conn.LowBandwidthConnection)
          return;
        // NOTE: we don't want to load the entire symbols directory when we've been given a connection;
        //       this method assumes that the symbol manager will load just enough for a specific task.
        await BaseSymbolTableComplete;
        // Rules are built only after a complete symbol table has arrived, using all of its
        // symbols.
        RapidRules = await RapidRules.Create(_conn, SymbolTable.GetAllSymbols().ToList());
      }
      catch (Exception ex)
      {
        ApplicationLogger.LogException(ex);
      }
    }

    #region ControllerMemory property
    private bool IsInControllerMemory
    {
      // Isolated contexts count as not in controller memory even when they have a connection.
      get { return _conn != null && !(this is IsolatedRapidTaskContext); }
    }
    #endregion

    #region Add code documents / files
    
    /// <summary>
    /// Returns the document for docId, matched without regard to case, creating it if needed and
    /// adding one reference either way; onCreated runs only for a newly created document, inside
    /// the lock.
    /// </summary>
    private ICodeDocument EnsureDocument(string docId, Action<ICodeDocument> onCreated)
    {
      ICodeDocument doc;
      lock (_lock)
      {
        doc = GetDocumentFromDocumentId(docId);
        if (doc == null)
        {
          doc = CodeDocumentFactory();
          doc.Language = SyntaxLanguageFactory(false, IsInControllerMemory);
          doc.SetDocumentId(docId);
          doc.Properties["TaskContext"] = this;

          if (onCreated != null)
            onCreated(doc);
        }
        AddRefDocument(doc);
      }
      return doc;
    }

    public void AddRefDocument(ICodeDocument doc)
    {
      int refCount;
      // Later references only raise the count; the subscription and the symbol merge happen once
      // per document.
      if (_codeDocumentRefCounts.TryGetValue(doc, out refCount))
      {
        _codeDocumentRefCounts[doc] = refCount + 1;
        return;
      }
      _codeDocumentRefCounts.Add(doc, 1);
      doc.ParseDataChanged += doc_ParseDataChanged;
      // Parse data that arrived before the subscription is merged, and the other documents are
      // analysed again against it, as a change event would have done.
      if (UpdateSymbolTableFromParseData(doc))
        PerformSemanticAnalysis(doc);
    }

    public void LoadDirectoryFiles(string dir)
    {
      if (!Directory.Exists(dir))
        return;

      // Loads the .mod files first, then the .sys files, each through OpenDocumentFromFile, so a
      // path that is already open gains a reference instead of being reloaded.
      string[] textFiles = Directory.GetFiles(dir, "*.mod").Concat(Directory.GetFiles(dir, "*.sys")).ToArray();
      foreach (string file in textFiles)
      {
        OpenDocumentFromFile(file);
      }
    }

    public ICodeDocument OpenDocumentFromText(string moduleName, string moduleText)
    {
      return EnsureDocument(moduleName, d => d.SetText(moduleText));
    }

    public ICodeDocument OpenDocumentFromFile(string fileName)
    {
      return EnsureDocument(fileName, d =>
      {
        d.LoadFile(fileName, RapidLanguageUtils.IsoLatin1Encoding);
        d.SetDiskSnapshotToCurrent();
      });
    }

    public async Task<ICodeDocument> OpenDocumentFromControllerFileItem(string remoteFile)
    {
      if (_conn == null)
        throw new InvalidOperationException();

      bool isNew = false;
      // isNew is set only by the creation callback, so text is fetched only for a document that
      // was not open yet; an existing one just gains a reference.
      ICodeDocument doc = EnsureDocument(remoteFile, d => isNew = true);

      if (isNew)
      {
        try
        {
          string moduleText = await _conn.FileTransfer.GetText(remoteFile, RapidLanguageUtils.IsoLatin1Encoding);
          doc.SetText(moduleText);
          doc.SetControllerSnapshotToCurrent();
        }
        catch
        {
          // On a failed fetch, the reference EnsureDocument took is given back before the original
          // exception is rethrown.
          ReleaseDocument(doc);
          throw;
        }
      }
      return doc;
    }

    public async Task<ICodeDocument> OpenDocumentFromController(string moduleName)
    {
      if (_conn == null)
        throw new InvalidOperationException();

      bool isNew = false;
      ICodeDocument doc = EnsureDocument(moduleName, d => isNew = true);

      if (isNew)
      {
        try
        {
          string moduleText = await _conn.Rapid.GetModuleText((string)_taskUrl + "/" + moduleName);
          doc.SetText(moduleText);
          doc.SetControllerSnapshotToCurrent();
          await UpdateBreakpoints();
        }
        catch
        {
          ReleaseDocument(doc);
          throw;
        }
      }
      return doc;
    }

    public void ReleaseDocument(ICodeDocument doc)
    {
      lock (_lock)
      {
        // Throws KeyNotFoundException for a document that holds no reference here.
        int refCount = _codeDocumentRefCounts[doc];
        refCount--;
        // At zero, the document's symbols leave the table, its context tag and parse subscription
        // are removed, and subscribers hear of the change; releasing the last document also calls
        // OnLastDocumentReleased while the lock is still held.
        if (refCount <= 0)
        {
          _symboltable = _symboltable.RemoveDocumentSymbols(doc.GetDocumentId());
          doc.Properties.Remove("TaskContext");
          _codeDocumentRefCounts.Remove(doc);
          doc.ParseDataChanged -= doc_ParseDataChanged;

          RaiseSymbolTableChanged();
          if (_codeDocumentRefCounts.Count() == 0)
          {
            OnLastDocumentReleased();
          }
        }
        else
        {
          _codeDocumentRefCounts[doc] = refCount;
        }
      }
    }

    protected virtual void OnLastDocumentReleased()
    { }

    public ICodeDocument[] GetCodeDocuments()
    {
      lock (_lock)
      {
        return _codeDocumentRefCounts.Keys.ToArray();
      }
    }

    internal void UpdateDocumentId(ICodeDocument doc, string newId)
    {
      lock (_lock)
      {
        string oldId = doc.GetDocumentId();
        doc.SetDocumentId(newId);

        // If the symbol table already contains symbols with the new module name, they will be replaced when doc is re-parsed.
        _symboltable = _symboltable.RemoveDocumentSymbols(oldId);

        RaiseSymbolTableChanged();
      }
    }
    #endregion

    #region GetDocument
    /// <summary>
    /// Case-insensitive linear search that returns null when nothing matches; it takes no lock,
    /// which lets EnsureDocument call it inside its own.
    /// </summary>
    public ICodeDocument GetDocumentFromDocumentId(string docId)
    {
      return _codeDocumentRefCounts.Keys.FirstOrDefault(d => string.Equals(docId, d.GetDocumentId(), StringComparison.OrdinalIgnoreCase));
    }

    public ICodeDocument GetDocumentFromControllerModuleName(string name)
    {
      return _codeDocumentRefCounts.Keys.FirstOrDefault(d => string.Equals(name, d.GetControllerModuleName(), StringComparison.OrdinalIgnoreCase));
    }
    #endregion

    #region OnParseDataChanged
    private void doc_ParseDataChanged(object sender, ParseDataPropertyChangedEventArgs e)
    {
      // PerformSemanticAnalysis stores its result with SemanticUpdateOnly set, which raises this
      // event again; returning here keeps that from re-entering the merge and analysis in a loop.
      if ((e.NewValue as RapidParseData)?.SemanticUpdateOnly == true)
        return;

      ICodeDocument doc = (ICodeDocument)sender;
      lock (_lock)
      {
        UpdateSymbolTableFromParseData(doc);
      }

      // The changed document is passed as excludeDoc, so only the other open documents are
      // re-analysed, and listeners are told afterwards.
      PerformSemanticAnalysis(doc);
      ParseDataChanged?.Invoke(this, doc);
    }

    /// <summary>
    /// Merges the document's parsed symbols under its module URL and returns true; for example,
    /// task "/RAPID/T_ROB1" with module "MainModule" gives "/RAPID/T_ROB1/MainModule". It returns
    /// false and leaves the table as it is when the parse data, its symbols or its module name is
    /// missing.
    /// </summary>
    private bool UpdateSymbolTableFromParseData(ICodeDocument doc)
    {
      RapidParseData parseData = doc.ParseData as RapidParseData;
      if (parseData != null && parseData.Symbols != null && parseData.ModuleSymbolName != null)
      {
        // Add Task URL
        string moduleUrl = (string)_taskUrl + "/" + parseData.ModuleSymbolName;
        _symboltable = _symboltable.SetDocumentSymbols(doc.GetDocumentId(), parseData.Symbols.Values, moduleUrl);
        RaiseSymbolTableChanged();
        return true;
      }
      return false;
    }

    private void PerformSemanticAnalysis(ICodeDocument excludeDoc = null)
    {
      // Loops over a snapshot of the keys, so the set can change during the loop without breaking
      // iteration; documents tagged with another context are skipped.
      foreach (ICodeDocument doc in _codeDocumentRefCounts.Keys.ToArray())
      {
        if (ReferenceEquals(doc, excludeDoc) || !ReferenceEquals(doc.RapidTaskContext(), this))
          continue;

        RapidParseData parseData = doc.ParseData as RapidParseData;
        if (parseData != null)
        {
          RapidSemanticAnalyzer analyzer = new RapidSemanticAnalyzer(parseData, this, doc);
          parseData = analyzer.PerformSemanticAnalysis();
          if (parseData != null)
          {
            parseData.SemanticUpdateOnly = true;
            doc.ParseData = parseData;
          }
        }
      }
    }
    #endregion
    
    #region Breakpoints

    public async Task UpdateBreakpoints()
    {
      if (_conn != null && (string)_taskUrl != null)
        await RapidDebugger.GetDebugger(_conn).UpdateBreakpoints(_taskUrl.TaskName);
    }
    #endregion

    #region ApplyChangesToController
    public async Task<int?> ApplyChangesToController(ICodeDocument doc, bool setFullText)
    {
      RobSetTextResult result = await ControllerTextUpdater.ApplyChangesToController(doc, setFullText);
      // When the controller reports a renamed module, the document's id follows it, which drops
      // the old symbols until the next parse; the result is the change count, or null when there
      // is no result.
      if (result != null && result.NewModuleName != null)
        doc.RapidTaskContext().UpdateDocumentId(doc, result.NewModuleName);
      return result?.ChangeCount;
    }
    #endregion

    #region WaitFor(symbol)
    public async Task<bool> WaitForSymbol(RapidUrl symbolUrl)
    {
      try
      {
        RapidSymbolTable symTable = null;
        // Polls for about 10 seconds (500 checks, 20 ms apart) and looks the symbol up only when
        // SymbolTable returns a different instance from the last one seen.
        for (int i = 0; i < 500; ++i)
        {
          RapidSymbolTable newSymTable = SymbolTable;
          if (newSymTable != null && !ReferenceEquals(newSymTable, symTable))
          {
            symTable = newSymTable;
            if (symTable.GetSymbolFromUrl(symbolUrl) != null)
              return true;
          }
          await Task.Delay(20);
        }
        return false;
      }
      catch
      {
        // Ignore any errors, symbol will not be found
        return false;
      }
    }
    #endregion

    #region SetConnection
    public void SetConnection(RobControllerConnection conn)
    {
      // Reassigning the same connection does nothing; otherwise the handler moves from the old
      // connection to the new one, which must not be null.
      if (!ReferenceEquals(_conn, conn))
      {
        if (_conn != null)
          _conn.ConnectionStateChanged -= _conn_ConnectionStateChanged;
        _conn = conn;
        _conn.ConnectionStateChanged += _conn_ConnectionStateChanged;
      }
    }
    #endregion
  }
}
