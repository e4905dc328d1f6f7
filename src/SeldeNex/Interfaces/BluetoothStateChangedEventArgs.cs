using SeldeNex.Enums;
using System;

namespace SeldeNex.Interfaces
{
    /// <summary>
    /// The event arguments for the OnStateChanged event.
    /// </summary>
    public class BluetoothStateChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Carries the new connection state to OnStateChanged handlers.
        /// </summary>
        public BluetoothStateChangedEventArgs(BluetoothConnectionState state) => BluetoothConnectionState = state;

        public BluetoothConnectionState BluetoothConnectionState { get; set; }
    }
}
