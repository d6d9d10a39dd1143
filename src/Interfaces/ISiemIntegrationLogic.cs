/*
 * The disposable core of the integration, which is started and stopped, given policy updates, and
 * asked to report telemetry or a list of digest payloads.
 */
using System;
using System.Collections.Generic;

namespace Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Interfaces
{
    public interface ISiemIntegrationLogic : IDisposable
    {
        void InitializeCore();
        void StopCore();
        List<ISiemIntegrationDataPayload> ReportSiemDigests();
        void ReportSiemTelemetry();
        void UpdatePolicy(ISiemIntegrationPolicy siemIntegrationPolicy);
    }
}
