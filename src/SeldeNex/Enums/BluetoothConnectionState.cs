/*
 * States of the Bluetooth link that MeteoManager forwards to its listeners.
 */
namespace SeldeNex.Enums
{
    public enum BluetoothConnectionState
    {
        Connected,
        Disconnected,
        ErrorOccured
    }
}
