/*
 * The shape of one upload: the sending endpoint's identity details plus the records sent with
 * them.
 */
using System.Collections.Generic;
using Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Data;

namespace Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Interfaces
{
    public interface ISiemIntegrationDataPayload
    {
        SiemIntegrationEndpoint Endpoint { get; }
        List<SiemIntegrationRecord> Records { get; }
    }
}
