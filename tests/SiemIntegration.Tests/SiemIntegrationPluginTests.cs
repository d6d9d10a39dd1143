/*
 * Runs the whole plugin inside TestRig, which hosts it with a publisher per data source, a
 * changeable policy and captured statuses and telemetry. A Receiver, where used, accepts uploads
 * on a loopback port. Each test builds a policy with TestRig.Policy, starts the plugin, publishes
 * or preloads data, then waits with Eventually for statuses, telemetry or payloads. The repository
 * count is read from NumSiemDataConnectionsEnabled in the latest telemetry. The retry and service
 * tag tests run rigs one after another on the same data folder, so stored state carries across a
 * restart.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Torritix.SecurityCenter.Agent.Plugin.BiosEventCapture.AttributeEnums;
using Torritix.TrustedDevice.Agent.Plugin.BiosEventCapture.Records;
using Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Panels;
using Torritix.TrustedDevice.Common.Enums;
using Torritix.TrustedDevice.IPC.Callback;
using Xunit;
using static SiemIntegration.Tests.TestRig;
using static Torritix.TrustedDevice.Common.CommandLine.ReturnValue;

namespace SiemIntegration.Tests
{
    /// <summary>The plugin's tasks, run as the agent runs them, with the SIEM receiver on loopback where they upload.</summary>
    public class SiemIntegrationPluginTests
    {
        private static readonly string UnusedPin = Convert.ToBase64String(new byte[32]);

        /// <summary>
        /// Asks the plugin to report and waits past the current second so that the next telemetry
        /// is a separate update. It returns the enabled connection count of the latest update, or
        /// -1 if none has arrived. The list is read under its own lock because other code may add
        /// to it meanwhile.
        /// </summary>
        private static int RepositoriesInTelemetry(TestRig rig)
        {
            rig.Plugin.PerformSiemReporting();
            Thread.Sleep(1100); // telemetry of the same second is one update
            lock (rig.Telemetry) return rig.Telemetry.LastOrDefault()?.NumSiemDataConnectionsEnabled ?? -1;
        }

        /// <summary>
        /// Publishes one item to each of the five sources. The BiosEvents list also carries a
        /// notification record that is not a BIOS event.
        /// </summary>
        private static void PublishAll(TestRig rig)
        {
            rig.BiosVerification.Publish(Samples.Verification(ImageAttestationReturnValue.Success));
            rig.SecurityScore.Publish(Samples.Score(EventId.SecurityScoreAssessmentFallbackLevel3Informational));
            rig.ImageCaptures.Publish(Samples.List(Samples.Image(1)));
            rig.IndicatorsOfAttack.Publish(Samples.IndicatorsOfAttack(ThreatState.Suspected, ThreatState.Clear));
            rig.BiosEvents.Publish(Samples.List(Samples.BiosEvent(BIOSGeneratedEventCode.BootOrderChanged, 2), new SystemNotificationEventRecord()));
        }

        [Fact]
        public void Start_InitializesOneRepositoryPerPolicyRepositoryAndIsActive()
        {
            // Two named repositories are expected to show as two enabled connections.
            using (var rig = new TestRig(Policy(4431, UnusedPin, new[] { "First", "Second" })))
            {
                var plugin = rig.Start();

                Assert.Equal(ManagerState.Active, plugin.ManagerState);
                Assert.Equal(2, RepositoriesInTelemetry(rig));
            }
        }

        [Theory]
        [InlineData("policy proxy", "Failed to locate the Policy Proxy plugin")]
        [InlineData("data aggregator", "Failed to locate the Data Aggregator plugin")]
        [InlineData("device controller", "Failed to locate the Device Management Controller plugin")]
        public void Start_WithAPluginMissing_ReportsItAndEndsInError(string missing, string message)
        {
            // Only the named plugin is left out. Its absence must put the plugin into Error and
            // post that plugin's own error message.
            using (var rig = new TestRig(Policy(4431, UnusedPin, new[] { "First" }), withPolicyProxy: missing != "policy proxy",
                withAggregator: missing != "data aggregator", withController: missing != "device controller"))
            {
                var plugin = rig.Start();

                Assert.Equal(ManagerState.Error, plugin.ManagerState);
                Assert.Contains(rig.Statuses, s => s.MessageType == IpcStatusType.Error && s.Message == message);
            }
        }

        [Fact]
        public void PolicyChange_AddsAndRemovesRepositories_AndAnInvalidPolicyIsReportedAndNotApplied()
        {
            using (var rig = new TestRig(Policy(4431, UnusedPin, new[] { "First" })))
            {
                rig.Start();
                Assert.Equal(1, RepositoriesInTelemetry(rig));

                rig.ChangePolicy(Policy(4431, UnusedPin, new[] { "First", "Second" }));
                Eventually(() => RepositoriesInTelemetry(rig) == 2);

                // The http scheme makes this policy invalid. The plugin must report it and keep
                // the two repositories it had rather than add a third.
                rig.ChangePolicy(Policy(4431, UnusedPin, new[] { "First", "Second", "Third" }, scheme: "http"));
                Eventually(() => rig.Statuses.Any(s => s.Message == "Policy is invalid"));
                Assert.Equal(2, RepositoriesInTelemetry(rig));

                // Dropping First while keeping Second brings the count back to one.
                rig.ChangePolicy(Policy(4431, UnusedPin, new[] { "Second" }));
                Eventually(() => RepositoriesInTelemetry(rig) == 1);
            }
        }

        [Fact]
        public void Events_OfEachSourceAreFilteredAndUploadedWithTheEndpoint()
        {
            // The policy takes the receiver's port and pin so that uploads reach it.
            using (var receiver = new Receiver())
            using (var rig = new TestRig(Policy(receiver.Port, receiver.Pin, new[] { "Main" },
                new[] { "BiosEvents Info", "BiosVerification High", "ImageCapture Info", "IndicatorsOfAttack Error", "SecurityScore Error" })))
            {
                rig.Start();
                PublishAll(rig);

                // Waits for the BiosEvents upload, the last one PublishAll sends.
                Eventually(() => receiver.SourceNames.Contains("BiosEvents"));
                // Distinct and ordered, so the check holds whatever order the uploads arrive in.
                // Each source is filtered to its configured severity; for example, only the Error
                // chain of IndicatorsOfAttack gets through.
                var records = receiver.Payloads.SelectMany(p => p["records"]).Select(r => $"{r["sourceName"]}/{r["severityName"]}");
                Assert.Equal(new[] { "BiosEvents/Info", "BiosVerification/High", "ImageCapture/Info", "IndicatorsOfAttack/Error", "SecurityScore/Error" },
                    records.Distinct().OrderBy(r => r));
                // The endpoint carries the service tag and a non-empty fully qualified domain
                // name.
                var endpoint = receiver.Payloads[0]["endpoint"];
                Assert.Equal("TAG0001", (string)endpoint["serviceTag"]);
                Assert.False(string.IsNullOrEmpty((string)endpoint["fqdn"]));
            }
        }

        [Fact]
        public void PrimaryAction_UploadsTheDigestAndReportsItsPayload()
        {
            using (var receiver = new Receiver())
            using (var rig = new TestRig(Policy(receiver.Port, receiver.Pin, new[] { "Main" }, Samples.AllSources)))
            {
                // The digest is built from data preloaded on the publishers before Start.
                rig.BiosEvents.Data = Samples.List(Samples.BiosEvent(BIOSGeneratedEventCode.BootOrderChanged, 1), Samples.BiosEvent(BIOSGeneratedEventCode.BootOrderChanged, 2));
                rig.IndicatorsOfAttack.Data = Samples.IndicatorsOfAttack(ThreatState.Suspected, ThreatState.Clear);
                rig.Start().PerformSiemReporting();

                // The digest is reported through a status whose Payload is a JSON array; with one
                // repository, it holds one element.
                Eventually(() => rig.Statuses.Any(s => s.Payload != null));
                var reported = JArray.Parse(rig.Statuses.Single(s => s.Payload != null).Payload);
                var records = reported.Single()["records"];
                // Only the two sources given data appear, and BiosEvents keeps its later event,
                // BootOrderChanged-2.
                Assert.Equal(new[] { "Digest:BiosEvents", "Digest:IndicatorsOfAttack" }, records.Select(r => (string)r["sourceName"]));
                Assert.Equal("BootOrderChanged-2", (string)records[0]["correlationId"]);
                // The reported payload must equal, token for token, one that the receiver got.
                Assert.Contains(receiver.Payloads, p => JToken.DeepEquals(p, reported.Single()));
            }
        }

        [Fact]
        public void Telemetry_ReachesAConsumerOncePerUpdate()
        {
            using (var rig = new TestRig(Policy(4431, UnusedPin, new[] { "Main" })))
            {
                rig.Start().PerformSiemReporting();

                // One report yields exactly one telemetry update.
                Eventually(() => rig.Telemetry.Count == 1);
                // The consumer's single source returns null when Query is passed true and data
                // when it is passed false.
                Assert.Null(rig.TelemetryConsumer.Sources.Single().Query(true, CancellationToken.None));
                Assert.NotNull(rig.TelemetryConsumer.Sources.Single().Query(false, CancellationToken.None));
            }
        }

        [Fact]
        public void Retry_StoresAFailedUploadAndDeliversItAfterARestart()
        {
            // Certificates stay in certDir so that the second Receiver, reusing this folder and
            // port, still fits the pin written into the policy.
            var certDir = TempFolder();
            var dataFolder = TempFolder();
            string policy;
            int port;
            // This Receiver is disposed before the plugin starts, so nothing listens on the port
            // and the first upload fails.
            using (var down = new Receiver(certDir))
            {
                port = down.Port;
                policy = Policy(down.Port, down.Pin, new[] { "Main" }, Samples.AllSources);
            }

            // The failed upload must land in the storage file under the shared data folder.
            using (var rig = new TestRig(policy, dataFolder))
            {
                rig.Start();
                rig.BiosVerification.Publish(Samples.Verification(ImageAttestationReturnValue.Success));
                Eventually(() => StoredRetryData(dataFolder));
            }

            // A receiver now listens on the original port, so after the restart the stored record
            // must arrive within 90 seconds and leave storage.
            using (var receiver = new Receiver(certDir, port))
            using (var rig = new TestRig(policy, dataFolder))
            {
                rig.Start();
                Eventually(() => receiver.SourceNames.Contains("BiosVerification"), 90);
                Eventually(() => !StoredRetryData(dataFolder));
            }
        }

        [Fact]
        public void Retry_DataOfARepositoryNoLongerConfiguredIsPruned()
        {
            var dataFolder = TempFolder();
            // Port 1 has no receiver, so uploads from the Gone repository fail and are stored.
            using (var rig = new TestRig(Policy(1, UnusedPin, new[] { "Gone" }, Samples.AllSources), dataFolder))
            {
                rig.Start();
                rig.BiosVerification.Publish(Samples.Verification(ImageAttestationReturnValue.Success));
                Eventually(() => StoredRetryData(dataFolder));
            }

            // With only Kept in the policy, the retry data of Gone must already be removed when
            // Start returns.
            using (var rig = new TestRig(Policy(1, UnusedPin, new[] { "Kept" }, Samples.AllSources), dataFolder))
            {
                rig.Start();
                Assert.False(StoredRetryData(dataFolder));
            }
        }

        /// <summary>
        /// True when the storage XML has an element whose Name starts with RetryData_ and that
        /// holds child elements, which the tests take as stored retry data.
        /// </summary>
        private static bool StoredRetryData(string dataFolder)
        {
            var file = Path.Combine(dataFolder, "TrustedDevice", "SiemData", "SiemData.xml");
            try
            {
                return File.Exists(file) && System.Xml.Linq.XDocument.Load(file).Root.Elements().Any(e => ((string)e.Attribute("Name")).StartsWith("RetryData_") && e.HasElements);
            }
            catch (System.Xml.XmlException)
            {
                return false; // read while the storage was writing it
            }
        }

        [Fact]
        public void ServiceTagChange_ReregistersEveryRepository()
        {
            var dataFolder = TempFolder();
            // One controller is shared across every run, so registration contexts persist from one
            // rig to the next.
            var controller = new Torritix.TrustedDevice.Common.DeviceManagementController();
            var policy = Policy(4431, UnusedPin, new[] { "First", "Second" });
            // Reads each repository's agent id from the controller context for its registration
            // address and tenant values.
            string[] AgentIds() => new[] { "First", "Second" }.Select(name => controller.CreateContext(
                new Uri($"https://127.0.0.1:4431/register/{name}"), null, "tenant", "secret-api-key", "tenant-id").AgentId).ToArray();
            // Starts and disposes a rig with the given service tag, one agent run per call.
            void Run(string serviceTag)
            {
                using (var rig = new TestRig(policy, dataFolder, controller))
                    rig.Start(serviceTag);
            }

            Run("TAG-A");
            var registered = AgentIds();
            // A second run with the same tag keeps both agent ids.
            Run("TAG-A");
            Assert.Equal(registered, AgentIds());

            // A new service tag must give both repositories new agent ids.
            Run("TAG-B");
            var reregistered = AgentIds();
            Assert.NotEqual(registered[0], reregistered[0]);
            Assert.NotEqual(registered[1], reregistered[1]);
        }

        [Fact]
        public void Stop_EndsInactiveAndForwardsNothingMore()
        {
            using (var receiver = new Receiver())
            using (var rig = new TestRig(Policy(receiver.Port, receiver.Pin, new[] { "Main" }, Samples.AllSources)))
            {
                var plugin = rig.Start();
                // After StopPlugin the plugin is Inactive, and nothing published afterwards may
                // reach the receiver within two seconds.
                plugin.StopPlugin();

                Assert.Equal(ManagerState.Inactive, plugin.ManagerState);
                PublishAll(rig);
                Thread.Sleep(2000);
                Assert.Empty(receiver.Payloads);
            }
        }

        [Fact]
        public void Panel_ShowsItsTextsAndItsButtonRunsThePrimaryAction()
        {
            // The panel is shown in a form because PerformClick does nothing on a control that
            // cannot be selected.
            using (var receiver = new Receiver())
            using (var rig = new TestRig(Policy(receiver.Port, receiver.Pin, new[] { "Main" }, Samples.AllSources)))
            using (var form = new Form())
            using (var panel = new SiemIntegrationPanel(rig.Agent))
            {
                // A single SelfHealing chain gives the digest something to upload.
                rig.IndicatorsOfAttack.Data = Samples.IndicatorsOfAttack(ThreatState.SelfHealing);
                rig.Start();
                form.Controls.Add(panel);
                form.Show();

                Assert.Equal(nameof(SiemIntegrationPanel), panel.Name);
                Assert.Equal("SIEM Integration", panel.HeaderText);
                Assert.StartsWith("Send the SIEM digest", panel.PromptText);
                Assert.Equal(("SIEM Integration", 100), (panel.NavText, panel.NavPosition));
                // The click must run the primary action: the IndicatorsOfAttack digest reaches the
                // receiver and the request status is posted.
                panel.ActionButton.PerformClick();

                Eventually(() => receiver.SourceNames.Contains("Digest:IndicatorsOfAttack"));
                Assert.Contains(rig.Statuses, s => s.Message == "SIEM Digest and Telemetry Reporting has been requested");
            }
        }
    }
}
