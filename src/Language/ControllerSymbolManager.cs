/*
 * Keeps, for each controller, the RAPID symbol tables used by code analysis, with one manager per
 * controller system id held in a static registry. GetManager creates the manager and starts
 * InitAsync, which subscribes to program changes, loads the global symbols and metadata, and then
 * starts a polling loop. Task contexts are created on request, seeded with the globals and filled
 * by LoadTaskSymbols. Change notifications queue URLs that the loop drains every 500 ms,
 * refreshing whole tasks or single modules, and a reconnect clears the queue and the hidden-symbol
 * cache and reloads everything. Low-bandwidth connections build tables from XML files on disk
 * instead of searching the controller.
 */
using ActiproSoftware.Text;
using RobotStudio.API.Internal;
using RobotStudio.Services.RobApi;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace RobotStudio.Services.Rapid.Language
{
  [ExcludeFromCodeCoverage]
  public class ControllerSymbolManager
  {
    /// <summary>
    /// Milliseconds RunUpdateLoop waits between passes over the queued change URLs.
    /// </summary>
    private const int UpdateLoopDelay = 500;
    
    /// <summary>
    /// Set to null when the connection is disposed; the update loop stops and the loaders return
    /// early once it is null.
    /// </summary>
    private RobControllerConnection _conn = null;

    /// <summary>
    /// Keyed by task name with the default comparer, so lookups here are case-sensitive even though
    /// reconnect compares task names ignoring case.
    /// </summary>
    private Dictionary<string, RapidTaskContext> _taskContexts = new Dictionary<string, RapidTaskContext>();
    /// <summary>
    /// Null until LoadGlobalSymbols has run against a full-bandwidth controller that is not in
    /// error state; LoadTaskSymbols does nothing while it is null.
    /// </summary>
    private List<RapidSymbol> _globalSymbols = null;
    /// <summary>
    /// Names looked up by HandleMissingHiddenSymbols; a null value records that the name was not
    /// found, so it is not queried again until a reconnect clears the cache.
    /// </summary>
    private ConcurrentDictionary<string, RapidSymbol> _hiddenSymbols = new ConcurrentDictionary<string, RapidSymbol>();

    /// <summary>
    /// Filled by OnRapidChange and emptied by RunUpdateLoop; a URL without a module name asks for a
    /// whole-task refresh.
    /// </summary>
    private HashSet<RapidUrl> _updateUrls = new HashSet<RapidUrl>();
    
    /// <summary>
    /// The InitAsync task; LoadTaskSymbols awaits it so task searches start only after the globals
    /// have been loaded.
    /// </summary>
    private Task _initTask = null;

    /// <summary>
    /// Private: instances come only from GetManager, which also registers them and starts
    /// initialisation.
    /// </summary>
    private ControllerSymbolManager(RobControllerConnection conn)
    {
      _conn = conn;
      MetaData = new RapidMetaData();

      _conn.ConnectionStateChanged += _conn_ConnectionStateChanged;
      _conn.Disposed += _conn_Disposed;
    }

    public RapidMetaData MetaData { get; private set; }

    /// <summary>
    /// Maps a controller option description to a symbol XML path. Example: " 633-1 Arc " is
    /// trimmed, contains "633-1" and becomes "633-4 Arc", giving Symbols/633-4 Arc.xml under the
    /// data directory; "A/B" becomes A_B.xml.
    /// </summary>
    public static string FindSymbolFile(string optionName)
    {
      string fileName = optionName.Trim();

      if (fileName.Contains("PaintWare"))
        fileName = "PaintWare";
      if (fileName.Contains("633-1"))
        fileName = "633-4 Arc";

      fileName = fileName.Replace('/', '_');

      return Path.Combine(ApiConfiguration.DataDirectory, "Symbols", fileName + ".xml");
    }

    /// <summary>
    /// A program change or module load or unload queues the whole task, a module change queues only
    /// that module, and other change types are ignored.
    /// </summary>
    private void OnRapidChange(RobControllerConnection conn, RobRapidChangeData data)
    {
      if (data == null || data.TaskName == null)
        return;

      switch (data.ChangeType)
      {
        case RobRapidChangeType.ProgramChanged:
        case RobRapidChangeType.ModuleFileLoaded:
        case RobRapidChangeType.ModuleFileUnloaded:
          _updateUrls.Add(new RapidUrl("RAPID", data.TaskName));
          break;
        case RobRapidChangeType.ModuleChanged:
          _updateUrls.Add(new RapidUrl("RAPID", data.TaskName, data.ModuleName));
          break;
      }
    }

    /// <summary>
    /// Removing the manager from the registry lets the next GetManager call build a fresh one, and
    /// nulling the connection ends the update loop.
    /// </summary>
    private void _conn_Disposed(object sender, EventArgs e)
    {
      _conn.ConnectionStateChanged -= _conn_ConnectionStateChanged;
      _managers.Remove(_conn.ControllerInfo.SystemId);
      _conn = null;
    }

    /// <summary>
    /// Pending updates belong to the previous connection, so they are dropped before anything else
    /// happens; reloading starts only when connected and the controller is not in error state.
    /// </summary>
    private void _conn_ConnectionStateChanged(object sender, EventArgs e)
    {
      _updateUrls.Clear();

      if (_conn.IsConnected && _conn.GetRetained().State.ControllerState != RobControllerState.Error)
        InitAfterConnectAsync();
    }

    /// <summary>
    /// Being async void, it must catch everything itself: one RobApiException result code is
    /// swallowed silently, and any other exception is passed to AsyncError.
    /// </summary>
    private async void InitAfterConnectAsync()
    {
      try
      {
        // Hidden symbols fetched on demand belong to the old connection, so they are cleared
        // along with the cache, before anything is reloaded. Every change the manager makes to a
        // context's table reads and replaces the whole table, so it is made under the context's
        // lock, and no change made at the same time is lost. The cache is cleared under the same
        // lock, so a lookup still running cannot leave a name cached but missing from the table.
        foreach (var ctx in _taskContexts.Values)
          lock (ctx)
          {
            _hiddenSymbols.Clear();
            ctx.SymbolTable = ctx.SymbolTable.ClearHiddenSymbols();
          }

        // Update task contexts
        IEnumerable<string> taskNames = await _conn.GetCached().Information.GetTaskNamesAsync();
        // A snapshot is enumerated because removing entries from a Dictionary while iterating it
        // throws.
        foreach (var entry in _taskContexts.ToArray())
        {
          if (!taskNames.Contains(entry.Key, StringComparer.OrdinalIgnoreCase))
            _taskContexts.Remove(entry.Key);
        }

        // Load globals again
        await LoadGlobalSymbols();
        
        // Reload task contexts
        foreach (var taskCtx in _taskContexts.Values)
        {
          // LoadTaskSymbols is not awaited, so the task reloads run concurrently with the metadata
          // load below.
          LoadTaskSymbols(taskCtx);
        }

        // Reload the metadata
        var md = new RapidMetaData();
        // The metadata is built in a new object and published only after it loads, so if loading
        // throws, readers keep the previous metadata.
        await md.LoadFromController(_conn);

        MetaData = md;
      }
      catch (RobApiException ex) when ((int)ex.RobHResult == -1073445851)
      {
      }
      catch (Exception ex)
      {
        AsyncError?.Invoke(ex);
      }
    }

    /// <summary>
    /// The first call for a system id starts InitAsync, which runs synchronously up to its first
    /// pending await, and then registers the manager; later calls return the registered one.
    /// </summary>
    public static ControllerSymbolManager GetManager(RobControllerConnection conn)
    {
      ControllerSymbolManager mgr;
      if (!_managers.TryGetValue(conn.ControllerInfo.SystemId, out mgr))
      {
        mgr = new ControllerSymbolManager(conn);
        mgr._initTask = mgr.InitAsync();
        _managers.Add(conn.ControllerInfo.SystemId, mgr);
      }

      return mgr;
    }

    public static RapidTaskContext GetTaskContext(RobControllerConnection conn, string taskName)
    {
      return GetManager(conn).GetTaskContext(taskName);
    }

    /// <summary>
    /// Creates the context on first request with URL "/RAPID/&lt;task&gt;", seeds the globals if
    /// they are loaded and starts LoadTaskSymbols without awaiting it, so the returned context may
    /// not hold task symbols yet.
    /// </summary>
    private RapidTaskContext GetTaskContext(string taskName)
    {
      RapidTaskContext context;
      if (!_taskContexts.TryGetValue(taskName, out context))
      {
        context = new RapidTaskContext(_conn, "/RAPID/" + taskName);

        _taskContexts.Add(taskName, context);
        if (_globalSymbols != null)
          lock (context) context.SymbolTable = context.SymbolTable.SetGlobalSymbols(_globalSymbols);
        
        LoadTaskSymbols(context);
      }

      return context;
    }

    /// <summary>
    /// Change notifications are subscribed only on full-bandwidth connections; the update loop
    /// starts only after the globals and metadata have loaded, so an exception in any step leaves
    /// it unstarted and reports the error.
    /// </summary>
    private async Task InitAsync()
    {
      try
      {
        if (!_conn.LowBandwidthConnection)
        {
          // Set up change subscription
          await _conn.Rapid.SubscribeOnChange(OnRapidChange);
        }

        // Load all symbols
        await LoadGlobalSymbols();
        // MetaData here is the instance created in the constructor and loaded in place.
        await MetaData.LoadFromController(_conn);

        // Begin update loop
        RunUpdateLoop();
      }
      catch (Exception ex)
      {
        AsyncError?.Invoke(ex);
      }
    }

    /// <summary>
    /// Static, so it receives exceptions from the background work of every manager.
    /// </summary>
    public static event Action<Exception> AsyncError;

    /// <summary>
    /// Runs until the connection is disposed. Each pass copies and clears the queue, so
    /// notifications arriving during the awaits are handled on the next pass; URLs for tasks with
    /// no context yet are dropped.
    /// </summary>
    private async void RunUpdateLoop()
    {
      while (_conn != null)
      {
        if (_updateUrls.Any())
        {
          HashSet<RapidUrl> updateUrls = new HashSet<RapidUrl>(_updateUrls);
          _updateUrls.Clear();

          foreach (var url in updateUrls)
          {
            RapidTaskContext ctx = null;
            _taskContexts.TryGetValue(url.TaskName, out ctx);

            if (ctx != null)
            {
              if (string.IsNullOrEmpty(url.ModuleName))
                await UpdateTaskSymbols(ctx);
              else if (updateUrls.Contains(new RapidUrl("RAPID", url.TaskName)))
                continue; // this module will get updated when the task symbols are updated
              else
                await UpdateModuleSymbols(ctx, url.ModuleName);
            }
          }
        }

        await Task.Delay(UpdateLoopDelay);
      }
    }

    /// <summary>
    /// Searches the module recursively, keeps results under the module URL, and replaces only that
    /// module's entries in the task segment; other modules' entries are kept, with module names
    /// compared case-sensitively.
    /// </summary>
    private async Task UpdateModuleSymbols(RapidTaskContext ctx, string moduleName)
    {
      if (_conn == null)
        return;

      if (_conn.LowBandwidthConnection)
        return;

      try
      {
        string moduleUrl = ctx.TaskUrl + "/" + moduleName;

        RobSymbolSearchProperties props = new RobSymbolSearchProperties();
        props.BlockUrl = moduleUrl;
        props.Recursive = true;
        props.SymbolTypes = RobSymbolType.All;

        var syms = await _conn.Rapid.SearchSymbols(props);

        var domSyms = ConvertSymbols(syms.Where(s => s.Url.StartsWith(moduleUrl, StringComparison.OrdinalIgnoreCase)).ToArray());

        var otherModules = ctx.SymbolTable.GetTaskSymbolSegment().Where(s => !string.Equals(s.Url.ModuleName, moduleName));
        otherModules = otherModules.Concat(domSyms);

        lock (ctx) ctx.SymbolTable = ctx.SymbolTable.SetTaskSymbols(otherModules, ctx.TaskUrl);
      }
      catch (Exception ex)
      {
        if (_conn != null)
          AsyncError?.Invoke(ex);
      }
    }

    /// <summary>
    /// Runs two searches under the task, all symbol types and then system-classified procedures,
    /// merges them, and replaces every task-segment entry except those whose module name starts
    /// with "#", such as the #SYS entries.
    /// </summary>
    private async Task UpdateTaskSymbols(RapidTaskContext ctx)
    {
      if (_conn == null)
        return;

      if (_conn.LowBandwidthConnection)
        return;
      
      try
      {
        RobSymbolSearchProperties props = new RobSymbolSearchProperties();
        props.BlockUrl = ctx.TaskUrl;
        props.Recursive = true;
        props.SymbolTypes = RobSymbolType.All;
        var taskSyms1 = await _conn.Rapid.SearchSymbols(props);

        props.ClassificationKey = RobClassificationKey.System;
        props.SymbolTypes = RobSymbolType.Procedure;

        var taskSyms2 = await _conn.Rapid.SearchSymbols(props);

        var taskSyms = taskSyms1.Concat(taskSyms2).Distinct();

        var domSysSyms = ConvertSymbols(taskSyms.Where(s => s.Url.StartsWith(ctx.TaskUrl, StringComparison.OrdinalIgnoreCase)).ToArray());
        var otherTaskSymbols = ctx.SymbolTable.GetTaskSymbolSegment().Where(s => s.Url.ModuleName.StartsWith("#"));
        // Materialised before taking the lock so the query over the old table runs only once.
        otherTaskSymbols = otherTaskSymbols.Concat(domSysSyms).ToArray();

        lock (ctx) ctx.SymbolTable = ctx.SymbolTable.SetTaskSymbols(otherTaskSymbols, ctx.TaskUrl);
      }
      catch (Exception ex)
      {
        if (_conn != null)
          AsyncError?.Invoke(ex);
      }
    }

    /// <summary>
    /// Async void and started without waiting, so failures surface only through AsyncError while
    /// the connection is still alive.
    /// </summary>
    private async void LoadTaskSymbols(RapidTaskContext ctx)
    {
      try
      {

        // Without controller searches, the table is built from BaseSys.xml plus one file per
        // installed option that has a description and a matching file on disk, and it replaces the
        // whole table.
        if (_conn.LowBandwidthConnection)
        {
          List<RapidXmlSymbolSet> symSets = new List<RapidXmlSymbolSet>();
          RapidXmlSymbolSet symSet = RapidXmlSymbolSet.Load(Path.Combine(ApiConfiguration.DataDirectory, "Symbols", "BaseSys.xml"));
          symSets.Add(symSet);

          var ctrlInfo = await _conn.GetCached().Information.GetControllerSystemInfoXmlAsync();
          XDocument doc = XDocument.Parse(ctrlInfo);
          var ctrlMod = doc.Root.Element("ControlModule");

          foreach (XElement el in ctrlMod.Elements("Option"))
          {
            if (el.Attribute("descr") != null)
            {
              var optFile = FindSymbolFile(el.Attribute("descr").Value);
              if (File.Exists(optFile))
              {
                symSets.Add(RapidXmlSymbolSet.Load(optFile));
              }
            }
          }

          ctx.SymbolTable = new RapidSymbolTable(symSets);

          return;
        }

        // Waits for the initial global load; if that did not produce globals, the task is left
        // without task symbols.
        await _initTask;

        if (_globalSymbols == null)
          return;

        RobSymbolSearchProperties props = new RobSymbolSearchProperties();
        props.BlockUrl = ctx.TaskUrl;
        props.Recursive = true;
        props.SymbolTypes = RobSymbolType.All;

        // The connection can be disposed during any await, so it is checked again before each
        // further search.
        if (_conn == null)
          return;
        var taskSyms1 = await _conn.Rapid.SearchSymbols(props);

        props.SymbolTypes = RobSymbolType.Procedure;
        props.ClassificationKey = RobClassificationKey.System;

        if (_conn == null)
          return;
        var taskSyms2 = await _conn.Rapid.SearchSymbols(props);

        // The third and fourth searches target the task's #SYS block, first all types, then system
        // procedures; controllers that pass the 6.4 version check also get NoShared.
        props.BlockUrl += "/#SYS";
        props.SymbolTypes = RobSymbolType.All;
        if (_conn.CheckVersion(6, 4))
          props.NoShared = true;

        props.ClassificationKey = RobClassificationKey.None;
        if (_conn == null)
          return;

        var taskSyms3 = await _conn.Rapid.SearchSymbols(props);

        props.ClassificationKey = RobClassificationKey.System;
        props.SymbolTypes = RobSymbolType.Procedure;

        RobSymbol[] moduleSyms = await _conn.Rapid.SearchSymbols(props);

        if (_conn == null)
          return;

        // The trailing slash keeps only symbols strictly inside the task: for task T_ROB1 the
        // filter "/RAPID/T_ROB1/" does not match "/RAPID/T_ROB10/...".
        string filter = ctx.TaskUrl + "/";
        var filteredSyms = taskSyms1.Concat(taskSyms2).Concat(taskSyms3).Concat(moduleSyms).Where(s => s.Url.StartsWith(filter, StringComparison.OrdinalIgnoreCase));
        RobSymbol[] taskSyms = filteredSyms.Distinct().ToArray();

        var syms = ConvertSymbols(taskSyms).ToArray();

        lock (ctx) ctx.SymbolTable = ctx.SymbolTable.SetTaskSymbols(syms.Distinct().ToArray(), ctx.TaskUrl);
      }
      catch (Exception ex)
      {
        if (_conn != null)
          AsyncError?.Invoke(ex);
      }
    }

    /// <summary>
    /// Leaves _globalSymbols unchanged on low-bandwidth connections or when the controller is in
    /// error state; otherwise searches all of /RAPID twice, all types and then system procedures,
    /// and pushes the result into every existing context.
    /// </summary>
    private async Task LoadGlobalSymbols()
    {
      if (_conn.LowBandwidthConnection)
        return;

      RobControllerState state = await _conn.GetControllerState();
      if (state == RobControllerState.Error)
        return;

      RobSymbolSearchProperties props = new RobSymbolSearchProperties();
      props.BlockUrl = "/RAPID";
      props.Recursive = true;
      props.SymbolTypes = RobSymbolType.All;

      var syms1 = await _conn.Rapid.SearchSymbols(props);

      props.SymbolTypes = RobSymbolType.Procedure;
      props.ClassificationKey = RobClassificationKey.System;
      var syms2 = await _conn.Rapid.SearchSymbols(props);

      var syms = syms1.Concat(syms2);
      _globalSymbols = ConvertSymbols(syms).ToList();

      // Add ANYTYPE set to _globalSymbols if not already there
      if (!_globalSymbols.Any(s => s.Name == "ANYTYPE#"))
      {
        // A symbol named ANYTYPE# is added at /RAPID when the controller results hold none.
        var anyType = new RapidSymbolAtomicType() { Name = "ANYTYPE#", Url = "/RAPID/ANYTYPE#", ScopeUrl = "/RAPID" };
        _globalSymbols.Add(anyType);
      }

      foreach (var taskCtx in _taskContexts.Values)
        lock (taskCtx) taskCtx.SymbolTable = taskCtx.SymbolTable.SetGlobalSymbols(_globalSymbols);
    }

    /// <summary>
    /// Parameters and record components are grouped by their parent URL so each routine or record
    /// can collect its own; the result is a deferred query, and callers materialise it.
    /// </summary>
    private IEnumerable<RapidSymbol> ConvertSymbols(IEnumerable<RobSymbol> robSyms)
    {
      var parameters = robSyms.OfType<RobSymbolParameter>().ToLookup(s => new RapidUrl(s.Url).GetParentUrl());
      var recComponents = robSyms.OfType<RobSymbolRecordComponent>().ToLookup(s => new RapidUrl(s.Url).GetParentUrl());

      return robSyms.Select(s => ConvertSymbol(s, parameters, recComponents)).Where(s => s != null);
    }

    /// <summary>
    /// Returns null for parameters, which are attached to their routines instead, and for symbol
    /// types without a case below.
    /// </summary>
    private RapidSymbol ConvertSymbol(RobSymbol robSym, ILookup<string, RobSymbolParameter> parameters, ILookup<string, RobSymbolRecordComponent> recComponents)
    {
      if (robSym is RobSymbolParameter)
        return null;

      RapidSymbol sym = null;

      // URLs holding '#' outside #SYS are kept only when they end in "#1", with that suffix cut:
      // "/RAPID/T1/M/R#1" becomes "/RAPID/T1/M/R", while "/RAPID/T1/M/R#2" is dropped.
      if (robSym.Url.Contains('#') && !robSym.Url.Contains("#SYS"))
      {
        if (robSym.Url.EndsWith("#1"))
          robSym.Url = robSym.Url.Substring(0, robSym.Url.Length - 2);
        else
          return null;
      }

      RapidUrl url = new RapidUrl(robSym.Url);

      RapidUrl parentUrl = url.GetParentUrl();
      RapidUrl parentParentUrl = parentUrl.GetParentUrl();

      // Symbols directly under /RAPID or inside #SYS are never marked local. A local routine
      // "/RAPID/T1/M/P" gets scope "/RAPID/T1/M"; a non-local one gets the grandparent
      // "/RAPID/T1".
      bool isTaskObject = (string)parentUrl == "/RAPID" || robSym.Url.Contains("#SYS");

      switch (robSym.Type)
      {
        case RobSymbolType.Function:
          RobSymbolFunction func = (RobSymbolFunction)robSym;
          sym = new RapidSymbolFunction()
          {
            DataType = func.DataType,
            Parameters = ConvertParameters(robSym, parameters),
            ScopeUrl = func.Local && !isTaskObject ? parentUrl : parentParentUrl,
            ClassificationKey = func.ClassificationKey,
            Local = func.Local && !isTaskObject
          };
          break;
        case RobSymbolType.Trap:
          RobSymbolTrap trap = (RobSymbolTrap)robSym;
          sym = new RapidSymbolTrap()
          {
            ScopeUrl = trap.Local && !isTaskObject ? parentUrl : parentParentUrl,
            ClassificationKey = trap.ClassificationKey,
            Local = trap.Local && !isTaskObject
          };
          break;
        case RobSymbolType.Procedure:
          RobSymbolProcedure proc = (RobSymbolProcedure)robSym;
          sym = new RapidSymbolProcedure()
          {
            Parameters = ConvertParameters(robSym, parameters),
            ScopeUrl = proc.Local && !isTaskObject ? parentUrl : parentParentUrl,
            ClassificationKey = proc.ClassificationKey,
            Local = proc.Local && !isTaskObject
          };
          break;
        case RobSymbolType.Constant:
          RobSymbolConstant constant = (RobSymbolConstant)robSym;
          sym = new RapidSymbolDataDeclaration()
          {
            Kind = RapidSymbolDataDeclarationKind.Const,
            DataType = constant.DataType,
            ScopeUrl = constant.Local && !isTaskObject ? parentUrl : parentParentUrl,
            NumDimensions = constant.Dimensions != null ? constant.Dimensions.Length : 0,
            Local = constant.Local && !isTaskObject
          };
          break;
        case RobSymbolType.Persistent:
          RobSymbolPersistent persistent = (RobSymbolPersistent)robSym;
          sym = new RapidSymbolDataDeclaration()
          {
            Kind = persistent.TaskPers ? RapidSymbolDataDeclarationKind.TaskPersistent : RapidSymbolDataDeclarationKind.Persistent,
            DataType = persistent.DataType,
            ScopeUrl = persistent.Local && !isTaskObject ? parentUrl : parentParentUrl,
            NumDimensions = persistent.Dimensions != null ? persistent.Dimensions.Length : 0,
            Local = persistent.Local && !isTaskObject
          };
          break;
        case RobSymbolType.Variable:
          RobSymbolVariable variable = (RobSymbolVariable)robSym;
          sym = new RapidSymbolDataDeclaration()
          {
            Kind = RapidSymbolDataDeclarationKind.Var,
            DataType = variable.DataType,
            ScopeUrl = variable.Local && !isTaskObject ? parentUrl : parentParentUrl,
            NumDimensions = variable.Dimensions != null ? variable.Dimensions.Length : 0,
            Local = variable.Local && !isTaskObject
          };
          break;
        // Atomic types always take the grandparent as scope and carry no Local flag.
        case RobSymbolType.Atomic:
          RobSymbolAtomic atomic = (RobSymbolAtomic)robSym;
          sym = new RapidSymbolAtomicType()
          {
            ScopeUrl = parentParentUrl,
            ValueType = atomic.ValueType,
            DataType = atomic.DataType
          };
          break;
        case RobSymbolType.Record:
          RobSymbolRecord record = (RobSymbolRecord)robSym;
          RapidSymbolRecordType symRec = new RapidSymbolRecordType()
          {
            ScopeUrl = record.Local && !isTaskObject ? parentUrl : parentParentUrl,
            Local = record.Local && !isTaskObject,
            ValueType = record.ValueType
          };

          // Components are converted after the record exists, because each component refers back
          // to it.
          symRec.Components = ConvertComponents(symRec, record, recComponents);
          sym = symRec;
          break;
        case RobSymbolType.Alias:
          RobSymbolAlias alias = (RobSymbolAlias)robSym;
          sym = new RapidSymbolAlias()
          {
            ScopeUrl = alias.Local && !isTaskObject ? parentUrl : parentParentUrl,
            DataType = alias.DataType,
            Local = alias.Local && !isTaskObject
          };
          break;
        case RobSymbolType.Module:
          // A module's scope is its parent, the task or /RAPID.
          sym = new RapidSymbolModule() { ScopeUrl = parentUrl };
          break;
        default:
          return null;
      }

      sym.Url = url;
      sym.Name = robSym.Name;

      // Symbols in #SYS are not tied to a module document.
      if (url.ModuleName != "#SYS")
        sym.ModuleDocumentId = url.ModuleName;

      return sym;
    }

    /// <summary>
    /// A null lookup yields a null list, and a record with no components an empty one; components
    /// come out ordered by ComponentNum.
    /// </summary>
    private List<RapidSymbolRecordComponent> ConvertComponents(RapidSymbolRecordType sym, RobSymbol robSym, ILookup<string, RobSymbolRecordComponent> recComponents)
    {
      if (recComponents == null)
        return null;

      if (recComponents.Contains(robSym.Url))
      {
        return recComponents[robSym.Url].OrderBy(r => r.ComponentNum).Select(r => ConvertComponent(sym, robSym.Url, r)).ToList();
      }
      else
        return new List<RapidSymbolRecordComponent>();
    }

    private RapidSymbolRecordComponent ConvertComponent(RapidSymbolRecordType sym, string recUrl, RobSymbolRecordComponent r)
    {
      return new RapidSymbolRecordComponent()
      {
        DataType = r.DataType,
        Name = r.Name,
        RecordType = sym,
        ScopeUrl = recUrl,
        Url = r.Url
      };
    }

    private List<RapidSymbolParameter> ConvertParameters(RobSymbol robSym, ILookup<string, RobSymbolParameter> parameters)
    {
      if (parameters.Contains(robSym.Url))
      {
        // The later OrderBy is the primary key and LINQ sorting is stable, so the result is by
        // ParameterNum, then AltParameterNum: (1,2),(1,1),(0,0) becomes (0,0),(1,1),(1,2).
        return parameters[robSym.Url].OrderBy(p => p.AltParameterNum).OrderBy(p => p.ParameterNum).Select(p => ConvertParameter(robSym.Url, p)).ToList();
      }
      else
        return new List<RapidSymbolParameter>();
    }

    private RapidSymbolParameter ConvertParameter(string parentUrl, RobSymbolParameter p)
    {
      return new RapidSymbolParameter()
      {
        DataType = p.DataType,
        Kind = RapidSymbolDataDeclarationKind.Parameter,
        Name = p.Name,
        ParameterNum = p.ParameterNum,
        Required = p.Required,
        ScopeUrl = parentUrl,
        Url = p.Url,
        TransferMode = p.Mode,
        NumDimensions = p.NumDimensions
      };
    }

    /// <summary>
    /// Also returns true for names cached as not found, with sym set to null.
    /// </summary>
    internal bool GetCachedHiddenSymbol(string name, out RapidSymbol sym)
    {
      return _hiddenSymbols.TryGetValue(name, out sym);
    }

    /// <summary>
    /// Runs on the thread pool and blocks on each controller call. Every name ends up cached, with
    /// null when disconnected, invalid, not found or failing, and only the found symbols are added
    /// to the task table.
    /// </summary>
    internal Task<RapidParseData> HandleMissingHiddenSymbols(ICodeDocument doc, RapidTaskContext ctx, IEnumerable<string> missingSymbols)
    {
      // The analysis that asks is still running, so the document holds older parse data.
      var olderParseData = doc.ParseData;
      return Task.Run(() =>
      {
        List<RapidSymbol> syms = new List<RapidSymbol>();
        foreach (string name in missingSymbols)
        {
          try
          {

            if (_conn == null)
            {
              _hiddenSymbols.GetOrAdd(name, (RapidSymbol)null);
              continue;
            }

            // Names that are already cached are skipped. Caching them again could undo a reconnect's
            // clear and leave them cached but missing from the table. Names that are not valid RAPID
            // names, or are shorter than 2 characters, are recorded as not found without a query.
            if (_hiddenSymbols.ContainsKey(name))
              continue;
            if (!RapidLanguageUtils.IsValidRapidName(name) || name.Length < 2)
            {
              _hiddenSymbols.GetOrAdd(name, (RapidSymbol)null);
              continue;
            }


            // The global name is tried first; the task-level URL is tried only if no symbol of
            // that name is scoped directly to the task, compared ignoring case.
            RobSymbol robSym = _conn.Rapid.GetSymbol("/RAPID/" + name).Result;

            if (robSym == null)
            {
              if (ctx.SymbolTable.GetTaskSymbolSegment().FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase) && string.Equals(s.ScopeUrl, ctx.TaskUrl, StringComparison.OrdinalIgnoreCase)) == null)
                robSym = _conn.Rapid.GetSymbol(ctx.TaskUrl + "/" + name).Result;
            }

            ILookup<string, RobSymbolParameter> parameters = null;
            if (robSym is RobSymbolProcedure || robSym is RobSymbolFunction)
            {
              var props = new RobSymbolSearchProperties(RobSymbolType.Parameter, RobSymbolSearchMethod.SpecifiedSymbolOnly);
              props.BlockUrl = robSym.Url;
              // Every parameter is keyed by the routine URL, which is the key ConvertParameters
              // looks up.
              parameters = _conn.Rapid.SearchSymbols(props).Result.OfType<RobSymbolParameter>().ToLookup(s => robSym.Url);
            }

            ILookup<string, RobSymbolRecordComponent> recComponents = null;
            if (robSym is RobSymbolRecord)
            {
              var props = new RobSymbolSearchProperties(RobSymbolType.RecordComponent, RobSymbolSearchMethod.SpecifiedSymbolOnly);
              props.BlockUrl = robSym.Url;

              recComponents = _conn.Rapid.SearchSymbols(props).Result.OfType<RobSymbolRecordComponent>().ToLookup(s => robSym.Url);
            }

            var sym = robSym != null ? ConvertSymbol(robSym, parameters, recComponents) : null;
            if (sym != null)
            {
              syms.Add(sym);
              // Hidden symbols carry no module document id.
              sym.ModuleDocumentId = null;
            }
            // GetOrAdd keeps whatever another lookup cached first for the same name.
            _hiddenSymbols.GetOrAdd(name, sym);
          }
          catch
          {
            _hiddenSymbols.GetOrAdd(name, (RapidSymbol)null);
          }
        }

        // The lookup can end before the document holds the parse data it was started for, and
        // setting the table would then not analyse that; so it waits for it, for a bounded time.
        System.Threading.SpinWait.SpinUntil(() => !ReferenceEquals(doc.ParseData, olderParseData), 5000);
        // Added under the context lock, like the other table changes.
        lock (ctx) ctx.SymbolTable = ctx.SymbolTable.AddHiddenSymbols(syms);
        // After a 5000 ms timeout this can still be the older parse data.
        return (RapidParseData)doc.ParseData;
      });
    }

    /// <summary>
    /// Static and keyed by controller system id ignoring case; GetManager adds to it and connection
    /// disposal removes from it.
    /// </summary>
    private static Dictionary<string, ControllerSymbolManager> _managers = new Dictionary<string, ControllerSymbolManager>(StringComparer.OrdinalIgnoreCase);
  }
}
