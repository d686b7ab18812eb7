// Stand-in for Plugin.BLE's public types (not the product): only the members DeviceLib calls.
namespace Plugin.BLE.Abstractions
{
    public enum BluetoothState { Unknown, On, Off }

    public enum ScanMode { LowLatency }

    /// <summary>
    /// Plugin.BLE also has a Default write type as its first value, so
    /// default(CharacteristicWriteType) here is WithResponse rather than Default.
    /// </summary>
    public enum CharacteristicWriteType { WithResponse, WithoutResponse }

    public enum DeviceState { Disconnected, Connected }

    public readonly struct ConnectParameters
    {
        /// <summary>
        /// Both arguments are discarded in this stub, unlike Plugin.BLE, whose ConnectParameters
        /// keeps them as AutoConnect and ForceBleTransport.
        /// </summary>
        public ConnectParameters(bool autoConnect = false, bool forceBleTransport = false) { }
    }
}

namespace Plugin.BLE.Abstractions.EventArgs
{
    using Plugin.BLE.Abstractions.Contracts;

    public class DeviceEventArgs : System.EventArgs
    {
        public IDevice Device { get; init; } = null!;
    }

    public class DeviceErrorEventArgs : DeviceEventArgs
    {
        public string ErrorMessage { get; init; } = string.Empty;
    }

    public class BluetoothStateChangedArgs(BluetoothState oldState, BluetoothState newState) : System.EventArgs
    {
        public BluetoothState OldState { get; } = oldState;
        public BluetoothState NewState { get; } = newState;
    }
}

namespace Plugin.BLE.Abstractions.Contracts
{
    using Plugin.BLE.Abstractions.EventArgs;

    public interface IBluetoothLE
    {
        BluetoothState State { get; }
        IAdapter Adapter { get; }
        event EventHandler<BluetoothStateChangedArgs> StateChanged;
    }

    public interface IAdapter
    {
        ScanMode ScanMode { get; set; }
        /// <summary>Milliseconds a scan runs before ScanTimeoutElapsed.</summary>
        int ScanTimeout { get; set; }
        bool IsScanning { get; }
        event EventHandler ScanTimeoutElapsed;
        event EventHandler<DeviceEventArgs> DeviceDiscovered;
        event EventHandler<DeviceEventArgs> DeviceConnected;
        event EventHandler<DeviceEventArgs> DeviceDisconnected;
        event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost;
        IReadOnlyList<IDevice> GetSystemConnectedOrPairedDevices();
        Task StartScanningForDevicesAsync(CancellationToken cancellationToken = default);
        Task StopScanningForDevicesAsync();
        Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters = default, CancellationToken cancellationToken = default);
        Task DisconnectDeviceAsync(IDevice device);
    }

    public interface IDevice
    {
        string Name { get; }
        DeviceState State { get; }
        Task<int> RequestMtuAsync(int requestValue);
        Task<IReadOnlyList<IService>> GetServicesAsync(CancellationToken cancellationToken = default);
    }

    public interface IService : IDisposable
    {
        Guid Id { get; }
        string Name { get; }
        Task<ICharacteristic?> GetCharacteristicAsync(Guid id);
        Task<IReadOnlyList<ICharacteristic>> GetCharacteristicsAsync();
    }

    public interface ICharacteristic
    {
        Guid Id { get; }
        string Name { get; }
        bool CanWrite { get; }
        CharacteristicWriteType WriteType { get; set; }
        /// <summary>Returns 0 on success.</summary>
        Task<int> WriteAsync(byte[] data, CancellationToken cancellationToken = default);
    }
}
