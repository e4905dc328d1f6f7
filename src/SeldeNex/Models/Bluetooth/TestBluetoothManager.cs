/*
 * In-memory IBluetoothManager that needs no radio. Connect, ConnectToDeviceAsync and Disconnect
 * only raise OnStateChanged synchronously. SendPacket picks a reply by byte 8 of the request, and
 * for some commands also by byte 0, then raises OnReceived with a fixed frame or with randomly
 * filled meteo blocks. One command starts a repeating Timer and another stops it. The flag and
 * timer fields carry that state between calls, and Dispose releases the timer.
 */
using SeldeNex.Enums;
using SeldeNex.Interfaces;

namespace SeldeNex.Models.Bluetooth
{
    public class TestBluetoothManager : IBluetoothManager
    {
        /// <summary>
        /// Address is left null here, so GetMacAddress returns an empty string for this device.
        /// </summary>
        public BluetoothDeviceInfo SelectedDeviceInfo { get; } = new BluetoothDeviceInfo { Name = "Test bluetooth" };

        /// <summary>
        /// Connect and Disconnect raise events but never assign this property, so it stays
        /// Connected unless a caller sets it.
        /// </summary>
        public BluetoothConnectionState ConnectionState { get; set; } = BluetoothConnectionState.Connected;

        public event Action<BluetoothStateChangedEventArgs> OnStateChanged;

        public event Action<byte[]> OnReceived;
        public event Action<byte[]> OnShooterProReceived;
        public event Action<BluetoothDeviceInfo> OnDiscovered;
        public event Action<string> OnError;

        public ICollection<BluetoothDeviceInfo> GetDevices()
        {
            return new List<BluetoothDeviceInfo>
            {
                new BluetoothDeviceInfo
                {
                    Name = "Blik test 1.0"
                }
            };
        }

        public void Connect(BluetoothDeviceInfo deviceInfo)
        {
            OnStateChanged?.Invoke(new BluetoothStateChangedEventArgs(BluetoothConnectionState.Connected));
        }

        public async Task ConnectToDeviceAsync(BluetoothDeviceInfo dev)
        {
            OnStateChanged?.Invoke(new BluetoothStateChangedEventArgs(BluetoothConnectionState.Connected));
        }

        public async Task Disconnect()
        {
            OnStateChanged?.Invoke(new BluetoothStateChangedEventArgs(BluetoothConnectionState.Disconnected));
        }

        /// <summary>
        /// These two fields are shared between the start branch, the stop branch and Dispose.
        /// </summary>
        private bool _started_102;
        private Timer _timer;
        public async Task SendPacket(byte[] data)
        {
            // Requests need at least 9 bytes, or indexing throws. The checks run in order, so the
            // first matching branch wins.
            if (data[8] == 104)
            {
                // This canned frame is 42 bytes long, and its second byte is also 42. In every
                // reply built here, the second byte equals the total length.
                OnReceived?.Invoke([01, 42, 00, 01, 00, 00, 00, 00, 0x68, 01, 05, 0xAC, 0x0B, 01, 01, 03, 48, 52, 0x0C, 01, 01, 02, 0x5D, 48, 0x0D, 01, 00, 00, 00, 00, 0x0E, 01, 00, 00, 00, 00, 0x0F, 01, 01, 00, 0x4E, 0x55]);
            }
            else if (data[8] == 100)
            {
                OnReceived?.Invoke([0x01, 0x0A, 0x00, 0x00, 00, 0x02, 00, 00, 0x64, 0x00]);
            }
            else if (data[0] == 0x02 && data[8] == 0x65)
            {
                // A 10-byte header plus four 17-byte blocks gives 78 bytes, which matches the 0x4E
                // in byte 1.
                var temp = new List<byte>([0x01, 0x4E, 0, 0, 0, 0x02, 0, 0, 0x65, 04]);
                temp.AddRange(GetMeteoInfo(0x01, 0x65));
                temp.AddRange(GetMeteoInfo(0x15, 0x65));
                temp.AddRange(GetMeteoInfo(0x16, 0x65));
                temp.AddRange(GetMeteoInfo(0x17, 0x65));
                OnReceived?.Invoke(temp.ToArray());
            }
            else if (data[0] == 0x02 && data[8] == 0x66)
            {
                // A repeated start while the timer is running is ignored, so only one timer can
                // exist at a time.
                if (_started_102)
                {
                    return;
                }

                _started_102 = true;
                // This branch also reads byte 9, so the request must have at least 10 bytes. For
                // example, 5 gives a 1000 ms period.
                var period = data[9];
                // A zero due time fires the first frame at once. The callback runs on a
                // thread-pool thread, so OnReceived is raised off the caller's thread. A period
                // byte of 0 makes the timer fire only once.
                _timer = new Timer((state) =>
                {
                    var temp = new List<byte>([0x01, 0x4E, 0, 0, 0, 0x02, 00, 00, 0x66, 04]);
                    temp.AddRange(GetMeteoInfo(0x01, 0x66));
                    temp.AddRange(GetMeteoInfo(0x15, 0x66));
                    temp.AddRange(GetMeteoInfo(0x16, 0x66));
                    temp.AddRange(GetMeteoInfo(0x17, 0x66));
                    OnReceived?.Invoke(temp.ToArray());
                }, null, TimeSpan.FromSeconds(0), TimeSpan.FromMilliseconds(200 * period));

            }
            else if (data[0] == 0x02 && data[8] == 0x67)
            {
                // Clearing the flag lets a later start command create a new timer.
                _started_102 = false;
                _timer?.Dispose();
                OnReceived?.Invoke([0x01, 0x0A, 0, 0, 0, 02, 0x00, 00, 0x67, 0x00]);
            }
            else if (data[0] == 0x02 && data[8] == 0x68)
            {
                OnReceived?.Invoke([0x01, 0x0A, 0, 0, 0, 02, 0x00, 00, 0x68, 0x00]);
            }
        }

        public void Dispose()
        {
            _timer?.Dispose();
        }

        private byte[] GetMeteoInfo(byte meteoId, byte mode)
        {
            // A new Random is created for each value. Upper bounds are exclusive, so this byte
            // ranges from 0 to 9.
            var temp = new List<byte>([meteoId, mode, (byte)new Random().Next(0, 10)]);
            // BitConverter writes in platform byte order, which is little-endian on Android.
            temp.AddRange(BitConverter.GetBytes((ushort)new Random().Next(0, 90)));
            temp.Add((byte)new Random().Next(18, 22));
            temp.AddRange(BitConverter.GetBytes((ushort)new Random().Next(7000, 7600)));
            temp.Add((byte)new Random().Next(10, 90));

            // Eight zero bytes complete the block, for a total of 3+2+1+2+1+8 = 17 bytes.
            temp.AddRange(new List<byte>([00, 00, 00, 00, 00, 00, 00, 00]));

            return temp.ToArray();
        }

        /// <summary>
        /// Scales NextDouble's [0, 1) range onto [min, max). For example, 0.5 with min 10 and max
        /// 20 gives 15.
        /// </summary>
        private double GetRandom(double min, double max)
        {
            return new Random().NextDouble() * (max - min) + min;
        }
    }
}
