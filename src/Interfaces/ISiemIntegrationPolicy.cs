/*
 * The top-level policy: startup delay and refresh interval in minutes, the per-repository
 * policies, and a method that writes these values through a log helper.
 */
using System.Collections.Generic;
using Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Policy;
using Torritix.TrustedDevice.Common;

namespace Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Interfaces
{
    public interface ISiemIntegrationPolicy
    {
        int DelayedStartupInMinutes { get; }
        int RefreshIntervalInMinutes { get; }
        List<SiemIntegrationRepositoryPolicy> Repositories { get; }

        void LogPolicyValues(ILogHelper logHelper);
    }
}
