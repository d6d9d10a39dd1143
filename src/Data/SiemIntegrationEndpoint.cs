using System;
using System.Runtime.Serialization;

namespace Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Data
{
    /// <summary>
    /// Contains endpoint information to identify this host on a SIEM system.
    /// </summary>
    [DataContract(Name = "SiemIntegrationEndpoint")]
    [Newtonsoft.Json.JsonObject]
    [Serializable]
    public class SiemIntegrationEndpoint
    {
        /// <summary>
        /// Gets or sets the endpoint's hardware identifier.
        /// </summary>
        [DataMember(Name = "hardwareId")]
        [Newtonsoft.Json.JsonProperty("hardwareId")]
        public string HardwareId { get; set; }

        /// <summary>
        /// Gets or sets the endpoint's fully qualified domain name.
        /// </summary>
        [DataMember(Name = "fqdn")]
        [Newtonsoft.Json.JsonProperty("fqdn")]
        public string Fqdn { get; set; }

        /// <summary>
        /// Gets or sets the endpoint's Torritix service tag.
        /// </summary>
        [DataMember(Name = "serviceTag")]
        [Newtonsoft.Json.JsonProperty("serviceTag")]
        public string ServiceTag { get; set; }
    }
}
