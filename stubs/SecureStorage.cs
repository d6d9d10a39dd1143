// Stand-in for the maker's SelCrypt secure storage, which cannot be had here.
// Named values, lists and queues of bytes, kept in an XML file (not encrypted).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Torritix.TrustedDevice.SelCrypt.Interfaces;

namespace Torritix.TrustedDevice.SelCrypt.Interfaces
{
    public interface IDataStorage
    {
        Dictionary<string, List<byte[]>> Load(string openString);
        void Save(string openString, Dictionary<string, List<byte[]>> data);
    }

    public interface ISecureStorage : IDisposable
    {
        string StorageParameterName { get; }
        string StorageOpenString { get; }
        void Initialize(Dictionary<string, object> parameters);
        void SaveData(string name, byte[] data);
        byte[] RetrieveData(string name);
        void SaveDataList(string name, List<byte[]> data);
        List<byte[]> RetrieveDataList(string name);
        void AppendData(string name, byte[] data);
        byte[] FirstData(string name);
        byte[] DequeueData(string name);
        void DeleteData(string name);
    }

    /// <summary>Each change is written through to the storage; reading a name that isn't there throws <see cref="KeyNotFoundException"/>.</summary>
    public class SecureStorage : ISecureStorage
    {
        private readonly object _syncObject = new object();
        private IDataStorage _storage;
        private string _openString;
        private Dictionary<string, List<byte[]>> _data = new Dictionary<string, List<byte[]>>();

        public string StorageParameterName => "Storage";
        public string StorageOpenString => "OpenString";

        public void Initialize(Dictionary<string, object> parameters)
        {
            lock (_syncObject)
            {
                _storage = (IDataStorage)parameters[StorageParameterName];
                _openString = (string)parameters[StorageOpenString];
                _data = _storage.Load(_openString);
            }
        }

        public void SaveData(string name, byte[] data) => SaveDataList(name, new List<byte[]> { data });

        public byte[] RetrieveData(string name) => RetrieveDataList(name).First();

        public void SaveDataList(string name, List<byte[]> data) => Change(() => _data[name] = data.ToList());

        public List<byte[]> RetrieveDataList(string name)
        {
            lock (_syncObject)
            {
                if (!_data.TryGetValue(name, out var values))
                    throw new KeyNotFoundException(name);
                return values.ToList();
            }
        }

        public void AppendData(string name, byte[] data) => Change(() =>
        {
            if (!_data.TryGetValue(name, out var values))
                _data[name] = values = new List<byte[]>();
            values.Add(data);
        });

        public byte[] FirstData(string name) => RetrieveDataList(name)[0];

        public byte[] DequeueData(string name)
        {
            lock (_syncObject)
            {
                var first = FirstData(name);
                Change(() => _data[name].RemoveAt(0));
                return first;
            }
        }

        public void DeleteData(string name) => Change(() => _data.Remove(name));

        private void Change(Action change)
        {
            lock (_syncObject)
            {
                change();
                _storage?.Save(_openString, _data);
            }
        }

        public void Dispose() { }
    }
}

namespace Torritix.TrustedDevice.SelCrypt
{
    public class XmlDataStorage : IDataStorage
    {
        public Dictionary<string, List<byte[]>> Load(string openString)
        {
            if (!File.Exists(openString))
                return new Dictionary<string, List<byte[]>>();

            return XDocument.Load(openString).Root.Elements("Item").ToDictionary(
                item => (string)item.Attribute("Name"),
                item => item.Elements("Value").Select(value => Convert.FromBase64String(value.Value)).ToList());
        }

        public void Save(string openString, Dictionary<string, List<byte[]>> data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(openString)));
            new XDocument(new XElement("SecureData", data.Select(item => new XElement("Item",
                new XAttribute("Name", item.Key),
                item.Value.Select(value => new XElement("Value", Convert.ToBase64String(value))))))).Save(openString);
        }
    }
}
