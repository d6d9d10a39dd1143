// Stand-in for the maker's client framework basics (logging, tasks, name-based GUIDs), which cannot be had here.
// Written from the plugin's calls: a console log, a task factory with cancellable tasks and RFC 4122 version 5 GUIDs.
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Torritix.Client.Framework.Common
{
    /// <summary>Writes log lines (time, level, log id, text) to the console.</summary>
    public class Log
    {
        private readonly string _logId;

        public Log(string logId) { _logId = logId; }

        public void Write(string level, string text)
        {
            Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level,-7} [{_logId}] {text}");
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginInfoAttribute : Attribute
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public string Id { get; set; }
    }
}

namespace Torritix.TrustedDevice.Common
{
    using Torritix.Client.Framework.Common;

    public interface ILogHelper
    {
        Log Instance { get; }
        void LogTrace(string message);
        void LogDebug(string message);
        void LogInfo(string message);
        void LogWarning(string message);
        void LogError(string message);
        void LogException(string message, Exception exception);
    }

    public class LogHelper : ILogHelper
    {
        public LogHelper(string logId) { Instance = new Log(logId); }

        public Log Instance { get; }
        public void LogTrace(string message) => Instance.Write("TRACE", message);
        public void LogDebug(string message) => Instance.Write("DEBUG", message);
        public void LogInfo(string message) => Instance.Write("INFO", message);
        public void LogWarning(string message) => Instance.Write("WARNING", message);
        public void LogError(string message) => Instance.Write("ERROR", message);
        public void LogException(string message, Exception exception) => Instance.Write("ERROR", $"{message}: {exception}");
    }

    public interface ICancellableTaskWrapper : IDisposable
    {
        void Cancel();
        void Wait();
    }

    /// <summary>Starts actions on their own tasks, each with a token linked to the caller's, logging what they throw.</summary>
    public class TaskFactory
    {
        private readonly ILogHelper _logHelper;
        private readonly string _message;

        public TaskFactory(ILogHelper logHelper, string message)
        {
            _logHelper = logHelper;
            _message = message;
        }

        public ICancellableTaskWrapper StartTask(Action<CancellationToken> action, TaskCreationOptions options,
            TaskScheduler scheduler, CancellationToken cancellationToken)
        {
            var source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var task = Task.Factory.StartNew(() =>
            {
                try
                {
                    action(source.Token);
                }
                catch (Exception e)
                {
                    _logHelper.LogException(_message, e);
                }
            }, source.Token, options, scheduler);
            return new CancellableTaskWrapper(task, source);
        }

        private sealed class CancellableTaskWrapper : ICancellableTaskWrapper
        {
            private readonly Task _task;
            private readonly CancellationTokenSource _source;

            public CancellableTaskWrapper(Task task, CancellationTokenSource source)
            {
                _task = task;
                _source = source;
            }

            public void Cancel() => _source.Cancel();

            public void Wait()
            {
                try
                {
                    _task.Wait();
                }
                catch (AggregateException)
                {
                    // a task cancelled before it ran has nothing to wait for
                }
            }

            public void Dispose() => _source.Dispose();
        }
    }

    /// <summary>Name-based GUIDs (RFC 4122 version 5, SHA-1).</summary>
    public static class DeterministicGuid
    {
        public static Guid Create(Guid namespaceId, string name)
        {
            var namespaceBytes = namespaceId.ToByteArray();
            SwapByteOrder(namespaceBytes);
            byte[] hash;
            using (var sha1 = SHA1.Create())
            {
                var nameBytes = Encoding.UTF8.GetBytes(name);
                var input = new byte[namespaceBytes.Length + nameBytes.Length];
                Buffer.BlockCopy(namespaceBytes, 0, input, 0, namespaceBytes.Length);
                Buffer.BlockCopy(nameBytes, 0, input, namespaceBytes.Length, nameBytes.Length);
                hash = sha1.ComputeHash(input);
            }

            var guid = new byte[16];
            Array.Copy(hash, guid, 16);
            guid[6] = (byte)((guid[6] & 0x0F) | 0x50);
            guid[8] = (byte)((guid[8] & 0x3F) | 0x80);
            SwapByteOrder(guid);
            return new Guid(guid);
        }

        // Guid.ToByteArray keeps the first three fields little-endian; RFC 4122 works on network order
        private static void SwapByteOrder(byte[] guid)
        {
            Array.Reverse(guid, 0, 4);
            Array.Reverse(guid, 4, 2);
            Array.Reverse(guid, 6, 2);
        }
    }
}
