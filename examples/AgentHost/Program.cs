// Example host: does the agent's part for the SIEM Integration plugin and no more. It holds the stand-in policy
// proxy, data aggregator and device management controller, feeds the other plugins' data sources from a data file,
// prints the SIEM telemetry it consumes, and runs the plugin (and, with --console, its console panel).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torritix.Client.Framework.Agent;
using Torritix.TrustedDevice.Agent.Plugin.BiosEventCapture.Records;
using Torritix.TrustedDevice.Agent.Plugin.ImageStore.Events;
using Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration;
using Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Panels;
using Torritix.TrustedDevice.Common;
using Torritix.TrustedDevice.Common.DataAggregator;
using Torritix.TrustedDevice.Common.DataObjects;
using Torritix.TrustedDevice.Common.Interfaces;
using Torritix.TrustedDevice.PolicyManager;

namespace AgentHost
{
    internal static class Program
    {
        private static readonly Guid OtherPluginsProviderId = new Guid("B0A297AC-0063-4BA0-97BA-1BBE9BBBE283");
        private static readonly Guid SiemTelemetrySourceId = new Guid("08395498-F4E1-456F-B435-8E28F7038234");

        /// <summary>
        /// Windows Forms needs a single-threaded apartment for the console window that RunConsole
        /// opens on this thread.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            string policyFile = null, dataFile = null;
            var seconds = 60;
            var showConsole = false;
            // Each value flag takes the next argument, and --seconds must be an integer or
            // int.Parse throws.
            for (var i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--policy": policyFile = args[++i]; break;
                    case "--data": dataFile = args[++i]; break;
                    case "--seconds": seconds = int.Parse(args[++i]); break;
                    case "--console": showConsole = true; break;
                    // An unknown argument clears the policy file and ends parsing, so the check
                    // below always prints usage.
                    default: policyFile = null; i = args.Length; break;
                }
            }
            if (policyFile == null || dataFile == null)
            {
                Console.Error.WriteLine("usage: AgentHost.exe --policy FILE --data FILE [--seconds N] [--console]");
                return 2;
            }

            var log = new LogHelper("AGENT");
            var agent = new Agent();
            var aggregator = new DataAggregator();
            agent.AddPlugin(Guid.NewGuid(), new TrustedDevicePolicyProxy(policyFile));
            agent.AddPlugin(Guid.NewGuid(), aggregator);
            agent.AddPlugin(new Guid("138FB697-6A19-42FD-9B52-DFD653692F39"), new DeviceManagementController());

            var sources = new[]
            {
                new FileDataSource("BIOS Events", new Guid("56EA5450-60C1-4C3C-B2AE-E19A371F7EFB"), DataSourceType.EventCollection, log,
                    data => Items<BiosEventRecord>(data, "BiosEvents")),
                new FileDataSource("BIOS Image Captures", new Guid("EDEE94C0-C033-430E-8FB9-B59C49D80B7D"), DataSourceType.EventCollection, log,
                    data => Items<SecureImageStoreNewImageEvent>(data, "ImageCaptures")),
                new FileDataSource("BIOS Verification", new Guid("CC430937-D6DE-4832-BD5A-8DBAE3E5BAA7"), DataSourceType.Data, log,
                    data => Items<BiosVerificationData>(data, "BiosVerification")),
                new FileDataSource("Indicators of Attack", new Guid("D1EED6E3-2EDA-4E36-98E6-1CBD7C9266D1"), DataSourceType.Data, log,
                    data => Items<IoAData>(data, "IndicatorsOfAttack")),
                new FileDataSource("Security Score", new Guid("F082AB6B-2D48-400E-9EC6-B772CD75DDB7"), DataSourceType.Data, log,
                    data => Items<SecurityScoreAssessment>(data, "SecurityScore")),
            };
            // All five sources share one provider, which is registered under
            // OtherPluginsProviderId.
            var provider = new DataProvider(OtherPluginsProviderId);
            foreach (var source in sources)
                provider.AddSource(source);
            aggregator.AddProvider(provider);

            // MinValue never matches a file's write time, so the first call always reads the file.
            var lastWrite = DateTime.MinValue;
            void ReloadData()
            {
                var write = File.GetLastWriteTimeUtc(dataFile);
                if (write == lastWrite)
                    return;
                JObject data;
                try
                {
                    data = JObject.Parse(File.ReadAllText(dataFile));
                }
                catch (Exception e) when (e is IOException || e is JsonException)
                {
                    return; // locked or half written: read it again on the next tick
                }
                // This is recorded only after a successful parse, so a failed read is retried on
                // the next tick instead of waiting for the file to change again.
                lastWrite = write;
                foreach (var source in sources)
                    source.Load(data);
            }
            // The first load runs before the timer, consumer and plugin exist, so the sources
            // already hold items when the plugin initializes.
            ReloadData();
            // The timer fires every 1000 ms on a thread-pool thread, and its 1000 ms due time
            // keeps it from repeating the load just done.
            using (new System.Threading.Timer(_ => ReloadData(), null, 1000, 1000))
            using (var telemetry = aggregator.CreateConsumer(Guid.NewGuid()))
            using (var plugin = new SiemIntegrationPlugin(agent))
            {
                telemetry.AddDataSource(new Guid(SiemIntegrationPlugin.PluginId), SiemTelemetrySourceId, DataSourceType.Telemetry);
                telemetry.DataAvailable += (sender, e) =>
                {
                    // Nothing is printed when the source is not found or the query returns null.
                    var update = telemetry.Find(e)?.Query(true, CancellationToken.None);
                    if (update != null)
                        Console.WriteLine($"[agent] SIEM telemetry: {JsonConvert.SerializeObject(update)}");
                };

                agent.AddPlugin(plugin.PluginGuid, plugin);
                plugin.InitializePlugin();
                Console.WriteLine($"[agent] {SiemIntegrationPlugin.PluginName} is {plugin.ManagerState}");

                // With --console, the run ends when the window's close timer fires instead of
                // after Thread.Sleep.
                if (showConsole)
                    RunConsole(agent, seconds);
                else
                    Thread.Sleep(TimeSpan.FromSeconds(seconds));

                plugin.StopPlugin();
                Console.WriteLine($"[agent] {SiemIntegrationPlugin.PluginName} is {plugin.ManagerState}");
            }
            return 0;
        }

        /// <summary>
        /// A missing section, or one that is not a JSON array, yields no items instead of an error.
        /// </summary>
        private static IEnumerable<object> Items<T>(JObject data, string name) =>
            (data[name] as JArray ?? new JArray()).Select(item => (object)item.ToObject<T>());

        /// <summary>The local console's window holding the plugin's panel; it closes after the given time.</summary>
        private static void RunConsole(Agent agent, int seconds)
        {
            var panel = new SiemIntegrationPanel(agent) { Dock = DockStyle.Fill };
            var form = new Form { Text = "Torritix Trusted Device", Width = 640, Height = 320 };
            form.Controls.Add(panel);
            // This is added after the fill panel because docking runs in reverse order of the
            // Controls collection. The label takes its 160 pixels first and the panel fills the
            // rest.
            form.Controls.Add(new Label { Text = panel.NavText, Dock = DockStyle.Left, Width = 160 });
            Console.WriteLine($"[console] {panel.NavText} (position {panel.NavPosition}): {panel.HeaderText} - {panel.PromptText}");
            // Interval is in milliseconds, so 60 seconds gives 60000.
            var closeTimer = new System.Windows.Forms.Timer { Interval = seconds * 1000 };
            closeTimer.Tick += (sender, e) => form.Close();
            closeTimer.Start();
            Application.Run(form);
        }
    }

    /// <summary>One of the other plugins' data sources, fed from its section of the data file.</summary>
    internal class FileDataSource : DataSource
    {
        private readonly Func<JObject, IEnumerable<object>> _read;
        private List<object> _items = new List<object>();

        public FileDataSource(string name, Guid id, DataSourceType type, ILogHelper logHelper, Func<JObject, IEnumerable<object>> read)
            : base(name, id, type, logHelper)
        {
            _read = read;
            // Only Data sources register SiemDataType; event collections are added without it.
            if (type != DataSourceType.EventCollection)
                AddDataType(new SiemDataType());
        }

        public void Load(JObject data)
        {
            // The list is swapped under the same lock GetData takes, so one query always works on
            // a single list.
            lock (this)
                _items = _read(data).ToList();
            NotifyDataAvailable(Name);
        }

        /// <summary>
        /// An event collection gives its events, a data source its newest item; filtered, only what this consumer
        /// has not had yet (the filter's Location counts the items it had).
        /// </summary>
        public override object GetData(IDataFilter filter, CancellationToken? cancellationToken = null, bool applyDataFilter = true)
        {
            lock (this)
            {
                var had = 0;
                // Location holds how many items this consumer already had. A count above the
                // current list, as after a reload with fewer items, restarts at 0, and a missing
                // or non-numeric Location also gives 0. The filter is only touched when
                // applyDataFilter is true.
                if (applyDataFilter && int.TryParse(filter.Location, out had) && had > _items.Count)
                    had = 0;
                // For example, with 3 already had and 5 loaded, items 4 and 5 are returned and
                // Location becomes 5.
                var items = _items.Skip(had).ToList();
                if (applyDataFilter)
                    filter.Location = _items.Count.ToString();
                // With no new items this returns null, though Location has already been advanced.
                if (items.Count == 0)
                    return null;
                // Event collections return the list of new items; Data sources return only the
                // newest one.
                return DataSourceType == DataSourceType.EventCollection ? (object)items : items.Last();
            }
        }
    }
}
