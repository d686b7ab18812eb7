// Stand-in for WinRT classic Bluetooth (RFCOMM/SPP) and its socket and stream types, not the product: only what
// DeviceLib calls. The paired SPP devices are those of $SPP_DEVICES ("Name=outfile;..."); a StreamSocket connected
// to one appends what a DataWriter stores on it to that device's outfile.
using Windows.Foundation;
using Windows.Networking;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;

namespace Windows.Devices.Enumeration
{
    using Windows.Devices.Bluetooth.Rfcomm;

    public sealed class DeviceInformation
    {
        internal DeviceInformation(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }
        public string Name { get; }

        /// <summary>Lists the paired devices offering the service that the selector names.</summary>
        public static IAsyncOperation<IReadOnlyList<DeviceInformation>> FindAllAsync(string aqsFilter) =>
            new AsyncOperation<IReadOnlyList<DeviceInformation>>(Task.FromResult<IReadOnlyList<DeviceInformation>>(
                aqsFilter == RfcommDeviceService.GetDeviceSelector(RfcommServiceId.SerialPort)
                    ? [.. SppDevices.Paired().Select(d => new DeviceInformation(SppDevices.IdPrefix + d.Name, d.Name))]
                    : []));
    }

    /// <summary>$SPP_DEVICES: the paired SPP devices and the file each one's printer writes to.</summary>
    internal static class SppDevices
    {
        internal const string IdPrefix = @"Bluetooth#RFCOMM#";

        internal static IEnumerable<(string Name, string File)> Paired()
        {
            var list = Environment.GetEnvironmentVariable("SPP_DEVICES") ?? string.Empty;
            foreach (var entry in list.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var eq = entry.IndexOf('=');
                if (eq > 0) yield return (entry[..eq], entry[(eq + 1)..]);
            }
        }

        internal static string? FileOf(string name) =>
            Paired().Where(d => d.Name == name).Select(d => d.File).FirstOrDefault();
    }
}

namespace Windows.Devices.Bluetooth.Rfcomm
{
    using Windows.Devices.Enumeration;

    public sealed class RfcommServiceId
    {
        private RfcommServiceId(Guid uuid) => Uuid = uuid;

        public Guid Uuid { get; }

        public static RfcommServiceId SerialPort { get; } = new(Guid.Parse("00001101-0000-1000-8000-00805f9b34fb"));
    }

    public sealed class RfcommDeviceService : IDisposable
    {
        private RfcommDeviceService(string name, RfcommServiceId serviceId)
        {
            ConnectionHostName = new HostName(name);
            ConnectionServiceName = serviceId.Uuid.ToString("B");
        }

        public HostName ConnectionHostName { get; }
        public string ConnectionServiceName { get; }

        /// <summary>
        /// WinRT returns an Advanced Query Syntax string here; this one is only a key that
        /// FindAllAsync compares for equality, so any other filter lists no devices.
        /// </summary>
        public static string GetDeviceSelector(RfcommServiceId serviceId) => $"RfcommService:{serviceId.Uuid:B}";

        /// <summary>The device's SPP service, or null when no paired device has that id.</summary>
        public static IAsyncOperation<RfcommDeviceService?> FromIdAsync(string deviceId)
        {
            var name = deviceId.StartsWith(SppDevices.IdPrefix, StringComparison.Ordinal) ? deviceId[SppDevices.IdPrefix.Length..] : null;
            return new AsyncOperation<RfcommDeviceService?>(Task.FromResult(
                name != null && SppDevices.FileOf(name) != null ? new RfcommDeviceService(name, RfcommServiceId.SerialPort) : null));
        }

        /// <summary>
        /// Does nothing here, unlike the WinRT service, which closes its connection to the device
        /// when disposed.
        /// </summary>
        public void Dispose()
        {
        }
    }
}

namespace Windows.Networking
{
    public sealed class HostName(string hostName)
    {
        public string RawName { get; } = hostName;
    }
}

namespace Windows.Networking.Sockets
{
    using Windows.Devices.Enumeration;

    public enum SocketProtectionLevel
    {
        BluetoothEncryptionAllowNullAuthentication
    }

    public sealed class StreamSocket : IDisposable
    {
        private Stream? _stream;

        public IOutputStream OutputStream => new StreamOutput(_stream ?? throw new InvalidOperationException("Not connected"));

        /// <summary>Connects to the paired SPP device named by the host name: opens its outfile for appending.</summary>
        public IAsyncAction ConnectAsync(HostName remoteHostName, string remoteServiceName, SocketProtectionLevel protectionLevel) =>
            new AsyncAction(Task.Run(() =>
            {
                // The protection level is ignored: no pairing, authentication or encryption takes
                // place, and the connection is just the device's outfile opened for appending.
                var file = SppDevices.FileOf(remoteHostName.RawName)
                    ?? throw new IOException($"No route to Bluetooth device {remoteHostName.RawName} ({remoteServiceName})");
                _stream = new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            }));

        public void Dispose()
        {
            _stream?.Dispose();
            _stream = null;
        }
    }
}

namespace Windows.Storage.Streams
{
    public interface IOutputStream : IDisposable
    {
        internal Stream Stream { get; }
    }

    internal sealed class StreamOutput(Stream stream) : IOutputStream
    {
        Stream IOutputStream.Stream => stream;

        public void Dispose() => stream.Dispose();
    }

    public sealed class DataWriter(IOutputStream outputStream) : IDisposable
    {
        private IOutputStream? _output = outputStream;
        private readonly MemoryStream _buffer = new();

        public void WriteBytes(byte[] value) => _buffer.Write(value);

        /// <summary>Writes the buffered bytes to the stream; answers how many.</summary>
        public IAsyncOperation<uint> StoreAsync()
        {
            var stream = _output?.Stream ?? throw new InvalidOperationException("The stream is detached");
            var bytes = _buffer.ToArray();
            _buffer.SetLength(0);
            return new AsyncOperation<uint>(Store());

            async Task<uint> Store()
            {
                await stream.WriteAsync(bytes);
                return (uint)bytes.Length;
            }
        }

        public IAsyncOperation<bool> FlushAsync()
        {
            var stream = _output?.Stream ?? throw new InvalidOperationException("The stream is detached");
            return new AsyncOperation<bool>(Flush());

            async Task<bool> Flush()
            {
                await stream.FlushAsync();
                return true;
            }
        }

        public IOutputStream? DetachStream()
        {
            var output = _output;
            _output = null;
            return output;
        }

        public void Dispose()
        {
            _output?.Dispose();
            _output = null;
        }
    }
}
