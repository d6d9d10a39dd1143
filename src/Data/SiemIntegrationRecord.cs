using Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Enums;
using System;
using System.Runtime.Serialization;

namespace Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Data
{
    /// <summary>
    /// <para>
    /// Individual SIEM Integration record. Used by the Client Integration Hub to share topic schema information with SIEM
    /// databases. Additionally, Security Information and Event Management (SIEM) solutions may be able to use this data
    /// to build a reasonable understanding of Client Integration Hub records corresponding to each particular SIEM
    /// integration data source and associated severity levels.
    /// </para>
    /// </summary>
    [DataContract(Name = "SiemIntegrationRecord")]
    [Newtonsoft.Json.JsonObject]
    [Serializable]
    public class SiemIntegrationRecord : ISerializable
    {
        /// <summary>
        /// Timestamp format string according to ISO 8601. Date will be computed as UTC.
        /// </summary>
        public const string TimestampFormat = "yyyyMMddTHHmmssZ";

        /// <summary>
        /// Prefix to include at the start of <see cref="SourceName"/> for digest (summary) records. Each of
        /// the possible source names are from <see cref="SiemIntegrationSource"/>.
        /// </summary>
        public const string DigestSourceNameIdentifier = "Digest:";

        /// <summary>
        /// Bit mask for bit 20. Combine with <see cref="SourceIndex"/> to indicate a digest (summary) record.
        /// </summary>
        public const int DigestSourceIndexIdentifier = 1048576;

        /// <summary>
        /// Gets or sets data as provided by a source plugin. While records for the same SIEM Integration Data Source should have
        /// a consistent schema, the structure of this data can be different between records. The record's source index indicates
        /// the proper data structure to use when parsing this field.
        /// </summary>
        [DataMember(Name = "data")]
        [Newtonsoft.Json.JsonProperty("data")]
        public object Data { get; set; }

        /// <summary>
        /// Gets or sets a generated guid in the registry and event log entry which provides the ability  to call back and
        /// get additional information or tie a systems analytic system output to the entry.
        /// </summary>
        [DataMember(Name = "correlationId")]
        [Newtonsoft.Json.JsonProperty("correlationId")]
        public string CorrelationId { get; set; }

        /// <summary>
        /// Gets or sets an ISO 8601 timestamp corresponding to when the event was recorded. We will override key
        /// timestamp-less events like any chain grid update with the last update time when the grid is collected by the SPI.
        /// Other transit only events will get a timestamp for when the plugin sends the data.
        /// Exactly: YYYYMMDDTHHMMSSZ. The time zone must be in UTC.
        /// </summary>
        [DataMember(Name = "timestamp")]
        [Newtonsoft.Json.JsonProperty("timestamp")]
        public string Timestamp { get; set; }

        /// <summary>
        /// <para>Gets or sets the source data represented in various JSON payload. Used to identify the structure of <see cref="Data"/>. Values include:</para>
        /// <para>Error - Indicates that <i>Data</i> field is undefined due to an internal error at the device</para>
        /// <para>Unavailable - Indicates that <i>Data</i> field is undefined due to lack of support on current device configuration</para>
        /// </summary>
        [DataMember(Name = "sourceName")]
        [Newtonsoft.Json.JsonProperty("sourceName")]
        public string SourceName { get; set; }

        /// <summary>
        /// <para>Gets or sets the source data represented in various JSON payload. Used to identify the structure of <see cref="Data"/>. Values include:</para>
        /// <list type="bullet">
        /// <item><i>0</i> - Self-Healing Dynamic BIOS Protection data</item>
        /// <item><i>1</i> - Indicators of Attack data</item>
        /// <item><i>2</i> - Security Score data for the Last Measurement Event</item>
        /// <item><i>3</i> - Security Score data that lead to the "lowest" Last Measurement Score</item>
        /// <item><i>4</i> - Security Score data that lead to the "Most Recent" Last Measurement Score</item>
        /// </list>
        /// <para>
        /// Mask by <see cref="DigestSourceIndexIdentifier"/> to determine whether the record is a digest.
        /// </para>
        /// </summary>
        [DataMember(Name = "sourceIndex")]
        [Newtonsoft.Json.JsonProperty("sourceIndex")]
        public int SourceIndex { get; set; }

        /// <summary>
        /// <para>Gets or sets criteria to identify whether the record may be ignored by the Client Integration Hub. Besides primary
        /// constraints like <see cref="Data"/> being null or empty, some plugins also use more complex logic. Values include:</para>
        /// <list type="bullet">
        /// <item><i>Info</i> - The lowest priority, indicates that generated record contains information without requiring action</item>
        /// <item><i>Warning</i> - A moderate priority, indicates that an issue has been identified but does not require immediate action</item>
        /// <item><i>Error</i> - The highest priority (in terms of intended availability), indicates that a significant issue has been identified by the plugin and 
        /// should be brought to the administrator's attention as soon as possible</item>
        /// </list>
        /// </summary>
        [DataMember(Name = "severityName")]
        [Newtonsoft.Json.JsonProperty("severityName")]
        public string SeverityName { get; set; }

        /// <summary>
        /// <para>Gets or sets criteria to identify whether the record may be ignored by the Client Integration Hub. Besides primary
        /// constraints like <see cref="Data"/> being null or empty, some plugins also use more complex logic. Values include:</para>
        /// <list type="bullet">
        /// <item><i>0</i> - Info</item>
        /// <item><i>1</i> - Warning</item>
        /// <item><i>2</i> - Error</item>
        /// </list>
        /// </summary>
        [DataMember(Name = "severityIndex")]
        [Newtonsoft.Json.JsonProperty("severityIndex")]
        public int SeverityIndex { get; set; }

        /// <summary>
        /// Sets the <see cref="SourceName"/> and <see cref="SourceIndex"/> within this class.
        /// </summary>
        /// <param name="source">Source to show in <see cref="SourceName"/>, also used for computing <see cref="SourceIndex"/></param>
        /// <param name="summary">Whether to prefix <see cref="SourceName"/> and set <see cref="DigestSourceIndexIdentifier"/> within <see cref="SourceIndex"/></param>
        public void SetSource(SiemIntegrationSource source, bool summary = false)
        {
            // Full records get no prefix and no digest bit.
            var sourceName = "";
            var sourceIndex = 0;

            if (summary)
            {
                sourceName = DigestSourceNameIdentifier;
                // Digest records set bit 20 (1048576 = 1 << 20) on top of the source value, so
                // source enum values must stay below 1048576 or they overlap the flag.
                sourceIndex = DigestSourceIndexIdentifier;
            }

            // The enum name is used as text, and a value with no named member renders as its
            // number. Digest names read "Digest:" followed by that name.
            SourceName = sourceName + source.ToString();
            // OR keeps both parts recoverable. A source whose value is 2 gives 2 for a full record
            // and 1048576 | 2 = 1048578 for a digest. Masking with 1048576 tests the digest flag,
            // and clearing that bit returns 2.
            SourceIndex = sourceIndex | (int)source;
        }

        /// <summary>
        /// Sets the <see cref="SeverityName"/> and <see cref="SeverityIndex"/> within this class.
        /// </summary>
        /// <param name="severity">Severity to show in <see cref="SeverityName"/> and <see cref="SeverityIndex"/></param>
        public void SetSeverity(SiemIntegrationSeverity severity)
        {
            // Name and index are taken from the same enum value here so they agree. A value with
            // no named member gives a numeric name.
            SeverityName = severity.ToString();
            SeverityIndex = (int)severity;
        }

        //--------------------------------------------------------------------
        // Serialization
        //--------------------------------------------------------------------

        public SiemIntegrationRecord() { }

        /// <summary>
        /// Populate serialization info when serializing this object.
        /// </summary>
        /// <param name="info">Serialization info</param>
        /// <param name="context">Streaming context</param>
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            // The keys are the property names through nameof. Renaming a property changes its key,
            // and streams written earlier can then no longer be read by the constructor below.
            info.AddValue(nameof(Data), Data);
            info.AddValue(nameof(CorrelationId), CorrelationId);
            info.AddValue(nameof(Timestamp), Timestamp);
            info.AddValue(nameof(SourceName), SourceName);
            info.AddValue(nameof(SourceIndex), SourceIndex);
            info.AddValue(nameof(SeverityName), SeverityName);
            info.AddValue(nameof(SeverityIndex), SeverityIndex);
        }

        /// <summary>
        /// Create a new instance when de-serializing this object. This constructor can be used internally or even by external parties,
        /// so it must validate the data.
        /// </summary>
        /// <param name="info">Serialization info</param>
        /// <param name="streamingContext">Streaming context</param>
        protected SiemIntegrationRecord(SerializationInfo info, StreamingContext streamingContext)
        {
            // The formatter calls this when deserializing. Every key written by GetObjectData must
            // be present, because SerializationInfo.GetValue throws SerializationException for a
            // missing name.
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            // Data is read back untyped, so callers get whatever object was stored.
            Data = info.GetValue(nameof(Data), typeof(object));
            // A stored null stays null for each string field.
            CorrelationId = info.GetValue(nameof(CorrelationId), typeof(string)) as string;
            Timestamp = info.GetValue(nameof(Timestamp), typeof(string)) as string;
            SourceName = info.GetValue(nameof(SourceName), typeof(string)) as string;
            // A null stored value becomes 0 through GetValueOrDefault instead of throwing.
            SourceIndex = (info.GetValue(nameof(SourceIndex), typeof(int?)) as int?).GetValueOrDefault();
            SeverityName = info.GetValue(nameof(SeverityName), typeof(string)) as string;
            // Same rule as SourceIndex: a null stored value reads as 0.
            SeverityIndex = (info.GetValue(nameof(SeverityIndex), typeof(int?)) as int?).GetValueOrDefault();
        }
    }
}
