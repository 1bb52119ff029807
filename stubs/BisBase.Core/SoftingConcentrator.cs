// Stand-in for BisBase.Core's SoftingConcentrator: the OPC DA servers that run
// through the Softing concentrator are the GUIDs the host puts in the list.
using System;
using System.Collections.Generic;

namespace BisBase.Core.OPCDeclares
{
    public static class SoftingConcentrator
    {
        public static List<Guid> ConcentratorDaServers { get; } = new List<Guid>();

        public static bool IsDaGuidWithConcentrator(Guid guid)
        {
            return ConcentratorDaServers.Contains(guid);
        }
    }
}
