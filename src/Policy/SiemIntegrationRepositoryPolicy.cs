/*
 * Aggregates one SIEM repository's settings: a name plus connection, registration, retry, events
 * and digest sub-policies, each held as its own policy object. Equality and hashing delegate to
 * each sub-policy in turn, so two repositories are equal only when the name and every nested
 * setting match.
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
    public sealed class SiemIntegrationRepositoryPolicy : IEquatable<SiemIntegrationRepositoryPolicy>, IPolicyObject
    {
        [JsonProperty("Name")]
        [XmlElement("Name")]
        [RegistryOverrideProperty("_{4B10AEE7-5C4E-4ABB-987A-DE38C61851AE}", RegistryValueKind.String)]
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// The sub-policies are get-only and created with the instance, so they are never null and
        /// Equals and GetHashCode call them without checks. Because the property cannot be
        /// replaced, loading has to fill the existing object.
        /// </summary>
        [JsonProperty("Connection")]
        [XmlElement("Connection")]
        [RegistryOverrideProperty("Connection", RegistryValueKind.None)]
        public SiemIntegrationRepositoryConnectionPolicy Connection { get; } = new SiemIntegrationRepositoryConnectionPolicy();

        [JsonProperty("Registration")]
        [XmlElement("Registration")]
        [RegistryOverrideProperty("Registration", RegistryValueKind.None)]
        public SiemIntegrationRepositoryRegistrationPolicy Registration { get; } = new SiemIntegrationRepositoryRegistrationPolicy();

        /// <summary>
        /// Unlike its sibling sub-policies, Retry carries no registry override attribute.
        /// </summary>
        [JsonProperty("Retry")]
        [XmlElement("Retry")]
        public SiemIntegrationRepositoryRetryPolicy Retry { get; } = new SiemIntegrationRepositoryRetryPolicy();

        [JsonProperty("Events")]
        [XmlElement("Events")]
        [RegistryOverrideProperty("Events", RegistryValueKind.None)]
        public SiemIntegrationRepositoryEventsPolicy Events { get; } = new SiemIntegrationRepositoryEventsPolicy();

        [JsonProperty("Digest")]
        [XmlElement("Digest")]
        [RegistryOverrideProperty("Digest", RegistryValueKind.None)]
        public SiemIntegrationRepositoryDigestPolicy Digest { get; } = new SiemIntegrationRepositoryDigestPolicy();

        /// <summary>
        /// Evaluate whether or not the input object instance is equal to this instance
        /// </summary>
        public bool Equals(SiemIntegrationRepositoryPolicy other)
        {
            if (other == null)
                return false;

            // The name uses ordinal, case-sensitive comparison. Null equals only null, so an empty
            // string and null differ.
            if (Name == null && other.Name != null)
                return false;
            if (Name != null && !Name.Equals(other.Name))
                return false;

            // The checks run in declaration order and stop at the first difference, and each one
            // relies on that sub-policy's own Equals.
            if (!Connection.Equals(other.Connection))
                return false;

            if (!Registration.Equals(other.Registration))
                return false;

            if (!Retry.Equals(other.Retry))
                return false;

            if (!Events.Equals(other.Events))
                return false;

            if (!Digest.Equals(other.Digest))
                return false;

            return true;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as SiemIntegrationRepositoryPolicy);
        }

        public override int GetHashCode()
        {
            // XORs the name hash with every sub-policy hash, covering the same members that Equals
            // compares.
            return 0
                ^ (Name?.GetHashCode() ?? 0)
                ^ Connection.GetHashCode()
                ^ Registration.GetHashCode()
                ^ Retry.GetHashCode()
                ^ Events.GetHashCode()
                ^ Digest.GetHashCode();
        }
    }
}
