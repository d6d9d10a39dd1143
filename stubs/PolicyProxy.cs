// Stand-in for the maker's policy proxy plugin and policy attributes, which cannot be had here.
// The policy is a JSON file { "<fragment>": { ... } }; a subscriber gets one update at once and one more each time
// the file changes.
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Xml.Serialization;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Torritix.TrustedDevice.PolicyManager.Interfaces;

namespace Torritix.TrustedDevice.PolicyManager.Interfaces
{
    public interface IPolicyObject { }

    public class GlobalPolicyUpdateEventArgs : EventArgs { }

    public interface ITrustedDevicePolicyProxy
    {
        event EventHandler<GlobalPolicyUpdateEventArgs> PolicyUpdate;
        bool PolicyAvailable { get; }
        T GetPolicy<T>(string locationFragment) where T : class;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RegistryOverrideGroupAttribute : Attribute
    {
        public RegistryOverrideGroupAttribute(string group) { }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class RegistryOverridePropertyAttribute : Attribute
    {
        public RegistryOverridePropertyAttribute(string name, RegistryValueKind kind) { }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class RegistryOverrideArrayPropertyAttribute : Attribute
    {
        public RegistryOverrideArrayPropertyAttribute(string name, RegistryValueKind kind) { }
    }
}

namespace Torritix.TrustedDevice.PolicyManager
{
    public class TrustedDevicePolicyProxy : ITrustedDevicePolicyProxy, IDisposable
    {
        private readonly string _policyFile;
        private readonly Timer _watchTimer;
        private DateTime _lastWrite;
        private EventHandler<GlobalPolicyUpdateEventArgs> _policyUpdate;

        public TrustedDevicePolicyProxy(string policyFile)
        {
            _policyFile = Path.GetFullPath(policyFile);
            _lastWrite = File.GetLastWriteTimeUtc(_policyFile);
            _watchTimer = new Timer(_ => CheckForChange(), null, 500, 500);
        }

        public event EventHandler<GlobalPolicyUpdateEventArgs> PolicyUpdate
        {
            add
            {
                _policyUpdate += value;
                value(this, new GlobalPolicyUpdateEventArgs());
            }
            remove { _policyUpdate -= value; }
        }

        public bool PolicyAvailable => File.Exists(_policyFile);

        public T GetPolicy<T>(string locationFragment) where T : class
        {
            var policy = JObject.Parse(File.ReadAllText(_policyFile))[locationFragment];
            var serializer = JsonSerializer.Create(new JsonSerializerSettings { ContractResolver = new PolicyContractResolver() });
            return policy?.ToObject<T>(serializer);
        }

        private void CheckForChange()
        {
            var lastWrite = File.GetLastWriteTimeUtc(_policyFile);
            if (lastWrite == _lastWrite)
                return;
            _lastWrite = lastWrite;
            _policyUpdate?.Invoke(this, new GlobalPolicyUpdateEventArgs());
        }

        public void Dispose() => _watchTimer.Dispose();

        /// <summary>Also reads the members that the policy classes hide from JSON (the log) but keep in XML.</summary>
        private sealed class PolicyContractResolver : DefaultContractResolver
        {
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                var xmlElement = member.GetCustomAttribute<XmlElementAttribute>();
                if (property.Ignored && xmlElement != null)
                {
                    property.Ignored = false;
                    property.PropertyName = string.IsNullOrEmpty(xmlElement.ElementName) ? member.Name : xmlElement.ElementName;
                }
                return property;
            }
        }
    }
}
