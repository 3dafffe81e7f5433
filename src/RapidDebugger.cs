/*
 * Drives RAPID program execution on one controller connection and keeps a per-connection cache of
 * breakpoints. GetDebugger creates one RapidDebugger per connection on first use and drops it when
 * the connection raises Disposed. Start first asks StartingExecution handlers whether to proceed.
 * It then holds Rapid mastership while it moves each ready task's program pointer to its
 * production entry point and starts execution. RunUntilStopped wraps Start and waits for the
 * execution-state subscription to report Stopped. CanStart, CanStop and IsExecuting read retained
 * state synchronously; UpdateBreakpoints fills the breakpoint map that the Get methods read, and
 * those return empty results before the first load.
 */
using DRAVEVIO.Robotics.GenericInterfaces;
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.SERVICES;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.RobApi.Retained;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using RobotStudio.Resources;

namespace RobotStudio.Services.Rapid {
    [ExcludeFromCodeCoverage]
    public class RapidDebugger {

        /// <summary>
        /// Registry keyed by connection, so repeated GetDebugger calls for a live connection share
        /// one instance with its breakpoint cache and follow settings until Disposed removes the
        /// entry.
        /// </summary>
        private static Dictionary<RobControllerConnection, RapidDebugger> _rapidDebuggers = new Dictionary<RobControllerConnection, RapidDebugger>();

        /// <summary>
        /// Returns null for a null connection. Disposed is hooked only when the entry is created,
        /// so each connection is subscribed once.
        /// </summary>
        public static RapidDebugger GetDebugger(RobControllerConnection conn) {

            if (conn == null) {
                return null;
            }
            
            RapidDebugger debugger;
            if (!_rapidDebuggers.TryGetValue(conn, out debugger)) {
                debugger = new RapidDebugger(conn);
                _rapidDebuggers.Add(conn, debugger);
                conn.Disposed += Conn_Disposed;

            }
            return debugger;
        }


        /// <summary>
        /// The cast relies on the connection raising Disposed with itself as sender.
        /// </summary>
        private static void Conn_Disposed(object sender, EventArgs e) {
            _rapidDebuggers.Remove((RobControllerConnection)sender);
        }

        /// <summary>
        /// -1 means not yet subscribed; RunUntilStopped subscribes on its first call and stores the
        /// returned id so later calls reuse it.
        /// </summary>
        int _execStateSubscription = -1;
        private RobControllerConnection _conn;
        /// <summary>
        /// Tasks whose program pointer is not followed, matched with the list's default
        /// case-sensitive comparison.
        /// </summary>
        private List<string> _excludedFollowPPList;

        public RapidDebugger(RobControllerConnection conn) {
            _conn = conn;
            StopAtBreakpoints = true;
            _excludedFollowPPList = new List<string>();
        }

        /// <summary>
        /// Completes every pending RunUntilStopped wait on a Stopped report. The conn argument is
        /// not checked. Iterating a copy keeps the loop valid if a continuation runs inline and
        /// removes its source from _stopTcs.
        /// </summary>
        public void OnExecStateChanged(RobControllerConnection conn, RobControllerExecutionState state) {
            if (state == RobControllerExecutionState.Stopped) {
                foreach (var tcs in _stopTcs.ToArray()) {
                    tcs.TrySetResult(null);
                }
            }
        }

        public RobControllerConnection RobControllerConnection {
            get {
                return _conn;
            }
        }

        public bool StopAtBreakpoints { get; set; }


        /// <summary>
        /// Add is guarded so a name appears at most once, and Remove ignores absent names, so
        /// either call can be repeated.
        /// </summary>
        public void FollowProgramPointer(string taskName, bool follow) {
            if (follow) {
                _excludedFollowPPList.Remove(taskName);
            } else if (!_excludedFollowPPList.Contains(taskName)) {
                _excludedFollowPPList.Add(taskName);
            }
        }

        /// <summary>
        /// A low-bandwidth connection disables following for every task, whatever the exclusion
        /// list holds.
        /// </summary>
        public bool IsProgramPointerFollowed(string taskName) {
            return !_conn.LowBandwidthConnection && !_excludedFollowPPList.Contains(taskName);
        }

        HashSet<TaskCompletionSource<object>> _stopTcs = new HashSet<TaskCompletionSource<object>>();
        /// <summary>
        /// The source is removed afterwards whether the start ran or was cancelled.
        /// </summary>
        public async Task RunUntilStopped(RobExecutionMode executionMode, IEnumerable<string> readyTasks) {
            if (_execStateSubscription == -1) {
                _execStateSubscription = await _conn.Rapid.SubscribeOnControllerExecutionState(OnExecStateChanged);
            }
            var tcs = new TaskCompletionSource<object>();
            _stopTcs.Add(tcs);
            // Completes only when OnExecStateChanged sees the controller reach Stopped; a stop
            // that happens before Start returns still completes this, since the source is
            // registered first. A cancelled start is not waited for.
            if (await Start(executionMode, readyTasks))
                await tcs.Task;
            _stopTcs.Remove(tcs);
        }

        #region Start, Stop, State

        /// <summary>
        /// Reads the task panel, then queries each selected task's properties in parallel and
        /// afterwards their execution states in parallel. It returns the names whose state equals
        /// state.
        /// </summary>
        public async Task<IEnumerable<string>> GetSelectedTasks(RobExecutionState state) {
            var taskPanel = await _conn.Rapid.GetTaskPanel();
            var selectedTasks = from item in taskPanel
                                where item.State == RobTaskSelectionState.Selected
                                select item.Name;

            // ToList starts every request now, so Task.WhenAll waits on these same tasks instead
            // of re-enumerating the query and issuing new requests.
            var propTasks = (from t in selectedTasks select new { TaskName = t, PropTask = _conn.Rapid.GetTaskProperties(t) }).ToList();
            await Task.WhenAll(from t in propTasks select t.PropTask);
            var stateTasks = (from grp in propTasks select new { grp.TaskName, StateTask = _conn.Rapid.GetTaskExecutionState(grp.TaskName) }).ToList();
            await Task.WhenAll(from grp in stateTasks select grp.StateTask);

            // Every StateTask has finished here, so Result does not block; with three selected
            // tasks of which two are in state, two names come back.
            return from grp in stateTasks where grp.StateTask.Result == state select grp.TaskName;
        }

        /// <summary>
        /// Static, so handlers apply to starts on every connection. With several handlers attached,
        /// invoking the multicast Func yields only the last handler's Task.
        /// </summary>
        public static event Func<RobControllerConnection, Task<CancelEventArgs>> StartingExecution;

        /// <summary>
        /// Returns false when a StartingExecution handler cancelled the start.
        /// </summary>
        public async Task<bool> Start(RobExecutionMode executionMode, IEnumerable<string> readyTasks) {
            // Defaults to not cancelled, so with no handler, or a handler that throws, the start
            // proceeds.
            var cancel = new CancelEventArgs(false);
            try {
                if (StartingExecution != null) {
                    cancel = await StartingExecution(_conn);
                }
            } catch { }
            // A cancelled start returns before mastership is requested, so nothing on the
            // controller changes.
            if (cancel.Cancel) {
                return false;
            }

            await _conn.Mastership.ExecuteWithResourceAsync(RobMastershipResource.Rapid, async () => {
                foreach (var taskName in readyTasks) {
                    // Fetched outside the try, so a failure here bypasses the symbol-not-found
                    // handling and propagates.
                    var entryPoint = await _conn.Rapid.GetProductionEntryPoint(taskName);
                    try {
                        await _conn.Rapid.SetProgramPointerToRoutine(taskName, entryPoint);
                        // Polls at most six times with 500 ms pauses, about 3 seconds in total. If
                        // the task never reports Stopped, the loop simply ends and the next task
                        // is prepared.
                        for (int i = 0; i < 6; i++) {
                            if (await _conn.Rapid.GetTaskExecutionState(taskName) == RobExecutionState.Stopped) {
                                break;
                            } else {
                                // This is here to handle the case that the controller starts after the
                                // object set pointer returns.
                                await Task.Delay(500);
                            }
                        }
                    } catch (RobApiException exc) {
                        // A missing entry routine is logged and only that task is skipped; the
                        // other tasks are still prepared and execution still starts.
                        if (exc.RobHResult == RobApiHResult.RapidSymbolNotFound) {
                            Logger.AddMessage(new LogMessage(String.Format(Strings.RAPIDSymbolNotFound, entryPoint, taskName),
                                LogMessageSeverity.Error));
                            continue;
                        } else {
                            // Any other controller error aborts the whole start.
                            throw exc;
                        }
                    }
                }

                try {
                    // Regain is off, breakpoint stopping follows StopAtBreakpoints, and the last
                    // flag comes from UseTspStateForAllTasksForStart.
                    await _conn.Rapid.StartExecution(RobRegainMode.NoRegain,
                                                      executionMode,
                                                      -3,
                                                      false,
                                                      StopAtBreakpoints,
                                                      UseTspStateForAllTasksForStart()
                        );
                } catch (RobApiException exc) {
                    /* Silently ignore the error AccInAuto if the user clicks
                    "Start" when some other task than the PERMANENT task is not ready. */                
                    if (exc.RobHResult != RobApiHResult.AccInAuto) {
                        throw exc;
                    } 
                }
            });
            // Also reached when AccInAuto was suppressed, so true does not prove execution began.
            return true;
        }

        /// <summary>
        /// Returns the controller request's task directly rather than awaiting it here.
        /// </summary>
        public Task Stop(bool allSelectedTasks) {
            return _conn.Rapid.StopExecution(RobStopMode.Stop, allSelectedTasks);
        }

        /// <summary>
        /// Uses retained state only. With allSelectedTasks set, any running selected task counts;
        /// otherwise only running motion tasks do. Names match case-insensitively, so a selected
        /// T_ROB1 matches a running t_rob1.
        /// </summary>
        public bool CanStop(bool allSelectedTasks) {

            if (allSelectedTasks) {
                var selectedTasks = from item in _conn.GetRetained().Rapid.TaskPanel 
                                    where item.State == RobTaskSelectionState.Selected 
                                    select item.Name;
                var runningTasks = from tsk in _conn.GetRetained().Rapid.Tasks
                                   where tsk.ExecutionState == RobExecutionState.Running
                                   select tsk.Name;
                return selectedTasks.Intersect(runningTasks, StringComparer.OrdinalIgnoreCase).Any();
            } else {
                var selectedTasks = from item in _conn.GetRetained().Rapid.TaskPanel
                                    where item.State == RobTaskSelectionState.Selected
                                    select item.Name;
                var runningMotionTasks = from tsk in _conn.GetRetained().Rapid.Tasks
                                         where tsk.TaskProperties.Type == RobTaskType.Motion
                                            && tsk.ExecutionState == RobExecutionState.Running
                                         select tsk.Name;
                return selectedTasks.Intersect(runningMotionTasks, StringComparer.OrdinalIgnoreCase).Any();
            }
        }

        /// <summary>
        /// True when any motion task is running, whether or not it is selected.
        /// </summary>
        public bool IsExecuting {
            get {
                return (from tsk in _conn.GetRetained().Rapid.Tasks
                        where tsk.TaskProperties.Type == RobTaskType.Motion
                           && tsk.ExecutionState == RobExecutionState.Running
                        select tsk).Any();
            }
        }

        /// <summary>
        /// In any mode other than Auto this is true; in Auto it rests entirely on
        /// CheckVersion(6,3).
        /// </summary>
        private bool UseTspStateForAllTasksForStart() {
            // Workaround for 6.00-6.02 bug: Only the motion task seems to run with the trusted state.
            // 6.03+: Succeeds without this hack

            return _conn.GetRetained().State.OperatingMode != RobControllerOperatingMode.Auto 
                || _conn.CheckVersion(6,3);
        }

        #endregion

        #region Start, Stop, State

        /// <summary>
        /// Any state other than Running counts as startable, so one selected non-running task is
        /// enough.
        /// </summary>
        public bool CanStart() {
            var selectedTasks = from item in _conn.GetRetained().Rapid.TaskPanel
                                where item.State == RobTaskSelectionState.Selected
                                select item.Name;
            var stoppedTasks = from tsk in _conn.GetRetained().Rapid.Tasks
                               where tsk.ExecutionState != RobExecutionState.Running
                               select tsk.Name;
            return selectedTasks.Intersect(stoppedTasks, StringComparer.OrdinalIgnoreCase).Any();
        }

        #endregion

        #region Breakpoints

        /// <summary>
        /// Loads only once; null means never loaded, which differs from an empty map.
        /// </summary>
        public async Task EnsureBreakpoints() {
            if (_breakpoints == null) {
                await UpdateBreakpoints();
            }
        }

        /// <summary>
        /// With taskName null, or before the first load, every task under /RAPID is reloaded into a
        /// new dictionary that is swapped in whole. Otherwise only the named task is refreshed. A
        /// task whose query fails is left out, and GetTaskBreakpoints then reports it as having
        /// none.
        /// </summary>
        public async Task UpdateBreakpoints(string taskName = null) {
            try {
                if (taskName == null || _breakpoints == null) {
                    var bps = new Dictionary<string, RobPCP[]>(StringComparer.OrdinalIgnoreCase);
                    foreach (var task in await _conn.GetChildren("/RAPID")) {
                        try {
                            bps[task.Name] = await _conn.Rapid.GetAllBreakpoints(task.Name);
                        } catch { }
                    }
                    _breakpoints = bps;
                } else {
                    _breakpoints[taskName] = await _conn.Rapid.GetAllBreakpoints(taskName);
                }
                if (this.BreakpointsChanged != null) {
                    this.BreakpointsChanged(this, EventArgs.Empty);
                }
            } catch (RobApiException exc) {
                // BreakpointsAreNotSupported is tolerated; the map keeps its previous value,
                // possibly null, and BreakpointsChanged is not raised.
                if (exc.RobHResult != RobApiHResult.BreakpointsAreNotSupported) {
                    throw exc;
                }
            }
        }

        /// <summary>
        /// A full load builds this map with case-insensitive task-name keys.
        /// </summary>
        private Dictionary<string, RobPCP[]> _breakpoints = null;

        public event EventHandler BreakpointsChanged;

        /// <summary>
        /// Never returns null: an unloaded map or an unknown task yields an empty array.
        /// </summary>
        public RobPCP[] GetTaskBreakpoints(string taskName) {
            RobPCP[] pcps = null;
            if (_breakpoints != null) {
                _breakpoints.TryGetValue(taskName, out pcps);
            }
            return pcps ?? (new RobPCP[0]);
        }

        public IEnumerable<RobPCP> GetModuleBreakpoints(string taskName, string moduleName) {
            return from pcp in GetTaskBreakpoints(taskName) where string.Equals(pcp.ModuleName, moduleName, StringComparison.OrdinalIgnoreCase) select pcp;
        }

        /// <summary>
        /// Returns the live map itself once it is loaded; before that, a new empty dictionary whose
        /// keys compare case-sensitively.
        /// </summary>
        public IDictionary<string, RobPCP[]> GetAllBreakpoints() {
            return _breakpoints ?? (new Dictionary<string, RobPCP[]>());
        }

        #endregion
    }
}
