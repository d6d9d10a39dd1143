/*
 * Delivers SIEM records to one configured destination and keeps any payload that could not be
 * delivered. Events arrive one at a time through SendEvent, while a digest timer pulls records
 * from the manager and passes them to SendDigest. Both filter records against the policy's data
 * sources, add endpoint details and upload through the sender. A failed upload is serialized into
 * secure storage under a tag derived from the repository's Id, and later a one-shot retry timer or
 * a network change drains that store through KickoffRetryTask. One lock object serializes uploads,
 * policy swaps and retry draining, and Initialize builds the REST provider and starts the timers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using Torritix.Client.Framework.Common;
using Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Data;
using Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Enums;
using Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Interfaces;
using Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Policy;
using Torritix.TrustedDevice.Common;
using Torritix.TrustedDevice.Common.Interfaces;
using Torritix.TrustedDevice.SelCrypt.Interfaces;
using Newtonsoft.Json;

namespace Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Repositories
{
    public class SiemIntegrationRepository : ISiemIntegrationRepository
    {
        /// <summary>
        /// The current policy, which UpdatePolicy replaces under _syncObject.
        /// </summary>
        private SiemIntegrationRepositoryPolicy _policy;
        /// <summary>
        /// Guards every upload, the policy swap, re-registration and each retry step, so at most
        /// one upload runs at a time for this repository.
        /// </summary>
        private readonly object _syncObject = new object();

        private readonly ILogHelper _logHelper;
        private readonly ISiemIntegrationSender _sender;
        private readonly ISystemInformation _systemInformation;
        private readonly ISiemIntegrationManager _manager;
        private readonly ISecureStorage _secureStorage;
        private readonly INetworkMonitor _networkMonitor;

        /// <summary>
        /// Converts policy minutes to Timer milliseconds, so 15 minutes becomes 900000. The product
        /// is an int, so minute values above 35791 overflow.
        /// </summary>
        private const int MinutesToMilliseconds = 60000;
        /// <summary>
        /// XORed into the source index of records whose SourceName starts with the digest name
        /// identifier, before the result is checked against SiemIntegrationSource.
        /// </summary>
        private const int DigestSourceFlag = SiemIntegrationRecord.DigestSourceIndexIdentifier;
        /// <summary>
        /// A periodic timer, with AutoReset left at its default of true, that triggers a digest
        /// upload every DigestRefreshIntervalInMinutes.
        /// </summary>
        private Timer DigestRefreshTimer { get; } = new Timer();
        /// <summary>
        /// A one-shot timer that starts a drain of stored payloads; IsRetryRequired rewrites its
        /// interval and restarts it after each failed upload.
        /// </summary>
        private Timer RetryTimer { get; } = new Timer();

        /// <summary>
        /// Set to true only after a connection or name-resolution failure, so that OnNetworkChange
        /// starts a drain. It is cleared after an HTTP status failure or once the store is found
        /// empty.
        /// </summary>
        private bool _retryUponNetworkChanges;

        /// <summary>
        /// Built once in Initialize from the policy in force at that moment, and passed to every
        /// upload.
        /// </summary>
        private ISiemIntegrationRestProvider _restProvider;

        /// <summary>
        /// The fixed namespace Guid for DeterministicGuid. Changing it changes every Id and so
        /// every retry tag, and data already stored under an old tag would no longer be read.
        /// </summary>
        private const string GuidForIdGeneration = "BDD821BE-0F5A-4C9D-810C-A18C720EEE81";
        /// <summary>
        /// Cache for Id. The constructor fills it by reading Id.
        /// </summary>
        private Guid? _id;

        /// <summary>
        /// The secure-storage key for this repository's pending payloads.
        /// </summary>
        private readonly string _retryTag;

        /// <summary>
        /// Every dependency is required, and a null one throws ArgumentNullException. The policy
        /// name must also be set, because Id lowercases it.
        /// </summary>
        public SiemIntegrationRepository(
            SiemIntegrationRepositoryPolicy policy,
            ILogHelper logHelper,
            ISiemIntegrationSender sender,
            ISystemInformation systemInformation,
            ISiemIntegrationManager manager,
            ISecureStorage secureStorage,
            INetworkMonitor networkMonitor)
        {
            _policy = policy ?? throw new ArgumentNullException(nameof(policy));
            _logHelper = logHelper ?? throw new ArgumentNullException(nameof(logHelper));
            _sender = sender ?? throw new ArgumentNullException(nameof(sender));
            _systemInformation = systemInformation ?? throw new ArgumentNullException(nameof(systemInformation));
            _manager = manager ?? throw new ArgumentNullException(nameof(manager));
            _secureStorage = secureStorage ?? throw new ArgumentNullException(nameof(secureStorage));
            _networkMonitor = networkMonitor ?? throw new ArgumentNullException(nameof(networkMonitor));
            // Reading Id here fills the cache, so the Id and this tag stay fixed for the object's
            // lifetime even if a later policy renames the repository.
            _retryTag = GetRetryStorageTag(Id);
        }

        /// <summary>
        /// Read from the current policy, so Name follows UpdatePolicy while Id does not.
        /// </summary>
        public string Name
        {
            get => _policy.Name;
        }

        public Guid Id
        {
            get
            {
                if (_id == null)
                {
                    // Lowercasing makes the Id ignore case: policies named Alpha and alpha yield
                    // the same Id and so share one retry store.
                    _id = DeterministicGuid.Create(new Guid(GuidForIdGeneration), Name.ToLower());
                }
               
                return (Guid)_id;
            }
        }

        /// <summary>
        /// Builds the storage key from the Guid's default format; for example, Id
        /// 12345678-1234-1234-1234-123456789abc gives
        /// "RetryData_12345678-1234-1234-1234-123456789abc".
        /// </summary>
        public static string GetRetryStorageTag(Guid id)
        {
            return $"RetryData_{id}";
        }

        /// <summary>
        /// Re-registers when asked, hooks the network event, starts the digest timer, arms the
        /// retry timer only when stored data exists, and builds the REST provider that every later
        /// upload passes to the sender.
        /// </summary>
        public void Initialize(bool reregister)
        {
            _logHelper.LogDebug($"Initializing repository {Name} (ID {Id})");

            if (reregister)
            {
                Reregister();
            }

            var retryDataFound = false;
            // A storage error while probing is swallowed and counted as no stored data, so the
            // retry timer stays off until a new failure starts it.
            try
            {
                retryDataFound = _secureStorage.FirstData(_retryTag) != null;
            }
            catch (Exception)
            { }

            // OnNetworkChange does nothing until a connection or resolution failure has set
            // _retryUponNetworkChanges.
            _networkMonitor.NetworkAvailableAndChanged += OnNetworkChange;

            lock (_syncObject)
            {
                DigestRefreshTimer.Elapsed += OnDigestRefreshTimer;
                DigestRefreshTimer.Enabled = true;
                DigestRefreshTimer.Interval = _policy.Digest.DigestRefreshIntervalInMinutes * MinutesToMilliseconds;

                RetryTimer.Elapsed += OnRetryTimer;
                // One-shot: only IsRetryRequired restarts it after a failure, so retries continue
                // only while uploads keep failing.
                RetryTimer.AutoReset = false;
                RetryTimer.Interval = _policy.Retry.TransientRetryIntervalInMinutes * MinutesToMilliseconds;
                // When payloads from an earlier run are waiting, a drain fires one transient
                // interval after initialization.
                RetryTimer.Enabled = retryDataFound;
            }

            _restProvider = _sender.BuildRestProvider(_policy);

            _logHelper.LogInfo($"Initialized repository {Name}");
        }

        /// <summary>
        /// Disables both timers and unhooks the network event. A digest or retry task that is
        /// already running is not cancelled.
        /// </summary>
        public void Stop()
        {
            DigestRefreshTimer.Enabled = false;
            RetryTimer.Stop();
            _networkMonitor.NetworkAvailableAndChanged -= OnNetworkChange;

            _logHelper.LogInfo($"Stopped repository {Name}");
        }

        /// <summary>
        /// Runs on the thread pool so the timer callback returns at once. The payload that
        /// SendDigest returns is discarded.
        /// </summary>
        private void OnDigestRefreshTimer(object source, ElapsedEventArgs e)
        {
            Task.Run(() =>
                    {
                        var digestRecords = _manager.GetDigestRecords();
                        SendDigest(digestRecords);
                    });
        }

        private void OnRetryTimer(object source, ElapsedEventArgs e)
        {
            KickoffRetryTask("timer expiration");
        }

        /// <summary>
        /// Drains only when the last failure was a connection or name-resolution failure; HTTP
        /// status failures wait for the timer.
        /// </summary>
        private void OnNetworkChange(object source, EventArgs e)
        {
            if (_retryUponNetworkChanges)
            {
                KickoffRetryTask("network change");
            }
        }

        /// <summary>
        /// Drains the store one payload at a time, with each dequeue and upload inside the lock,
        /// until the store is empty or an upload fails. On failure, IsRetryRequired writes that
        /// payload back to storage and restarts the retry timer, so the next drain picks it up. If
        /// two triggers start two tasks close together, the lock makes them take payloads one after
        /// the other.
        /// </summary>
        private void KickoffRetryTask(string trigger)
        {
            Task.Run(() =>
            {
                var morePayloads = true;

                _logHelper.LogInfo($"Sending stored data for repository {Name} due to {trigger}");
                while (morePayloads)
                {
                    lock (_syncObject)
                    {
                        var payload = GetPayloadForRetry();

                        // Null also comes back when reading or deserializing fails, and that
                        // likewise ends this drain.
                        if (payload == null)
                        {
                            _retryUponNetworkChanges = false;
                            // No more payloads to send, bail out
                            break;
                        }

                        SiemIntegrationUploadResult result = null;
                        lock (_syncObject)
                        {
                            result = _sender.UploadData(payload, _policy, _restProvider);
                        }
                        // A failed payload has already been stored again at this point, so
                        // stopping leaves it and the rest for the next trigger.
                        if (IsRetryRequired(result, payload))
                        {
                            _logHelper.LogInfo($"Failed to send stored data for repository {Name}");
                            morePayloads = false;
                        }
                        else
                        {
                            _logHelper.LogInfo($"Sent stored data for repository {Name}");
                        }
                    }
                }
                _logHelper.LogInfo($"Done sending stored data for repository {Name}");
            });
        }

        /// <summary>
        /// Swaps the policy and applies the new digest interval at once. The retry intervals take
        /// effect only at the next failure, and the REST provider, Id and retry tag keep what was
        /// set up before.
        /// </summary>
        public void UpdatePolicy(SiemIntegrationRepositoryPolicy policy)
        {
            _logHelper.LogDebug($"Updating policy for repository {Name}");

            lock (_syncObject)
            {
                _policy = policy;
                // Setting Interval on an enabled System.Timers.Timer restarts its countdown from
                // the new value.
                DigestRefreshTimer.Interval = _policy.Digest.DigestRefreshIntervalInMinutes * MinutesToMilliseconds;
            }

            _logHelper.LogInfo($"Updated policy for repository {Name}");            
        }

        /// <summary>
        /// Uploads one record at once if the event data-source filter admits it. On failure the
        /// payload is kept in storage for the retry path; the caller gets no result either way.
        /// </summary>
        public void SendEvent(SiemIntegrationRecord record)
        {
            _logHelper.LogInfo($"Sending event for repository {Name}");

            lock (_syncObject)
            {
                if (record == null)
                {
                    _logHelper.LogWarning($"Ignoring empty data for repository {Name}");
                    return;
                }

                // Only send event if it is in the repository
                // configured data sources
                if (IsRecordInDataSourceConfig(record, _policy.Events.DataSources))
                {
                    // Each admitted event gets its own one-record payload.
                    var payload = new SiemIntegrationDataPayload();
                    PopulateDataPayloadEndpointDetails(payload);
                    payload.Records.Add(record);

                    var result = _sender.UploadData(payload, _policy, _restProvider);
                    if (IsRetryRequired(result, payload))
                    {
                        _logHelper.LogInfo($"Failed to send event for repository {Name} ({record.SourceName} / {record.SeverityName})");
                    }
                    else
                    {
                        _logHelper.LogInfo($"Sent event for repository {Name} ({record.SourceName} / {record.SeverityName})");
                    }
                    // Returning here skips the debug line below, which is reached only when the
                    // filter rejects the record.
                    return;
                }
            }

            _logHelper.LogDebug($"No event data for repository {Name}");
        }

        /// <summary>
        /// Filters the given records through the digest data sources and uploads those that pass as
        /// one payload, in their original order. It returns that payload whether the upload
        /// succeeded or was stored for retry. It returns null when the input is null or empty, or
        /// when nothing passes the filter. For example, three records of which one matches a
        /// configured source and severity give a one-record payload.
        /// </summary>
        public SiemIntegrationDataPayload SendDigest(List<SiemIntegrationRecord> records)
        {
            _logHelper.LogDebug($"Sending digest for repository {Name}");

            lock (_syncObject)
            {
                if (records == null || !records.Any())
                {
                    _logHelper.LogWarning($"Ignoring empty digest data for repository {Name}");
                    return null;
                }

                var payload = new SiemIntegrationDataPayload();

                foreach (var record in records)
                {
                    // Only send what is in the repository
                    // configured data sources
                    if (IsRecordInDataSourceConfig(record, _policy.Digest.DataSources))
                    {
                        payload.Records.Add(record);
                    }
                }

                // If any records are in the payload about to be sent
                // out then get started
                if (payload.Records.Any())
                {
                    // Endpoint details are filled in only once something will actually be sent.
                    PopulateDataPayloadEndpointDetails(payload);
                    var result = _sender.UploadData(payload, _policy, _restProvider);
                    if (IsRetryRequired(result, payload))
                    {
                        _logHelper.LogInfo($"Failed to send digest for repository {Name}");
                    }
                    else
                    {
                        _logHelper.LogInfo($"Sent digest for repository {Name}");
                    }

                    return payload;
                }

                _logHelper.LogDebug($"No digest data for repository {Name}");
                return null;
            }
        }

        // Called from Initialize when the repository
        // needs to be registered again
        private void Reregister()
        {
            _logHelper.LogInfo($"Re-register for repository {Name}");
            // Holding the lock keeps re-registration from overlapping an upload for this
            // repository.
            lock (_syncObject)
            {
                _sender.Reregister(_policy);
            }
        }

        /// <summary>
        /// Decides from the upload result whether the payload must be kept; if so, it stores the
        /// payload and schedules the retry timer. Connection and name-resolution failures are
        /// checked first and take precedence over any status code. Any status other than 200 OK,
        /// including other 2xx codes, counts as a failure. It returns false only for 200 OK, and
        /// then leaves the timer alone.
        /// </summary>
        private bool IsRetryRequired(SiemIntegrationUploadResult result, SiemIntegrationDataPayload payload)
        {
            if (result.FailedToConnectToHost || result.FailedToResolveHost)
            {
                StorePayloadForRetry(payload);

                // For network down cases across sleep/resume, trigger
                // retry upon network change so we don't throw away a sleep/resume
                // without retrying our event/digest data for a while
                _retryUponNetworkChanges = true;

                // Leverage the same timer used for transient
                // errors but use a longer interval
                // in between retries for network down cases
                RetryTimer.Interval = _policy.Retry.RetryIntervalInMinutes * MinutesToMilliseconds;
                RetryTimer.Start();
                return true;
            }
            if (result.StatusCode != HttpStatusCode.OK)
            {
                StorePayloadForRetry(payload);

                // A status failure turns off network-change draining, so only the timer retries
                // this case.
                _retryUponNetworkChanges = false;

                // Schedule a retry some number of minutes from now,
                // switching to the longer retry interval when the
                // transient interval is already in use
                var transientRetryInterval = _policy.Retry.TransientRetryIntervalInMinutes * MinutesToMilliseconds;
                // With a transient interval of 1 minute and a retry interval of 15 minutes: after
                // Initialize the interval is 60000, so the first status failure sets 900000, the
                // next sets 60000 again, and so on. After a network failure has set 900000, the
                // next status failure drops back to 60000.
                RetryTimer.Interval = 
                    RetryTimer.Interval == transientRetryInterval
                        ? _policy.Retry.RetryIntervalInMinutes * MinutesToMilliseconds
                        : transientRetryInterval;
                RetryTimer.Start();

                return true;
            }

            // No need to retry if
            // we succeeded in uploading the digest            
            return false;
        }

        /// <summary>
        /// Serializes the payload to JSON, encodes it as UTF-16 (Encoding.Unicode) and appends it
        /// under the retry tag; GetPayloadForRetry decodes with the same encoding. A serialization
        /// or storage error is only logged, and that payload is then not kept.
        /// </summary>
        private void StorePayloadForRetry(SiemIntegrationDataPayload payload)
        {
            try
            {
                var encodedData = Encoding.Unicode.GetBytes(JsonConvert.SerializeObject(payload));
                _secureStorage.AppendData(_retryTag, encodedData);
            }
            catch (Exception ex)
            {
                _logHelper.LogException("Failed to store data for retry", ex);
            }            
        }

        /// <summary>
        /// Takes the next stored payload out of storage and rebuilds it from UTF-16 JSON.
        /// KeyNotFoundException and ArgumentOutOfRangeException from the dequeue count as nothing
        /// stored and yield null without logging. Any other error is logged and also yields null.
        /// </summary>
        private SiemIntegrationDataPayload GetPayloadForRetry()
        {
            SiemIntegrationDataPayload payload = null;
            try
            {
                byte[] data = null;
                try
                {
                    data = _secureStorage.DequeueData(_retryTag);
                }
                catch (KeyNotFoundException)
                { }
                catch (ArgumentOutOfRangeException)
                { }

                if (data != null)
                {
                    payload = JsonConvert.DeserializeObject<SiemIntegrationDataPayload>(Encoding.Unicode.GetString(data));
                }
            }
            catch (Exception ex)
            {
                _logHelper.LogException("Failed to retrieve data for retry", ex);
            }

            return payload;
        }

        /// <summary>
        /// Checks that the source and severity are valid, then applies the repository's filter
        /// list. It returns false for a null record, an invalid source or severity, or a record
        /// that matches no configured entry.
        /// </summary>
        private bool IsRecordInDataSourceConfig(SiemIntegrationRecord record, List<SiemIntegrationRepositoryDataSourcePolicy> dataSources)
        {
            if (record == null)
            {
                _logHelper.LogWarning($"Ignoring empty data for repository {Name}");
                return false;
            }

            // Devices only know about the following sources
            // and following severities, but repositories need
            // to know distinct sources for digest and event data
            var source = record.SourceIndex;
            // Only digest-named records are XORed; event records are checked with their source
            // index unchanged.
            if (record.SourceName.StartsWith(SiemIntegrationRecord.DigestSourceNameIdentifier))
            {
                // Mark the source as digest by applying XOR
                // with digest flag since SiemIntegrationSource
                // doesn't have a digest member (values come from
                // device where there is no notion of digests)
                source ^= DigestSourceFlag;
            }

            // Unknown is itself a defined member, so IsDefined alone would accept -1; the extra
            // test excludes it, leaving only 0 to 4 valid.
            if (!Enum.IsDefined(typeof(SiemIntegrationSource), source) || source == ((int)SiemIntegrationSource.Unknown))
            {
                _logHelper.LogWarning($"Ignoring data with invalid source {source} for repository {Name}");
                return false;
            }

            // The same rule applies to severity: only Fatal (0) through High (4) pass.
            if (!Enum.IsDefined(typeof(SiemIntegrationSeverity), record.SeverityIndex) || record.SeverityIndex == ((int)SiemIntegrationSeverity.Unknown))
            {
                _logHelper.LogWarning($"Ignoring data with invalid severity {record.SeverityIndex} for repository {Name}");
                return false;
            }

            // For example, with one entry {Source = ImageCapture, Severities = [Error]}, a record
            // with source 1 and severity 1 is included. Source 1 with severity 2 (Warning), or
            // source 0 with any severity, is excluded. An empty list admits every record that
            // passed the checks above.
            var include = false;

            // Only send what is in the repository
            // configured data sources
            if (!dataSources.Any())
            {
                // No configuration means everything is allowed
                include = true;
            }
            else if (dataSources.Any(ds => (int)ds.Source == source && ds.Severities.Contains((SiemIntegrationSeverity)record.SeverityIndex)))
            {
                // Matching configuration includes this data
                include = true;
            }

            return include;
        }

        /// <summary>
        /// Writes the service tag, hardware id and FQDN into the payload's Endpoint, reading them
        /// from system information on each call.
        /// </summary>
        private void PopulateDataPayloadEndpointDetails(SiemIntegrationDataPayload dataPayload)
        {
            dataPayload.Endpoint.ServiceTag = _systemInformation.ServiceTag;
            dataPayload.Endpoint.HardwareId = _systemInformation.HardwareId;
            dataPayload.Endpoint.Fqdn = _systemInformation.Fqdn;
        }
    }
}
