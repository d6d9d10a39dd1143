/*
 * A data source that can be told new data is available and handed new telemetry.
 */
using Torritix.TrustedDevice.Common.Interfaces;

namespace Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Interfaces
{
    public interface ISiemIntegrationDataSource : IDataSource
    {
        void NotifyDataAvailable();
        void UpdateData(ISiemIntegrationTelemetry data);
    }
}
