/*
 * A hub that takes single records through PublishEvent and hands out the current digest records
 * when a repository asks.
 */
using System.Collections.Generic;
using Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Data;

namespace Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Interfaces
{
    public interface ISiemIntegrationManager
    {
        void PublishEvent(SiemIntegrationRecord record);
        List<SiemIntegrationRecord> GetDigestRecords();
    }
}
