/*
 * Hosts the SIEM reporting logic inside the agent. Initialization wires up the policy proxy, two
 * data aggregator consumers and the device management controller, then builds the core logic and
 * starts one long-running worker task. Policy change notifications, the telemetry timer and
 * primary-action requests only signal wait handles; the worker thread waits on those handles and
 * does the work, one item at a time. Lifecycle calls take _syncObject, and shutdown disables the
 * timer, cancels and waits for the worker, then stops the core.
 */
using Torritix.Client.Framework.Common;
using Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Data;
using Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Interfaces;
using Torritix.TrustedDevice.Common;
using Torritix.TrustedDevice.Common.DataObjects;
using Torritix.TrustedDevice.Common.Enums;
using Torritix.TrustedDevice.Common.Helpers;
using Torritix.TrustedDevice.Common.Interfaces;
using Torritix.TrustedDevice.IPC.Callback;
using Torritix.TrustedDevice.PolicyManager.Interfaces;
using Torritix.TrustedDevice.SelCrypt.Interfaces;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;

namespace Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration
{
    [PluginInfo(Name = PluginName, Version = PluginVersion, Id = PluginId)]
    public class SiemIntegrationPlugin : TrustedDevicePluginBase, ISiemIntegrationPlugin
    {
        #region Definitions

        /// <summary>
        /// Each value is the index of the matching handle in the waitHandles array in
        /// OnThreadStart, so the two orders must stay in step; the return value of WaitAny is cast
        /// straight to this enum.
        /// </summary>
        private enum WakeupType
        {
            AgentStopping = 0,
            ThreadStopping,
            PerformPrimaryAction,
            PerformPolicyUpdate,
            TelemetryRefreshTimeout,
        }

        public const string PluginName = "SIEM Integration Plugin";
        public const string PluginVersion = "1.0";
        public const string PluginId = "A920586F-A0E2-40A6-A254-B8E17F65A560";
        public const string PluginLogId = "SIEMINTG";

        /// <summary>
        /// Converts the policy's interval in minutes into the milliseconds that System.Timers.Timer
        /// expects.
        /// </summary>
        private const int MinutesToMilliseconds = 60000;

        #endregion

        #region Private Objects

        private ISiemIntegrationLogic _coreLogic;
        private ISiemIntegrationPolicy _policy;
        private IDataConsumer _dataConsumer;
        /// <summary>
        /// Fixed identity for the second, summary data consumer, kept apart from the consumer
        /// created under the plugin's own GUID.
        /// </summary>
        private readonly Guid _dataConsumerSummaryGuid = new Guid("D401716B-27F9-4B84-A684-F2DCC012EF37");
        private IDataConsumer _dataConsumerSummary;
        /// <summary>
        /// Auto-reset events that event handlers set and the worker consumes; each signal wakes the
        /// worker once, and the event resets when WaitAny releases it.
        /// </summary>
        private AutoResetEvent PolicyUpdateEvent { get; } = new AutoResetEvent(false);
        private ITrustedDevicePolicyProxy _policyPlugin;
        private readonly object _syncObject = new object();
        private AutoResetEvent TelemetryRefreshEvent { get; } = new AutoResetEvent(false);
        private ICancellableTaskWrapper _siemUpdateTask;
        /// <summary>
        /// Repeating timer whose Elapsed handler only sets TelemetryRefreshEvent.
        /// </summary>
        private Timer TelemetryRefreshTimer { get; } = new Timer();
        private readonly ISecureStorage _secureStorage;

        #endregion

        #region Constructors

        public SiemIntegrationPlugin(Client.Framework.Agent.IAgent agent) :
            base(agent, new Guid(PluginId), PluginLogId)
        {
            // The reported plugin version comes from the assembly's file version, while the
            // PluginVersion constant is reported as the API version.
            var pluginVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            PluginInfo = new AgentPluginInfo
            {
                PluginName = PluginName,
                PluginGuid = PluginGuid,
                PluginVersion = pluginVersion,
                PluginApiVersion = PluginVersion,
                PluginDescription = Resources.PluginDescriptionSiemIntegration,
                PluginState = Resources.ManagerStateActive,
                PoliciesEnforced = true,
                PluginEnabled = true
            };

            _secureStorage = new SecureStorage();

            PrimaryAction = new PrimaryAction(this, TaskFactory, "SIEM Digest and Telemetry Reporting", 50);

            // Default policy that stays in place until GetPolicy replaces it; its delay and
            // refresh interval are used if no valid policy is available during initialization.
            _policy = new Policy.SiemIntegrationPolicy();
        }

        /// <summary>
        /// Lets a caller supply the core logic. InitializePlugin keeps it because of the ?? there
        /// and does not build the default one.
        /// </summary>
        public SiemIntegrationPlugin(Client.Framework.Agent.IAgent agent, ISiemIntegrationLogic coreLogic) : this(agent)
        {
            _coreLogic = coreLogic;
        }

        #endregion

        #region ITrustedDevicePluginBase

        /// <summary>
        /// The order matters: the policy is read before the core logic, which is built with it, and
        /// the core is initialized before the worker task starts. Each missing dependency sets the
        /// Error state and abandons the rest of initialization.
        /// </summary>
        public override void InitializePlugin()
        {
            lock (_syncObject)
            {
                InvokeFunction(() =>
                {

                    LogHelper.LogDebug("InitializePlugin - (begin)");

                    // Subscribe to policy update events (this generates an initial policy update event)
                    _policyPlugin = GetPolicyProxy();
                    if (_policyPlugin == null)
                    {
                        PrimaryAction.LogAndReportError("Failed to locate the Policy Proxy plugin");
                        SetManagerState(ManagerState.Error);
                        return;
                    }
                    _policyPlugin.PolicyUpdate += OnPolicyUpdate;

                    // Called directly here because the worker is not running yet. Unless core
                    // logic was injected, _coreLogic is still null, so the ?. in GetPolicy skips
                    // UpdatePolicy and the new logic is built with the retrieved _policy instead.
                    GetPolicy();

                    if (GetDataCollector() == null)
                    {
                        PrimaryAction.LogAndReportError("Failed to locate the Data Aggregator plugin");
                        SetManagerState(ManagerState.Error);
                        return;
                    }
                    var dataAggregator = GetDataAggregator();
                    // Both consumers come from the same aggregator, one keyed by the plugin GUID
                    // and one by the summary GUID, and Dispose releases both.
                    _dataConsumer = dataAggregator.CreateConsumer(PluginGuid);
                    _dataConsumerSummary = dataAggregator.CreateConsumer(_dataConsumerSummaryGuid);

                    var deviceController = AcquireInterfaceFromPlugin<IDeviceManagementController>("138FB697-6A19-42FD-9B52-DFD653692F39");

                    if (deviceController == null)
                    {
                        PrimaryAction.LogAndReportError("Failed to locate the Device Management Controller plugin");
                        SetManagerState(ManagerState.Error);
                        return;
                    }

                    // Returns before creating anything that would need shutdown work if the plugin
                    // has already been cancelled.
                    if (CancelTokenSource.IsCancellationRequested)
                        return;

                    _coreLogic = _coreLogic ?? new SiemIntegrationLogic(
                        LogHelper,
                        this,
                        GetDataCollector(),
                        _dataConsumer,
                        _dataConsumerSummary,
                        new SiemIntegrationDataSource(LogHelper),
                        _policy,
                        new Senders.SiemIntegrationSender(
                            Agent,
                            LogHelper,
                            deviceController),
                        new SystemInformation(),
                        _secureStorage,
                        NetworkMonitor.Instance,
                        PluginShutdownCancelToken);

                    _coreLogic.InitializeCore();

                    _siemUpdateTask = TaskFactory.StartTask(
                        OnThreadStart,
                        TaskCreationOptions.LongRunning,
                        TaskScheduler.Current,
                        PluginShutdownCancelToken);

                    // The delay comes from the current policy, which may still be the default if
                    // no policy was available.
                    SetDelayedStartNotification(TimeSpan.FromMinutes(_policy.DelayedStartupInMinutes));

                    // The interval is set before the timer is enabled. System.Timers.Timer
                    // defaults to 100 ms, and a value of zero or less makes the Interval setter
                    // throw ArgumentException.
                    UpdateTimers();

                    TelemetryRefreshTimer.Elapsed += OnTelemetryRefreshTimer;
                    TelemetryRefreshTimer.Enabled = true;

                    SetManagerState(ManagerState.Active);

                    LogHelper.LogDebug("InitializePlugin - (end)");
                });
            }
        }

        public override void DelayedStartupNotification(CancellationToken cancellationToken)
        {
            lock (_syncObject)
            {
                InvokeFunction(() =>
                {
                    LogHelper.LogDebug("SIEM Integration Plugin - DelayedStartupNotification called!");

                    PrimaryAction.PerformPrimaryAction(out IpcStatusEventArgs result);
                    PrimaryAction.ReportStatus(result.MessageType, result.Message);
                });
            }
        }

        public override void StopPlugin()
        {
            lock (_syncObject)
            {
                InvokeFunction(() =>
                {
                    LogHelper.LogDebug("StopPlugin - (begin)");

                    SetManagerState(ManagerState.Stopping);

                    // Timers are disabled first, so no new telemetry events are raised while the
                    // worker winds down.
                    DisableTimers();

                    // The task's own token and the plugin token are both cancelled before the
                    // wait, because the worker leaves its loop when either of its first two wait
                    // handles is signalled or its loop token is cancelled.
                    _siemUpdateTask?.Cancel();

                    // Cancel the plugin cancellation token
                    SetCancellation();

                    // Wait for the task to stop
                    _siemUpdateTask?.Wait();

                    // StopCore is called after the wait on the worker task, not while the worker
                    // may still be reporting.
                    _coreLogic?.StopCore();

                    LogHelper.LogDebug("StopPlugin - (end)");
                },
                () =>
                {
                    SetManagerState(ManagerState.Inactive);
                });
            }
        }

        #endregion

        #region Thread Functions

        /// <summary>
        /// Worker loop. WaitAny returns the lowest index among the signalled handles, so the two
        /// shutdown handles take precedence over pending work, and each pass handles exactly one
        /// wakeup. An exception in one pass is logged, and the loop continues.
        /// </summary>
        private void OnThreadStart(CancellationToken cancellationToken)
        {
            LogHelper.LogDebug("OnThreadStart - (begin)");

            SetManagerState(ManagerState.Active);

            var waitHandles = new[]
            {
                PluginShutdownCancelToken.WaitHandle,
                cancellationToken.WaitHandle,
                PrimaryAction.PerformActionEvent,
                PolicyUpdateEvent,
                TelemetryRefreshEvent
            };

            // Checks only the task token; plugin shutdown is noticed through its wait handle at
            // index 0.
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    LogHelper.LogDebug("Waiting for events");

                    // Wait for something to do...
                    var waitResult = WaitHandle.WaitAny(waitHandles);

                    // Time to shut down?
                    if ((waitResult == (int)WakeupType.AgentStopping) || (waitResult == (int)WakeupType.ThreadStopping))
                    {
                        LogHelper.LogInfo("Stop action received");
                        LogHelper.LogTrace("Skipping processing since the plugin is stopping");
                        break;
                    }

                    // No default case is needed: WaitAny has no timeout here, and the two stop
                    // values have already left the loop.
                    switch ((WakeupType)waitResult)
                    {
                        // Time to perform our primary action?
                        case WakeupType.PerformPrimaryAction:
                            LogHelper.LogDebug("Request to perform primary action received");
                            PrimaryAction.ReportStatus(IpcStatusType.Info, $"{PrimaryAction.Description} has started by request");
                            PerformMyPrimaryAction();
                            break;

                        // Time to receive telemetry data from the agent and report it to storage groups
                        case WakeupType.TelemetryRefreshTimeout:
                            LogHelper.LogDebug("Telemetry refresh timeout occurred");
							_coreLogic.ReportSiemTelemetry();
                            break;

                        // Time to perform our policy update?
                        case WakeupType.PerformPolicyUpdate:
                            LogHelper.LogDebug("Request to perform policy update received");
                            // Policy reloads run on this thread, so they do not interleave with a
                            // digest or telemetry report handled by this loop.
                            GetPolicy();
                            break;
                    }
                }
                catch (Exception e)
                {
                    LogHelper.LogException("Exception caught in OnThreadStart", e);
                }
            }

            SetManagerState(ManagerState.Stopping);

            LogHelper.LogDebug("OnThreadStart - (end)");
        }

        #endregion

        #region Primary Action

        /// <summary>
        /// Sends digests, then telemetry, and attaches the digest payloads as indented JSON to the
        /// completion status.
        /// </summary>
        private void PerformMyPrimaryAction()
        {
            LogHelper.LogDebug("PerformMyPrimaryAction - (begin)");

            // Perform the SIEM reporting...
            var digestPayloads = _coreLogic.ReportSiemDigests();
            _coreLogic.ReportSiemTelemetry();

            // Build result
            PrimaryAction.PrimaryActionCompleted(out IpcStatusEventArgs result);

            // Report result status for event log & B-Agent...
            var payload = JsonConvert.SerializeObject(digestPayloads, Formatting.Indented);
            PrimaryAction.ReportStatus(result.MessageType, result.Message, payload);

            LogHelper.LogDebug("PerformMyPrimaryAction - (end)");
        }

        #endregion

        #region Telemetry Refresh Timer Event Handling

        /// <summary>
        /// Runs on a thread-pool thread and only signals the worker, so telemetry is reported on
        /// the worker thread.
        /// </summary>
        private void OnTelemetryRefreshTimer(object source, ElapsedEventArgs e)
        {
            TelemetryRefreshEvent.Set();
        }

        #endregion

        #region Policy Update Functions

        private void UpdateTimers()
        {
            // For example, a 15-minute policy gives 15 × 60000 = 900000 ms; setting Interval on a
            // running timer restarts its count.
            TelemetryRefreshTimer.Interval = _policy.RefreshIntervalInMinutes * MinutesToMilliseconds;
        }

        private void DisableTimers()
        {
            TelemetryRefreshTimer.Enabled = false;
        }

        /// <summary>
        /// Only signals the worker, which calls GetPolicy on its own thread.
        /// </summary>
        private void OnPolicyUpdate(object sender, GlobalPolicyUpdateEventArgs e)
        {
            PolicyUpdateEvent.Set();
        }

        /// <summary>
        /// Keeps the current policy when the new one is unavailable, missing, invalid or equal to
        /// it. Only a valid, changed policy replaces _policy, resets the timer interval and is
        /// passed to the core logic.
        /// </summary>
        private void GetPolicy()
        {
            LogHelper.LogInfo("Updating policy...");

            if (!_policyPlugin.PolicyAvailable)
            {
                LogHelper.LogInfo("Policy is not available");
                return;
            }

            var policy = _policyPlugin.GetPolicy<Policy.SiemIntegrationPolicy>(Policy.SiemIntegrationPolicy.LocationFragment);
            if (policy == null)
            {
                PrimaryAction.LogAndReportError("Failed to retrieve policy");
                return;
            }

            if (!policy.Validate(LogHelper))
            {
                PrimaryAction.LogAndReportError("Policy is invalid");
                return;
            }

            if (policy.Equals(_policy))
            {
                LogHelper.LogInfo("Policy is unchanged");
                return;
            }

            // policy update succeeded or policy changed
            LogHelper.LogInfo("Successfully retrieved policy");
            _policy = policy;

            // report updated policy
            _policy.LogPolicyValues(LogHelper);

            UpdateTimers();

            _coreLogic?.UpdatePolicy(_policy);

            LogHelper.LogInfo("Policy update has completed"); // do not change, used for testing
        }

        #endregion

        #region ISiemIntegrationPlugin

        /// <summary>
        /// Runs the primary action on request unless plugin shutdown has begun; unlike the
        /// lifecycle methods, it does not take _syncObject.
        /// </summary>
        public void PerformSiemReporting()
        {
            InvokeFunction(() =>
            {
                if (PluginShutdownCancelToken.IsCancellationRequested)
                {
                    LogHelper.LogDebug("PerformSiemReporting - Ignoring request due to shutdown");
                    return;
                }

                PrimaryAction.PerformPrimaryAction(out IpcStatusEventArgs result);
                PrimaryAction.ReportStatus(result.MessageType, result.Message);
            });
        }

        #endregion

        #region IDisposable Support

        private bool _disposedValue; // To detect redundant dispose calls

        /// <summary>
        /// Unsubscribes from policy updates before disposing the timer and consumers, so the
        /// handler cannot signal objects that are being torn down. The flag makes repeated calls do
        /// nothing, including the base call.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    lock (_syncObject)
                    {
                        if (_policyPlugin != null)
                            _policyPlugin.PolicyUpdate -= OnPolicyUpdate;

                        TelemetryRefreshTimer.Dispose();

                        _dataConsumer?.Dispose();
                        _dataConsumerSummary?.Dispose();

                        _coreLogic?.Dispose();
                        _secureStorage.Dispose();
                    }
                }

                _disposedValue = true;
                base.Dispose(disposing);
            }
        }
        #endregion
    }
}
