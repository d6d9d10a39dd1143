// Stand-in for the data types of the maker's other agent plugins (BIOS event capture, BIOS verification, image
// store, Indicators of Attack, Security Score), which cannot be had here; written from the SIEM plugin's use of them.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Torritix.SecurityCenter.Agent.Plugin.BiosEventCapture.AttributeEnums;
using Torritix.TrustedDevice.Agent.Plugin.BiosEventCapture.Interfaces;
using Torritix.TrustedDevice.Common.Enums;
using Torritix.TrustedDevice.Common.Interfaces;

namespace Torritix.SecurityCenter.Agent.Plugin.BiosEventCapture.AttributeEnums
{
    public enum BIOSGeneratedEventCode
    {
        AdminPasswordChanged,
        BootOrderChanged,
        SecureBootStateChanged,
        TpmStateChanged,
        BiosSettingChanged
    }
}

namespace Torritix.TrustedDevice.Agent.Plugin.BiosEventCapture.Interfaces
{
    public interface IBiosEventRecord
    {
        BIOSGeneratedEventCode EventCode { get; }
        string CorrelationId { get; }
    }
}

namespace Torritix.TrustedDevice.Agent.Plugin.BiosEventCapture.Records
{
    public class BiosEventRecord : IBiosEventRecord
    {
        public BIOSGeneratedEventCode EventCode { get; set; }
        public string CorrelationId { get; set; }
        public DateTime Timestamp { get; set; }
        public string OldValue { get; set; }
        public string NewValue { get; set; }

        /// <summary>The values the event changed; verbose adds the event code to each.</summary>
        public void GetIoAEventData(out string newData, out string oldData, bool verbose)
        {
            var prefix = verbose ? $"{EventCode}: " : string.Empty;
            newData = prefix + NewValue;
            oldData = prefix + OldValue;
        }
    }

    public class SystemNotificationEventRecord
    {
        public string Message { get; set; }
        public DateTime Timestamp { get; set; }
    }
}

namespace Torritix.TrustedDevice.Agent.Plugin.ImageStore.Events
{
    public class SecureImageStoreNewImageEvent
    {
        public string FilePath { get; set; }
        public string ImageFormat { get; set; }
        public string HashType { get; set; }
        public byte[] Hash { get; set; }
        public DateTime Timestamp { get; set; }
    }

    public class SecureImageStoreLegacyMigrationCompleteEvent
    {
        public DateTime Timestamp { get; set; }
    }
}

namespace Torritix.TrustedDevice.Common.CommandLine
{
    public static class ReturnValue
    {
        public enum ImageAttestationReturnValue
        {
            [Description("The BIOS image is verified")] Success,
            [Description("The BIOS image differs from the verified image")] ImageMismatch,
            [Description("No verified BIOS image was found")] ImageNotFound
        }

        public static string DescriptiveMeaning(Enum value) =>
            value.GetType().GetField(value.ToString())?.GetCustomAttributes(typeof(DescriptionAttribute), false)
                .Cast<DescriptionAttribute>().FirstOrDefault()?.Description ?? value.ToString();
    }
}

namespace Torritix.TrustedDevice.Common.Enums
{
    public enum ThreatState
    {
        Clear,
        SelfHealing,
        Suspected
    }

    public enum EventId
    {
        SecurityScoreAssessmentFallbackLevel1ApplicationLoad,
        SecurityScoreAssessmentFallbackLevel2Informational,
        SecurityScoreAssessmentFallbackLevel3Informational
    }
}

namespace Torritix.TrustedDevice.Common.Interfaces
{
    public interface ISiemIntegrationTelemetry
    {
        long EpochTimestamp { get; }
    }

    public interface IBiosVerificationData
    {
        string ServiceTag { get; }
        string ReturnCode { get; }
        string BiosVerification { get; }
        string BiosVersion { get; }
        string ImageId { get; }
        DateTime CollectionTime { get; }
        string CorrelationId { get; }
    }

    public interface IIndicatorOfAttackChainData
    {
        string Category { get; }
        string ChainName { get; }
        ThreatState TriggerType { get; }
        int Percentage { get; }
        DateTime LastUpdated { get; }
        Dictionary<string, bool> ThreatCriteria { get; }
        string CorrelationId { get; }
    }

    public interface IIoAData
    {
        IEnumerable<IIndicatorOfAttackChainData> ChainData { get; }
    }

    public interface ISecurityScoreMeasurements { }

    public interface ISecurityScoreAssessmentCalculator
    {
        string EventType { get; }
        EventId EventID { get; }
        DataObjects.SecurityScoreEventPayload EventPayload { get; }
    }
}

namespace Torritix.TrustedDevice.Common.DataObjects
{
    public class BiosVerificationData : IBiosVerificationData
    {
        public string ServiceTag { get; set; }
        public string ReturnCode { get; set; }
        public string BiosVerification { get; set; }
        public string BiosVersion { get; set; }
        public string ImageId { get; set; }
        public DateTime CollectionTime { get; set; }
        public string CorrelationId { get; set; }
    }

    public class IndicatorOfAttackChainData : IIndicatorOfAttackChainData
    {
        public string Category { get; set; }
        public string ChainName { get; set; }
        public ThreatState TriggerType { get; set; }
        public int Percentage { get; set; }
        public DateTime LastUpdated { get; set; }
        public Dictionary<string, bool> ThreatCriteria { get; set; }
        public string CorrelationId { get; set; }
    }

    public class IoAData : IIoAData
    {
        public List<IndicatorOfAttackChainData> ChainData { get; set; } = new List<IndicatorOfAttackChainData>();
        IEnumerable<IIndicatorOfAttackChainData> IIoAData.ChainData => ChainData;
    }

    /// <summary>Measurement name to its score.</summary>
    public class SecurityScoreMeasurements : Dictionary<string, int>, ISecurityScoreMeasurements { }

    public class SecurityScoreEventPayload
    {
        public SecurityScoreMeasurements Measurements { get; set; }
        public int? Score { get; set; }
        public long EpochTimestamp { get; set; }
        public string CorrelationId { get; set; }
    }

    public class SecurityScoreAssessment : ISecurityScoreAssessmentCalculator
    {
        public string EventType { get; set; }
        public EventId EventID { get; set; }
        public SecurityScoreEventPayload EventPayload { get; set; }
    }
}
