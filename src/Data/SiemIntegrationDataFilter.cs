using System;
using System.Runtime.Serialization;

namespace Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Data
{
    /// <summary>
    /// DataFilter class implementation for SIEM Integration Telemetry.
    /// </summary>
    [DataContract(Name = "SiemIntegrationDataFilter")]
    [Newtonsoft.Json.JsonObject]
    [Serializable]
    public class SiemIntegrationDataFilter
    {
        /// <summary>
        /// Most recent unix timestamp accepted, inclusive.
        /// </summary>
        public long EpochHighWaterMark { get; set; }
    }
}
