// Stand-in for Plugin.BLE's CrossBluetoothLE and a Bluetooth LE radio (not the product). The radio is On; a scan
// discovers the devices of $BLE_DEVICES ("Name=outfile[@gatt];..."). gatt lists "service/characteristic" pairs
// (comma-separated; 4-hex-digit SIG short UUIDs or full UUIDs; a trailing '!' = not writable; the characteristic's
// Name is its text there); default "ff00/ff02": one private service holding one writable characteristic.
// A write appends to outfile and returns 0; it fails when longer than the negotiated MTU - 3 (the ATT payload).
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE
{
    public static class CrossBluetoothLE
    {
        public static IBluetoothLE Current { get; } = new BluetoothLE();

        private sealed class BluetoothLE : IBluetoothLE
        {
            /// <summary>
            /// Always On here; Plugin.BLE reports the radio's actual state, such as Off.
            /// </summary>
            public BluetoothState State => BluetoothState.On;
            public IAdapter Adapter { get; } = new Adapter();

            // 替身中的蓝牙无线电一直开着，状态不会变化
            public event EventHandler<BluetoothStateChangedArgs> StateChanged { add { } remove { } }
        }
    }

    internal sealed class Adapter : IAdapter
    {
        private readonly object _gate = new();
        private readonly List<Device> _connected = [];
        private CancellationTokenSource? _scan;

        public ScanMode ScanMode { get; set; }
        public int ScanTimeout { get; set; } = 10000;
        public bool IsScanning { get { lock (_gate) return _scan != null; } }

        public event EventHandler? ScanTimeoutElapsed;
        public event EventHandler<DeviceEventArgs>? DeviceDiscovered;
        public event EventHandler<DeviceEventArgs>? DeviceConnected;
        public event EventHandler<DeviceEventArgs>? DeviceDisconnected;
        // 替身的连接不会意外丢失
        public event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost { add { } remove { } }

        /// <summary>
        /// Only devices connected through this adapter are returned; Plugin.BLE also lists devices
        /// the system already has connected or paired.
        /// </summary>
        public IReadOnlyList<IDevice> GetSystemConnectedOrPairedDevices()
        {
            lock (_gate) return [.. _connected];
        }

        public async Task StartScanningForDevicesAsync(CancellationToken cancellationToken = default)
        {
            using var scan = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            lock (_gate)
            {
                if (_scan != null) throw new InvalidOperationException("Already scanning");
                _scan = scan;
            }
            var token = scan.Token;
            _ = Task.Run(() =>
            {
                foreach (var device in Device.FromEnvironment())
                    if (!token.IsCancellationRequested)
                        DeviceDiscovered?.Invoke(this, new DeviceEventArgs { Device = device });
            });
            bool timedOut;
            try
            {
                await Task.Delay(ScanTimeout, token);
                timedOut = true;
            }
            catch (OperationCanceledException)
            {
                timedOut = false;
            }
            lock (_gate)
            {
                if (_scan != scan) return; // stopped
                _scan = null;
            }
            if (timedOut) ScanTimeoutElapsed?.Invoke(this, System.EventArgs.Empty);
        }

        public Task StopScanningForDevicesAsync()
        {
            CancellationTokenSource? scan;
            lock (_gate)
            {
                scan = _scan;
                _scan = null;
            }
            scan?.Cancel();
            return Task.CompletedTask;
        }

        /// <summary>
        /// connectParameters is ignored here, and the connection succeeds at once.
        /// </summary>
        public Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters = default, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var d = (Device)device;
            lock (_gate)
            {
                if (d.IsConnected) return Task.CompletedTask; // as Plugin.BLE: an already connected device raises nothing
                _connected.Add(d);
                d.IsConnected = true;
            }
            DeviceConnected?.Invoke(this, new DeviceEventArgs { Device = device });
            return Task.CompletedTask;
        }

        public Task DisconnectDeviceAsync(IDevice device)
        {
            var d = (Device)device;
            lock (_gate)
            {
                if (!d.IsConnected) return Task.CompletedTask;
                d.IsConnected = false;
                _connected.Remove(d);
            }
            DeviceDisconnected?.Invoke(this, new DeviceEventArgs { Device = device });
            return Task.CompletedTask;
        }
    }

    internal sealed class Device(string name, string file, string gatt) : IDevice
    {
        private readonly List<Service> _services = Service.Parse(gatt);

        public string Name { get; } = name;
        internal string OutFile { get; } = file;
        internal volatile bool IsConnected;
        /// <summary>
        /// Only Connected or Disconnected here; Plugin.BLE also reports Connecting and Limited.
        /// </summary>
        public DeviceState State => IsConnected ? DeviceState.Connected : DeviceState.Disconnected;
        internal int Mtu { get; private set; } = 23;

        internal static IEnumerable<Device> FromEnvironment()
        {
            var list = Environment.GetEnvironmentVariable("BLE_DEVICES") ?? string.Empty;
            foreach (var entry in list.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var eq = entry.IndexOf('=');
                if (eq <= 0) continue;
                var rest = entry[(eq + 1)..];
                var at = rest.IndexOf('@');
                yield return new Device(entry[..eq], at < 0 ? rest : rest[..at], at < 0 ? "ff00/ff02" : rest[(at + 1)..]);
            }
        }

        // 设备同意所请求的 MTU
        public Task<int> RequestMtuAsync(int requestValue) => Task.FromResult(Mtu = requestValue);

        public Task<IReadOnlyList<IService>> GetServicesAsync(CancellationToken cancellationToken = default)
        {
            foreach (var s in _services) s.Owner = this;
            return Task.FromResult<IReadOnlyList<IService>>([.. _services]);
        }
    }

    internal sealed class Service(Guid id, string name) : IService
    {
        internal readonly List<Characteristic> Characteristics = [];
        internal Device? Owner;

        public Guid Id { get; } = id;
        public string Name { get; } = name;

        internal static List<Service> Parse(string gatt)
        {
            var services = new List<Service>();
            foreach (var pair in gatt.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var parts = pair.Split('/');
                var id = Uuid(parts[0]);
                var service = services.FirstOrDefault(s => s.Id == id);
                if (service == null) services.Add(service = new Service(id, parts[0]));
                var ch = parts.Length > 1 ? parts[1] : string.Empty;
                if (ch.TrimEnd('!').Length > 0)
                    service.Characteristics.Add(new Characteristic(service, Uuid(ch.TrimEnd('!')), ch.TrimEnd('!'), !ch.EndsWith('!')));
            }
            return services;
        }

        private static Guid Uuid(string text) => text.Length <= 8
            ? Guid.Parse($"{Convert.ToUInt32(text, 16):x8}-0000-1000-8000-00805f9b34fb")
            : Guid.Parse(text);

        public Task<ICharacteristic?> GetCharacteristicAsync(Guid id) =>
            Task.FromResult<ICharacteristic?>(Characteristics.FirstOrDefault(c => c.Id == id));

        public Task<IReadOnlyList<ICharacteristic>> GetCharacteristicsAsync() =>
            Task.FromResult<IReadOnlyList<ICharacteristic>>([.. Characteristics]);

        public void Dispose()
        {
        }
    }

    internal sealed class Characteristic(Service service, Guid id, string name, bool canWrite) : ICharacteristic
    {
        public Guid Id { get; } = id;
        public string Name { get; } = name;
        public bool CanWrite { get; } = canWrite;
        public CharacteristicWriteType WriteType { get; set; }

        public async Task<int> WriteAsync(byte[] data, CancellationToken cancellationToken = default)
        {
            var device = service.Owner ?? throw new InvalidOperationException("Services not discovered");
            if (!CanWrite) throw new InvalidOperationException($"Characteristic {Name} is not writable");
            if (!device.IsConnected) throw new InvalidOperationException($"Device {device.Name} is not connected");
            if (data.Length > device.Mtu - 3)
                throw new InvalidOperationException($"{data.Length} bytes exceed the ATT payload of MTU {device.Mtu}");
            await File.AppendAllBytesAsync(device.OutFile, data, cancellationToken);
            return 0;
        }
    }
}
