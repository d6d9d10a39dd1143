/*
 * Converts collector output into SiemIntegrationRecord objects: BIOS event lists, a single BIOS
 * verification result, and lists of secure image store events. Each record holds a serializable
 * payload, a correlation id, a timestamp string, a severity and a source. Each payload class has a
 * static ProcessData entry point that takes untyped data. It throws on a null log helper and
 * returns an empty list when the data is null or of the wrong top-level type. Unexpected items
 * inside a list are logged and skipped, so the other items are still converted. BIOS events can be
 * sent one record per event, or in summary mode as only the newest record for each event code.
 */
using Torritix.SecurityCenter.Agent.Plugin.BiosEventCapture.AttributeEnums;
using Torritix.TrustedDevice.Agent.Plugin.BiosEventCapture.Interfaces;
using Torritix.TrustedDevice.Agent.Plugin.BiosEventCapture.Records;
using Torritix.TrustedDevice.Agent.Plugin.ImageStore.Events;
using Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Enums;
using Torritix.TrustedDevice.Common;
using Torritix.TrustedDevice.Common.Interfaces;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using static Torritix.TrustedDevice.Common.CommandLine.ReturnValue;

namespace Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Data
{
    /// <summary>
    /// Payload for one BIOS event, serialized through both DataContract and Json.NET, with each
    /// property named after itself.
    /// </summary>
    [Serializable]
    [System.Runtime.Serialization.DataContract(Name = "SIEMBiosEvent")]
    [JsonObject]
    public class SiemBiosEventData
    {
        [System.Runtime.Serialization.DataMember] [JsonProperty(nameof(EventCode))] public string EventCode { get; set; }
        [System.Runtime.Serialization.DataMember] [JsonProperty(nameof(NewData))] public string NewData { get; set; }
        [System.Runtime.Serialization.DataMember] [JsonProperty(nameof(OldData))] public string OldData { get; set; }
        [System.Runtime.Serialization.DataMember] [JsonProperty(nameof(Timestamp))] public DateTime Timestamp { get; set; }
        [System.Runtime.Serialization.DataMember] [JsonProperty(nameof(CorrelationId))] public string CorrelationId { get; set; }

        /// <summary>
        /// Copies the event code as its string form plus the correlation id, and stores oldData,
        /// newData and the timestamp unchanged, so those three may be null or empty. A null record
        /// throws ArgumentNullException.
        /// </summary>
        public SiemBiosEventData(IBiosEventRecord biosDataRecord, string oldData, string newData, DateTime timestamp)
        {
            if (biosDataRecord == null)
            {
                throw new ArgumentNullException(nameof(biosDataRecord));
            }

            EventCode = biosDataRecord.EventCode.ToString();
            CorrelationId = biosDataRecord.CorrelationId;
            OldData = oldData;
            NewData = newData;
            Timestamp = timestamp;
        }

        /// <summary>
        /// Process current and stored validated records from the BIOS Event Collector
        /// </summary>
        /// <param name="data"></param>
        /// <param name="logHelper"></param>
        /// <param name="summary"></param>
        /// <returns></returns>
        public static IEnumerable<SiemIntegrationRecord> ProcessData(object data, ILogHelper logHelper, bool summary = false)
        {
            if (logHelper == null)
            {
                throw new ArgumentNullException(nameof(logHelper));
            }

            // Null data means there is nothing to send, not a failure, so it is only traced and
            // gives an empty result.
            if (data == null)
            {
                logHelper.LogTrace("Retrieved empty BIOS Events data");
                return new List<SiemIntegrationRecord>();
            }

            // Only a List<object> is accepted here; any other container type, even one holding
            // valid records, is logged as an error and gives an empty result.
            if (!(data is List<object> dataList))
            {
                logHelper.LogError($"Retrieved BIOS Events of unexpected type {data.GetType()}");
                return new List<SiemIntegrationRecord>();
            }

            // The summary flag picks between one record per event (ProcessCurrentData) and
            // newest-per-code deduplication (ProcessSummaryData).
            if (!summary)
            {
                return ProcessCurrentData(dataList, logHelper);
            }

            return ProcessSummaryData(dataList, logHelper);
        }

        /// <summary>
        /// Shared by both processing paths; callers pass only items already type-checked as
        /// BiosEventRecord. New and old values come from the record's out parameters. Severity is
        /// always Info, and the summary flag is passed on to SetSource.
        /// </summary>
        private static SiemIntegrationRecord ProcessBiosEventRecord(BiosEventRecord record, bool summary = false)
        {
            record.GetIoAEventData(out var newData, out var oldData, false);
            // The payload keeps this timestamp as recorded, but the record's Timestamp string is
            // converted to UTC first. That way the text does not depend on the DateTime's original
            // kind or offset.
            var timestamp = record.Timestamp;
            var securityData = new SiemBiosEventData(record, oldData, newData, timestamp);
            var siemIntegrationData = new SiemIntegrationRecord
            {
                Data = securityData,
                CorrelationId = record.CorrelationId,
                // Different transmit formats may alterate the timestamp zone suffix 
                Timestamp = timestamp.ToUniversalTime().ToString(SiemIntegrationRecord.TimestampFormat, CultureInfo.InvariantCulture),
            };
            siemIntegrationData.SetSeverity(SiemIntegrationSeverity.Info);
            siemIntegrationData.SetSource(SiemIntegrationSource.BiosEvents, summary);
            return siemIntegrationData;
        }

        private static IEnumerable<SiemIntegrationRecord> ProcessCurrentData(List<object> dataList, ILogHelper logHelper)
        {
            var siemIntegrationList = new List<SiemIntegrationRecord>();
            foreach (var data in dataList)
            {
                // System notification records are expected in the feed but are not sent, so they
                // are skipped without logging, unlike other unknown types.
                if (data is SystemNotificationEventRecord)
                {
                    continue;
                }

                // Any other type is logged and skipped, so one bad item does not drop the rest of
                // the list.
                if (!(data is BiosEventRecord biosDataRecord))
                {
                    logHelper.LogError($"Retrieved BIOS Event of unexpected type {data.GetType()}");
                    continue;
                }

                logHelper.LogTrace($"Processing BIOS Event data {biosDataRecord.EventCode}");
                var siemIntegrationData = ProcessBiosEventRecord(biosDataRecord);
                siemIntegrationList.Add(siemIntegrationData);
            }
            return siemIntegrationList;
        }

        /// <summary>
        /// Collapses the list to the newest record per event code. For example, A at 10:00, B at
        /// 09:00 and A at 11:00 give two records: A at 11:00 and B at 09:00. The records come out
        /// in dictionary enumeration order, not input order.
        /// </summary>
        private static IEnumerable<SiemIntegrationRecord> ProcessSummaryData(List<object> dataList, ILogHelper logHelper)
        {
            var siemIntegrationList = new List<SiemIntegrationRecord>();
            var biosEventRecords = new Dictionary<BIOSGeneratedEventCode, BiosEventRecord>();

            foreach (var data in dataList)
            {
                if (data is SystemNotificationEventRecord)
                {
                    continue;
                }

                if (!(data is BiosEventRecord record))
                {
                    logHelper.LogError($"Retrieved BIOS Event of unexpected type {data.GetType()}");
                    continue;
                }

                // The comparison is strictly greater-than, so when two records of one code have
                // equal timestamps the first one seen is kept.
                if (biosEventRecords.TryGetValue(record.EventCode, out var current))
                {
                    if (record.Timestamp > current.Timestamp)
                    {
                        biosEventRecords[record.EventCode] = record;
                    }
                }
                else
                {
                    biosEventRecords.Add(record.EventCode, record);
                }
            }

            foreach (var data in biosEventRecords)
            {
                logHelper.LogTrace($"Processing BIOS Event summary data {data.Value.EventCode}");
                // Passing true marks these records as summary output when the source is set.
                var siemIntegrationData = ProcessBiosEventRecord(data.Value, true);
                siemIntegrationList.Add(siemIntegrationData);
            }

            return siemIntegrationList;
        }
    }

    /// <summary>
    /// Payload for one BIOS verification result, copied field by field from IBiosVerificationData.
    /// </summary>
    [Serializable]
    [System.Runtime.Serialization.DataContract(Name = "SIEMBiosVerification")]
    [JsonObject]
    public class SiemBiosVerificationData
    {
        [System.Runtime.Serialization.DataMember] [JsonProperty(nameof(ServiceTag))] public string ServiceTag { get; set; }
        [System.Runtime.Serialization.DataMember] [JsonProperty(nameof(ReturnCode))] public string ReturnCode { get; set; }
        [System.Runtime.Serialization.DataMember] [JsonProperty(nameof(BiosVerification))] public string BiosVerification { get; set; }
        [System.Runtime.Serialization.DataMember] [JsonProperty(nameof(BiosVersion))] public string BiosVersion { get; set; }
        [System.Runtime.Serialization.DataMember] [JsonProperty(nameof(ImageId))] public string ImageId { get; set; }
        [System.Runtime.Serialization.DataMember] [JsonProperty(nameof(CollectionTime))] public DateTime CollectionTime { get; set; }

        /// <summary>
        /// Null input throws ArgumentNullException; all six values are copied without checks.
        /// </summary>
        public SiemBiosVerificationData(IBiosVerificationData biosVerificationData)
        {
            if (biosVerificationData == null)
            {
                throw new ArgumentNullException(nameof(biosVerificationData));
            }

            ServiceTag = biosVerificationData.ServiceTag;
            ReturnCode = biosVerificationData.ReturnCode;
            BiosVerification = biosVerificationData.BiosVerification;
            CollectionTime = biosVerificationData.CollectionTime;
            BiosVersion = biosVerificationData.BiosVersion;
            ImageId = biosVerificationData.ImageId;
        }

        /// <summary>
        /// Process records from the BIOS Verification Collector
        /// </summary>
        /// <param name="data"></param>
        /// <param name="logHelper"></param>
        /// <param name="summary"></param>
        /// <returns></returns>
        public static IEnumerable<SiemIntegrationRecord> ProcessData(object data, ILogHelper logHelper, bool summary = false)
        {
            var siemIntegrationList = new List<SiemIntegrationRecord>();

            if (logHelper == null)
            {
                throw new ArgumentNullException(nameof(logHelper));
            }

            if (data == null)
            {
                logHelper.LogTrace("Retrieved empty BIOS Verification data");
                return siemIntegrationList;
            }

            // Unlike the list-based processors, this one expects a single verification object and
            // always yields at most one record.
            if (!(data is IBiosVerificationData biosVerificationData))
            {
                logHelper.LogError($"Retrieved BIOS Verification of unexpected type {data.GetType()}");
                return siemIntegrationList;
            }

            logHelper.LogTrace("Processing BIOS Verification data");
            var securityData = new SiemBiosVerificationData(biosVerificationData);

            // we only send down the BIOS Verification on Attestation success
            var severity = biosVerificationData.ReturnCode == DescriptiveMeaning(ImageAttestationReturnValue.Success) ? SiemIntegrationSeverity.High : SiemIntegrationSeverity.Unknown;

            // The record's Timestamp comes from CollectionTime, formatted as stored without a UTC
            // conversion. Severity (computed above) is High only when ReturnCode matches the
            // Success descriptive text exactly, and Unknown otherwise.
            var siemIntegrationData = new SiemIntegrationRecord
            {
                Data = securityData,
                CorrelationId = biosVerificationData.CorrelationId,
                // Different transmit formats may alterate the timestamp zone suffix 
                Timestamp = securityData.CollectionTime.ToString(SiemIntegrationRecord.TimestampFormat, CultureInfo.InvariantCulture),
            };
            siemIntegrationData.SetSeverity(severity);
            siemIntegrationData.SetSource(SiemIntegrationSource.BiosVerification, summary);
            siemIntegrationList.Add(siemIntegrationData);

            return siemIntegrationList;
        }
    }

    /// <summary>
    /// Payload for one new image added to the secure image store. Only Timestamp has an explicit
    /// JsonProperty; the other members use Json.NET's default names, which are the same property
    /// names.
    /// </summary>
    [Serializable]
    [System.Runtime.Serialization.DataContract(Name = "SiemImageCapture")]
    [JsonObject]
    public class SiemImageCaptureData
    {
        [System.Runtime.Serialization.DataMember] public string ImageFormat { get; set; }
        [System.Runtime.Serialization.DataMember] public string HashType { get; set; }
        [System.Runtime.Serialization.DataMember] public string Hash { get; set; }
        [System.Runtime.Serialization.DataMember] [JsonProperty(nameof(Timestamp))] public DateTime Timestamp { get; set; }

        /// <summary>
        /// Enums are stored as their string forms, and the hash bytes as Base64 text. A null event
        /// throws ArgumentNullException.
        /// </summary>
        public SiemImageCaptureData(SecureImageStoreNewImageEvent imageCapture)
        {
            if (imageCapture == null)
            {
                throw new ArgumentNullException(nameof(imageCapture));
            }
            ImageFormat = imageCapture.ImageFormat.ToString();
            HashType = imageCapture.HashType.ToString();
            Hash = Convert.ToBase64String(imageCapture.Hash.ToArray());
            Timestamp = imageCapture.Timestamp;
        }

        /// <summary>
        /// Process records from the BIOS Image Captures Collector
        /// </summary>
        /// <param name="data"></param>
        /// <param name="logHelper"></param>
        /// <param name="summary"></param>
        /// <returns></returns>
        public static IEnumerable<SiemIntegrationRecord> ProcessData(object data, ILogHelper logHelper, bool summary = false)
        {
            var siemIntegrationList = new List<SiemIntegrationRecord>();

            if (logHelper == null)
            {
                throw new ArgumentNullException(nameof(logHelper));
            }

            if (data == null)
            {
                logHelper.LogTrace("Retrieved empty Image Capture list data");
                return siemIntegrationList;
            }

            if (!(data is List<object> dataList))
            {
                logHelper.LogError($"Retrieved Image Capture list of unexpected type {data.GetType()}");
                return siemIntegrationList;
            }

            // Each list item gives at most one record, in input order.
            foreach (var dataItem in dataList)
            {
                // The store migration event is not relevant to SIEM
                if (dataItem is SystemNotificationEventRecord || dataItem is SecureImageStoreLegacyMigrationCompleteEvent)
                {
                    continue;
                }

                // Any type other than a new-image event is logged and skipped, and the loop
                // continues.
                if (!(dataItem is SecureImageStoreNewImageEvent imageCapture))
                {
                    logHelper.LogError($"Retrieved BIOS Image Capture event of unexpected type {dataItem.GetType()}");
                    continue;
                }

                logHelper.LogTrace($"Processing Image Capture data {imageCapture.FilePath}");

                // Converted to UTC for the record's timestamp string, while the payload keeps the
                // event's original Timestamp.
                var timestamp = imageCapture.Timestamp.ToUniversalTime();
                var securityData = new SiemImageCaptureData(imageCapture);
                // CorrelationId uses the same Base64 hash text as the payload's Hash, so captures
                // of identical image content share a correlation id.
                var siemIntegrationData = new SiemIntegrationRecord
                {
                    Data = securityData,
                    // Image hash is used as CorrelationId
                    CorrelationId = Convert.ToBase64String(imageCapture.Hash.ToArray()),
                    Timestamp = timestamp.ToString(SiemIntegrationRecord.TimestampFormat, CultureInfo.InvariantCulture),
                };
                siemIntegrationData.SetSeverity(SiemIntegrationSeverity.Info);
                siemIntegrationData.SetSource(SiemIntegrationSource.ImageCapture, summary);
                siemIntegrationList.Add(siemIntegrationData);
            }

            return siemIntegrationList;
        }
    }
}
