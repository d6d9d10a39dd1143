/*
 * Connects the agent's data-consumer pipeline to a set of configured SIEM repositories.
 * InitializeCore builds one repository per policy entry, registers the telemetry source and
 * subscribes to data-available events. It also starts a long-running worker. OnDataAvailable
 * queues notifications and signals an auto-reset event; the worker drains that queue, queries each
 * source, turns the result into SiemIntegrationRecord objects chosen by source id and sends each
 * record to every repository through PublishEvent. UpdatePolicy reconciles repositories by name,
 * and PruneRetryStorage keeps the repository id list in secure storage in step, deleting retry
 * data of repositories that are gone. StopCore relies on InitializeCore having run first, since it
 * cancels and waits on the task InitializeCore creates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Data;
using Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Interfaces;
using Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Policy;
using Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Repositories;
using Torritix.TrustedDevice.Common;
using Torritix.TrustedDevice.Common.Constants;
using Torritix.TrustedDevice.Common.DataAggregator;
using Torritix.TrustedDevice.Common.Interfaces;
using Torritix.TrustedDevice.SelCrypt;
using Torritix.TrustedDevice.SelCrypt.Interfaces;
using TaskFactory = Torritix.TrustedDevice.Common.TaskFactory;

namespace Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration
{
    /// <summary>
    /// Acts as its own ISiemIntegrationManager when none is injected, so repositories and digest
    /// reporting then call back into this instance for records.
    /// </summary>
    public class SiemIntegrationLogic : ISiemIntegrationLogic, IDisposable, ISiemIntegrationManager
    {
        // Data consumed
        private readonly ILogHelper _logHelper;
        /// <summary>
        /// Provider that carries this component's telemetry source; it is added to the collector in
        /// InitializeCore and removed in StopCore.
        /// </summary>
        private readonly IDataProvider _dataProvider;
        private readonly IDataCollector _dataCollector;
        /// <summary>
        /// Consumer whose DataAvailable event feeds the retrieval queue and whose Sources seed the
        /// first full retrieval pass.
        /// </summary>
        private readonly IDataConsumer _dataConsumer;
        /// <summary>
        /// Guards _configuredRepositories and _siemIntegrationPolicy; held while repositories are
        /// created, updated, stopped, sent events or asked for digests.
        /// </summary>
        private readonly object _syncObject = new object();
        /// <summary>
        /// Not readonly because UpdatePolicy replaces it with each accepted policy.
        /// </summary>
        private ISiemIntegrationPolicy _siemIntegrationPolicy;
        private readonly ISiemIntegrationSender _siemIntegrationSender;
        private readonly ISystemInformation _systemInformation;
        /// <summary>
        /// Either the injected manager or this instance; handed to every repository and used by
        /// ReportSiemDigests to gather the digest records.
        /// </summary>
        private readonly ISiemIntegrationManager _siemIntegrationManager;
        /// <summary>
        /// Host token; its wait handle ends the worker loop and it is also passed to every source
        /// query in QueryData.
        /// </summary>
        private readonly CancellationToken _cancellationToken;
        /// <summary>
        /// Second consumer registered only for the image capture source; GetDigestRecords queries
        /// it with the filter on for the digest's image capture records.
        /// </summary>
        private readonly IDataConsumer _dataConsumerSummary;
        private readonly ISecureStorage _secureStorage;
        private readonly INetworkMonitor _networkMonitor;

        /// <summary>
        /// Secure storage key holding the ids of the repositories configured at the last prune,
        /// read and rewritten by PruneRetryStorage.
        /// </summary>
        private const string RepositoryListId = "RepositoryList";
        /// <summary>
        /// Secure storage key for the last seen service tag, stored as UTF-16 bytes.
        /// </summary>
        private const string ServiceTag = "ServiceTag";

        /// <summary>
        /// Live repositories, one per policy entry; read and changed only under _syncObject.
        /// </summary>
        private readonly List<ISiemIntegrationRepository> _configuredRepositories = new List<ISiemIntegrationRepository>();
        /// <summary>
        /// ProcessData compares incoming source ids against these five fields to pick a converter;
        /// any other id yields no records.
        /// </summary>
        private readonly Guid _biosEventsDataSourceId = new Guid("{56EA5450-60C1-4C3C-B2AE-E19A371F7EFB}");
        private readonly Guid _biosVerificationDataSourceId = new Guid("CC430937-D6DE-4832-BD5A-8DBAE3E5BAA7");
        private readonly Guid _imageCaptureDataSourceId = new Guid("{EDEE94C0-C033-430E-8FB9-B59C49D80B7D}");
        private readonly Guid _indicatorOfAttackDataSourceId = new Guid("D1EED6E3-2EDA-4E36-98E6-1CBD7C9266D1");
        private readonly Guid _securityScoreDataSourceId = new Guid("F082AB6B-2D48-400E-9EC6-B772CD75DDB7");

        // Data provided
        private readonly ISiemIntegrationDataSource _siemIntegrationDataSource;

        /// <summary>
        /// File that backs the secure storage, passed as the open string in
        /// InitializeSecureStorage.
        /// </summary>
        private readonly string SecureStorageFileName = Path.Combine(SecureLogConfig.TorritixDataFolder, "TrustedDevice", "SiemData",
            "SiemData.xml");

        /// <summary>
        /// Pending notifications, appended by OnDataAvailable and RetrieveAllData and drained by
        /// RetrieveData; guarded by _syncDataObject.
        /// </summary>
        private readonly List<SourceDataAvailableEventArgs> _dataAvailableList;
        private readonly object _syncDataObject;
        private readonly TaskFactory _taskFactory;
        private ICancellableTaskWrapper _retrieveTask;
        /// <summary>
        /// Created signaled and auto-reset: several Set calls before the worker waits collapse into
        /// one wake-up, which loses nothing because RetrieveData drains the whole queue each time.
        /// </summary>
        private readonly AutoResetEvent _retrieveDataEvent;

        private bool _disposedValue;

        /// <summary>
        /// Every dependency except the optional manager is required, and a null one throws
        /// ArgumentNullException. Nothing is subscribed or started here, so no data flows until
        /// InitializeCore runs.
        /// </summary>
        public SiemIntegrationLogic(ILogHelper logHelper, IDataProvider dataProvider,
            IDataCollector dataCollector, IDataConsumer dataConsumer, IDataConsumer dataConsumerSummary,
            ISiemIntegrationDataSource siemIntegrationDataSource, ISiemIntegrationPolicy siemIntegrationPolicy,
            ISiemIntegrationSender siemIntegrationSender, ISystemInformation systemInformation,
            ISecureStorage secureStorage, INetworkMonitor networkMonitor, CancellationToken cancellationToken,
            ISiemIntegrationManager siemIntegrationManager = null)
        {
            _logHelper = logHelper ?? throw new ArgumentNullException(nameof(logHelper));
            _dataProvider = dataProvider ?? throw new ArgumentNullException(nameof(dataProvider));
            _dataCollector = dataCollector ?? throw new ArgumentNullException(nameof(dataCollector));
            _dataConsumer = dataConsumer ?? throw new ArgumentNullException(nameof(dataConsumer));
            _dataConsumerSummary = dataConsumerSummary ?? throw new ArgumentNullException(nameof(dataConsumerSummary));
            _siemIntegrationDataSource = siemIntegrationDataSource ?? throw new ArgumentNullException(nameof(siemIntegrationDataSource));
            _siemIntegrationPolicy = siemIntegrationPolicy ?? throw new ArgumentNullException(nameof(siemIntegrationPolicy));
            _siemIntegrationSender = siemIntegrationSender ?? throw new ArgumentNullException(nameof(siemIntegrationSender));
            _systemInformation = systemInformation ?? throw new ArgumentNullException(nameof(systemInformation));
            // Without an injected manager, repositories call GetDigestRecords and PublishEvent on
            // this instance.
            _siemIntegrationManager = siemIntegrationManager ?? this;
            _secureStorage = secureStorage ?? throw new ArgumentNullException(nameof(secureStorage));
            _networkMonitor = networkMonitor ?? throw new ArgumentNullException(nameof(networkMonitor));
            _cancellationToken = cancellationToken;
            _dataAvailableList = new List<SourceDataAvailableEventArgs>();
            _syncDataObject = new object();
            _taskFactory = new TaskFactory(logHelper, "Task Factory caught exception");
            _retrieveDataEvent = new AutoResetEvent(true);
        }

        /// <summary>
        /// Order matters here: secure storage is initialized before HasServiceTagChanged reads it
        /// and before repositories and PruneRetryStorage use it, and repositories exist before the
        /// event handler is attached, so published records already have targets.
        /// </summary>
        public void InitializeCore()
        {
            _logHelper.LogDebug("Initializing SIEM Integration Core");

            var initializeRepositories = false;

            InitializeSecureStorage();

            // If service tag changed, we need to remove all state data
            // and force repository initialization
            if (HasServiceTagChanged())
            {
                _logHelper.LogInfo("Service tag has changed, initiating re-registration");
                initializeRepositories = true;
            }

            lock (_syncObject)
            {
                // configure repositories
                foreach (var configuredRepository in _siemIntegrationPolicy.Repositories)
                {
                    // Each repository is initialized with true only when the stored service tag
                    // differed from the current one, and with false otherwise.
                    SiemIntegrationRepository repository = new SiemIntegrationRepository(configuredRepository,
                        _logHelper, _siemIntegrationSender, _systemInformation, _siemIntegrationManager,
                        _secureStorage, _networkMonitor);
                    repository.Initialize(initializeRepositories);

                    _configuredRepositories.Add(repository);
                }

                // Runs after the list is built, so only ids of repositories from this policy are
                // saved and retry data of any others is deleted.
                PruneRetryStorage();
            }

            // collect data
            _dataCollector.AddProvider(_dataProvider);
            _dataProvider.AddSource(_siemIntegrationDataSource);

            // consume data
            _dataConsumer.DataAvailable += OnDataAvailable;
            // The handler is attached before sources are added, so notifications raised while the
            // sources are being registered are still queued.
            _dataConsumer.AddDataSourcesByType(new SiemDataType().DataTypeId);
            _dataConsumer.AddDataSource(new Guid("B0A297AC-0063-4BA0-97BA-1BBE9BBBE283"), _biosEventsDataSourceId, DataSourceType.EventCollection);
            _dataConsumer.AddDataSource(new Guid("B0A297AC-0063-4BA0-97BA-1BBE9BBBE283"), _imageCaptureDataSourceId, DataSourceType.EventCollection);
            // The image capture source is also registered on the summary consumer, which only
            // GetDigestRecords queries.
            _dataConsumerSummary.AddDataSource(new Guid("B0A297AC-0063-4BA0-97BA-1BBE9BBBE283"), _imageCaptureDataSourceId, DataSourceType.EventCollection);

            // start retrieve data thread
            _retrieveTask = _taskFactory.StartTask(RetrieveDataThread, TaskCreationOptions.LongRunning,
                TaskScheduler.Current, _cancellationToken);
            _logHelper.LogDebug("Initialized SIEM Integration Core");
        }

        /// <summary>
        /// Repositories are stopped first, then the worker is cancelled and joined. After that the
        /// provider is removed and the handler detached, so no processing pass is running when the
        /// telemetry source goes away.
        /// </summary>
        public void StopCore()
        {
            _logHelper.LogDebug("Stopping SIEM Integration Core");

            lock (_syncObject)
            {
                foreach (var repository in _configuredRepositories)
                {
                    repository.Stop();
                }
            }

            _retrieveTask.Cancel();
            // Blocks until RetrieveDataThread returns; the worker checks its token only between
            // notifications, so a ProcessData call already under way finishes first.
            _retrieveTask.Wait();

            _dataCollector.RemoveProvider(_dataProvider);
            _dataProvider.RemoveSource(_siemIntegrationDataSource);

            // Detached last, so notifications arriving during shutdown may still be queued but are
            // no longer processed.
            _dataConsumer.DataAvailable -= OnDataAvailable;
            _logHelper.LogDebug("Stopped SIEM Integration Core");
        }

        /// <summary>
        /// Gathers digest records once, then lets each repository build and send its digest from
        /// that same list. Repositories that return null are left out, so the result can be shorter
        /// than the repository count, or empty.
        /// </summary>
        public List<ISiemIntegrationDataPayload> ReportSiemDigests()
        {
            _logHelper.LogDebug("Performing SIEM Integration Digest Reporting");

            // get data to be reported in digest
            var records = _siemIntegrationManager.GetDigestRecords();

            List<ISiemIntegrationDataPayload> payloads = new List<ISiemIntegrationDataPayload>();

            // Tell all configured repositories to send their digest to their remote receivers
            lock (_syncObject)
            {
                
                foreach (var repository in _configuredRepositories)
                {
                    var payload = repository.SendDigest(records);
                    if(payload!=null)
                        payloads.Add(payload);
                }
            }

            _logHelper.LogDebug("SIEM Integration Digest Reporting has completed");
            return payloads;
        }

        /// <summary>
        /// Takes the repository count under the lock, then pushes it to the telemetry source and
        /// announces it. For example, with three repositories configured, the telemetry reports 3
        /// connections and the current Unix time in seconds.
        /// </summary>
        public void ReportSiemTelemetry()
        {
            _logHelper.LogDebug("Performing SIEM Integration Telemetry Reporting");

            // Build telemetry message
            SiemIntegrationTelemetry telemetry;

            lock (_syncObject)
            {
                telemetry = new SiemIntegrationTelemetry()
                {
                    NumSiemDataConnectionsEnabled = _configuredRepositories.Count,
                    EpochTimestamp = new DateTimeOffset(DateTime.Now).ToUnixTimeSeconds()
                };
            }

            // Update telemetry data
            _siemIntegrationDataSource.UpdateData(telemetry);
            // Tells consumers of the telemetry source that the data set just above can be read.
            _siemIntegrationDataSource.NotifyDataAvailable();

            _logHelper.LogDebug("SIEM Integration Telemetry Reporting has completed");
        }

        // Update the policy for configuration 
        // This causes the creation or updating of repositories
        public void UpdatePolicy(ISiemIntegrationPolicy siemIntegrationPolicy)
        {
            _logHelper.LogDebug("Updating SIEM Integration Core Policy");

            // A null policy is logged and ignored, leaving the current repositories untouched.
            // Otherwise repositories are matched to policy entries by exact, case-sensitive name:
            // matches get the new entry, unmatched repositories are stopped and removed, and
            // leftover entries become new repositories.
            lock (_syncObject)
            {
                if (siemIntegrationPolicy == null)
                {
                    _logHelper.LogWarning("Ignored Empty SIEM Integration Core Policy");
                    return;
                }

                _siemIntegrationPolicy = siemIntegrationPolicy;

                List<ISiemIntegrationRepository> removeRepositories = new List<ISiemIntegrationRepository>();
                // Starts with every policy entry and drops each one that matches an existing
                // repository. For example, existing A and B with policy B and C: B is updated, A
                // is removed and C is left to create.
                List<SiemIntegrationRepositoryPolicy> createRepositories =
                    siemIntegrationPolicy.Repositories.ToList();

                // configure repositories
                foreach (var repository in _configuredRepositories)
                {
                    var matchFound = false;

                    foreach (var repositoryPolicy in siemIntegrationPolicy.Repositories)
                    {
                        if (repository.Name.Equals(repositoryPolicy.Name, StringComparison.InvariantCulture))
                        {
                            repository.UpdatePolicy(repositoryPolicy);
                            matchFound = true;
                            createRepositories.Remove(repositoryPolicy);
                        }
                    }

                    if (!matchFound)
                    {
                        // Collected here and removed after the loop, since _configuredRepositories
                        // cannot be changed while it is being enumerated.
                        removeRepositories.Add(repository);
                    }
                }

                // stop and remove any un-matched repos
                foreach (var repository in removeRepositories)
                {
                    repository.Stop();
                    _configuredRepositories.Remove(repository);
                }

                // create any new repos not already configured
                foreach (var repositoryPolicy in createRepositories)
                {
                    SiemIntegrationRepository repository = new SiemIntegrationRepository(repositoryPolicy,
                        _logHelper, _siemIntegrationSender, _systemInformation, _siemIntegrationManager,
                        _secureStorage, _networkMonitor);
                    // New repositories are initialized with false here, unlike InitializeCore,
                    // which passes true after a service tag change.
                    repository.Initialize(false);

                    _configuredRepositories.Add(repository);
                }

                // Deletes retry data of the repositories just removed and saves the new id list.
                PruneRetryStorage();
            }

            _logHelper.LogDebug("Updated SIEM Integration Core Policy");
        }

        /// <summary>
        /// Initialize the secure storage used for retry logic state
        /// </summary>
        private void InitializeSecureStorage()
        {
            // Now initialize the underlying storage
            IDataStorage dataStorage = new XmlDataStorage();
            // The parameter keys come from the secure storage instance itself; the values select
            // XML-backed storage in SecureStorageFileName.
            Dictionary<string, object> parameters = new Dictionary<string, object>
            {
                {_secureStorage.StorageParameterName, dataStorage}, 
                {_secureStorage.StorageOpenString, SecureStorageFileName}
            };

            _secureStorage.Initialize(parameters);
        }

        /// <summary>
        /// Compares current service tag to tag stored in secure storage.
        /// Updates the service tag in storage if there is a difference
        /// </summary>
        /// <returns>Returns <c>true</c> if a difference was detected</returns>
        private bool HasServiceTagChanged()
        {
            // Stays false on first run, when the tags match ignoring case, and when an error
            // occurs before the comparison, such as an empty service tag, because the outer catch
            // only logs.
            var hasChanged = false;

            try
            {
                var serviceTag = _systemInformation.ServiceTag;
                if (string.IsNullOrEmpty(serviceTag))
                {
                    throw new InvalidOperationException("Machine service tag cannot be empty");
                }

                byte[] storedTagBytes = null;
                try
                {
                    // Any read failure is treated as no stored tag, so the current tag is written
                    // below.
                    storedTagBytes = _secureStorage.RetrieveData(ServiceTag);
                }
                catch (Exception)
                {
                    // no-op; failure to find a stored tag is fine
                }

                // compare current service tag to previously stored secure data
                if (storedTagBytes != null)
                {
                    // Decoded with the same UTF-16 encoding used when the tag is saved below, so
                    // the round trip gives back the original string.
                    string storedTag = Encoding.Unicode.GetString(storedTagBytes);
                    hasChanged = !storedTag.Equals(serviceTag, StringComparison.InvariantCultureIgnoreCase);
                }

                // update stored service tag
                if (hasChanged || storedTagBytes == null)
                {
                    var tagBytes = Encoding.Unicode.GetBytes(serviceTag);
                    _secureStorage.SaveData(ServiceTag, tagBytes);
                }
            }
            catch (Exception e)
            {
                _logHelper.LogException(nameof(HasServiceTagChanged) + " caught exception", e);
            }

            return hasChanged;
        }

        /// <summary>
        /// Removes orphaned repository settings in storage, left over from unconfigured repositories
        /// </summary>
        private void PruneRetryStorage()
        {
            // Runs under _syncObject from both callers. Stored ids not among current repositories
            // lose their retry data, then the current ids are saved. Example: stored {A, B, C} and
            // current {B, D} prunes A and C and saves {B, D}.
            var deleteIds = new List<Guid>();
            var idList = _configuredRepositories.Select(x => x.Id).ToList();

            try
            {
                var storedIdsAsBytes = _secureStorage.RetrieveDataList(RepositoryListId);
                foreach (var item in storedIdsAsBytes)
                {
                    deleteIds.Add(new Guid(item));
                }
            }
            catch (KeyNotFoundException)
            {
                // no-op; first-time setup case
            }
            catch (Exception)
            {
                // Other read failures keep the ids parsed before the failure, so only those can be
                // pruned this time.
                _logHelper.LogError("Failed to read ID's of configured repositories from storage");
            }

            // Except also drops duplicates, so each orphaned id is deleted once.
            foreach (var guid in deleteIds.Except(idList))
            {
                _logHelper.LogTrace($"Pruning retry data from storage for repository with ID {guid}");
                _secureStorage.DeleteData(SiemIntegrationRepository.GetRetryStorageTag(guid));
            }

            try
            {
                var saveIdBytes = idList.Select(x => x.ToByteArray()).ToList();
                _secureStorage.SaveDataList(RepositoryListId, saveIdBytes);
            }
            catch (Exception)
            {
                _logHelper.LogError("Failed to save ID's of configured repositories to storage");
                // Removing the list after a failed save means the next prune takes the first-time
                // path with no stored ids.
                _secureStorage.DeleteData(RepositoryListId);
            }
        }

        /// <summary>
        /// The task function provided to the <see cref="TaskFactory"/> for retrieving data from producers
        /// </summary>
        /// <param name="cancellationToken">The token that is signaled when the task is to be cancelled</param>
        private void RetrieveDataThread(CancellationToken cancellationToken)
        {
            // Index 0 is the host token, 1 is the task's own token and 2 is the auto-reset event.
            var waitHandles = new[]
                {_cancellationToken.WaitHandle, cancellationToken.WaitHandle, _retrieveDataEvent};

            // Queues one request per consumed source and sets the event, so the first wait returns
            // at once and every source is queried once at startup.
            RetrieveAllData();

            while (!cancellationToken.IsCancellationRequested)
            {
                // WaitAny returns the lowest signaled index, so cancellation wins over pending
                // data when both are signaled.
                var index = WaitHandle.WaitAny(waitHandles);
                if (index == 0 || index == 1)
                {
                    _logHelper.LogInfo("Shutting down the data retrieval thread");
                    break;
                }

                RetrieveData(cancellationToken);
            }
        }

        /// <summary>
        /// Called when data is available from any data provider
        /// </summary>
        /// <param name="sender"><see cref="IDataConsumer"/> that produced the event (unused)</param>
        /// <param name="eventArgs">Contains information about the source of the data</param>
        private void OnDataAvailable(object sender, SourceDataAvailableEventArgs eventArgs)
        {
            // Runs on the consumer's thread and only enqueues and signals; the add waits while
            // RetrieveData holds _syncDataObject, which covers the whole processing pass.
            _logHelper.LogTrace(
                $"Received data available notification [Provider={eventArgs.DataProviderId}, Source={eventArgs.DataSourceId}]");
            lock (_syncDataObject)
            {
                _dataAvailableList.Add(eventArgs);
            }

            _retrieveDataEvent.Set();
        }

        /// <summary>
        /// Queues a data request for every consumed data source
        /// </summary>
        private void RetrieveAllData()
        {
            _logHelper.LogTrace("RetrieveData - Begin");
            lock (_syncDataObject)
            {
                // Each consumed source gets a synthetic notification, so the first pass queries it
                // whether or not it has raised DataAvailable.
                var consumedDataSources = _dataConsumer.Sources;
                foreach (var source in consumedDataSources)
                {
                    _logHelper.LogTrace(
                        $"Requesting data from Data Provider: {source.DataProviderId}, Data Source: {source.DataSourceId}, Data Source Type: {source.DataSourceType}");
                    var dataAvailable = new SourceDataAvailableEventArgs(source.DataProviderId, source.DataSourceId,
                        source.DataSourceType);
                    _dataAvailableList.Add(dataAvailable);
                }
            }

            _retrieveDataEvent.Set();
        }

        /// <summary>
        /// Processes the queued data availability notifications
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        private void RetrieveData(CancellationToken cancellationToken)
        {
            _logHelper.LogTrace("Retrieve data - begin");
            // The queue lock is held for the whole pass, including every query and publish. On
            // cancellation, the remaining notifications are still cleared, so they are dropped
            // rather than kept for later.
            lock (_syncDataObject)
            {
                foreach (var dataAvailable in _dataAvailableList)
                {
                    if (cancellationToken.IsCancellationRequested)
                        break;

                    ProcessData(dataAvailable);
                }

                _dataAvailableList.Clear();
            }

            _logHelper.LogTrace("Retrieve data - end");
        }

        /// <summary>
        /// Retrieves data or null if no data is available
        /// </summary>
        /// <param name="consumedDataSource"></param>
        /// <param name="useFilter"></param>
        /// <returns>Data or null if no data</returns>
        private object QueryData(IConsumedDataSource consumedDataSource, bool useFilter)
        {
            // A null source yields null without logging; otherwise the query uses the host token,
            // not the worker's own token.
            if (consumedDataSource == null)
                return null;

            _logHelper.LogInfo(
                $"Retrieving {(useFilter ? "filtered" : "unfiltered")} data [Provider={consumedDataSource.DataProviderId}, Source={consumedDataSource.DataSourceId}]");
            return consumedDataSource.Query(useFilter, _cancellationToken);
        }

        /// <summary>
        /// Process raw data from data providers into <see cref="SiemIntegrationRecord"/> objects and
        /// call <see cref="PublishEvent"/> with each record.
        /// </summary>
        /// <param name="dataAvailable">Event that indicates the type and availability of the data.</param>
        private void ProcessData(SourceDataAvailableEventArgs dataAvailable)
        {
            // Live processing always queries with the filter on and calls each converter with
            // false as its last argument, while GetDigestRecords passes true.
            _logHelper.LogInfo(
                $"Retrieving data [Provider={dataAvailable.DataProviderId}, Source={dataAvailable.DataSourceId}]");

            // get filtered data from data provider
            var consumedDataSource = _dataConsumer.Find(dataAvailable);
            var data = QueryData(consumedDataSource, true);

            if (data == null)
                return;

            // process consumed data into siem data
            // note: Process methods of SiemXXXdata types determine the data type
            // here mainly just to select the correct type.
            IEnumerable<SiemIntegrationRecord> siemDataRecords;

            if (dataAvailable.DataSourceId == _biosEventsDataSourceId)
            {
                siemDataRecords = SiemBiosEventData.ProcessData(data, _logHelper, false);
            }
            else if (dataAvailable.DataSourceId == _biosVerificationDataSourceId)
            {
                siemDataRecords = SiemBiosVerificationData.ProcessData(data, _logHelper, false);
            }
            else if (dataAvailable.DataSourceId == _imageCaptureDataSourceId)
            {
                siemDataRecords = SiemImageCaptureData.ProcessData(data, _logHelper, false);
            }
            else if (dataAvailable.DataSourceId == _indicatorOfAttackDataSourceId)
            {
                siemDataRecords = SiemIndicatorOfAttackChainData.ProcessData(data, _logHelper, false);
            }
            else if (dataAvailable.DataSourceId == _securityScoreDataSourceId)
            {
                siemDataRecords = SiemSecurityScoreData.ProcessData(data, _logHelper, false);
            }
            else
            {
                // An unknown source gives an empty list, so the loop below publishes nothing for
                // it.
                siemDataRecords = new List<SiemIntegrationRecord>();
                _logHelper.LogWarning($"Unknown Data Source ID {dataAvailable.DataSourceId}");
            }

            // send processed data to publisher
            foreach (var siemDataRecord in siemDataRecords.ToList())
            {
                PublishEvent(siemDataRecord);
            }
        }

        public void PublishEvent(SiemIntegrationRecord record)
        {
            // Holding _syncObject keeps the repository list fixed during delivery, so UpdatePolicy
            // and StopCore wait until every repository has been tried.
            lock (_syncObject)
            {
                // send to configured repositories
                foreach (var repository in _configuredRepositories)
                {
                    try
                    {
                        _logHelper.LogDebug("Sending event record to " + repository.Name);
                        repository.SendEvent(record);
                    }
                    catch (Exception e)
                    {
                        // A failure on one repository is logged and the loop moves on, so the
                        // other repositories still receive the record.
                        _logHelper.LogError("Could not send event record to " + repository.Name + ": " + e.Message);
                    }
                }
            }
        }

        public List<SiemIntegrationRecord> GetDigestRecords()
        {
            // Records are appended in a fixed order: bios events, bios verification, indicator of
            // attack, image capture, then security score. All queries are unfiltered except image
            // capture, which comes filtered from the summary consumer, and every converter is
            // called with true.
            var records = new List<SiemIntegrationRecord>();

            // Biosevents
            {
                var data = QueryData(_dataConsumer.FindByDataSource(_biosEventsDataSourceId), false);
                var siemDataRecords = SiemBiosEventData.ProcessData(data, _logHelper, true);

                // Add biosevents to results
                records.AddRange(siemDataRecords);
            }

            // Biosverification
            {
                var data = QueryData(_dataConsumer.FindByDataSource(_biosVerificationDataSourceId), false);
                var siemDataRecords = SiemBiosVerificationData.ProcessData(data, _logHelper, true);

                // Add biosverification to results
                records.AddRange(siemDataRecords);
            }

            // IndicatorOfAttack
            {
                var data = QueryData(_dataConsumer.FindByDataSource(_indicatorOfAttackDataSourceId), false);
                var siemDataRecords = SiemIndicatorOfAttackChainData.ProcessData(data, _logHelper, true);

                // Add Indicator of Attack to results
                records.AddRange(siemDataRecords);
            }

            // ImageCapture
            {
                var data = QueryData(_dataConsumerSummary.FindByDataSource(_imageCaptureDataSourceId), true);
                var siemDataRecords = SiemImageCaptureData.ProcessData(data, _logHelper, true);

                // Add imagecaptures to results
                records.AddRange(siemDataRecords);
            }

            // SecurityScore
            {
                var data = QueryData(_dataConsumer.FindByDataSource(_securityScoreDataSourceId), false);
                var siemDataRecords = SiemSecurityScoreData.ProcessData(data, _logHelper, true);

                // Add events to results
                records.AddRange(siemDataRecords);
            }

            return records;
        }

        /// <summary>
        /// Handles Dispose(bool). Typically called from <see cref="Dispose()"/>.
        /// Releases the retrieval task and the retrieve event when <paramref name="disposing"/> is
        /// <c>true</c>. Virtual for possible derived class disposal.
        /// </summary>
        /// <param name="disposing">True when invoked from <see cref="Dispose()"/></param>
        protected virtual void Dispose(bool disposing)
        {
            // _disposedValue makes repeated calls do nothing after the first.
            if (!_disposedValue)
            {
                if (disposing)
                {
                    // Null-conditional because the task exists only after InitializeCore has run.
                    _retrieveTask?.Dispose();
                    _retrieveDataEvent.Dispose();
                }

                _disposedValue = true;
            }
        }

        /// <summary>
        /// Calls Dispose(true) to finalize object
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this); // finalization is disabled
        }
    }
}
