/*
 * Checks how the SIEM telemetry data source hands out updates. Each filter's consumer id gets a
 * given update once through filtered queries, while unfiltered queries still return the latest
 * update.
 */
using System;
using Torritix.TrustedDevice.Agent.Plugin.SIEMIntegration.Data;
using Torritix.TrustedDevice.Common;
using Torritix.TrustedDevice.Common.Interfaces;
using Xunit;

namespace SiemIntegration.Tests
{
    public class TelemetrySourceTests
    {
        private sealed class Filter : IDataFilter
        {
            public Guid DataConsumerId { get; } = Guid.NewGuid();
            public string Location { get; set; }
        }

        [Fact]
        public void EachConsumerGetsEachUpdateOnce_UnfilteredQueriesGetTheLatest()
        {
            var source = new SiemIntegrationDataSource(new LogHelper("TEST"));
            var first = new Filter();
            var second = new Filter();
            Assert.Null(source.GetData(first));

            source.UpdateData(new SiemIntegrationTelemetry { EpochTimestamp = 100 });
            Assert.NotNull(source.GetData(first));
            // The same consumer already took this update, so it now gets null, while a second
            // consumer id still receives it.
            Assert.Null(source.GetData(first));
            Assert.NotNull(source.GetData(second));
            Assert.NotNull(source.GetData(first, applyDataFilter: false));

            source.UpdateData(new SiemIntegrationTelemetry { EpochTimestamp = 101 });
            Assert.NotNull(source.GetData(first));

            // The first consumer already took update 101, so the test expects that a filter with
            // Location set gets data regardless of what that consumer has seen.
            first.Location = "not a filter";
            Assert.NotNull(source.GetData(first));
        }
    }
}
