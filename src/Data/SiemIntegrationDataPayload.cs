using Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Interfaces;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Data
{
    /// <summary>
    /// <para>Contains the endpoint information and an array of SIEM integration records intended to be transmitted
    /// to a SIEM host for ingestion.</para>
    /// </summary>
    [DataContract(Name = "SiemIntegrationDataPayload")]
    [Newtonsoft.Json.JsonObject]
    [Serializable]
    public class SiemIntegrationDataPayload : ISiemIntegrationDataPayload
    {
        /// <summary>
        /// Starts as an empty endpoint rather than null, so a new payload can have its fields
        /// filled in directly.
        /// </summary>
        [DataMember(Name = "endpoint")]
        [Newtonsoft.Json.JsonProperty("endpoint")]
        public SiemIntegrationEndpoint Endpoint { get; set; } = new SiemIntegrationEndpoint();

        /// <summary>
        /// Starts as an empty list, so records can be added without creating one first.
        /// </summary>
        [DataMember(Name = "records")]
        [Newtonsoft.Json.JsonProperty("records")]
        public List<SiemIntegrationRecord> Records { get; set; } = new List<SiemIntegrationRecord>();
    }
}
