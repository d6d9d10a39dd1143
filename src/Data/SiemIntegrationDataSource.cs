using Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Interfaces;
using Torritix.TrustedDevice.Common;
using Torritix.TrustedDevice.Common.DataAggregator;
using Torritix.TrustedDevice.Common.Interfaces;
using Newtonsoft.Json;
using System;
using System.Threading;

namespace Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Data
{
    /// <summary>
    /// Represents SIEM Integration Telemetry in Torritix Client Integration Hub.
    /// </summary>
    public class SiemIntegrationDataSource : DataSource, ISiemIntegrationDataSource
    {
        /// <summary>
        /// Initializes a new instance of the DataSource class.
        /// </summary>
        /// <param name="logHelper">Log helper for debugging/tracing</param>
        public SiemIntegrationDataSource(ILogHelper logHelper)
            : base("SIEM Integration Data Source", new Guid("08395498-F4E1-456F-B435-8E28F7038234"), DataSourceType.Telemetry, logHelper)
        {
            AddDataType(new VelaDataType());
        }

        //--------------------------------------------------------------------
        // DataSource overrides
        //--------------------------------------------------------------------

        /// <summary>
        /// Get the SIEM Integration Telemetry.
        /// </summary>
        /// <param name="filter"></param>
        /// <param name="cancellationToken">Cancellation token (provided by base class implementation)</param>
        /// <param name="applyDataFilter">Whether to return raw data or apply a filter. True by default</param>
        /// <returns>SIEM Integration Telemetry</returns>
        public override object GetData(IDataFilter filter, CancellationToken? cancellationToken = null, bool applyDataFilter = true)
        {
            if (filter == null)
            {
                throw new ArgumentNullException(nameof(filter));
            }

            // Nothing has been passed to UpdateData yet, so every consumer gets null.
            if (_data == null)
            {
                LogHelper.LogInfo($"No {_dataDescription} is available "
                    + $"[Consumer={filter.DataConsumerId}]");
                return null;
            }

            // With filtering off, the waterline is neither checked nor advanced, so the same data
            // can be returned on every call.
            if (applyDataFilter)
            {
                // An empty or unparsable Location gives a mark of 0, so any data with a
                // non-negative timestamp counts as new.
                var siemIntegrationDataFilter = ProcessDataFilter(filter);

                // Compare the data timestamp against the waterline to determine if there is new data to transmit
                if (siemIntegrationDataFilter.EpochHighWaterMark > _data.EpochTimestamp)
                {
                    // The mark is inclusive. With a mark of 1000, data stamped 999 is withheld and
                    // data stamped 1000 is sent.
                    return null;
                }

                // Raise the waterline for all data available as of this transaction
                siemIntegrationDataFilter.EpochHighWaterMark = _data.EpochTimestamp + 1;
                // The raised mark travels back to the consumer in Location, so a repeat request
                // against the same data returns null. For example, data stamped 1000 leaves a mark
                // of 1001.
                filter.Location = JsonConvert.SerializeObject(siemIntegrationDataFilter);
            }

            LogHelper.LogInfo($"Transmitting {_dataDescription} to the consumed data source "
                + $"[Consumer={filter.DataConsumerId}]");

            return _data;
        }

        //--------------------------------------------------------------------
        // ISiemIntegrationDataSource implementation
        //--------------------------------------------------------------------

        /// <summary>
        /// Notify that data is available
        /// </summary>
        public void NotifyDataAvailable()
        {
            NotifyDataAvailable(_dataDescription);
        }

        /// <summary>
        /// Update baseline for SIEM Integration Telemetry
        /// </summary>
        /// <param name="data">SIEM Integration Telemetry</param>
        public void UpdateData(ISiemIntegrationTelemetry data)
        {
            // When filtering is applied, data reaches a consumer only if its EpochTimestamp is at
            // least the mark that consumer holds, so a replacement needs a newer timestamp to be
            // delivered.
            _data = data;
        }

        //--------------------------------------------------------------------
        // Private - Resources
        //--------------------------------------------------------------------

        private ISiemIntegrationTelemetry _data;

        //--------------------------------------------------------------------
        // Private - Constants
        //--------------------------------------------------------------------

        private const string _dataDescription = "SIEM Integration Telemetry";

        //--------------------------------------------------------------------
        // Private - Methods
        //--------------------------------------------------------------------

        /// <summary>
        /// Extract cut off date from the filter, which is relevant for subsequent requests after previously processed data.
        /// </summary>
        /// <param name="filter">optional filter with a cut off date after which to return data</param>
        private SiemIntegrationDataFilter ProcessDataFilter(IDataFilter filter)
        {
            SiemIntegrationDataFilter cutOffDateForData = null;

            if (string.IsNullOrWhiteSpace(filter.Location))
            {
                LogHelper.LogTrace($"Collect current {_dataDescription}");
            }
            else
            {
                try
                {
                    cutOffDateForData = JsonConvert.DeserializeObject<SiemIntegrationDataFilter>(filter.Location);
                    // A Location holding the JSON literal null deserializes to null. The
                    // dereference here then throws and ends in the catch below.
                    LogHelper.LogTrace($"Collecting current {_dataDescription} after {cutOffDateForData.EpochHighWaterMark}");
                }
                catch (Exception)
                {
                    // Any parse failure is logged and swallowed, and the default filter is
                    // returned instead.
                    LogHelper.LogError($"Failed to parse SIEM Integration Telemetry cutoff date ({filter.Location})");
                }
            }

            return cutOffDateForData ?? new SiemIntegrationDataFilter();
        }
    }
}
