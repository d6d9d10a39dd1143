using Torritix.Client.Framework.Security;
using Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Enums;
using Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Interfaces;
using Torritix.TrustedDevice.Common;
using Torritix.TrustedDevice.PolicyManager.Interfaces;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Policy
{
    /// <summary>
    /// Policy Definition for the SIEM Integration Plugin
    /// </summary>
    [Serializable, JsonObject, XmlRoot(nameof(SiemIntegrationPolicy))]
    [RegistryOverrideGroup(nameof(SiemIntegrationPolicy))]
    public sealed class SiemIntegrationPolicy : ISiemIntegrationPolicy
    {
        /// <summary>
        /// Name attribute identifying the SIEM Policy
        /// </summary>
        public const string PolicyName = nameof(SiemIntegrationPolicy);

        /// <summary>
        /// Location of the SIEM Policy in the agent's policy
        /// </summary>
        public const string LocationFragment = PolicyName;

        /// <summary>
        /// Default delay for the first data transfer after the plugin starts running
        /// </summary>
        public const int DefaultDelayedStartupInMinutes = 20;

        /// <summary>
        /// Default transfer interval for all repositories
        /// </summary>
        public const int DefaultRefreshIntervalInMinutes = 60 * 24;

        /// <summary>
        /// Minimum delay is 0
        /// </summary>
        private const int MinimumDelayInMinutes = 0;

        /// <summary>
        /// Minimum interval is 1 minute
        /// </summary>
        private const int MinimumIntervalInMinutes = 1;

        /// <summary>
        /// Delay in minutes after the plugin is loaded before starting the transfer cycles
        /// </summary>
        [JsonProperty(nameof(DelayedStartupInMinutes))]
        [XmlElement(nameof(DelayedStartupInMinutes))]
        public int DelayedStartupInMinutes { get; set; } = DefaultDelayedStartupInMinutes;

        /// <summary>
        /// Interval in minutes between data transfer to the external repositories
        /// </summary>
        [JsonProperty(nameof(RefreshIntervalInMinutes))]
        [XmlElement(nameof(RefreshIntervalInMinutes))]
        public int RefreshIntervalInMinutes { get; set; } = DefaultRefreshIntervalInMinutes;

        /// <summary>
        /// List of external repositories to transfer data.
        /// </summary>
        [JsonProperty(nameof(Repositories))]
        [XmlArray(nameof(Repositories))]
        [XmlArrayItem("Repository")]
        [RegistryOverrideArrayProperty(nameof(Repositories), RegistryValueKind.None)]
        public List<SiemIntegrationRepositoryPolicy> Repositories { get; set; } = new List<SiemIntegrationRepositoryPolicy>();

        /// <summary>
        /// Prints all the policy values into the plugin log
        /// </summary>
        /// <param name="logHelper"></param>
        public void LogPolicyValues(ILogHelper logHelper)
        {
            // The whole instance, repositories included, is written as one JSON line with
            // Newtonsoft's default settings, so every serialized property ends up in the log.
            if (logHelper == null)
            {
                throw new ArgumentNullException(nameof(logHelper));
            }

            var json = JsonConvert.SerializeObject(this);
            logHelper.LogInfo($"{PolicyName}: {json}");
        }

        /// <summary>
        /// Performs validation checks on the current instance
        /// </summary>
        /// <param name="logHelper"></param>
        /// <returns></returns>
        public bool Validate(ILogHelper logHelper)
        {
            // Validate changes the instance. Out-of-range delay, refresh, retry and digest
            // intervals are overwritten with defaults in place, so Equals and GetHashCode can give
            // different results after it runs. Only hard errors clear the result. Substitutions
            // are logged at info level and still return true.
            var ret = true;

            if (logHelper is null)
            {
                throw new ArgumentNullException(nameof(logHelper));
            }

            // validate the plugin policy
            ValidatePluginPolicy(logHelper);

            // track repository names uniqueness
            var uniqueRepositoryNames = new Dictionary<string, int>();

            // validate each repository
            foreach (var policy in Repositories)
            {
                // Blank names are logged under this placeholder. Each check below is written as
                // check(...) && ret, so it always runs before ret is read. A repository therefore
                // logs all of its errors instead of stopping at the first failing section.
                var repositoryName = "Unnamed";

                // validate name
                if (string.IsNullOrWhiteSpace(policy.Name))
                {
                    // A blank name fails here but is not counted, so several blank names each
                    // report this error and never reach the duplicate check below.
                    logHelper.LogError("All repositories must have unique Names");
                    ret = false;
                }
                else
                {
                    // get current count
                    uniqueRepositoryNames.TryGetValue(policy.Name, out var count);
                    // TryGetValue leaves count at 0 for an unseen name. The first occurrence
                    // stores 1 and a repeat stores 2. Keys use the default case-sensitive
                    // comparer.
                    count++;
                    uniqueRepositoryNames[policy.Name] = count;

                    repositoryName = policy.Name;
                }

                // validate the connection policy
                ret = ValidateConnectionPolicy(logHelper, repositoryName, policy.Connection) && ret;

                // validate the registration policy
                ret = ValidateRegistrationPolicy(logHelper, repositoryName, policy.Registration) && ret;

                // validate the retry policy
                ValidateRetryPolicy(logHelper, repositoryName, policy.Retry);

                // validate the events policy
                ret = ValidateEventsPolicy(logHelper, repositoryName, policy.Events) && ret;

                // validate the digest policy
                ret = ValidateDigestPolicy(logHelper, repositoryName, policy.Digest) && ret;
            }

            // validate unique repository names
            foreach (var name in uniqueRepositoryNames)
            {
                // Each duplicated name is reported once, however many times it repeats.
                if (name.Value > 1)
                {
                    logHelper.LogError($"All repositories must have unique Names, found more than one named {name.Key}");
                    ret = false;
                }
            }

            return ret;
        }

        /// <summary>
        /// Validate the plugins delay and interval policy
        /// </summary>
        /// <param name="logHelper"></param>
        private void ValidatePluginPolicy(ILogHelper logHelper)
        {
            // Zero is allowed for the delay; only negative values fall back to the 20-minute
            // default. This check and the next only substitute and log, so they never fail
            // validation.
            if (DelayedStartupInMinutes < MinimumDelayInMinutes)
            {
                logHelper.LogInfo($"Configured delayed startup ({DelayedStartupInMinutes})" +
                    $" is below policy minimum ({MinimumDelayInMinutes}). Using default.");
                DelayedStartupInMinutes = DefaultDelayedStartupInMinutes;
            }

            // Zero or negative values fall back to 1440 minutes (60 * 24, one day).
            if (RefreshIntervalInMinutes < MinimumIntervalInMinutes)
            {
                logHelper.LogInfo($"Configured refresh interval ({RefreshIntervalInMinutes})" +
                    $" is below policy minimum ({MinimumIntervalInMinutes}). Using default.");
                RefreshIntervalInMinutes = DefaultRefreshIntervalInMinutes;
            }
        }

        #region interface

        /// <summary>
        /// Tests whether the current instance equals another policy instance
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public bool Equals(ISiemIntegrationPolicy other)
        {
            if (other is null)
            {
                return false;
            }

            if (DelayedStartupInMinutes != other.DelayedStartupInMinutes)
            {
                return false;
            }

            if (RefreshIntervalInMinutes != other.RefreshIntervalInMinutes)
            {
                return false;
            }

            // Repositories are compared by position, so the same entries in a different order
            // compare unequal.
            if (Repositories.Count != other.Repositories.Count)
            {
                return false;
            }

            // Strict ordered comparison of the received repositories list
            for (int i = 0; i < Repositories.Count; i++)
            {
                // A null entry here matches only a null entry at the same index.
                if (Repositories[i] == null && other.Repositories[i] != null)
                {
                    return false;
                }
                if (Repositories[i] != null && !Repositories[i].Equals(other.Repositories[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Override to support equality test of PolicyObject type
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj) => Equals(obj as ISiemIntegrationPolicy);

        /// <summary>
        /// Override to support equality test of PolicyObjecttype
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // XOR does not depend on order, so reordered lists hash alike even though Equals
            // treats them as different. Equal instances still give equal hashes. Null entries add
            // nothing.
            var hashcode = 0;

            hashcode ^= DelayedStartupInMinutes.GetHashCode();
            hashcode ^= RefreshIntervalInMinutes.GetHashCode();

            foreach (var policy in Repositories)
            {
                hashcode ^= policy != null ? policy.GetHashCode() : 0;
            }

            return hashcode;
        }

        #region Repository validation

        /// <summary>
        /// Validate the repository Connection policy
        /// </summary>
        /// <param name="logHelper"></param>
        /// <param name="repository"></param>
        /// <param name="policy"></param>
        /// <returns></returns>
        private static bool ValidateConnectionPolicy(ILogHelper logHelper, string repository, SiemIntegrationRepositoryConnectionPolicy policy)
        {
            // Expects a non-null connection policy. The Uri and the certificate are checked
            // separately, so both problems are logged in one pass.
            var ret = true;

            // validate the repository connection settings
            try
            {
                // test that we have a valid connection url
                var uri = new Uri(policy.Uri);
                // Only absolute https URIs pass. http and any other scheme are logged as not
                // secure.
                if (uri.Scheme != Uri.UriSchemeHttps)
                {
                    logHelper.LogError($"{repository} repository is not configured with a secure Connection Uri");
                    ret = false;
                }
            }
            catch (ArgumentNullException)
            {
                // new Uri throws ArgumentNullException only for a null string.
                logHelper.LogError($"{repository} repository is not configured with a valid Connection Uri");
                ret = false;
            }
            catch (UriFormatException)
            {
                // Malformed or relative strings throw UriFormatException, and the rejected value
                // is copied into the log.
                logHelper.LogError($"{repository} repository is configured with an invalid Connection Uri ({policy.Uri})");
                ret = false;
            }

            // test that we have a valid root certificate
            if (string.IsNullOrWhiteSpace(policy.RootCertificate))
            {
                logHelper.LogError($"{repository} repository is not configured with a valid Connection Root Certificate hash");
                ret = false;
            }
            else
            {
                try
                {
                    // The hash set is built only to see whether Add accepts the value, and is then
                    // discarded. Any exception it throws marks the certificate hash invalid.
                    var test = new SubjectPublicKeyInfoHashes();

                    test.Add(policy.RootCertificate);
                }
                catch (Exception)
                {
                    logHelper.LogError($"{repository} repository is configured with an invalid Connection Root Certificate hash");
                    ret = false;
                }
            }

            return ret;
        }

        /// <summary>
        /// Validate the repository Registration policy
        /// </summary>
        /// <param name="logHelper"></param>
        /// <param name="repository"></param>
        /// <param name="policy"></param>
        /// <returns></returns>
        private static bool ValidateRegistrationPolicy(ILogHelper logHelper, string repository, SiemIntegrationRepositoryRegistrationPolicy policy)
        {
            // Uses the same Uri and root-certificate rules as the connection policy, plus the
            // tenant fields and the two JWT settings. Every failing field gets its own log line,
            // and all are checked.
            var ret = true;

            // validate the repository registration settings
            try
            {
                // test that we have a valid connection url
                var uri = new Uri(policy.Uri);
                if (uri.Scheme != Uri.UriSchemeHttps)
                {
                    logHelper.LogError($"{repository} repository is not configured with a secure Registration Uri");
                    ret = false;
                }
            }
            catch (ArgumentNullException)
            {
                logHelper.LogError($"{repository} repository is not configured with a valid Registration Uri");
                ret = false;
            }
            catch (UriFormatException)
            {
                logHelper.LogError($"{repository} repository is configured with an invalid Registration Uri ({policy.Uri})");
                ret = false;
            }

            // test that we have a valid root certificate
            if (string.IsNullOrWhiteSpace(policy.RootCertificate))
            {
                logHelper.LogError($"{repository} repository is not configured with a valid Registration Root Certificate hash");
                ret = false;
            }
            else
            {
                try
                {
                    var test = new SubjectPublicKeyInfoHashes();

                    test.Add(policy.RootCertificate);
                }
                catch (Exception)
                {
                    logHelper.LogError($"{repository} repository is configured with an invalid Registration Root Certificate hash");
                    ret = false;
                }
            }

            if (string.IsNullOrWhiteSpace(policy.Tenant))
            {
                logHelper.LogError($"{repository} repository is not configured with a valid Registration Tenant");
                ret = false;
            }

            if (string.IsNullOrWhiteSpace(policy.TenantApiKey))
            {
                logHelper.LogError($"{repository} repository is not configured with a valid Registration TenantApiKey");
                ret = false;
            }

            if (string.IsNullOrWhiteSpace(policy.TenantId))
            {
                logHelper.LogError($"{repository} repository is not configured with a valid Registration TenantId");
                ret = false;
            }

            // The algorithm name must match one of these exactly, letter case included.
            // List.Contains uses ordinal string equality.
            var signatureTypes = new List<string>
            {
                "PS256",
                "RS256",
            };

            if (string.IsNullOrWhiteSpace(policy.JwtTokenSignatureAlgorithm) ||
                !signatureTypes.Contains(policy.JwtTokenSignatureAlgorithm))
            {
                logHelper.LogError($"{repository} repository is not configured with a valid Registration JwtTokenSignatureAlgorithm");
                ret = false;
            }

            // The authentication source follows the same exact, case-sensitive match.
            var sourceTypes = new List<string>
            {
                "x5c",
                "x5t#S256",
            };

            if (string.IsNullOrWhiteSpace(policy.JwtTokenAuthenticationSource) ||
                !sourceTypes.Contains(policy.JwtTokenAuthenticationSource))
            {
                logHelper.LogError($"{repository} repository is not configured with a valid Registration JwtTokenAuthenticationSource");
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Validate the SIEM Repository retry policy
        /// </summary>
        /// <param name="logHelper"></param>
        /// <param name="repository"></param>
        /// <param name="policy"></param>
        private static void ValidateRetryPolicy(ILogHelper logHelper, string repository, SiemIntegrationRepositoryRetryPolicy policy)
        {
            // Retry intervals below one minute are replaced with the retry policy's own defaults.
            // This method never fails, which is why its result is not folded into Validate's
            // return value.
            if (policy.TransientRetryIntervalInMinutes < MinimumIntervalInMinutes)
            {
                logHelper.LogInfo($"{repository} repository is configured with a transient retry interval" +
                    $" ({policy.TransientRetryIntervalInMinutes}) below policy minimum ({MinimumIntervalInMinutes})." +
                    $" Using default.");
                policy.TransientRetryIntervalInMinutes = SiemIntegrationRepositoryRetryPolicy.DefaultTransientRetryIntervalInMinutes;
            }

            if (policy.RetryIntervalInMinutes < MinimumIntervalInMinutes)
            {
                logHelper.LogInfo($"{repository} repository is configured with a retry interval" +
                    $" ({policy.RetryIntervalInMinutes}) below policy minimum ({MinimumIntervalInMinutes})." +
                    $" Using default.");
                policy.RetryIntervalInMinutes = SiemIntegrationRepositoryRetryPolicy.DefaultRetryIntervalInMinutes;
            }
        }

        /// <summary>
        /// Validate the repository Events policy
        /// </summary>
        /// <param name="logHelper"></param>
        /// <param name="repository"></param>
        /// <param name="policy"></param>
        /// <returns></returns>
        private static bool ValidateEventsPolicy(ILogHelper logHelper, string repository, SiemIntegrationRepositoryEventsPolicy policy)
        {
            return ValidateDataSources(logHelper, repository, "event", policy.DataSources);
        }

        /// <summary>
        /// Validate the repository Digest policy
        /// </summary>
        /// <param name="logHelper"></param>
        /// <param name="repository"></param>
        /// <param name="policy"></param>
        /// <returns></returns>
        private static bool ValidateDigestPolicy(ILogHelper logHelper, string repository, SiemIntegrationRepositoryDigestPolicy policy)
        {
            // A digest interval below one minute falls back to the plugin-wide refresh default of
            // 1440 minutes, not to a digest-specific value.
            if (policy.DigestRefreshIntervalInMinutes < MinimumIntervalInMinutes)
            {
                logHelper.LogInfo($"{repository} repository is configured with a digest refresh interval" +
                    $" ({policy.DigestRefreshIntervalInMinutes}) below policy minimum ({MinimumIntervalInMinutes})." +
                    $" Using default.");
                policy.DigestRefreshIntervalInMinutes = DefaultRefreshIntervalInMinutes;
            }

            return ValidateDataSources(logHelper, repository, "digest", policy.DataSources);
        }

        /// <summary>
        /// Validate repository digest and event sources and severities
        /// </summary>
        /// <param name="logHelper"></param>
        /// <param name="repository"></param>
        /// <param name="policyType"></param>
        /// <param name="dataSources"></param>
        /// <returns></returns>
        private static bool ValidateDataSources(ILogHelper logHelper, string repository, string policyType, List<SiemIntegrationRepositoryDataSourcePolicy> dataSources)
        {
            // An empty data source list passes. The repository then admits every valid source and
            // severity.
            var ret = true;

            // test that the repository has valid source collector names
            foreach (var policy in dataSources)
            {
                // The raw SourceString is logged because the parsed value is only Unknown.
                if (policy.Source == SiemIntegrationSource.Unknown)
                {
                    logHelper.LogError($"{repository} repository is configured with an invalid {policyType} data source ({policy.SourceString})");
                    ret = false;
                }

                // One Unknown severity fails the whole source entry. The remaining entries are
                // still checked and logged.
                if (policy.Severities.Contains(SiemIntegrationSeverity.Unknown))
                {
                    logHelper.LogError($"{repository} repository is configured with invalid" +
                        $" {policyType} data severities in source {policy.Source} ({policy.SeveritiesString})");
                    ret = false;
                }
            }

            return ret;
        }

        #endregion

        #endregion
    }
}
