/*
 * Holds the address and pinned root certificate for one repository connection. Its attributes let
 * the same object be read from JSON, XML or registry override values. Both strings default to
 * empty rather than null, and two instances are equal only when both strings match exactly.
 */
using Newtonsoft.Json;
using System;
using System.Xml.Serialization;
using Torritix.TrustedDevice.PolicyManager.Interfaces;
using Torritix.TrustedDevice.Common;
using Torritix.TrustedDevice.Common.Interfaces;
using Microsoft.Win32;
using Torritix.TrustedDevice.Common.Constants;

namespace Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Policy
{
    [Serializable]
    [JsonObject]
    [RegistryOverrideGroup(SiemIntegrationPolicy.LocationFragment)]
    public sealed class SiemIntegrationRepositoryConnectionPolicy : IEquatable<SiemIntegrationRepositoryConnectionPolicy>, IPolicyObject
    {
        #region URI Policy Data

        /// <summary>
        /// Repository URI connection.
        /// </summary>
        [RegistryOverrideProperty("Uri", RegistryValueKind.String)]
        [XmlElement]
        [JsonProperty(nameof(Uri))]
        public string Uri { get; set; } = string.Empty;
        #endregion

        #region Root Certificate Policy Data

        /// <summary>
        /// The root certificate used to pin the repository connection.
        /// </summary>
        [RegistryOverrideProperty("RootCertificate", RegistryValueKind.String)]
        [XmlElement]
        [JsonProperty(nameof(RootCertificate))]
        public string RootCertificate { get; set; } = string.Empty;
        #endregion

        #region constructor

        /// <summary>
        /// Default constructor.
        /// </summary>
        public SiemIntegrationRepositoryConnectionPolicy()
        {
        }

        #endregion

        #region Equality and Hashing

        /// <summary>
        /// Compares both strings with ordinal, case-sensitive string equality. Two nulls match, but
        /// null against empty does not, so a deserialized null differs from the empty default.
        /// </summary>
        public bool Equals(SiemIntegrationRepositoryConnectionPolicy other)
        {
            if (other == null)
                return false;

            if (Uri == null && other.Uri != null)
                return false;
            // A null other.Uri also fails here, because String.Equals(null) returns false.
            if (Uri != null && !Uri.Equals(other.Uri))
                return false;
            
            if (RootCertificate == null && other.RootCertificate != null)
                return false;
            if (RootCertificate != null && !RootCertificate.Equals(other.RootCertificate))
                return false;

            return true;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as SiemIntegrationRepositoryConnectionPolicy);
        }

        /// <summary>
        /// Combines the same two fields that Equals compares, with null counting as zero, so equal
        /// instances produce equal hashes.
        /// </summary>
        public override int GetHashCode()
        {
            return (Uri?.GetHashCode() ?? 0) ^
                (RootCertificate?.GetHashCode() ?? 0);
        }
        #endregion
    }
}
