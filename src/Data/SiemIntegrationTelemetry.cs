using Torritix.TrustedDevice.Common.Interfaces;
using System;
using System.Runtime.Serialization;

namespace Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Data
{
    /// <summary>
    /// Represents an SIEM Integration Telemetry
    /// </summary>
    [DataContract(Name = "SiemIntegrationTelemetry")]
    [Newtonsoft.Json.JsonObject]
    [Serializable]
    public class SiemIntegrationTelemetry : ISiemIntegrationTelemetry
    {
        /// <summary>
        /// Number of SIEM Integration Data connections currently enabled
        /// </summary>
        [DataMember(Name = "numSiemDataConnectionsEnabled")]
        [Newtonsoft.Json.JsonProperty("numSiemDataConnectionsEnabled")]
        public int NumSiemDataConnectionsEnabled { get; set; }

        /// <summary>
        /// Unix timestamp corresponding to creation of this object
        /// </summary>
        [DataMember(Name = "timestamp")]
        [Newtonsoft.Json.JsonProperty("timestamp")]
        public long EpochTimestamp { get; set; }
    }
}
