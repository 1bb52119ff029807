// Stand-in for BisPerformanceCounters, the BIS server's Windows performance
// counters: the counts and values live in memory, in counter objects that the
// host registers in the container under an instance id.
using System.Collections.Generic;

namespace BisPerformanceCounters.Common
{
    public static class CommonSettings
    {
        public static bool PerformaceCountersEnabled { get; set; }
    }

    public static class PerformanceCountersContainer
    {
        private static readonly Dictionary<int, object> instances = new Dictionary<int, object>();

        public static void Register(int instanceId, object counters)
        {
            instances[instanceId] = counters;
        }

        public static object GetInstance(int instanceId)
        {
            return instances[instanceId];
        }
    }
}

namespace BisPerformanceCounters.Server
{
    public class BisCountersSystem
    {
        public long ParaServerRequests { get; private set; }
        public long ParaServerClients { get; private set; }
        public long OPCInputs { get; private set; }
        public long BISCommands { get; private set; }
        public long ConnectionsErrors { get; private set; }
        public long SmInputQueueSize { get; private set; }
        public long SmInputs { get; private set; }
        public long SmOutputs { get; private set; }
        public long SmTimer { get; private set; }
        public long ParaServerDuration { get; set; }
        public long OpenedJobsQueueSize { get; set; }
        public long ConnectedClients { get; set; }
        public long MessagePoolSize { get; set; }
        public long OfflineEventsQueueSize { get; set; }
        public long SmOutputQueueSize { get; set; }
        public long SmJobDuration { get; set; }

        public void NewParaServerRequests() => ParaServerRequests++;
        public void AddParaServerClient() => ParaServerClients++;
        public void RemoveParaServerClient() => ParaServerClients--;
        public void NewOPCInput() => OPCInputs++;
        public void NewBISCommand() => BISCommands++;
        public void AddConnectionsError() => ConnectionsErrors++;
        public void RemoveConnectionsError() => ConnectionsErrors--;
        public void IncrementSmInputQueueSize() => SmInputQueueSize++;
        public void DecrementSmInputQueueSize() => SmInputQueueSize--;
        public void ClearSmInputQueueSize() => SmInputQueueSize = 0;
        public void ClearSmOutputQueueSize() => SmOutputQueueSize = 0;
        public void NewSmInput() => SmInputs++;
        public void NewSmOutput() => SmOutputs++;
        public void IncrementSmTimer() => SmTimer++;
        public void DecrementSmTimer() => SmTimer--;
    }

    public class BisCountersConnections
    {
        public long OPCInputs { get; private set; }
        public long BISCommands { get; private set; }
        public long JobsQueueSize { get; set; }

        public void NewOPCInput() => OPCInputs++;
        public void NewBISCommand() => BISCommands++;
    }
}
