/*
 * Holds one SIEM data-source entry as two raw strings loaded from JSON, XML or registry overrides,
 * and parses each string into typed values as soon as it is set. The SourceString setter fills
 * Source and the SeveritiesString setter rebuilds Severities. Equality and hashing look only at
 * the raw strings, never at the parsed values.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Enums;
using Microsoft.Win32;
using Newtonsoft.Json;
using Torritix.TrustedDevice.PolicyManager.Interfaces;

namespace Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Policy
{
    [Serializable]
    [JsonObject]
    [RegistryOverrideGroup("SiemIntegrationPolicy")]
    public sealed class SiemIntegrationRepositoryDataSourcePolicy : IEquatable<SiemIntegrationRepositoryDataSourcePolicy>, IPolicyObject
    {
        string _sourceString = String.Empty;
        [JsonProperty("Source")]
        [XmlAttribute("Source")]
        [RegistryOverrideProperty("_{4B10AEE7-5C4E-4ABB-987A-DE38C61851AE}", RegistryValueKind.String)]
        public string SourceString
        {
            get
            {
                return _sourceString;
            }
            set
            {
                // The raw value is kept exactly as given, including null or surrounding spaces,
                // and this is what Equals and GetHashCode compare.
                _sourceString = value;

                try
                {
                    // Parsing trims the text and ignores case. Null becomes "", which Enum.Parse
                    // rejects, so null, blank or unknown text all land in the catch and give
                    // Unknown.
                    Source = (SiemIntegrationSource)Enum.Parse(typeof(SiemIntegrationSource), _sourceString?.Trim() ?? string.Empty, ignoreCase: true);
                }
                catch (Exception)
                {
                    Source = SiemIntegrationSource.Unknown;
                }
            }
        }

        /// <summary>
        /// Only the SourceString setter assigns this, and it is left out of JSON and XML so only
        /// the string form is stored.
        /// </summary>
        [JsonIgnore, XmlIgnore] public SiemIntegrationSource Source { get; private set; } = SiemIntegrationSource.Unknown;

        string _severitiesString = String.Empty;
        [JsonProperty("Severities")]
        [XmlAttribute("Severities")]
        [RegistryOverrideProperty("Severities", RegistryValueKind.String)]
        public string SeveritiesString
        {
            get
            {
                return _severitiesString;
            }
            set
            {
                _severitiesString = value;

                // Every assignment replaces the list with a new one, so a reference taken earlier
                // keeps the old contents.
                Severities = new List<SiemIntegrationSeverity>();
                // Only a single space separates tokens: "a  b" splits into "a", "" and "b", and
                // the empty middle token is skipped. Null yields no tokens and an empty list.
                foreach (string severity in _severitiesString?.Split(' ') ?? new string[] { })
                {
                    try
                    {
                        if (string.IsNullOrWhiteSpace(severity))
                            continue;

                        Severities.Add((SiemIntegrationSeverity)Enum.Parse(typeof(SiemIntegrationSeverity), severity, ignoreCase: true));
                    }
                    catch (Exception)
                    {
                        // A token that names no severity adds Unknown instead of being dropped,
                        // and duplicate tokens each add an entry.
                        Severities.Add(SiemIntegrationSeverity.Unknown);
                    }
                }
            }
        }

        [JsonIgnore, XmlIgnore] public List<SiemIntegrationSeverity> Severities { get; private set; } = new List<SiemIntegrationSeverity>();


        /// <summary>
        /// Compares the raw strings with ordinal, case-sensitive equality, so "x" and "X" differ
        /// even when both parse to the same Source. Null matches only null.
        /// </summary>
        public bool Equals(SiemIntegrationRepositoryDataSourcePolicy other)
        {
            if (other == null)
                return false;

            if (SourceString == null && other.SourceString != null)
                return false;
            if (SourceString != null && !SourceString.Equals(other.SourceString))
                return false;

            if (SeveritiesString == null && other.SeveritiesString != null)
                return false;
            if (SeveritiesString != null && !SeveritiesString.Equals(other.SeveritiesString))
                return false;

            return true;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as SiemIntegrationRepositoryDataSourcePolicy);
        }

        public override int GetHashCode()
        {
            return 0
                ^ (SourceString?.GetHashCode() ?? 0)
                ^ (SeveritiesString?.GetHashCode() ?? 0);
        }
    }
}
