/*
 * Holds registration settings: an endpoint URI, a root certificate, tenant details, and a JWT
 * signature algorithm and authentication source, with defaults for the JWT pair. Equality compares
 * all seven strings through one helper, and the hash covers the same seven so the two stay
 * consistent.
 */
using System;
using System.Xml.Serialization;
using Microsoft.Win32;
using Newtonsoft.Json;
using Torritix.TrustedDevice.PolicyManager.Interfaces;

namespace Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Policy
{
    [Serializable]
    [JsonObject]
    [RegistryOverrideGroup("SiemIntegrationPolicy")]
    public sealed class SiemIntegrationRepositoryRegistrationPolicy : IEquatable<SiemIntegrationRepositoryRegistrationPolicy>, IPolicyObject
    {
        /// <summary>
        /// These defaults are assigned at construction and kept unless overwritten. They are
        /// compared as plain strings, so "ps256" would not equal the default.
        /// </summary>
        public const string DefaultJwtTokenSignatureAlgorithm = "PS256";
        public const string DefaultJwtTokenAuthenticationSource = "x5c";

        [JsonProperty("Uri")]
        [XmlElement("Uri")]
        [RegistryOverrideProperty("Uri", RegistryValueKind.String)]
        public string Uri { get; set; } = String.Empty;

        [JsonProperty("RootCertificate")]
        [XmlElement("RootCertificate")]
        [RegistryOverrideProperty("RootCertificate", RegistryValueKind.String)]
        public string RootCertificate { get; set; } = String.Empty;

        /// <summary>
        /// Tenant, TenantApiKey and TenantId are excluded from JSON but keep their XML element and
        /// registry override attributes.
        /// </summary>
        [JsonIgnore, XmlElement("Tenant")]
        [RegistryOverrideProperty("Tenant", RegistryValueKind.String)]
        public string Tenant { get; set; } = String.Empty;

        [JsonIgnore, XmlElement("TenantApiKey")]
        [RegistryOverrideProperty("TenantApiKey", RegistryValueKind.String)]
        public string TenantApiKey { get; set; } = String.Empty;

        [JsonIgnore, XmlElement("TenantId")]
        [RegistryOverrideProperty("TenantId", RegistryValueKind.String)]
        public string TenantId { get; set; } = String.Empty;

        [JsonProperty("JwtSignature")]
        [XmlElement("JwtSignature")]
        [RegistryOverrideProperty("JwtSignature", RegistryValueKind.String)]
        public string JwtTokenSignatureAlgorithm { get; set; } = DefaultJwtTokenSignatureAlgorithm;

        [JsonProperty("JwtSource")]
        [XmlElement("JwtSource")]
        [RegistryOverrideProperty("JwtSource", RegistryValueKind.String)]
        public string JwtTokenAuthenticationSource { get; set; } = DefaultJwtTokenAuthenticationSource;

        /// <summary>
        /// Null equals only null. Otherwise the helper uses ordinal, case-sensitive equality, so
        /// null and "" differ and "PS256" differs from "ps256".
        /// </summary>
        private static bool EquivalentStringValues(string a, string b)
        {
            if (a == null && b != null)
                return false;
            if (a != null && !a.Equals(b))
                return false;

            return true;
        }

        /// <summary>
        /// Evaluate whether or not the input object instance is equal to this instance
        /// </summary>
        public bool Equals(SiemIntegrationRepositoryRegistrationPolicy other)
        {
            if (other == null)
                return false;

            // Each field is checked in turn and the first mismatch returns false, so all seven
            // must match for true.
            if (!EquivalentStringValues(Uri, other.Uri))
                return false;
            
            if (!EquivalentStringValues(RootCertificate, other.RootCertificate))
                return false;

            if (!EquivalentStringValues(Tenant, other.Tenant))
                return false;

            if (!EquivalentStringValues(TenantApiKey, other.TenantApiKey))
                return false;

            if (!EquivalentStringValues(TenantId, other.TenantId))
                return false;
            
            if (!EquivalentStringValues(JwtTokenSignatureAlgorithm, other.JwtTokenSignatureAlgorithm))
                return false;
            
            if (!EquivalentStringValues(JwtTokenAuthenticationSource, other.JwtTokenAuthenticationSource))
                return false;

            return true;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as SiemIntegrationRepositoryRegistrationPolicy);
        }

        public override int GetHashCode()
        {
            // XORs each string's hash, counting null as 0. Strings that the helper treats as equal
            // hash alike, so this agrees with Equals.
            return 0
                ^ (Uri?.GetHashCode() ?? 0)
                ^ (RootCertificate?.GetHashCode() ?? 0)
                ^ (Tenant?.GetHashCode() ?? 0)
                ^ (TenantApiKey?.GetHashCode() ?? 0)
                ^ (TenantId?.GetHashCode() ?? 0)
                ^ (JwtTokenSignatureAlgorithm?.GetHashCode() ?? 0)
                ^ (JwtTokenAuthenticationSource?.GetHashCode() ?? 0);
        }
    }
}
