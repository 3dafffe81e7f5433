/*
 * Exercises RapidDebugger against connections built by ControllerFixture.Connect. The tests fill
 * each connection with tasks, modules and routine URLs, then ask GetDebugger for the debugger tied
 * to that connection. Each test drives the debugger through Start, Stop, RunUntilStopped,
 * UpdateBreakpoints or the program-pointer follow switches. It then checks the recorded LastStart,
 * the tasks' program pointers, the shared Logger and the debugger's own state queries.
 * RapidDebugger.StartingExecution is a static event, so each handler added here is removed in a
 * finally block.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using DRAVEVIO.Robotics.GenericInterfaces;
using DRAVEVIO.Robotics.RobotStudio;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.RobApi;
using Xunit;

namespace Rapid.Tests
{
    public class DebuggerTests
    {
        /// <summary>
        /// Looks the task up through GetRetained(); Single throws unless exactly one task has this
        /// exact, case-sensitive name.
        /// </summary>
        static RobTask TaskOf(RobControllerConnection conn, string name)
        {
            return conn.GetRetained().Rapid.Tasks.Single(t => t.Name == name);
        }

        /// <summary>
        /// Smallest setup Start can fully succeed on: task T_ROB1 with entry routine main, plus a
        /// routine URL for main so the entry point resolves. The caller owns the returned
        /// connection and disposes it.
        /// </summary>
        static RobControllerConnection OneTask()
        {
            var conn = ControllerFixture.Connect();
            conn.AddTask("T_ROB1", true, true, "main");
            conn.AddProc("/RAPID/T_ROB1/M/main");
            return conn;
        }

        [Fact]
        public async Task Start_SetsEntryPointers_SkipsMissingRoutine_AndStops()
        {
            using var conn = ControllerFixture.Connect();
            conn.AddTask("T_ROB1", true, true, "main");
            // T_BG names an entry routine that no AddProc call registers, which produces the
            // logged error checked below.
            conn.AddTask("T_BG", false, true, "nowhere");
            // T_OFF, created with both flags false, is left out of the stopped-task selection
            // below even though its routine exists.
            conn.AddTask("T_OFF", false, false, "main");
            conn.AddModule("T_ROB1", "MainModule", "MODULE MainModule\nPROC main()\nENDPROC\nENDMODULE\n", RobModuleAttributes.None);
            conn.AddProc("/RAPID/T_ROB1/MainModule/main");
            conn.AddProc("/RAPID/T_OFF/M/main");
            // Logger is shared, so it is emptied here for Assert.Single to see only what this
            // Start logs.
            Logger.Clear();

            var dbg = RapidDebugger.GetDebugger(conn);
            // One debugger per connection: asking again for the same connection gives the same
            // instance.
            Assert.Same(dbg, RapidDebugger.GetDebugger(conn));
            Assert.True(dbg.CanStart());
            Assert.False(dbg.CanStop(true));
            Assert.False(dbg.IsExecuting);

            // The selection keeps task order, T_ROB1 then T_BG, and leaves out T_OFF.
            var ready = (await dbg.GetSelectedTasks(RobExecutionState.Stopped)).ToArray();
            Assert.Equal(new[] { "T_ROB1", "T_BG" }, ready);
            await dbg.Start(RobExecutionMode.Continuous, ready);

            // Only T_ROB1 gets its pointer on main. T_BG keeps a null pointer because its routine
            // is missing, and T_OFF was never passed in.
            Assert.Equal("main", TaskOf(conn, "T_ROB1").ProgramPointer);
            Assert.Null(TaskOf(conn, "T_BG").ProgramPointer);
            Assert.Null(TaskOf(conn, "T_OFF").ProgramPointer);
            // The missing routine is reported as one error naming both routine and task, yet the
            // start still goes on, as LastStart shows.
            var msg = Assert.Single(Logger.Messages);
            Assert.Equal(LogMessageSeverity.Error, msg.Severity);
            Assert.Contains("nowhere", msg.Text);
            Assert.Contains("T_BG", msg.Text);
            Assert.NotNull(conn.Rapid.LastStart);
            // StopAtBreakpoints was not set here, so the start carries true; the theory below
            // turns it off.
            Assert.True(conn.Rapid.LastStart.Value.StopAtBreakpoints);
            Assert.True(dbg.IsExecuting);
            Assert.True(dbg.CanStop(false));
            Assert.False(dbg.CanStart());
            Assert.Equal(ready, await dbg.GetSelectedTasks(RobExecutionState.Running));

            await dbg.Stop(true);
            Assert.False(dbg.IsExecuting);
            Assert.True(dbg.CanStart());
        }

        [Fact]
        public async Task Start_CancelledByStartingExecution_AndItsErrorPaths()
        {
            using var conn = OneTask();
            var dbg = RapidDebugger.GetDebugger(conn);

            // Cancels only for this connection: CancelEventArgs(bool) sets Cancel, so any other
            // connection reaching this static handler gets Cancel false.
            Func<RobControllerConnection, Task<CancelEventArgs>> cancel = c => Task.FromResult(new CancelEventArgs(c == conn));
            RapidDebugger.StartingExecution += cancel;
            try
            {
                // A cancelled Start returns false before anything reaches the controller: there is
                // no LastStart and no program pointer on T_ROB1.
                Assert.False(await dbg.Start(RobExecutionMode.Continuous, new[] { "T_ROB1" }));
                Assert.Null(conn.Rapid.LastStart);
                Assert.Null(TaskOf(conn, "T_ROB1").ProgramPointer);
                // RunUntilStopped must still finish when its start is cancelled; the 5 s delay
                // only bounds the wait, and Assert.Same fails if the delay wins.
                Task run = dbg.RunUntilStopped(RobExecutionMode.Continuous, new[] { "T_ROB1" });
                Assert.Same(run, await Task.WhenAny(run, Task.Delay(5000)));
            }
            finally
            {
                // Removed in finally so a failing assertion cannot leave the static handler
                // attached.
                RapidDebugger.StartingExecution -= cancel;
            }

            // A handler that throws does not block the start: LastStart is still recorded
            // afterwards.
            Func<RobControllerConnection, Task<CancelEventArgs>> broken = c => throw new InvalidOperationException();
            RapidDebugger.StartingExecution += broken;
            try
            {
                await dbg.Start(RobExecutionMode.Continuous, new[] { "T_ROB1" });
                Assert.NotNull(conn.Rapid.LastStart);
            }
            finally
            {
                RapidDebugger.StartingExecution -= broken;
            }

            // AccInAuto from the start is ignored, other errors are not.
            using var conn2 = OneTask();
            dbg = RapidDebugger.GetDebugger(conn2);
            // The next StartExecution call fails with AccInAuto, and Start still completes without
            // throwing.
            conn2.FailNext("StartExecution", RobApiHResult.AccInAuto);
            await dbg.Start(RobExecutionMode.Continuous, new[] { "T_ROB1" });
            conn2.FailNext("StartExecution", RobApiHResult.InvalidArgument);
            // Any other code comes out as a RobApiException carrying the same RobHResult.
            var ex = await Assert.ThrowsAsync<RobApiException>(() => dbg.Start(RobExecutionMode.Continuous, new[] { "T_ROB1" }));
            Assert.Equal(RobApiHResult.InvalidArgument, ex.RobHResult);
            // A failure while setting the program pointer throws as well. None of the three failed
            // Starts on conn2 recorded a start, so LastStart stays null.
            conn2.FailNext("SetProgramPointerToRoutine", RobApiHResult.InvalidArgument);
            await Assert.ThrowsAsync<RobApiException>(() => dbg.Start(RobExecutionMode.Continuous, new[] { "T_ROB1" }));
            Assert.Null(conn2.Rapid.LastStart);
        }

        /// <summary>
        /// Rows: 6.2 in Auto gives UseTspForAllTasks false, while 6.3 in Auto and 6.2 in Manual
        /// give true.
        /// </summary>
        [Theory]
        [InlineData(6, 2, RobControllerOperatingMode.Auto, false)]
        [InlineData(6, 3, RobControllerOperatingMode.Auto, true)]
        [InlineData(6, 2, RobControllerOperatingMode.Manual, true)]
        public async Task Start_PassesTspStateAndBreakpointFlag(int major, int minor, RobControllerOperatingMode mode, bool tsp)
        {
            using var conn = ControllerFixture.Connect(major, minor);
            conn.OperatingMode = mode;
            conn.AddTask("T_ROB1", true, true, "main");
            var dbg = RapidDebugger.GetDebugger(conn);
            // Set before Start so the flag handed to the controller is false.
            dbg.StopAtBreakpoints = false;

            // Even an empty task list records a start, so LastStart has a value to read.
            await dbg.Start(RobExecutionMode.Continuous, new string[0]);
            Assert.Equal(tsp, conn.Rapid.LastStart.Value.UseTspForAllTasks);
            Assert.False(conn.Rapid.LastStart.Value.StopAtBreakpoints);
        }

        [Fact]
        public async Task RunUntilStopped_CompletesOnlyWhenTheControllerStops()
        {
            using var conn = OneTask();
            var dbg = RapidDebugger.GetDebugger(conn);

            // Two rounds show the debugger can be run again after a stop.
            for (int i = 0; i < 2; i++)
            {
                Task run = dbg.RunUntilStopped(RobExecutionMode.Continuous, new[] { "T_ROB1" });
                // After 50 ms the run is still pending and executing; only Stop(false) lets it
                // finish within the 5 s bound.
                await Task.Delay(50);
                Assert.False(run.IsCompleted);
                Assert.True(dbg.IsExecuting);
                await dbg.Stop(false);
                Assert.Same(run, await Task.WhenAny(run, Task.Delay(5000)));
            }
        }

        [Fact]
        public async Task CanStopAndIsExecuting_WithOnlyANormalTaskRunning()
        {
            using var conn = ControllerFixture.Connect();
            conn.AddTask("T_ROB1", true, false, "main");
            conn.AddTask("T_BG", false, true, "bg");
            conn.AddProc("/RAPID/T_BG/M/bg");
            var dbg = RapidDebugger.GetDebugger(conn);

            await dbg.Start(RobExecutionMode.Continuous, new[] { "T_BG" });
            // With only T_BG running, CanStop(true) is true but CanStop(false) and IsExecuting
            // stay false, so the argument decides whether such a task counts.
            Assert.True(dbg.CanStop(true));
            Assert.False(dbg.CanStop(false));
            Assert.False(dbg.IsExecuting);
        }

        [Fact]
        public async Task BreakpointCache_LoadsPerTaskAndModule_AndKeepsItWhenUnsupported()
        {
            using var conn = ControllerFixture.Connect();
            conn.AddTask("T_ROB1", true, true, "main");
            conn.AddTask("T_ROB2", true, true, "main");
            conn.AddModule("T_ROB1", "A", "MODULE A\nENDMODULE\n", RobModuleAttributes.None);
            conn.AddModule("T_ROB1", "B", "MODULE B\nENDMODULE\n", RobModuleAttributes.None);
            conn.AddModule("T_ROB2", "C", "MODULE C\nENDMODULE\n", RobModuleAttributes.None);
            // Breakpoints are set on the controller before the debugger exists; its cache stays
            // empty until UpdateBreakpoints runs.
            await conn.Rapid.SetBreakpoint("T_ROB1", "A", new RobPos(1, 0));
            await conn.Rapid.SetBreakpoint("T_ROB1", "B", new RobPos(2, 0));
            await conn.Rapid.SetBreakpoint("T_ROB2", "C", new RobPos(1, 0));
            var dbg = RapidDebugger.GetDebugger(conn);
            int changed = 0;
            dbg.BreakpointsChanged += (s, e) => changed++;

            Assert.Empty(dbg.GetTaskBreakpoints("T_ROB1"));
            Assert.Empty(dbg.GetAllBreakpoints());

            // A full update raises BreakpointsChanged once for all tasks together.
            await dbg.UpdateBreakpoints();
            Assert.Equal(1, changed);
            Assert.Equal(2, dbg.GetTaskBreakpoints("t_rob1").Length);
            Assert.Equal(2, dbg.GetModuleBreakpoints("T_ROB1", "b").Single().Range.StartPos.Line);
            Assert.Equal(new[] { "T_ROB1", "T_ROB2" }, dbg.GetAllBreakpoints().Keys.OrderBy(k => k));
            // An unknown task gives an empty array rather than an exception.
            Assert.Empty(dbg.GetTaskBreakpoints("T_NONE"));

            await conn.Rapid.SetBreakpoint("T_ROB2", "C", new RobPos(2, 0));
            // Updating one task raises the event once more, refreshes T_ROB2 to two breakpoints
            // and leaves T_ROB1's two untouched.
            await dbg.UpdateBreakpoints("T_ROB2");
            Assert.Equal(2, changed);
            Assert.Equal(2, dbg.GetModuleBreakpoints("T_ROB2", "C").Count());
            Assert.Equal(2, dbg.GetTaskBreakpoints("T_ROB1").Length);

            // When breakpoints are reported unsupported, the update neither raises the event nor
            // clears the cached entries.
            conn.BreakpointsSupported = false;
            await dbg.UpdateBreakpoints("T_ROB2");
            Assert.Equal(2, changed);
            Assert.Equal(2, dbg.GetTaskBreakpoints("T_ROB2").Length);
        }

        [Fact]
        public void FollowProgramPointer_PerTask_NeverOnLowBandwidth_ResetWithConnection()
        {
            // No using here: the connection is disposed midway and used again, and the finally
            // block disposes it a second time.
            var conn = ControllerFixture.Connect();
            try
            {
                var dbg = RapidDebugger.GetDebugger(conn);
                // Following is on by default for any task name.
                Assert.True(dbg.IsProgramPointerFollowed("T_ROB1"));
                dbg.FollowProgramPointer("T_ROB1", false);
                // Repeating the same setting changes nothing further, and only T_ROB1 is affected;
                // T_ROB2 keeps the default.
                dbg.FollowProgramPointer("T_ROB1", false);
                Assert.False(dbg.IsProgramPointerFollowed("T_ROB1"));
                Assert.True(dbg.IsProgramPointerFollowed("T_ROB2"));
                dbg.FollowProgramPointer("T_ROB1", true);
                Assert.True(dbg.IsProgramPointerFollowed("T_ROB1"));

                dbg.FollowProgramPointer("T_ROB1", false);
                // Disposing the connection drops its debugger: the next GetDebugger makes a new
                // one, with T_ROB1 back to followed.
                conn.Dispose();
                var fresh = RapidDebugger.GetDebugger(conn);
                Assert.NotSame(dbg, fresh);
                Assert.True(fresh.IsProgramPointerFollowed("T_ROB1"));

                // Low bandwidth turns following off even for a task never switched off, and it
                // affects a debugger made earlier, so it is read at query time.
                conn.LowBandwidthConnection = true;
                Assert.False(fresh.IsProgramPointerFollowed("T_ROB2"));
            }
            finally
            {
                conn.Dispose();
            }
        }
    }
}
