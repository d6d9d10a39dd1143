/*
 * Holds the ordered list of data-source entries under a repository's Events section and compares
 * two such lists by value.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Microsoft.Win32;
using Newtonsoft.Json;
using Torritix.TrustedDevice.PolicyManager.Interfaces;

namespace Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Policy
{
    [Serializable]
    [JsonObject]
    [RegistryOverrideGroup("SiemIntegrationPolicy")]
    public sealed class SiemIntegrationRepositoryEventsPolicy : IEquatable<SiemIntegrationRepositoryEventsPolicy>, IPolicyObject
    {
        [JsonProperty("DataSources")]
        [XmlArray("DataSources")]
        [XmlArrayItem("DataSource")]
        [RegistryOverrideArrayProperty("DataSources", RegistryValueKind.None)]
        public List<SiemIntegrationRepositoryDataSourcePolicy> DataSources { get; set; } = new List<SiemIntegrationRepositoryDataSourcePolicy>();

        /// <summary>
        /// Evaluate whether or not the input object instance is equal to this instance
        /// </summary>
        public bool Equals(SiemIntegrationRepositoryEventsPolicy other)
        {
            if (other == null)
                return false;

            // The lists are equal only when they have the same length and every position matches.
            // Order matters, and a null entry matches only a null entry.
            if (this.DataSources.Count != other.DataSources.Count)
                return false;
            for (int i = 0; i < this.DataSources.Count; i++)
            {
                if (this.DataSources[i] == null && other.DataSources[i] != null)
                    return false;
                if (this.DataSources[i] != null && !this.DataSources[i].Equals(other.DataSources[i]))
                    return false;
            }

            return true;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as SiemIntegrationRepositoryEventsPolicy);
        }

        public override int GetHashCode()
        {
            int hashCode = 0;

            // XORs the entry hashes together, so an empty list hashes to 0 and reordered lists
            // hash alike. This still agrees with Equals, because unequal objects may share a hash.
            foreach (var item in DataSources)
            {
                hashCode ^= item != null ? item.GetHashCode() : 0;
            }

            return hashCode;
        }
    }
}
