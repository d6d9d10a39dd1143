/*
 * Holds two retry intervals in minutes, a short transient one and a longer general one, and
 * compares instances by both values.
 */
using System;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Torritix.TrustedDevice.PolicyManager.Interfaces;

namespace Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Policy
{
    [Serializable]
    [JsonObject]
    [RegistryOverrideGroup("SiemIntegrationPolicy")]
    public sealed class SiemIntegrationRepositoryRetryPolicy : IEquatable<SiemIntegrationRepositoryRetryPolicy>, IPolicyObject
    {
        /// <summary>
        /// A new instance starts with 5 and 60 minutes. Both properties carry only JSON and XML
        /// attributes, with no registry override.
        /// </summary>
        public const int DefaultTransientRetryIntervalInMinutes = 5;
        public const int DefaultRetryIntervalInMinutes = 60;

        [JsonProperty("TransientRetryIntervalInMinutes")]
        [XmlElement("TransientRetryIntervalInMinutes")]
        public int TransientRetryIntervalInMinutes { get; set; } = DefaultTransientRetryIntervalInMinutes;

        [JsonProperty("RetryIntervalInMinutes")]
        [XmlElement("RetryIntervalInMinutes")]
        public int RetryIntervalInMinutes { get; set; } = DefaultRetryIntervalInMinutes;

        /// <summary>
        /// Evaluate whether or not the input object instance is equal to this instance
        /// </summary>
        public bool Equals(SiemIntegrationRepositoryRetryPolicy other)
        {
            if (other == null)
                return false;

            // Both intervals must match exactly. No range check is made, so zero or negative
            // values compare like any other value.
            if (TransientRetryIntervalInMinutes != other.TransientRetryIntervalInMinutes)
                return false;

            if (RetryIntervalInMinutes != other.RetryIntervalInMinutes)
                return false;

            return true;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as SiemIntegrationRepositoryRetryPolicy);
        }

        public override int GetHashCode()
        {
            // An int hashes to itself, so the defaults give 5 XOR 60 = 57, while two equal
            // intervals such as 10 and 10 cancel to 0.
            return 0
                ^ TransientRetryIntervalInMinutes.GetHashCode()
                ^ RetryIntervalInMinutes.GetHashCode();
        }
    }
}
