// Stand-in for the maker's data aggregator plugin and its contracts, which cannot be had here.
// Providers register data sources; each consumer queries the sources it consumes with its own filter and is told,
// through DataAvailable, when one of them has new data.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Torritix.TrustedDevice.Common.DataAggregator;

namespace Torritix.TrustedDevice.Common.Interfaces
{
    public interface IDataFilter
    {
        Guid DataConsumerId { get; }
        string Location { get; set; }
    }

    public interface IDataSource
    {
        Guid DataSourceId { get; }
        DataSourceType DataSourceType { get; }
        IEnumerable<Guid> DataTypeIds { get; }
        object GetData(IDataFilter filter, CancellationToken? cancellationToken = null, bool applyDataFilter = true);
    }

    public interface IDataProvider
    {
        Guid ProviderId { get; }
        IEnumerable<IDataSource> Sources { get; }
        void AddSource(IDataSource source);
        void RemoveSource(IDataSource source);
    }

    public interface IDataCollector
    {
        void AddProvider(IDataProvider provider);
        void RemoveProvider(IDataProvider provider);
    }

    public interface IConsumedDataSource
    {
        Guid DataProviderId { get; }
        Guid DataSourceId { get; }
        DataSourceType DataSourceType { get; }
        object Query(bool useFilter, CancellationToken cancellationToken);
    }

    public interface IDataConsumer : IDisposable
    {
        event EventHandler<SourceDataAvailableEventArgs> DataAvailable;
        IEnumerable<IConsumedDataSource> Sources { get; }
        void AddDataSource(Guid dataProviderId, Guid dataSourceId, DataSourceType dataSourceType);
        void AddDataSourcesByType(Guid dataTypeId);
        IConsumedDataSource Find(SourceDataAvailableEventArgs dataAvailable);
        IConsumedDataSource FindByDataSource(Guid dataSourceId);
    }
}

namespace Torritix.TrustedDevice.Common.DataAggregator
{
    using Torritix.TrustedDevice.Common.Interfaces;

    public enum DataSourceType
    {
        Data,
        EventCollection,
        Telemetry
    }

    public abstract class DataType
    {
        protected DataType(Guid dataTypeId) { DataTypeId = dataTypeId; }
        public Guid DataTypeId { get; }
    }

    /// <summary>Security data that the SIEM Integration plugin consumes.</summary>
    public class SiemDataType : DataType
    {
        public SiemDataType() : base(new Guid("6C1B7A55-3F0E-4B2D-9A61-2E8C0D4F7B10")) { }
    }

    /// <summary>Telemetry that the agent reports.</summary>
    public class VelaDataType : DataType
    {
        public VelaDataType() : base(new Guid("0E5D2C4A-8B71-4F36-A2D9-5C3B1E7F9A42")) { }
    }

    public class SourceDataAvailableEventArgs : EventArgs
    {
        public SourceDataAvailableEventArgs(Guid dataProviderId, Guid dataSourceId, DataSourceType dataSourceType)
        {
            DataProviderId = dataProviderId;
            DataSourceId = dataSourceId;
            DataSourceType = dataSourceType;
        }

        public Guid DataProviderId { get; }
        public Guid DataSourceId { get; }
        public DataSourceType DataSourceType { get; }
    }

    public abstract class DataSource : IDataSource
    {
        private readonly List<Guid> _dataTypeIds = new List<Guid>();

        protected DataSource(string name, Guid dataSourceId, DataSourceType dataSourceType, ILogHelper logHelper)
        {
            Name = name;
            DataSourceId = dataSourceId;
            DataSourceType = dataSourceType;
            LogHelper = logHelper;
        }

        internal static event Action<IDataSource> DataAvailable;

        public string Name { get; }
        public Guid DataSourceId { get; }
        public DataSourceType DataSourceType { get; }
        public IEnumerable<Guid> DataTypeIds => _dataTypeIds;
        protected ILogHelper LogHelper { get; }

        protected void AddDataType(DataType dataType) => _dataTypeIds.Add(dataType.DataTypeId);

        public abstract object GetData(IDataFilter filter, CancellationToken? cancellationToken = null, bool applyDataFilter = true);

        /// <summary>Tells every consumer of this source that it has new data.</summary>
        protected void NotifyDataAvailable(string description)
        {
            LogHelper.LogTrace($"{description} is available from {Name}");
            DataAvailable?.Invoke(this);
        }
    }

    public class DataProvider : IDataProvider
    {
        private readonly List<IDataSource> _sources = new List<IDataSource>();

        public DataProvider(Guid providerId) { ProviderId = providerId; }

        public Guid ProviderId { get; }

        public IEnumerable<IDataSource> Sources
        {
            get { lock (_sources) return _sources.ToList(); }
        }

        public void AddSource(IDataSource source)
        {
            lock (_sources) _sources.Add(source);
        }

        public void RemoveSource(IDataSource source)
        {
            lock (_sources) _sources.Remove(source);
        }
    }

    /// <summary>The data aggregator: collects the providers and creates the consumers.</summary>
    public class DataAggregator : IDataCollector
    {
        private readonly List<IDataProvider> _providers = new List<IDataProvider>();

        public void AddProvider(IDataProvider provider)
        {
            lock (_providers)
            {
                if (!_providers.Contains(provider))
                    _providers.Add(provider);
            }
        }

        public void RemoveProvider(IDataProvider provider)
        {
            lock (_providers) _providers.Remove(provider);
        }

        public IDataConsumer CreateConsumer(Guid dataConsumerId) => new DataConsumer(this, dataConsumerId);

        private IEnumerable<KeyValuePair<Guid, IDataSource>> AllSources()
        {
            lock (_providers)
            {
                return _providers.SelectMany(p => p.Sources.Select(s => new KeyValuePair<Guid, IDataSource>(p.ProviderId, s))).ToList();
            }
        }

        private IDataSource FindSource(Guid dataProviderId, Guid dataSourceId) =>
            AllSources().FirstOrDefault(s => s.Key == dataProviderId && s.Value.DataSourceId == dataSourceId).Value;

        private sealed class DataFilter : IDataFilter
        {
            public Guid DataConsumerId { get; set; }
            public string Location { get; set; }
        }

        private sealed class ConsumedDataSource : IConsumedDataSource
        {
            private readonly DataAggregator _aggregator;
            private readonly DataFilter _filter;

            public ConsumedDataSource(DataAggregator aggregator, Guid consumerId, Guid providerId, Guid sourceId, DataSourceType type)
            {
                _aggregator = aggregator;
                _filter = new DataFilter { DataConsumerId = consumerId };
                DataProviderId = providerId;
                DataSourceId = sourceId;
                DataSourceType = type;
            }

            public Guid DataProviderId { get; }
            public Guid DataSourceId { get; }
            public DataSourceType DataSourceType { get; }

            public object Query(bool useFilter, CancellationToken cancellationToken)
            {
                var source = _aggregator.FindSource(DataProviderId, DataSourceId);
                lock (_filter)
                {
                    return source?.GetData(_filter, cancellationToken, useFilter);
                }
            }
        }

        private sealed class DataConsumer : IDataConsumer
        {
            private readonly DataAggregator _aggregator;
            private readonly Guid _consumerId;
            private readonly List<ConsumedDataSource> _sources = new List<ConsumedDataSource>();

            public DataConsumer(DataAggregator aggregator, Guid consumerId)
            {
                _aggregator = aggregator;
                _consumerId = consumerId;
                DataSource.DataAvailable += OnSourceDataAvailable;
            }

            public event EventHandler<SourceDataAvailableEventArgs> DataAvailable;

            public IEnumerable<IConsumedDataSource> Sources
            {
                get { lock (_sources) return _sources.ToList(); }
            }

            public void AddDataSource(Guid dataProviderId, Guid dataSourceId, DataSourceType dataSourceType)
            {
                lock (_sources)
                {
                    if (!_sources.Any(s => s.DataProviderId == dataProviderId && s.DataSourceId == dataSourceId))
                        _sources.Add(new ConsumedDataSource(_aggregator, _consumerId, dataProviderId, dataSourceId, dataSourceType));
                }
            }

            public void AddDataSourcesByType(Guid dataTypeId)
            {
                foreach (var source in _aggregator.AllSources().Where(s => s.Value.DataTypeIds.Contains(dataTypeId)))
                {
                    AddDataSource(source.Key, source.Value.DataSourceId, source.Value.DataSourceType);
                }
            }

            public IConsumedDataSource Find(SourceDataAvailableEventArgs dataAvailable) =>
                Sources.FirstOrDefault(s => s.DataProviderId == dataAvailable.DataProviderId && s.DataSourceId == dataAvailable.DataSourceId);

            public IConsumedDataSource FindByDataSource(Guid dataSourceId) =>
                Sources.FirstOrDefault(s => s.DataSourceId == dataSourceId);

            private void OnSourceDataAvailable(IDataSource source)
            {
                foreach (var consumed in Sources.Where(s => s.DataSourceId == source.DataSourceId))
                {
                    if (_aggregator.FindSource(consumed.DataProviderId, consumed.DataSourceId) == source)
                    {
                        DataAvailable?.Invoke(this, new SourceDataAvailableEventArgs(consumed.DataProviderId, consumed.DataSourceId, consumed.DataSourceType));
                    }
                }
            }

            public void Dispose() => DataSource.DataAvailable -= OnSourceDataAvailable;
        }
    }
}
