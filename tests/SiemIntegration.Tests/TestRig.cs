/*
 * Provides the harness for the SIEM integration plugin tests: a python receiver on loopback that
 * appends what it receives to a file, data sources for the other plugins, and a rig that puts an
 * agent, policy proxy, data aggregator and device controller around the plugin. A test builds
 * policy JSON with Policy from the receiver's port and pin, creates a TestRig with it, then calls
 * Start. Tests publish through the TestSource properties, read Payloads back and poll with
 * Eventually. Test parallelization is disabled for the assembly, since Start sets process-wide
 * environment variables that concurrent tests would share.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Torritix.Client.Framework.Agent;
using Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration;
using Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Data;
using Torritix.TrustedDevice.Common;
using Torritix.TrustedDevice.Common.DataAggregator;
using Torritix.TrustedDevice.Common.Interfaces;
using Torritix.TrustedDevice.IPC.Callback;
using Torritix.TrustedDevice.PolicyManager;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SiemIntegration.Tests
{
    /// <summary>The SIEM receiver stand-in (stubs/siem_receiver.py) on a loopback port.</summary>
    internal sealed class Receiver : IDisposable
    {
        /// <summary>
        /// The receiver process, killed and awaited in Dispose.
        /// </summary>
        private readonly Process _process;

        /// <summary>
        /// Starts the script with -u so its output is unbuffered and the first two lines can be
        /// read at once: a line beginning "pin " whose rest becomes Pin, then a line whose text
        /// after the last colon is the port actually used. With a null certDir, a new temp folder
        /// holds both the certificates and received.jsonl.
        /// </summary>
        public Receiver(string certDir = null, int port = 0)
        {
            CertDir = certDir ?? TestRig.TempFolder();
            OutFile = Path.Combine(CertDir, "received.jsonl");
            var script = Path.Combine(TestRig.RepositoryRoot, "stubs", "siem_receiver.py");
            _process = Process.Start(new ProcessStartInfo("python3", $"-u \"{script}\" --port {port} --out \"{OutFile}\" --cert-dir \"{CertDir}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            Pin = _process.StandardOutput.ReadLine().Substring("pin ".Length);
            // For example, a line ending in ":50123" gives Port 50123.
            Port = int.Parse(_process.StandardOutput.ReadLine().Split(':').Last());
        }

        public string CertDir { get; }
        public string OutFile { get; }
        public string Pin { get; }
        public int Port { get; }

        /// <summary>
        /// Rereads the file on every access, one JSON object per line, and gives an empty list
        /// until the file exists.
        /// </summary>
        public List<JObject> Payloads =>
            File.Exists(OutFile) ? File.ReadAllLines(OutFile).Select(JObject.Parse).ToList() : new List<JObject>();

        /// <summary>
        /// Collects the sourceName of every record in every payload, in file order.
        /// </summary>
        public List<string> SourceNames => Payloads.SelectMany(p => p["records"].Select(r => (string)r["sourceName"])).ToList();

        /// <summary>
        /// Killing and then waiting for exit ends the process before the next test starts its own
        /// receiver.
        /// </summary>
        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
        }
    }

    /// <summary>One of the other plugins' data sources, holding what a test publishes.</summary>
    internal sealed class TestSource : DataSource
    {
        /// <summary>
        /// The id string doubles as the source name; only non-event sources register SiemDataType.
        /// </summary>
        public TestSource(Guid id, DataSourceType type) : base(id.ToString(), id, type, new LogHelper("SOURCE"))
        {
            if (type != DataSourceType.EventCollection)
                AddDataType(new SiemDataType());
        }

        public object Data { get; set; }

        /// <summary>
        /// Data is stored before the notification, so a consumer that reacts by calling GetData
        /// sees the new value.
        /// </summary>
        public void Publish(object data)
        {
            Data = data;
            NotifyDataAvailable("Test data");
        }

        /// <summary>
        /// Filter, cancellation and applyDataFilter are ignored; every caller gets the last
        /// published object, or null before any publish.
        /// </summary>
        public override object GetData(IDataFilter filter, CancellationToken? cancellationToken = null, bool applyDataFilter = true) => Data;
    }

    /// <summary>The agent's part, as the example host does it: the other plugins, their sources and the SIEM plugin.</summary>
    internal sealed class TestRig : IDisposable
    {
        public static readonly Guid DeviceControllerId = new Guid("138FB697-6A19-42FD-9B52-DFD653692F39");
        private static readonly Guid ProviderId = new Guid("B0A297AC-0063-4BA0-97BA-1BBE9BBBE283");
        /// <summary>
        /// Written by the StatusReported handler and copied by Statuses, both under a lock on this
        /// list.
        /// </summary>
        private readonly List<IpcStatusEventArgs> _statuses = new List<IpcStatusEventArgs>();

        /// <summary>
        /// Each with... flag set to false leaves that plugin out of the agent, but the policy proxy
        /// is still built because Dispose disposes it. The policy file goes in a fresh temp folder
        /// of its own, separate from DataFolder.
        /// </summary>
        public TestRig(string policyJson, string dataFolder = null, DeviceManagementController controller = null,
            bool withPolicyProxy = true, bool withAggregator = true, bool withController = true)
        {
            DataFolder = dataFolder ?? TempFolder();
            PolicyFile = Path.Combine(TempFolder(), "policy.json");
            File.WriteAllText(PolicyFile, policyJson);
            Controller = controller ?? new DeviceManagementController();
            PolicyProxy = new TrustedDevicePolicyProxy(PolicyFile);
            if (withPolicyProxy)
                Agent.AddPlugin(Guid.NewGuid(), PolicyProxy);
            if (withAggregator)
                Agent.AddPlugin(Guid.NewGuid(), Aggregator);
            if (withController)
                Agent.AddPlugin(DeviceControllerId, Controller);
            Agent.StatusReported += (sender, status) => { lock (_statuses) _statuses.Add(status); };

            // All five test sources share one provider, registered with the aggregator under
            // ProviderId.
            var provider = new DataProvider(ProviderId);
            foreach (var source in new[] { BiosEvents, ImageCaptures, BiosVerification, IndicatorsOfAttack, SecurityScore })
                provider.AddSource(source);
            Aggregator.AddProvider(provider);

            // A separate consumer watches the plugin's telemetry source and, on each
            // DataAvailable, keeps only SiemIntegrationTelemetry results, adding them under a lock
            // on Telemetry.
            TelemetryConsumer = Aggregator.CreateConsumer(Guid.NewGuid());
            TelemetryConsumer.AddDataSource(new Guid(SiemIntegrationPlugin.PluginId), new Guid("08395498-F4E1-456F-B435-8E28F7038234"), DataSourceType.Telemetry);
            TelemetryConsumer.DataAvailable += (sender, e) =>
            {
                if (TelemetryConsumer.Find(e).Query(true, CancellationToken.None) is SiemIntegrationTelemetry update)
                    lock (Telemetry) Telemetry.Add(update);
            };
        }

        public IDataConsumer TelemetryConsumer { get; }
        public List<SiemIntegrationTelemetry> Telemetry { get; } = new List<SiemIntegrationTelemetry>();

        /// <summary>
        /// Walks up from the test binary folder until a folder holds Security.sln. TrimEnd removes
        /// the trailing separator, without which GetDirectoryName would return the same folder.
        /// </summary>
        public static string RepositoryRoot
        {
            get
            {
                var folder = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(folder, "Security.sln")))
                    folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
                return folder;
            }
        }

        public Agent Agent { get; } = new Agent();
        public DataAggregator Aggregator { get; } = new DataAggregator();
        public DeviceManagementController Controller { get; }
        public TrustedDevicePolicyProxy PolicyProxy { get; }
        public string DataFolder { get; }
        public string PolicyFile { get; }
        public SiemIntegrationPlugin Plugin { get; private set; }

        public TestSource BiosEvents { get; } = new TestSource(new Guid("56EA5450-60C1-4C3C-B2AE-E19A371F7EFB"), DataSourceType.EventCollection);
        public TestSource ImageCaptures { get; } = new TestSource(new Guid("EDEE94C0-C033-430E-8FB9-B59C49D80B7D"), DataSourceType.EventCollection);
        public TestSource BiosVerification { get; } = new TestSource(new Guid("CC430937-D6DE-4832-BD5A-8DBAE3E5BAA7"), DataSourceType.Data);
        public TestSource IndicatorsOfAttack { get; } = new TestSource(new Guid("D1EED6E3-2EDA-4E36-98E6-1CBD7C9266D1"), DataSourceType.Data);
        public TestSource SecurityScore { get; } = new TestSource(new Guid("F082AB6B-2D48-400E-9EC6-B772CD75DDB7"), DataSourceType.Data);

        /// <summary>
        /// Returns a copy, so callers can enumerate it while the handler keeps adding.
        /// </summary>
        public List<IpcStatusEventArgs> Statuses
        {
            get { lock (_statuses) return _statuses.ToList(); }
        }

        /// <summary>
        /// Each call makes a new uniquely named folder under the system temp path.
        /// </summary>
        public static string TempFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "siem-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Polls every 100 ms until the condition holds or the deadline passes, then checks once
        /// more inside Assert.True, so a condition still false fails the test. The default 20
        /// seconds allows about 200 checks.
        /// </summary>
        public static void Eventually(Func<bool> condition, int seconds = 20)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && DateTime.UtcNow < deadline)
                Thread.Sleep(100);
            Assert.True(condition(), "condition not met in time");
        }

        /// <summary>
        /// A policy of one repository per name; each repository takes the given sources (each "Source Severities...")
        /// for events and for its digest.
        /// </summary>
        public static string Policy(int port, string pin, string[] names, string[] sources = null, string scheme = "https")
        {
            // Each entry splits at its first space, so "A High Critical" gives Source "A" and
            // Severities "High Critical". With no space, both take the whole string, since IndexOf
            // returns -1 and Substring(0) keeps it all.
            var dataSources = new JArray((sources ?? new string[0]).Select(s =>
                new JObject { ["Source"] = s.Split(' ')[0], ["Severities"] = s.Substring(s.IndexOf(' ') + 1) }));
            // Every repository uses the same source list for Events and Digest. Connection uses
            // the given scheme, Registration always uses https on /register/<name>, and both carry
            // the receiver's pin.
            var repositories = new JArray(names.Select(name => new JObject
            {
                ["Name"] = name,
                ["Connection"] = new JObject { ["Uri"] = $"{scheme}://127.0.0.1:{port}/siem", ["RootCertificate"] = pin },
                ["Registration"] = new JObject
                {
                    ["Uri"] = $"https://127.0.0.1:{port}/register/{name}", ["RootCertificate"] = pin, ["Tenant"] = "tenant",
                    ["TenantApiKey"] = "secret-api-key", ["TenantId"] = "tenant-id", ["JwtSignature"] = "RS256", ["JwtSource"] = "x5c"
                },
                ["Retry"] = new JObject { ["TransientRetryIntervalInMinutes"] = 1, ["RetryIntervalInMinutes"] = 1 },
                ["Events"] = new JObject { ["DataSources"] = dataSources },
                ["Digest"] = new JObject { ["DigestRefreshIntervalInMinutes"] = 60, ["DataSources"] = dataSources }
            }));
            return new JObject
            {
                ["SiemIntegrationPolicy"] = new JObject
                {
                    ["DelayedStartupInMinutes"] = 60,
                    ["RefreshIntervalInMinutes"] = 60,
                    ["Repositories"] = repositories
                }
            }.ToString();
        }

        /// <summary>Writes a new policy, with a newer time than the last so that the policy proxy sees the change.</summary>
        public void ChangePolicy(string policyJson)
        {
            // The new write time is 10 seconds past the previous one, so a rewrite within the file
            // system's time resolution still reads as newer.
            var lastWrite = File.GetLastWriteTimeUtc(PolicyFile);
            File.WriteAllText(PolicyFile, policyJson);
            File.SetLastWriteTimeUtc(PolicyFile, lastWrite.AddSeconds(10));
        }

        /// <summary>
        /// The data folder and service tag are set before the plugin is constructed, and the plugin
        /// is added to the agent under its own guid before InitializePlugin.
        /// </summary>
        public SiemIntegrationPlugin Start(string serviceTag = "TAG0001")
        {
            Environment.SetEnvironmentVariable("TORRITIX_DATA_FOLDER", DataFolder);
            Environment.SetEnvironmentVariable("TORRITIX_SERVICE_TAG", serviceTag);
            Plugin = new SiemIntegrationPlugin(Agent);
            Agent.AddPlugin(Plugin.PluginGuid, Plugin);
            Plugin.InitializePlugin();
            return Plugin;
        }

        /// <summary>
        /// Returns at once when no plugin is running, so Dispose can call it after an explicit
        /// Stop.
        /// </summary>
        public void Stop()
        {
            if (Plugin == null)
                return;
            Plugin.StopPlugin();
            Plugin.Dispose();
            Plugin = null;
        }

        /// <summary>
        /// The plugin is stopped first, then the telemetry consumer and policy proxy are released;
        /// the agent, aggregator and temp folders are left as they are.
        /// </summary>
        public void Dispose()
        {
            Stop();
            TelemetryConsumer.Dispose();
            PolicyProxy.Dispose();
        }
    }
}
