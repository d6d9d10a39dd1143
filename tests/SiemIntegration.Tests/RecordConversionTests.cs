/*
 * Feeds the values from Samples into each record type's static ProcessData and checks the
 * SiemIntegrationRecord values it yields: correlation id, source name and index, severity name,
 * timestamp and typed Data. Each test runs a source in full and again with the digest flag set. It
 * then passes a value of the wrong shape and expects no records. The expected counts show that
 * items of another type inside a list are skipped rather than failing the call.
 */
using System;
using System.Linq;
using Torritix.SecurityCenter.Agent.Plugin.BiosEventCapture.AttributeEnums;
using Torritix.TrustedDevice.Agent.Plugin.BiosEventCapture.Records;
using Torritix.TrustedDevice.Agent.Plugin.ImageStore.Events;
using Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Data;
using Torritix.TrustedDevice.Common;
using Torritix.TrustedDevice.Common.Enums;
using Xunit;
using static SiemIntegration.Tests.Samples;
using static Torritix.TrustedDevice.Common.CommandLine.ReturnValue;

namespace SiemIntegration.Tests
{
    /// <summary>Each consumed source's data becomes records, in full or as a digest; data of another type becomes none.</summary>
    public class RecordConversionTests
    {
        private static readonly ILogHelper Log = new LogHelper("TEST");

        [Fact]
        public void BiosEvents_EachEventIsARecord_TheDigestKeepsTheLatestPerEventCode()
        {
            // Two BootOrderChanged events on days 1 and 3 plus one AdminPasswordChanged; the
            // notification record and the string are present only to be ignored.
            var data = List(BiosEvent(BIOSGeneratedEventCode.BootOrderChanged, 1), BiosEvent(BIOSGeneratedEventCode.BootOrderChanged, 3),
                BiosEvent(BIOSGeneratedEventCode.AdminPasswordChanged, 2), new SystemNotificationEventRecord(), "unexpected");

            var current = SiemBiosEventData.ProcessData(data, Log).ToList();
            // Full mode keeps input order with one record per BIOS event, and all three share
            // source index 2 and Info severity.
            Assert.Equal(new[] { "BootOrderChanged-1", "BootOrderChanged-3", "AdminPasswordChanged-2" }, current.Select(r => r.CorrelationId));
            Assert.All(current, r => Assert.Equal(("BiosEvents", 2, "Info"), (r.SourceName, r.SourceIndex, r.SeverityName)));
            // The timestamp is the first event's UTC time in compact form with a Z suffix.
            Assert.Equal("20261201T080000Z", current[0].Timestamp);
            Assert.Equal(("before", "after"), (((SiemBiosEventData)current[0].Data).OldData, ((SiemBiosEventData)current[0].Data).NewData));

            // With the digest flag, BootOrderChanged-1 gives way to the later BootOrderChanged-3.
            // The source name gains the Digest: prefix, and the index is OR-ed with
            // DigestSourceIndexIdentifier.
            var digest = SiemBiosEventData.ProcessData(data, Log, true).ToList();
            Assert.Equal(new[] { "BootOrderChanged-3", "AdminPasswordChanged-2" }, digest.Select(r => r.CorrelationId));
            Assert.All(digest, r => Assert.Equal(("Digest:BiosEvents", SiemIntegrationRecord.DigestSourceIndexIdentifier | 2), (r.SourceName, r.SourceIndex)));

            // A lone BiosEventRecord, not wrapped in a list, yields no records, since this source
            // takes a list.
            Assert.Empty(SiemBiosEventData.ProcessData(BiosEvent(BIOSGeneratedEventCode.BootOrderChanged, 1), Log));
        }

        [Fact]
        public void BiosVerification_OnlyASuccessfulVerificationIsHigh()
        {
            // A Success attestation maps to High, and the BIOS version is copied onto the typed
            // data.
            var verified = SiemBiosVerificationData.ProcessData(Verification(ImageAttestationReturnValue.Success), Log).Single();
            Assert.Equal(("BiosVerification", "High"), (verified.SourceName, verified.SeverityName));
            Assert.Equal("1.2.3", ((SiemBiosVerificationData)verified.Data).BiosVersion);

            // An ImageMismatch result maps to Unknown, here in digest mode.
            var mismatch = SiemBiosVerificationData.ProcessData(Verification(ImageAttestationReturnValue.ImageMismatch), Log, true).Single();
            Assert.Equal(("Digest:BiosVerification", "Unknown"), (mismatch.SourceName, mismatch.SeverityName));

            // Verification data arrives as a single object, so the same value wrapped in a list
            // produces nothing.
            Assert.Empty(SiemBiosVerificationData.ProcessData(List(Verification(ImageAttestationReturnValue.Success)), Log));
        }

        [Fact]
        public void ImageCaptures_EachNewImageIsARecordWithItsHashAsCorrelationId()
        {
            // Only the new-image event counts; Single confirms that the migration event, the
            // notification record and the integer 42 are all skipped.
            var data = List(Image(1), new SecureImageStoreLegacyMigrationCompleteEvent(), new SystemNotificationEventRecord(), 42);

            var record = SiemImageCaptureData.ProcessData(data, Log, true).Single();
            // The correlation id is the Base64 form of the 32-byte hash, so images with the same
            // hash share an id.
            Assert.Equal(Convert.ToBase64String(Image(1).Hash), record.CorrelationId);
            Assert.Equal(("Digest:ImageCapture", "Info", "20261201T080000Z"), (record.SourceName, record.SeverityName, record.Timestamp));

            // Image captures arrive as a list; a bare event produces nothing.
            Assert.Empty(SiemImageCaptureData.ProcessData(Image(1), Log));
        }

        [Fact]
        public void IndicatorsOfAttack_SeverityFollowsTheThreatState_TheDigestLeavesOutClearChains()
        {
            var data = IndicatorsOfAttack(ThreatState.Clear, ThreatState.SelfHealing, ThreatState.Suspected);

            // Clear, SelfHealing and Suspected map to Info, Warning and Error, one record per
            // chain in input order.
            Assert.Equal(new[] { "Info", "Warning", "Error" }, SiemIndicatorOfAttackChainData.ProcessData(data, Log).Select(r => r.SeverityName));
            // The digest leaves out the Clear chain, so two records remain, and the second carries
            // Suspected as its trigger type.
            var digest = SiemIndicatorOfAttackChainData.ProcessData(data, Log, true).ToList();
            Assert.Equal(new[] { "SelfHealing-chain", "Suspected-chain" }, digest.Select(r => r.CorrelationId));
            Assert.Equal("Suspected", ((SiemIndicatorOfAttackChainData)digest[1].Data).TriggerType);

            // An empty List<object> is not IoAData, so no record comes out.
            Assert.Empty(SiemIndicatorOfAttackChainData.ProcessData(List(), Log));
        }

        [Fact]
        public void SecurityScore_SeverityFollowsTheFallbackLevel()
        {
            // Runs one assessment; Single requires exactly one record back.
            string Severity(EventId eventId) => SiemSecurityScoreData.ProcessData(Score(eventId), Log).Single().SeverityName;
            // Fallback levels 1, 2 and 3 map to Info, Warning and Error.
            Assert.Equal("Info", Severity(EventId.SecurityScoreAssessmentFallbackLevel1ApplicationLoad));
            Assert.Equal("Warning", Severity(EventId.SecurityScoreAssessmentFallbackLevel2Informational));
            Assert.Equal("Error", Severity(EventId.SecurityScoreAssessmentFallbackLevel3Informational));

            // In digest mode the timestamp is derived from EpochTimestamp, read as seconds since
            // the Unix epoch, and the score of 90 passes through unchanged.
            var digest = SiemSecurityScoreData.ProcessData(Score(EventId.SecurityScoreAssessmentFallbackLevel1ApplicationLoad, 1764748800), Log, true).Single();
            Assert.Equal(("Digest:SecurityScore", "20251203T080000Z", 90), (digest.SourceName, digest.Timestamp, ((SiemSecurityScoreData)digest.Data).Score));

            // A string is not a SecurityScoreAssessment and yields no record.
            Assert.Empty(SiemSecurityScoreData.ProcessData("unexpected", Log));
        }
    }
}
