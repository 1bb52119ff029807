/*
 * Drives the counter wrappers against the in-memory stub counters. Each counter test lays a
 * counter block out in stack memory, registers a counter object under the block's instance id,
 * calls the Module1 functions and reads the object's properties back. One test covers the logger's
 * delegates and one covers how failing calls are logged. The global switch and the counter flag at
 * +8 must both be on for anything to be counted.
 */
using System.Collections.Generic;
using Bis.Core;
using BisPerformanceCounters.Common;
using BisPerformanceCounters.Server;
using BisPerformanceCountersWrapper;
using Xunit;

// The logger and the counters share static state: xunit.runner.json runs the tests one at a time.
public unsafe class CounterTests
{
    /// <summary>
    /// Writes what the counter calls read: the instance id at +4, counter flag 1 at +8 and a name
    /// string "Counter N" at +12. Other bytes are left as stackalloc gives them.
    /// </summary>
    private static byte* LayOut(byte* counter, int instanceId)
    {
        *(int*)(counter + 4) = instanceId;
        counter[8] = 1;
        Module1.ConstructWString((std.wstring*)(counter + 12));
        Module1.ToWString("Counter " + instanceId, (std.wstring*)(counter + 12));
        return counter;
    }

    [Fact]
    public void UnregisterLoggerClearsOnlyWhatThisModuleRegistered()
    {
        List<string> errors = new List<string>();
        BisLogger.Instance.AddDelegate(errors.Add);
        Module1.loggerRegistered = 0;
        // With loggerRegistered at 0 the delegates stay, so "kept 1" is recorded.
        Module1.UnregisterLogger();
        BisLogger.Instance.WriteError("kept {0}", 1);
        Module1.loggerRegistered = 1;
        // At 1, every delegate is cleared, the test's own included, so "cleared" never arrives;
        // the flag then drops back to 0.
        Module1.UnregisterLogger();
        BisLogger.Instance.WriteError("cleared", new object[0]);
        Assert.Equal(new[] { "kept 1" }, errors);
        Assert.Equal(0, Module1.loggerRegistered);
    }

    [Fact]
    public void SystemCallsChangeTheirCounters()
    {
        BisCountersSystem counters = new BisCountersSystem();
        PerformanceCountersContainer.Register(11, counters);
        CommonSettings.PerformaceCountersEnabled = true;
        byte* buffer = stackalloc byte[sizeof(CBisSystem)];
        CBisSystem* system = (CBisSystem*)LayOut(buffer, 11);
        Module1.SystemNewParaServerRequests(system);
        Module1.SystemAddParaServerClient(system);
        Module1.SystemAddParaServerClient(system);
        Module1.SystemRemoveParaServerClient(system);
        Module1.SystemNewOpcInput(system);
        Module1.SystemNewBisCommand(system);
        Module1.SystemAddConnectionsError(system);
        Module1.SystemAddConnectionsError(system);
        Module1.SystemRemoveConnectionsError(system);
        Module1.SystemIncrementSmInputQueueSize(system);
        Module1.SystemIncrementSmInputQueueSize(system);
        Module1.SystemDecrementSmInputQueueSize(system);
        Module1.SystemNewSmInput(system);
        Module1.SystemNewSmOutput(system);
        Module1.SystemIncrementSmTimer(system);
        Module1.SystemIncrementSmTimer(system);
        Module1.SystemDecrementSmTimer(system);
        Module1.SystemSetParaServerDuration(system, 40);
        Module1.SystemSetOpenedJobsQueueSize(system, 3);
        Module1.SystemSetConnectedClients(system, 5);
        Module1.SystemSetMessagePoolSize(system, 17);
        Module1.SystemSetOfflineEventsQueueSize(system, 6);
        Module1.SystemSetSmOutputQueueSize(system, 8);
        Module1.SystemSetSmJobDuration(system, 9);
        int messagePoolSize = 0;
        // The message pool size is checked through the getter, which writes into an int, so it is
        // left out of the array below.
        Module1.SystemGetMessagePoolSize(system, &messagePoolSize);
        Assert.Equal(17, messagePoolSize);
        // Each pair of increments followed by one decrement nets 1; for ParaServerClients that is
        // 1 + 1 - 1.
        Assert.Equal(new long[] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 40, 3, 5, 6, 8, 9 }, new[] { counters.ParaServerRequests, counters.ParaServerClients, counters.OPCInputs, counters.BISCommands, counters.ConnectionsErrors, counters.SmInputQueueSize, counters.SmInputs, counters.SmOutputs, counters.SmTimer, counters.ParaServerDuration, counters.OpenedJobsQueueSize, counters.ConnectedClients, counters.OfflineEventsQueueSize, counters.SmOutputQueueSize, counters.SmJobDuration });
        Module1.SystemClearSmInputQueueSize(system);
        Module1.SystemClearSmOutputQueueSize(system);
        Assert.Equal((0, 0), (counters.SmInputQueueSize, counters.SmOutputQueueSize));

        Module1.DestroyBisSystem(system);
        // Offset 32 is the name string's capacity (+12 plus +20); a value of 7 means destroy left
        // it as an empty inline string.
        Assert.Equal(7, *(int*)((nint)system + 32));
        Assert.Equal("", WideStringTests.Read(Module1.GetCounterName((CBisPerformanceCounter*)system)));
    }

    [Fact]
    public void ConnectionCallsChangeTheirCounters()
    {
        BisCountersConnections counters = new BisCountersConnections();
        PerformanceCountersContainer.Register(12, counters);
        CommonSettings.PerformaceCountersEnabled = true;
        byte* buffer = stackalloc byte[sizeof(CBisConnections)];
        CBisConnections* connections = (CBisConnections*)LayOut(buffer, 12);
        Module1.ConnectionsNewOpcInput(connections);
        Module1.ConnectionsNewBisCommand(connections);
        Module1.ConnectionsSetJobsQueueSize(connections, 4);
        Assert.Equal((1, 1, 4), (counters.OPCInputs, counters.BISCommands, counters.JobsQueueSize));
        Module1.DestroyBisConnections(connections);
    }

    [Fact]
    public void NothingIsCountedWithTheCounterFlagOrTheSwitchOff()
    {
        BisCountersConnections counters = new BisCountersConnections();
        PerformanceCountersContainer.Register(13, counters);
        byte* buffer = stackalloc byte[sizeof(CBisConnections)];
        CBisConnections* connections = (CBisConnections*)LayOut(buffer, 13);
        CommonSettings.PerformaceCountersEnabled = false;
        Module1.ConnectionsNewBisCommand(connections);
        CommonSettings.PerformaceCountersEnabled = true;
        *(byte*)((nint)connections + 8) = 0;
        // This call has the switch on but the counter flag at +8 cleared, and the one before had
        // the switch off; neither counts.
        Module1.ConnectionsNewBisCommand(connections);
        Assert.Equal(0, counters.BISCommands);
        Module1.DestroyBisConnections(connections);
    }

    [Fact]
    public void FailingCallLogsOnceUntilACallSucceeds()
    {
        List<string> errors = new List<string>();
        BisLogger.Instance.AddDelegate(errors.Add);
        CommonSettings.PerformaceCountersEnabled = true;
        byte* buffer = stackalloc byte[sizeof(CBisSystem)];
        CBisSystem* system = (CBisSystem*)LayOut(buffer, 14);
        // Instance 14 is not registered yet, so both calls fail, and only the first failure is
        // logged.
        Module1.SystemNewBisCommand(system);
        Module1.SystemNewBisCommand(system);
        Assert.Single(errors);
        // The message names the class and method, then the exception; the missing id shows up as a
        // KeyNotFoundException.
        Assert.StartsWith("CBisSystem::NewBISCommand: Exception:System.Collections.Generic.KeyNotFoundException", errors[0]);
        PerformanceCountersContainer.Register(14, new BisCountersSystem());
        // Registering a system counter makes this call succeed, which lets the next failure be
        // logged again.
        Module1.SystemNewBisCommand(system);
        PerformanceCountersContainer.Register(14, new BisCountersConnections());
        // A connections object under the same id makes the call fail again, and this failure is
        // logged as the second error.
        Module1.SystemNewBisCommand(system);
        Assert.Equal(2, errors.Count);
        // The logger is a static singleton, so the test's delegate is removed before the test
        // ends.
        BisLogger.Instance.ClearDelegates();
        Module1.DestroyBisSystem(system);
    }
}
