using Torritix.TrustedDevice.Common;
using Torritix.TrustedDevice.Common.Enums;
using Torritix.TrustedDevice.Common.Interfaces;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;

namespace Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Data
{
    /// <summary>
    /// Represents a single Security Score Assessment Event in a format optimized for use by a Security Information and Event Management system.
    /// </summary>
    [DataContract(Name = "SiemSecurityScoreData")]
    [Newtonsoft.Json.JsonObject]
    [Serializable]
    public class SiemSecurityScoreData
    {
        /// <summary>
        /// Gets or sets the security score event type.
        /// </summary>
        [DataMember(Name = "eventType")]
        [Newtonsoft.Json.JsonProperty("eventType")]
        public string EventType { get; set; }

        /// <summary>
        /// Gets or sets the security score measurements.
        /// </summary>
        [DataMember(Name = "measurements")]
        [Newtonsoft.Json.JsonProperty("measurements")]
        public ISecurityScoreMeasurements Measurements { get; set; }

        /// <summary>
        /// Gets or sets the overall score.
        /// </summary>
        [DataMember(Name = "score")]
        [Newtonsoft.Json.JsonProperty("score")]
        public int? Score { get; set; }

        /// <summary>
        /// Gets or sets the unix version of the timestamp the measurements were last updated.
        /// </summary>
        [DataMember(Name = "timestamp")]
        [Newtonsoft.Json.JsonProperty("timestamp")]
        public long EpochTimestamp { get; set; }

        /// <summary>
        /// Gets or sets a generated GUID in the Security Score registry entry which provides the ability  to call back and
        /// get additional information or tie a systems analytic system output to the entry.
        /// </summary>
        [DataMember(Name = "correlationId")]
        [Newtonsoft.Json.JsonProperty("correlationId")]
        public string CorrelationId { get; set; }

        /// <remarks>
        /// Copy contents of the Security Score assessment to preserve the data's current state and shield it from any changes.
        /// </remarks>
        /// <param name="securityScoreAssessmentCalculator">Security Score assessment to convert</param>
        public SiemSecurityScoreData(ISecurityScoreAssessmentCalculator securityScoreAssessmentCalculator)
        {
            if (securityScoreAssessmentCalculator == null)
            {
                throw new ArgumentNullException(nameof(securityScoreAssessmentCalculator));
            }

            EventType = securityScoreAssessmentCalculator.EventType;
            Measurements = securityScoreAssessmentCalculator.EventPayload.Measurements;
            Score = securityScoreAssessmentCalculator.EventPayload.Score;
            EpochTimestamp = securityScoreAssessmentCalculator.EventPayload.EpochTimestamp;
            CorrelationId = securityScoreAssessmentCalculator.EventPayload.CorrelationId;
        }

        /// <summary>
        /// Create SIEM integration records from Security Score data.
        /// </summary>
        /// <param name="data">Raw data</param>
        /// <param name="logHelper">Log helper for tracing. Not null.</param>
        /// <param name="summary">Do not include full details in the returned records</param>
        /// <returns>Prepared records ready for uploading. Might be empty, but never null.</returns>
        public static IEnumerable<SiemIntegrationRecord> ProcessData(object data, ILogHelper logHelper, bool summary = false)
        {
            // The list is created before the argument checks so every early return hands back an
            // empty list, keeping the never-null promise.
            var records = new List<SiemIntegrationRecord>();

            // This is checked before data because both rejection paths below write to the log.
            if (logHelper == null)
            {
                throw new ArgumentNullException(nameof(logHelper));
            }

            if (data == null)
            {
                logHelper.LogTrace("Retrieved empty Security Score data");
                return records;
            }

            // A value of the wrong type is logged and yields an empty list rather than an
            // exception.
            var ssAssessment = data as ISecurityScoreAssessmentCalculator;
            if (ssAssessment == null)
            {
                logHelper.LogError($"Retrieved Security Score of unexpected type {data.GetType()}");
                return records;
            }

            logHelper.LogTrace($"Processing Security Score data");

            DateTime eventTimestamp;
            try
            {
                // FromUnixTimeSeconds accepts only -62135596800 to 253402300799 seconds. Outside
                // that range the record is stamped with the current UTC time instead of failing.
                eventTimestamp = DateTimeOffset.FromUnixTimeSeconds(ssAssessment.EventPayload.EpochTimestamp).UtcDateTime;
            }
            catch (ArgumentOutOfRangeException)
            {
                eventTimestamp = DateTime.UtcNow;
            }

            var siemIntegrationData = new SiemSecurityScoreData(ssAssessment);

            Enums.SiemIntegrationSeverity severity;
            // Fallback level 2 maps to Warning and level 3 to Error. Level 1 and any other event
            // id map to Info.
            switch (ssAssessment.EventID)
            {
                case EventId.SecurityScoreAssessmentFallbackLevel2Informational:
                    severity = Enums.SiemIntegrationSeverity.Warning;
                    break;
                case EventId.SecurityScoreAssessmentFallbackLevel3Informational:
                    severity = Enums.SiemIntegrationSeverity.Error;
                    break;
                case EventId.SecurityScoreAssessmentFallbackLevel1ApplicationLoad:
                default:
                    severity = Enums.SiemIntegrationSeverity.Info;
                    break;
            }

            // The timestamp is formatted with the invariant culture so the Gregorian calendar is
            // used whatever the machine culture, and the string follows TimestampFormat.
            var record = new SiemIntegrationRecord()
            {
                Data = siemIntegrationData,
                CorrelationId = ssAssessment.EventPayload.CorrelationId,
                Timestamp = eventTimestamp.ToString(SiemIntegrationRecord.TimestampFormat, CultureInfo.InvariantCulture)
            };

            record.SetSeverity(severity);
            record.SetSource(Enums.SiemIntegrationSource.SecurityScore, summary);

            // There is exactly one record per assessment, so a non-empty result always has one
            // element.
            records.Add(record);

            return records;
        }
    }
}
