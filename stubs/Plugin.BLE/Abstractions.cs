// Stand-in for the Plugin.BLE package: the interfaces, event args, enums and exceptions that
// SeldeNex's BleBluetoothManager uses. CrossBluetoothLE.Current is one adapter that finds one
// simulated converter (SimulatedConverter.cs).
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;

namespace Plugin.BLE
{
    public static class CrossBluetoothLE
    {
        private static readonly Lazy<IBluetoothLE> Instance = new(() => new SimulatedBluetoothLE());

        public static IBluetoothLE Current => Instance.Value;
    }
}

namespace Plugin.BLE.Abstractions
{
    public enum DeviceState
    {
        Disconnected,
        Connecting,
        Connected,
        Limited,
    }

    /// <summary>
    /// Carries no settings in this stub, whereas the library's ConnectParameters holds connection
    /// choices such as auto-connect and forcing the BLE transport.
    /// </summary>
    public readonly struct ConnectParameters
    {
        public static ConnectParameters None { get; } = new();
    }

    /// <summary>
    /// Has no members here, while the library's ScanFilterOptions can narrow a scan, for example to
    /// given service UUIDs or device names.
    /// </summary>
    public class ScanFilterOptions
    {
    }
}

namespace Plugin.BLE.Abstractions.Contracts
{
    public interface IBluetoothLE
    {
        bool IsAvailable { get; }

        bool IsOn { get; }

        IAdapter Adapter { get; }
    }

    public interface IAdapter
    {
        event EventHandler<EventArgs.DeviceEventArgs> DeviceDiscovered;

        event EventHandler<EventArgs.DeviceEventArgs> DeviceConnected;

        event EventHandler<EventArgs.DeviceEventArgs> DeviceDisconnected;

        event EventHandler<EventArgs.DeviceErrorEventArgs> DeviceConnectionError;

        int ScanTimeout { get; set; }

        IReadOnlyList<IDevice> ConnectedDevices { get; }

        Task StartScanningForDevicesAsync(ScanFilterOptions? scanFilterOptions = null, Func<IDevice, bool>? deviceFilter = null, bool allowDuplicatesKey = false, CancellationToken cancellationToken = default);

        Task StopScanningForDevicesAsync();

        Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid, ConnectParameters connectParameters = default, CancellationToken cancellationToken = default);

        Task DisconnectDeviceAsync(IDevice device);
    }

    public interface IDevice : IDisposable
    {
        Guid Id { get; }

        string Name { get; }

        DeviceState State { get; }

        Task<IReadOnlyList<IService>> GetServicesAsync(CancellationToken cancellationToken = default);

        Task<IService?> GetServiceAsync(Guid id, CancellationToken cancellationToken = default);
    }

    public interface IService
    {
        Guid Id { get; }

        IDevice Device { get; }

        Task<ICharacteristic?> GetCharacteristicAsync(Guid id);
    }

    public interface ICharacteristic
    {
        event EventHandler<EventArgs.CharacteristicUpdatedEventArgs> ValueUpdated;

        Guid Id { get; }

        byte[] Value { get; }

        bool CanWrite { get; }

        IService Service { get; }

        Task<int> WriteAsync(byte[] data, CancellationToken cancellationToken = default);

        Task StartUpdatesAsync(CancellationToken cancellationToken = default);

        Task StopUpdatesAsync(CancellationToken cancellationToken = default);
    }
}

namespace Plugin.BLE.Abstractions.EventArgs
{
    public class DeviceEventArgs : System.EventArgs
    {
        public IDevice Device { get; init; } = null!;
    }

    public class DeviceErrorEventArgs : DeviceEventArgs
    {
        public string? ErrorMessage { get; init; }
    }

    public class CharacteristicUpdatedEventArgs(ICharacteristic characteristic) : System.EventArgs
    {
        public ICharacteristic Characteristic { get; } = characteristic;
    }
}

namespace Plugin.BLE.Abstractions.Exceptions
{
    public class DeviceConnectionException(Guid deviceId, string deviceName, string message) : Exception(message)
    {
        public Guid DeviceId { get; } = deviceId;

        public string DeviceName { get; } = deviceName;
    }
}
