/*
 * One upload destination, identified by a name and a Guid, that is initialized (optionally
 * re-registering), stopped, given new policy, and sent single events or digest lists; SendDigest
 * returns the payload it sent.
 */
using System;
using System.Collections.Generic;
using Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Data;
using Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Policy;

namespace Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Interfaces
{
    public interface ISiemIntegrationRepository
    {
        string Name { get; }
        Guid Id { get; }

        void Initialize(bool reregister);
        void Stop();
        void UpdatePolicy(SiemIntegrationRepositoryPolicy policy);
        void SendEvent(SiemIntegrationRecord record);
        SiemIntegrationDataPayload SendDigest(List<SiemIntegrationRecord> records);
    }
}
