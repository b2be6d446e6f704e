// Stand-in for the Bluetooth radio and remote devices behind the Windows Runtime API. Devices come
// from the JSON file named by BLUETOOTH_STANDIN (no variable: no radio); each device's data link is
// a TCP connection to 127.0.0.1:port, opened on connect and closed on close.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Foundation;

namespace WinRTStandIn
{
    internal sealed class DeviceEntry
    {
        public string Address { get; set; }
        public string Name { get; set; } = "";
        public string Kind { get; set; }
        public bool Paired { get; set; }
        public int Port { get; set; }
        public Guid Service { get; set; }
        public Guid Read { get; set; }
        public Guid Write { get; set; }

        public ulong BluetoothAddress => Convert.ToUInt64(Address.Replace(":", ""), 16);
    }

    internal sealed class DevicesFile
    {
        /// <summary>The stand-in radio's own address, the first address in a classic device id.</summary>
        public const string RadioAddress = "00:00:00:00:00:00";

        public string Radio { get; set; } = "none";
        public List<DeviceEntry> Devices { get; set; } = new List<DeviceEntry>();

        /// <summary>Read on every query, so a changed file is seen at once.</summary>
        public static DevicesFile Load()
        {
            var path = Environment.GetEnvironmentVariable("BLUETOOTH_STANDIN");
            if (string.IsNullOrEmpty(path))
            {
                return new DevicesFile();
            }
            return JsonSerializer.Deserialize<DevicesFile>(File.ReadAllText(path),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }

        /// <summary>Devices of one kind that the radio can see: none unless it is on.</summary>
        public static IEnumerable<DeviceEntry> Visible(string kind)
        {
            var file = Load();
            return file.Radio == "on" ? file.Devices.Where(d => d.Kind == kind) : Enumerable.Empty<DeviceEntry>();
        }

        public static DeviceEntry Find(string kind, ulong address) =>
            Visible(kind).FirstOrDefault(d => d.BluetoothAddress == address);
    }

    /// <summary>
    /// Which classic devices have an open RFCOMM link; BluetoothDevice reports its connection status
    /// from here.
    /// </summary>
    internal static class ClassicLinks
    {
        private static readonly ConcurrentDictionary<ulong, bool> Connected = new ConcurrentDictionary<ulong, bool>();

        public static event Action<ulong> Changed;

        public static bool IsConnected(ulong address) => Connected.TryGetValue(address, out var connected) && connected;

        public static void Set(ulong address, bool connected)
        {
            if (IsConnected(address) == connected)
            {
                return;
            }
            Connected[address] = connected;
            // The operating system reports link changes on its own threads.
            Task.Run(() => Changed?.Invoke(address));
        }
    }

    internal sealed class AsyncAction : IAsyncAction
    {
        private readonly Task _task;
        private AsyncActionCompletedHandler _completed;

        public AsyncAction(Task task)
        {
            _task = task;
        }

        public AsyncActionCompletedHandler Completed
        {
            get => _completed;
            set
            {
                _completed = value;
                _task.ContinueWith(t => value(this, Async.StatusOf(t)));
            }
        }

        public void GetResults() => _task.GetAwaiter().GetResult();
    }

    internal sealed class AsyncOperation<T> : IAsyncOperation<T>
    {
        private readonly Task<T> _task;
        private AsyncOperationCompletedHandler<T> _completed;

        public AsyncOperation(Task<T> task)
        {
            _task = task;
        }

        public AsyncOperationCompletedHandler<T> Completed
        {
            get => _completed;
            set
            {
                _completed = value;
                _task.ContinueWith(t => value(this, Async.StatusOf(t)));
            }
        }

        public T GetResults() => _task.GetAwaiter().GetResult();
    }

    internal static class Async
    {
        public static IAsyncOperation<T> Run<T>(Func<T> work) => new AsyncOperation<T>(Task.Run(work));

        public static IAsyncOperation<T> Run<T>(Func<Task<T>> work) => new AsyncOperation<T>(Task.Run(work));

        public static AsyncStatus StatusOf(Task task) =>
            task.IsCanceled ? AsyncStatus.Canceled : task.IsFaulted ? AsyncStatus.Error : AsyncStatus.Completed;
    }
}
