using SeldeNex.Enums;

namespace SeldeNex.Interfaces
{
    /// <summary>
    /// SendPacket returns no data. Replies arrive as raw bytes through OnReceived, and state changes
    /// arrive through OnStateChanged.
    /// </summary>
    public interface IBluetoothManager : IDisposable
    {
        BluetoothDeviceInfo SelectedDeviceInfo { get; }

        BluetoothConnectionState ConnectionState { get; }

        event Action<BluetoothStateChangedEventArgs> OnStateChanged;

        event Action<byte[]> OnReceived;

        event Action<byte[]> OnShooterProReceived;

        event Action<BluetoothDeviceInfo> OnDiscovered;

        event Action<string> OnError;



        ICollection<BluetoothDeviceInfo> GetDevices();
        void Connect(BluetoothDeviceInfo deviceInfo);
        Task ConnectToDeviceAsync(BluetoothDeviceInfo dev);
        Task Disconnect();
        Task SendPacket(byte[] data);

    }
}
