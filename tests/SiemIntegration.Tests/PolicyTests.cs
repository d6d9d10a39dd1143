/*
 * Checks the SIEM integration policy as the plugin reads it. Each test builds policy JSON with
 * TestRig.Policy, edits the object under the location fragment, writes it to a temporary file and
 * reads it back through TrustedDevicePolicyProxy. The tests cover which repositories Validate
 * refuses and which interval values it replaces with defaults. They also check that Equals
 * compares the tenant API key, while LogPolicyValues keeps that key and the tenant id out of its
 * single log line.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torritix.Client.Framework.Common;
using Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Policy;
using Torritix.TrustedDevice.Common;
using Torritix.TrustedDevice.PolicyManager;
using Xunit;

namespace SiemIntegration.Tests
{
    public class PolicyTests
    {
        private static readonly string Pin = System.Convert.ToBase64String(new byte[32]);

        /// <summary>Reads a policy as the plugin does, through the policy proxy, after changing it.</summary>
        private static SiemIntegrationPolicy Read(System.Action<JObject> change = null, params string[] names)
        {
            var json = JObject.Parse(TestRig.Policy(4431, Pin, names.Any() ? names : new[] { "Main" }, Samples.AllSources));
            change?.Invoke((JObject)json[SiemIntegrationPolicy.LocationFragment]);
            var file = Path.Combine(TestRig.TempFolder(), "policy.json");
            File.WriteAllText(file, json.ToString());
            using (var proxy = new TrustedDevicePolicyProxy(file))
                return proxy.GetPolicy<SiemIntegrationPolicy>(SiemIntegrationPolicy.LocationFragment);
        }

        [Theory]
        [InlineData("Connection.Uri", "http://127.0.0.1:4431/siem")]
        [InlineData("Connection.Uri", "")]
        [InlineData("Registration.RootCertificate", "bm90IGEgaGFzaA==")]
        [InlineData("Registration.TenantApiKey", " ")]
        [InlineData("Registration.JwtSignature", "HS256")]
        [InlineData("Registration.JwtSource", "kid")]
        [InlineData("Events.DataSources[0].Source", "Nowhere")]
        [InlineData("Digest.DataSources[0].Severities", "Info Severe")]
        [InlineData("Name", "")]
        public void Validate_RefusesAnInvalidRepository(string path, string value)
        {
            // The path is relative to the first repository and must resolve to an existing value
            // token, or the assignment fails. Setting Value replaces the text in place; for
            // example, Registration.TenantApiKey becomes a single space.
            var policy = Read(p => ((JValue)p.SelectToken($"Repositories[0].{path}")).Value = value);

            Assert.False(policy.Validate(new LogHelper("TEST")));
        }

        [Fact]
        public void Validate_RefusesRepositoriesOfTheSameName_AndAcceptsAValidPolicy()
        {
            // Two distinctly named repositories validate, while a second repository also named
            // Twin makes the whole policy fail.
            Assert.True(Read(null, "First", "Second").Validate(new LogHelper("TEST")));
            Assert.False(Read(null, "Twin", "Twin").Validate(new LogHelper("TEST")));
        }

        [Fact]
        public void Validate_UsesTheDefaultsForIntervalsBelowTheMinimum()
        {
            // Every value here is at or below the accepted minimum, yet Validate is still expected
            // to return true, with each interval replaced rather than the policy refused.
            var policy = Read(p =>
            {
                p["DelayedStartupInMinutes"] = -1;
                p["RefreshIntervalInMinutes"] = 0;
                p["Repositories"][0]["Retry"]["TransientRetryIntervalInMinutes"] = 0;
                p["Repositories"][0]["Retry"]["RetryIntervalInMinutes"] = 0;
                p["Repositories"][0]["Digest"]["DigestRefreshIntervalInMinutes"] = 0;
            });

            Assert.True(policy.Validate(new LogHelper("TEST")));
            var repository = policy.Repositories[0];
            // Expected defaults, in order: delayed startup 20, refresh 1440, transient retry 5,
            // retry 60 and digest refresh 1440 minutes.
            Assert.Equal((20, 1440, 5, 60, 1440), (policy.DelayedStartupInMinutes, policy.RefreshIntervalInMinutes,
                repository.Retry.TransientRetryIntervalInMinutes, repository.Retry.RetryIntervalInMinutes, repository.Digest.DigestRefreshIntervalInMinutes));
        }

        [Fact]
        public void Equals_ComparesTheTenantFields_WhichTheLogLeavesOut()
        {
            // Two reads of the same generated JSON compare equal. Changing only the tenant API key
            // makes them unequal, so Equals covers a field the log hides.
            var policy = Read();
            Assert.Equal("secret-api-key", policy.Repositories[0].Registration.TenantApiKey);
            Assert.True(policy.Equals(Read()));
            Assert.False(policy.Equals(Read(p => p["Repositories"][0]["Registration"]["TenantApiKey"] = "other-key")));

            // Single throws unless LogPolicyValues writes exactly one line.
            var log = new RecordingLog();
            policy.LogPolicyValues(log);
            Assert.Contains("\"Name\":\"Main\"", log.Lines.Single());
            Assert.DoesNotContain("secret-api-key", log.Lines.Single());
            Assert.DoesNotContain("tenant-id", log.Lines.Single());
        }

        /// <summary>
        /// Collects every message, including the one passed with an exception, so a test can search
        /// all text a policy writes.
        /// </summary>
        private sealed class RecordingLog : ILogHelper
        {
            public List<string> Lines { get; } = new List<string>();
            public Log Instance { get; } = new Log("TEST");
            public void LogTrace(string message) => Lines.Add(message);
            public void LogDebug(string message) => Lines.Add(message);
            public void LogInfo(string message) => Lines.Add(message);
            public void LogWarning(string message) => Lines.Add(message);
            public void LogError(string message) => Lines.Add(message);
            public void LogException(string message, System.Exception exception) => Lines.Add(message);
        }
    }
}
