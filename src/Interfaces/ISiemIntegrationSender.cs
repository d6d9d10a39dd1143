/*
 * The upload side used by repositories: it builds a REST provider from a repository policy,
 * uploads each payload with that policy and provider, and re-registers on request.
 */
using Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Data;
using Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Policy;

namespace Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Interfaces
{
    public interface ISiemIntegrationSender
    {
        ISiemIntegrationRestProvider BuildRestProvider(SiemIntegrationRepositoryPolicy policy);
        SiemIntegrationUploadResult UploadData(ISiemIntegrationDataPayload dataPayload, SiemIntegrationRepositoryPolicy policy, ISiemIntegrationRestProvider restProvider);
        void Reregister(SiemIntegrationRepositoryPolicy policy);
    }
}
