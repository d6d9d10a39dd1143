/*
 * Builds sample data of the kinds other plugins publish, for the conversion, policy and plugin
 * tests. Each factory fills in fixed values, so tests can assert exact correlation ids, versions,
 * hashes and severities. List wraps items of any type into a List<object>, the shape that
 * list-based sources take.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torritix.SecurityCenter.Agent.Plugin.BiosEventCapture.AttributeEnums;
using Torritix.TrustedDevice.Agent.Plugin.BiosEventCapture.Records;
using Torritix.TrustedDevice.Agent.Plugin.ImageStore.Events;
using Torritix.TrustedDevice.Common.CommandLine;
using Torritix.TrustedDevice.Common.DataObjects;
using Torritix.TrustedDevice.Common.Enums;

namespace SiemIntegration.Tests
{
    /// <summary>Data of the other plugins' kinds.</summary>
    internal static class Samples
    {
        /// <summary>
        /// One entry per source: the source name followed by its space-separated severities.
        /// </summary>
        public static readonly string[] AllSources =
            { "BiosEvents Info", "BiosVerification High", "ImageCapture Info", "IndicatorsOfAttack Info Warning Error", "SecurityScore Info Warning Error" };

        /// <summary>
        /// The correlation id joins code and day, for example BootOrderChanged-3. The day also sets
        /// the UTC timestamp, so a higher day means a later event.
        /// </summary>
        public static BiosEventRecord BiosEvent(BIOSGeneratedEventCode code, int day) => new BiosEventRecord
        {
            EventCode = code,
            CorrelationId = $"{code}-{day}",
            Timestamp = new DateTime(2026, 12, day, 8, 0, 0, DateTimeKind.Utc),
            OldValue = "before",
            NewValue = "after"
        };

        /// <summary>
        /// ReturnCode holds the descriptive text for the result, not the enum value itself.
        /// </summary>
        public static BiosVerificationData Verification(ReturnValue.ImageAttestationReturnValue result) => new BiosVerificationData
        {
            ServiceTag = "TAG0001",
            ReturnCode = ReturnValue.DescriptiveMeaning(result),
            BiosVersion = "1.2.3",
            CollectionTime = new DateTime(2026, 12, 3, 7, 0, 0, DateTimeKind.Utc),
            CorrelationId = "verification"
        };

        /// <summary>
        /// The hash is 32 copies of the day byte, so Image(1) gives the same hash, and the same
        /// correlation id, on every call.
        /// </summary>
        public static SecureImageStoreNewImageEvent Image(int day) => new SecureImageStoreNewImageEvent
        {
            FilePath = $"bios/{day}.img",
            ImageFormat = "Raw",
            HashType = "Sha256",
            Hash = Enumerable.Repeat((byte)day, 32).ToArray(),
            Timestamp = new DateTime(2026, 12, day, 8, 0, 0, DateTimeKind.Utc)
        };

        /// <summary>
        /// One chain per state, named and correlated after it, such as Suspected-chain; every other
        /// field is the same across chains.
        /// </summary>
        public static IoAData IndicatorsOfAttack(params ThreatState[] states) => new IoAData
        {
            ChainData = states.Select(state => new IndicatorOfAttackChainData
            {
                Category = "Persistence",
                ChainName = $"{state} chain",
                TriggerType = state,
                Percentage = 50,
                LastUpdated = new DateTime(2026, 12, 3, 11, 0, 0, DateTimeKind.Utc),
                ThreatCriteria = new Dictionary<string, bool> { ["Run key written"] = true },
                CorrelationId = $"{state}-chain"
            }).ToList()
        };

        /// <summary>
        /// The default epoch value equals the one RecordConversionTests passes explicitly, and the
        /// score of 90 matches the single Firewall measurement.
        /// </summary>
        public static SecurityScoreAssessment Score(EventId eventId, long epochTimestamp = 1764748800) => new SecurityScoreAssessment
        {
            EventType = "Assessment",
            EventID = eventId,
            EventPayload = new SecurityScoreEventPayload
            {
                Measurements = new SecurityScoreMeasurements { ["Firewall"] = 90 },
                Score = 90,
                EpochTimestamp = epochTimestamp,
                CorrelationId = "score"
            }
        };

        /// <summary>
        /// Returns List&lt;object&gt; so that mixed types can be fed to sources that take a list.
        /// </summary>
        public static List<object> List(params object[] items) => items.ToList();
    }
}
