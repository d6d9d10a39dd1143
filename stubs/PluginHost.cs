// Stand-in for the maker's Trusted Device agent and its plugin framework, which cannot be had here.
// The agent holds its plugins by id, prints the status reports they send and runs a plugin's primary action when
// the local console asks for it; the plugin base gives a plugin its log, tasks, state, timers and the other plugins.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.UXLib;
using Torritix.TrustedDevice.Common;
using Torritix.TrustedDevice.Common.DataAggregator;
using Torritix.TrustedDevice.Common.DataObjects;
using Torritix.TrustedDevice.Common.Enums;
using Torritix.TrustedDevice.Common.Interfaces;
using Torritix.TrustedDevice.IPC.Callback;
using Torritix.TrustedDevice.PolicyManager.Interfaces;

namespace Torritix.Client.Framework.Agent
{
    public interface IAgent
    {
        IEnumerable<object> Plugins { get; }
        object GetPlugin(Guid pluginId);
        void ReportStatus(Guid pluginId, IpcStatusEventArgs status);
    }

    /// <summary>
    /// The agent: its plugins by id, and the status reports they send. It also serves the local console's requests
    /// (<see cref="IConsole"/>), which reach the real agent over IPC.
    /// </summary>
    public class Agent : IAgent, IConsole
    {
        private readonly Dictionary<Guid, object> _plugins = new Dictionary<Guid, object>();

        public event EventHandler<IpcStatusEventArgs> StatusReported;

        public IEnumerable<object> Plugins
        {
            get { lock (_plugins) return _plugins.Values.ToList(); }
        }

        public void AddPlugin(Guid pluginId, object plugin)
        {
            lock (_plugins) _plugins[pluginId] = plugin;
        }

        public object GetPlugin(Guid pluginId)
        {
            lock (_plugins) return _plugins.TryGetValue(pluginId, out var plugin) ? plugin : null;
        }

        public void ReportStatus(Guid pluginId, IpcStatusEventArgs status)
        {
            Console.WriteLine($"[agent] status from {pluginId}: {status.MessageType}: {status.Message}");
            if (status.Payload != null)
                Console.WriteLine($"[agent] payload: {status.Payload}");
            StatusReported?.Invoke(this, status);
        }

        public void PerformAction(Guid pluginId)
        {
            if (!(GetPlugin(pluginId) is TrustedDevicePluginBase plugin))
            {
                ReportStatus(pluginId, new IpcStatusEventArgs(IpcStatusType.Error, "No such plugin"));
                return;
            }

            plugin.PrimaryAction.PerformPrimaryAction(out var result);
            ReportStatus(pluginId, result);
        }
    }
}

namespace Torritix.TrustedDevice.IPC.Callback
{
    public enum IpcStatusType
    {
        Info,
        Warning,
        Error
    }

    public class IpcStatusEventArgs : EventArgs
    {
        public IpcStatusEventArgs(IpcStatusType messageType, string message, string payload = null)
        {
            MessageType = messageType;
            Message = message;
            Payload = payload;
        }

        public IpcStatusType MessageType { get; }
        public string Message { get; }
        public string Payload { get; }
    }
}

namespace Torritix.TrustedDevice.Common.Enums
{
    public enum ManagerState
    {
        Inactive,
        Active,
        Stopping,
        Error
    }
}

namespace Torritix.TrustedDevice.Common.DataObjects
{
    public class AgentPluginInfo
    {
        public string PluginName { get; set; }
        public Guid PluginGuid { get; set; }
        public string PluginVersion { get; set; }
        public string PluginApiVersion { get; set; }
        public string PluginDescription { get; set; }
        public string PluginState { get; set; }
        public bool PoliciesEnforced { get; set; }
        public bool PluginEnabled { get; set; }
    }
}

namespace Torritix.TrustedDevice.Common
{
    using Torritix.Client.Framework.Agent;

    /// <summary>A plugin's primary action: requested by the agent or the plugin, performed by the plugin's own thread.</summary>
    public class PrimaryAction
    {
        private readonly TrustedDevicePluginBase _plugin;

        public PrimaryAction(TrustedDevicePluginBase plugin, TaskFactory taskFactory, string description, int priority)
        {
            _plugin = plugin;
            Description = description;
        }

        public string Description { get; }

        public AutoResetEvent PerformActionEvent { get; } = new AutoResetEvent(false);

        public void PerformPrimaryAction(out IpcStatusEventArgs result)
        {
            PerformActionEvent.Set();
            result = new IpcStatusEventArgs(IpcStatusType.Info, $"{Description} has been requested");
        }

        public void PrimaryActionCompleted(out IpcStatusEventArgs result)
        {
            result = new IpcStatusEventArgs(IpcStatusType.Info, $"{Description} has completed");
        }

        public void ReportStatus(IpcStatusType messageType, string message, string payload = null)
        {
            _plugin.Agent.ReportStatus(_plugin.PluginGuid, new IpcStatusEventArgs(messageType, message, payload));
        }

        public void LogAndReportError(string message)
        {
            _plugin.LogHelper.LogError(message);
            ReportStatus(IpcStatusType.Error, message);
        }
    }

    public abstract class TrustedDevicePluginBase : IDataProvider, IDisposable
    {
        private readonly DataProvider _dataProvider;

        protected TrustedDevicePluginBase(IAgent agent, Guid pluginGuid, string logId)
        {
            Agent = agent;
            PluginGuid = pluginGuid;
            LogHelper = new LogHelper(logId);
            TaskFactory = new TaskFactory(LogHelper, "Plugin task caught exception");
            _dataProvider = new DataProvider(pluginGuid);
        }

        public IAgent Agent { get; }
        public ILogHelper LogHelper { get; }
        public AgentPluginInfo PluginInfo { get; protected set; }
        public Guid PluginGuid { get; }
        public PrimaryAction PrimaryAction { get; protected set; }
        public ManagerState ManagerState { get; private set; } = ManagerState.Inactive;
        protected TaskFactory TaskFactory { get; }
        protected CancellationTokenSource CancelTokenSource { get; } = new CancellationTokenSource();
        protected CancellationToken PluginShutdownCancelToken => CancelTokenSource.Token;

        public abstract void InitializePlugin();
        public abstract void StopPlugin();
        public virtual void DelayedStartupNotification(CancellationToken cancellationToken) { }

        protected void InvokeFunction(Action action, Action finallyAction = null)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                LogHelper.LogException("Plugin function caught exception", e);
            }
            finally
            {
                finallyAction?.Invoke();
            }
        }

        protected void SetManagerState(ManagerState state)
        {
            ManagerState = state;
            LogHelper.LogInfo($"ManagerState {state}");
        }

        protected ITrustedDevicePolicyProxy GetPolicyProxy() => Agent.Plugins.OfType<ITrustedDevicePolicyProxy>().FirstOrDefault();

        protected IDataCollector GetDataCollector() => GetDataAggregator();

        protected DataAggregator.DataAggregator GetDataAggregator() => Agent.Plugins.OfType<DataAggregator.DataAggregator>().FirstOrDefault();

        protected T AcquireInterfaceFromPlugin<T>(string pluginId) where T : class => Agent.GetPlugin(new Guid(pluginId)) as T;

        /// <summary>Calls <see cref="DelayedStartupNotification"/> once the delay has passed, unless the plugin stops first.</summary>
        protected void SetDelayedStartNotification(TimeSpan delay)
        {
            var token = PluginShutdownCancelToken;
            Task.Delay(delay, token).ContinueWith(_ => DelayedStartupNotification(token), token,
                TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
        }

        protected void SetCancellation() => CancelTokenSource.Cancel();

        public Guid ProviderId => PluginGuid;
        public IEnumerable<IDataSource> Sources => _dataProvider.Sources;
        public void AddSource(IDataSource source) => _dataProvider.AddSource(source);
        public void RemoveSource(IDataSource source) => _dataProvider.RemoveSource(source);

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                CancelTokenSource.Dispose();
        }
    }
}
