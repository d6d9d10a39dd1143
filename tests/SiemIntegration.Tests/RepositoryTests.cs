/*
 * Drives a SiemIntegrationRepository directly. UploadRecorder acts as both sender and manager, and
 * SecureStorage is backed by an XML file in a temporary folder. Repository builds the policy from
 * short source strings, sets the service tag environment variable and initializes the repository
 * before a test sends records. The tests check which records pass the event and digest filters and
 * what endpoint data goes with an upload. They also check how a failed upload is kept in storage
 * while the retry timer's interval moves between the transient and longer settings. Each test
 * stops its repositories at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Data;
using Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Enums;
using Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Interfaces;
using Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Policy;
using Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Repositories;
using Torritix.TrustedDevice.Common;
using Torritix.TrustedDevice.Common.Helpers;
using Torritix.TrustedDevice.SelCrypt;
using Torritix.TrustedDevice.SelCrypt.Interfaces;
using Xunit;

namespace SiemIntegration.Tests
{
    /// <summary>A repository's rules: what it uploads, and how it retries what it could not.</summary>
    public class RepositoryTests
    {
        /// <summary>
        /// Shared by every repository a test creates, so Uploads gathers the payloads of all of
        /// them in order.
        /// </summary>
        private readonly UploadRecorder _sender = new UploadRecorder();
        private readonly SecureStorage _storage = new SecureStorage();

        /// <summary>
        /// The retry intervals of 2 and 7 minutes differ so the timer shows which one is in use.
        /// Storage is reinitialized on each call with a new XML path. The service tag is set before
        /// construction, and the assertions expect uploads to carry TAG0001.
        /// </summary>
        private SiemIntegrationRepository Repository(string[] events, string[] digest)
        {
            Environment.SetEnvironmentVariable("TORRITIX_SERVICE_TAG", "TAG0001");
            var policy = new SiemIntegrationRepositoryPolicy { Name = "Main" };
            policy.Retry.TransientRetryIntervalInMinutes = 2;
            policy.Retry.RetryIntervalInMinutes = 7;
            policy.Events.DataSources = events.Select(DataSource).ToList();
            policy.Digest.DataSources = digest.Select(DataSource).ToList();
            _storage.Initialize(new Dictionary<string, object>
            {
                { _storage.StorageParameterName, new XmlDataStorage() },
                { _storage.StorageOpenString, Path.Combine(TestRig.TempFolder(), "storage.xml") }
            });
            var repository = new SiemIntegrationRepository(policy, new LogHelper("TEST"), _sender, new SystemInformation(), _sender, _storage, NetworkMonitor.Instance);
            repository.Initialize(false);
            return repository;
        }

        /// <summary>
        /// Splits at the first space, so "IndicatorsOfAttack Warning Error" gives source
        /// IndicatorsOfAttack and severities "Warning Error". A string with no space gives IndexOf
        /// -1, so Substring(0) returns the whole string as severities.
        /// </summary>
        private static SiemIntegrationRepositoryDataSourcePolicy DataSource(string source) =>
            new SiemIntegrationRepositoryDataSourcePolicy { SourceString = source.Split(' ')[0], SeveritiesString = source.Substring(source.IndexOf(' ') + 1) };

        /// <summary>
        /// Builds a record carrying only a source and a severity; with digest true, the source
        /// takes its Digest: form.
        /// </summary>
        private static SiemIntegrationRecord Record(SiemIntegrationSource source, SiemIntegrationSeverity severity, bool digest = false)
        {
            var record = new SiemIntegrationRecord();
            record.SetSource(source, digest);
            record.SetSeverity(severity);
            return record;
        }

        [Fact]
        public void Events_AreUploadedOnlyForTheConfiguredSourcesAndSeverities()
        {
            // Events are configured for BiosEvents at Info and IndicatorsOfAttack at Warning or
            // Error, with no digest sources.
            var repository = Repository(new[] { "BiosEvents Info", "IndicatorsOfAttack Warning Error" }, new string[0]);

            // Only the first and third of the five records match a configured source and severity.
            // The wrong severity, the unconfigured source and the Unknown severity are each
            // expected to be dropped.
            repository.SendEvent(Record(SiemIntegrationSource.BiosEvents, SiemIntegrationSeverity.Info));
            repository.SendEvent(Record(SiemIntegrationSource.BiosEvents, SiemIntegrationSeverity.Error));
            repository.SendEvent(Record(SiemIntegrationSource.IndicatorsOfAttack, SiemIntegrationSeverity.Error));
            repository.SendEvent(Record(SiemIntegrationSource.SecurityScore, SiemIntegrationSeverity.Info));
            repository.SendEvent(Record(SiemIntegrationSource.BiosVerification, SiemIntegrationSeverity.Unknown));

            // Each accepted record is uploaded alone, in its own payload.
            Assert.Equal(new[] { "BiosEvents/Info", "IndicatorsOfAttack/Error" },
                _sender.Uploads.Select(p => $"{p.Records.Single().SourceName}/{p.Records.Single().SeverityName}"));
            Assert.Equal("TAG0001", _sender.Uploads[0].Endpoint.ServiceTag);
            repository.Stop();
        }

        [Fact]
        public void Digest_TakesTheConfiguredDigestSources_OrEverythingWhenNoneAreConfigured()
        {
            var records = new List<SiemIntegrationRecord>
            {
                Record(SiemIntegrationSource.ImageCapture, SiemIntegrationSeverity.Info, true),
                Record(SiemIntegrationSource.BiosEvents, SiemIntegrationSeverity.Info, true),
                Record(SiemIntegrationSource.SecurityScore, SiemIntegrationSeverity.Unknown, true)
            };

            // With only ImageCapture configured for the digest, just the image record of the three
            // is sent. Without it nothing matches, and SendDigest returns null rather than an
            // empty payload.
            var filtered = Repository(new string[0], new[] { "ImageCapture Info" });
            Assert.Equal(new[] { "Digest:ImageCapture" }, filtered.SendDigest(records).Records.Select(r => r.SourceName));
            Assert.Null(filtered.SendDigest(records.Skip(1).ToList()));
            filtered.Stop();

            // With no digest sources configured, two of the three records are still expected. One
            // upload from each repository brings the shared sender to two.
            var unfiltered = Repository(new string[0], new string[0]);
            Assert.Equal(2, unfiltered.SendDigest(records).Records.Count);
            Assert.Equal(2, _sender.Uploads.Count);
            unfiltered.Stop();
        }

        [Fact]
        public void FailedUploads_AreStored_AndTheRetryIntervalSwitchesBetweenTransientAndLonger()
        {
            var repository = Repository(new string[0], new string[0]);
            // RetryTimer is not public, so reflection reads it. Its Interval is in milliseconds,
            // hence the division by 60000 in the helper.
            var retryTimer = (System.Timers.Timer)typeof(SiemIntegrationRepository)
                .GetProperty("RetryTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(repository);
            // Sets the result the next upload gets, sends one record and returns the retry
            // interval, in minutes, that the repository then uses.
            double IntervalAfterFailure(HttpStatusCode status, bool failedToConnect = false)
            {
                _sender.Result = new SiemIntegrationUploadResult { StatusCode = status, FailedToConnectToHost = failedToConnect };
                repository.SendEvent(Record(SiemIntegrationSource.BiosEvents, SiemIntegrationSeverity.Info));
                return retryTimer.Interval / 60000;
            }

            // Expected sequence: a server error sets the longer 7 minutes and a bad request the
            // transient 2. A failure to connect, even with ServiceUnavailable, sets 7 again.
            Assert.Equal(7, IntervalAfterFailure(HttpStatusCode.InternalServerError));
            Assert.Equal(2, IntervalAfterFailure(HttpStatusCode.BadRequest));
            Assert.Equal(7, IntervalAfterFailure(HttpStatusCode.InternalServerError));
            Assert.Equal(7, IntervalAfterFailure(HttpStatusCode.ServiceUnavailable, true));
            // After four failures the timer is running, and all four records are stored under the
            // repository's retry tag.
            Assert.True(retryTimer.Enabled);
            Assert.Equal(4, _storage.RetrieveDataList(SiemIntegrationRepository.GetRetryStorageTag(repository.Id)).Count);

            // A successful upload afterwards leaves the four stored records in place.
            IntervalAfterFailure(HttpStatusCode.OK);
            Assert.Equal(4, _storage.RetrieveDataList(SiemIntegrationRepository.GetRetryStorageTag(repository.Id)).Count);
            repository.Stop();
        }

        /// <summary>Records what the repository uploads, answering with the result a test sets.</summary>
        private sealed class UploadRecorder : ISiemIntegrationSender, ISiemIntegrationManager
        {
            public SiemIntegrationUploadResult Result { get; set; } = new SiemIntegrationUploadResult { StatusCode = HttpStatusCode.OK };
            public List<ISiemIntegrationDataPayload> Uploads { get; } = new List<ISiemIntegrationDataPayload>();

            public ISiemIntegrationRestProvider BuildRestProvider(SiemIntegrationRepositoryPolicy policy) => null;

            public SiemIntegrationUploadResult UploadData(ISiemIntegrationDataPayload dataPayload, SiemIntegrationRepositoryPolicy policy, ISiemIntegrationRestProvider restProvider)
            {
                Uploads.Add(dataPayload);
                return Result;
            }

            public void Reregister(SiemIntegrationRepositoryPolicy policy) { }
            public void PublishEvent(SiemIntegrationRecord record) { }
            public List<SiemIntegrationRecord> GetDigestRecords() => new List<SiemIntegrationRecord>();
        }
    }
}
