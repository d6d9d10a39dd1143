using Torritix.TrustedDevice.Common;
using Torritix.TrustedDevice.Common.Interfaces;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;

namespace Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Data
{
    /// <summary>
    /// Represents a single Indicator of Attack chain data in a format optimized for use by a Security Information and Event Management system.
    /// </summary>
    [DataContract(Name = "SiemIndicatorOfAttackChainData")]
    [Newtonsoft.Json.JsonObject]
    [Serializable]
    public class SiemIndicatorOfAttackChainData
    {
        /// <summary>
        /// Gets or sets the chain's category.
        /// </summary>
        [DataMember]
        [Newtonsoft.Json.JsonProperty("Category")]
        public string Category { get; set; }

        /// <summary>
        /// Gets or sets the chain's name.
        /// </summary>
        [DataMember]
        [Newtonsoft.Json.JsonProperty("ChainName")]
        public string ChainName { get; set; }

        /// <summary>
        /// Gets or sets the chain's current threat level.
        /// </summary>
        [DataMember]
        [Newtonsoft.Json.JsonProperty("TriggerType")]
        public string TriggerType { get; set; }

        /// <summary>
        /// Gets or sets the chain's completion percentage.
        /// </summary>
        [DataMember]
        [Newtonsoft.Json.JsonProperty("Percentage")]
        public int Percentage { get; set; }

        /// <summary>
        /// Gets or sets the last time the chain was evaluated (UTC).
        /// </summary>
        [DataMember]
        [Newtonsoft.Json.JsonProperty("LastUpdated")]
        public DateTime LastUpdated { get; set; }

        /// <summary>
        /// Gets or sets a map of all tasks contributing to the chain and whether or nor they were completed.
        /// </summary>
        [DataMember]
        [Newtonsoft.Json.JsonProperty("ThreatCriteria")]
        public Dictionary<string, bool> ThreatCriteria { get; set; }

        /// <remarks>
        /// Copy contents of the Indicator of Attack data object to preserve the data's current state and shield it from any changes.
        /// </remarks>
        /// <param name="indicatorOfAttackChainData">Indicator of Attack chain data to convert</param>
        public SiemIndicatorOfAttackChainData(IIndicatorOfAttackChainData indicatorOfAttackChainData)
        {
            if (indicatorOfAttackChainData == null)
            {
                throw new ArgumentNullException(nameof(indicatorOfAttackChainData));
            }

            Category = indicatorOfAttackChainData.Category;
            ChainName = indicatorOfAttackChainData.ChainName;
            // The threat state is sent as the enum's name.
            TriggerType = indicatorOfAttackChainData.TriggerType.ToString();
            Percentage = indicatorOfAttackChainData.Percentage;
            LastUpdated = indicatorOfAttackChainData.LastUpdated;
            // A null map stays null instead of becoming empty. Otherwise the entries are copied,
            // so later changes to the source map do not show here.
            ThreatCriteria = indicatorOfAttackChainData.ThreatCriteria == null
                ? null
                : new Dictionary<string, bool>(indicatorOfAttackChainData.ThreatCriteria);
        }

        /// <summary>
        /// Create SIEM integration records from Indicator of Attack data.
        /// </summary>
        /// <param name="data">Raw data</param>
        /// <param name="logHelper">Log helper for tracing. Not null.</param>
        /// <param name="summary">Do not include full details in the returned records</param>
        /// <returns>Prepared records ready for uploading. Might be empty, but never null.</returns>
        public static IEnumerable<SiemIntegrationRecord> ProcessData(object data, ILogHelper logHelper, bool summary = false)
        {
            var records = new List<SiemIntegrationRecord>();

            if (logHelper == null)
            {
                throw new ArgumentNullException(nameof(logHelper));
            }

            if (data == null)
            {
                logHelper.LogTrace("Retrieved empty Indicators of Attack data");
                return records;
            }

            // A single IIoAData carries all chains, and each chain becomes its own record.
            var ioaData = data as IIoAData;
            if (ioaData == null)
            {
                logHelper.LogError($"Retrieved Indicators of Attack of unexpected type {data.GetType()}");
                return records;
            }

            logHelper.LogTrace($"Processing Indicator of Attack data");

            foreach (var indicatorOfAttackChainData in ioaData.ChainData)
            {
                // Clear chains are dropped only in summary mode; full mode sends them with Info
                // severity.
                if (summary && indicatorOfAttackChainData.TriggerType == Common.Enums.ThreatState.Clear)
                {
                    // Skip it since the detailed summary includes everything suspected from the indicators of attack telemetry
                    continue;
                }

                // Only the record timestamp is converted to UTC; the payload's LastUpdated is
                // copied as is.
                var lastUpdated = indicatorOfAttackChainData.LastUpdated.ToUniversalTime();
                var siemIndicatorOfAttackChainData = new SiemIndicatorOfAttackChainData(indicatorOfAttackChainData);

                Enums.SiemIntegrationSeverity severity;
                // SelfHealing maps to Warning and Suspected to Error, while Clear and any other
                // state fall back to Info.
                switch (indicatorOfAttackChainData.TriggerType)
                {
                    case Common.Enums.ThreatState.SelfHealing:
                        severity = Enums.SiemIntegrationSeverity.Warning;
                        break;
                    case Common.Enums.ThreatState.Suspected:
                        severity = Enums.SiemIntegrationSeverity.Error;
                        break;
                    case Common.Enums.ThreatState.Clear:
                    default:
                        severity = Enums.SiemIntegrationSeverity.Info;
                        break;
                }

                var record = new SiemIntegrationRecord()
                {
                    Data = siemIndicatorOfAttackChainData,
                    CorrelationId = indicatorOfAttackChainData.CorrelationId,
                    Timestamp = lastUpdated.ToString(SiemIntegrationRecord.TimestampFormat, CultureInfo.InvariantCulture)
                };

                record.SetSeverity(severity);
                record.SetSource(Enums.SiemIntegrationSource.IndicatorsOfAttack, summary);

                records.Add(record);
            }

            return records;
        }
    }
}
