/*
 * Wraps the Plugin.BLE adapter to scan for a device, connect to it and exchange bytes over a
 * single notifying characteristic. Connect only starts a scan, and its results arrive through
 * OnDiscovered. ConnectToDeviceAsync then connects, and the adapter's DeviceConnected handler
 * picks the service and characteristic, subscribes to notifications and raises Connected after a
 * three-second wait. Each notification is queued by the BLE callback and drained by a background
 * thread. That thread either reassembles frames shaped like BaseProtocol.BuildPacket output for
 * OnReceived or, when IsShooterProMode is set, cuts 12- or 20-byte packets for
 * OnShooterProReceived. The disconnect and connection-error handlers empty the queue and both
 * buffers.
 */
using SeldeNex.Enums;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.Exceptions;
using Plugin.BLE.Abstractions.EventArgs;
using SeldeNex.Interfaces;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application = Microsoft.Maui.Controls.Application;

namespace SeldeNex.Models.Bluetooth
{
    /// <summary>
    /// Bluetooth manager optimized for .NET MAUI with proper permission handling
    /// </summary>
    public class BleBluetoothManager : IBluetoothManager, IDisposable
    {
        private int _counter = 0;
        /// <summary>
        /// Device from the last connect call. ConnectionState reads only this field, so with it
        /// null the state reads Disconnected whatever the adapter holds; Disconnect sets it back to
        /// null.
        /// </summary>
        private IDevice? _bleDevice = null;
        /// <summary>
        /// Target of the current connect. AdapterOnDeviceConnected writes the discovered service
        /// and characteristic UUIDs back into this same object, so connecting again with that
        /// instance skips service discovery.
        /// </summary>
        private BluetoothDeviceInfo? _deviceInfo = null;
        /// <summary>
        /// Subscribed characteristic, used for incoming notifications and for SendPacket writes. It
        /// is null until AdapterOnDeviceConnected finishes its lookup, and is set to null again by
        /// Connect and by the disconnect handler.
        /// </summary>
        private ICharacteristic? _characteristic = null;

        /// <summary>
        /// Read only by GetDevices.
        /// </summary>
        public BluetoothDeviceInfo? SelectedDeviceInfo { get; set; } = null;
        private IBluetoothLE _ble;


        public event Action<BluetoothStateChangedEventArgs>? OnStateChanged;
        public event Action<byte[]>? OnReceived;

        public event Action<byte[]>? OnShooterProReceived;
        public event Action<BluetoothDeviceInfo>? OnDiscovered;
        public event Action<string>? OnError;

        private IAdapter _adapter;
        /// <summary>
        /// Switches the receive thread between its two parsers and makes SendPacket return without
        /// writing.
        /// </summary>
        public bool IsShooterProMode { get; set; } = false;

        /// <summary>
        /// Hand-off between the BLE callback, which enqueues raw notification values, and the
        /// receive thread, which dequeues at most one per 20 ms pass.
        /// </summary>
        private readonly ConcurrentQueue<Memory<byte>> _queue = new ConcurrentQueue<Memory<byte>>();
        /// <summary>
        /// Bytes waiting to form a complete frame in normal mode; the receive thread trims and
        /// consumes it, and the disconnect and error handlers replace it with an empty list.
        /// </summary>
        private List<byte> _buf = new List<byte>();
        /// <summary>
        /// Shooter Pro leftovers from chunks that did not arrive as whole 12- or 20-byte packets;
        /// only ever cut in 20-byte pieces.
        /// </summary>
        private List<byte> _shooterProBuf = new List<byte>();

        public BleBluetoothManager()
        {
            _ble = CrossBluetoothLE.Current;
            _adapter = CrossBluetoothLE.Current.Adapter;

            _adapter.DeviceConnected     += AdapterOnDeviceConnected;
            _adapter.DeviceDisconnected  += AdapterOnDeviceDisconnected;
            _adapter.DeviceDiscovered    += AdapterOnDeviceDiscovered;
            _adapter.DeviceConnectionError += AdapterOnDeviceConnectionError;

            // Both threads are background threads, so they do not keep the process alive on exit.
            _threadReceive = new Thread(StartThreadReceive) { IsBackground = true };
            _threadReceive.Start();

            _threadCheckConnected = new Thread(ThreadCheckConnected) { IsBackground = true };
            _threadCheckConnected.Start();
        }

        /// <summary>
        /// Computed on each read from the tracked device's state; a null device reads as
        /// Disconnected, and ErrorOccured is never returned here.
        /// </summary>
        public BluetoothConnectionState ConnectionState
            => _bleDevice?.State == DeviceState.Connected
                ? BluetoothConnectionState.Connected
                : BluetoothConnectionState.Disconnected;

        /// <summary>
        /// This checks permission and adapter state and then scans; it does not connect. Connecting
        /// is left to ConnectToDeviceAsync with a device reported through OnDiscovered. Being async
        /// void, it cannot be awaited by callers.
        /// </summary>
        public async void Connect(BluetoothDeviceInfo deviceInfo)
        {
            _deviceInfo = deviceInfo;
            _characteristic = null;

            // Проверяем разрешения используя CheckAndroidPermissionStatus
            if (!await SeldeNex.Helpers.CheckAndroidPermissionStatus.CheckBluetooth())
            {
                // A denied permission shows an alert but raises no state event. The two adapter
                // checks below raise ErrorOccured, but only when a page exists to show their
                // alert.
                if (Application.Current?.MainPage != null)
                    await Application.Current.MainPage.DisplayAlert(
                        "Bluetooth",
                        "Requires permission to scan and connect to Bluetooth",
                        "ok");
                return;
            }

            if (!_ble.IsAvailable)
            {
                if (Application.Current?.MainPage != null)
                {
                    await Application.Current.MainPage.DisplayAlert(
                        "Bluetooth",
                        "Не включен Bluetooth адаптер",
                        "ok");
                    OnStateChanged?.Invoke(new BluetoothStateChangedEventArgs(BluetoothConnectionState.ErrorOccured));
                }
                return;
            }

            if (!_ble.IsOn)
            {
                if (Application.Current?.MainPage != null)
                {
                    await Application.Current.MainPage.DisplayAlert(
                        "needBluetoothAvailable",
                         "Не включен Bluetooth адаптер",
                         "ok");
                    OnStateChanged?.Invoke(new BluetoothStateChangedEventArgs(BluetoothConnectionState.ErrorOccured));
                }
                return;
            }

            // The 30-second token ends the scan; ScanTimeout is in milliseconds, so its 100-second
            // limit is not reached first.
            var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            try
            {
                _adapter.ScanTimeout = 100000;
                await _adapter.StartScanningForDevicesAsync(
                    scanFilterOptions: null,
                    deviceFilter: null,
                    allowDuplicatesKey: false,
                    cancellationToken: cts.Token);
            }
            catch (Exception)
            {
                OnError?.Invoke("Не удалось начать поиск устройств.");
                OnStateChanged?.Invoke(new BluetoothStateChangedEventArgs(BluetoothConnectionState.ErrorOccured));
            }
            finally
            {
                // Runs only after the awaited scan has finished, so the token stays valid for the
                // whole scan.
                cts.Dispose();
            }
        }

        /// <summary>
        /// Its Address must be the device Id as a Guid string, as AdapterOnDeviceDiscovered
        /// produces it; other text makes Guid.Parse throw, which lands in the catch and reports
        /// Disconnected. Success raises nothing here, because the Connected state is raised only by
        /// AdapterOnDeviceConnected.
        /// </summary>
        public async Task ConnectToDeviceAsync(BluetoothDeviceInfo dev)
        {
            try
            {
                // Отписываемся от уведомлений старого девайса
                if (_characteristic != null)
                {
                    _characteristic.ValueUpdated -= CharacteristicOnValueUpdated;
                    await _characteristic.StopUpdatesAsync();
                    _characteristic = null;
                }

                // Scanning stops before the null-address check, so even a null selection ends a
                // running scan.
                await _adapter.StopScanningForDevicesAsync();
                _deviceInfo = dev;

                if (dev?.Address == null)
                    return;

                // Gives the known-device connect 15 seconds; cancellation throws into the catch
                // below.
                var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));

                // Проверяем, подключён ли уже устройство
                var connectedDevice = _adapter.ConnectedDevices.FirstOrDefault(c => c.Id.ToString() == dev.Address);
                // If the device is already connected, it is taken as connected again: the handler
                // subscribes to its characteristic anew and then raises Connected.
                if (connectedDevice != null)
                {
                    _bleDevice = connectedDevice;
                    AdapterOnDeviceConnected(_adapter, new DeviceEventArgs { Device = connectedDevice });
                    return;
                }
                // Stored so ConnectionState can report this device.
                _bleDevice = await _adapter.ConnectToKnownDeviceAsync(Guid.Parse(dev.Address), ConnectParameters.None, cts.Token);
            }
            catch (Exception ex)
            {
                OnError?.Invoke("Не удалось подключиться к устройству.");
                OnStateChanged?.Invoke(new BluetoothStateChangedEventArgs(BluetoothConnectionState.Disconnected));
            }
        }

        /// <summary>
        /// Handled like a disconnect for the queue, buffers and subscription. It leaves
        /// _characteristic set, so bytes from the failed session are dropped but SendPacket may
        /// still try the old characteristic.
        /// </summary>
        private void AdapterOnDeviceConnectionError(object? sender, DeviceErrorEventArgs e)
        {
            // Сброс буферов при ошибке
            _queue.Clear();
            _buf = new List<byte>();
            _shooterProBuf = new List<byte>();

            if (_characteristic != null)
                _characteristic.ValueUpdated -= CharacteristicOnValueUpdated;
            OnStateChanged?.Invoke(new BluetoothStateChangedEventArgs(BluetoothConnectionState.Disconnected));
        }

        /// <summary>
        /// Maps each scan hit to a BluetoothDeviceInfo whose Address is the device Id string. That
        /// string is what ConnectToDeviceAsync later parses back into a Guid. An exception from a
        /// subscriber is caught and written to the console.
        /// </summary>
        private async void AdapterOnDeviceDiscovered(object? sender, DeviceEventArgs e)
        {
            try
            {
                OnDiscovered?.Invoke(new BluetoothDeviceInfo
                {
                    Name    = string.IsNullOrEmpty(e.Device.Name) ? "UNKNOW" : e.Device.Name,
                    Address = e.Device.Id.ToString(),
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Runs on the BLE callback and only enqueues, so all parsing happens on the receive
        /// thread.
        /// </summary>
        private void CharacteristicOnValueUpdated(object? sender, CharacteristicUpdatedEventArgs e)
        {
            this._queue.Enqueue(e.Characteristic.Value);
        }

        /// <summary>
        /// Clears every buffer and drops the subscription so bytes from the old link cannot prefix
        /// the next session's first frame. With _characteristic null, SendPacket does nothing until
        /// the next connect sets it again.
        /// </summary>
        private void AdapterOnDeviceDisconnected(object? sender, DeviceEventArgs e)
        {
            // Сброс буферов при отключении
            _queue.Clear();
            _buf = new List<byte>();
            _shooterProBuf = new List<byte>();

            if (_characteristic != null)
                _characteristic.ValueUpdated -= CharacteristicOnValueUpdated;
            _characteristic = null;
            OnStateChanged?.Invoke(new BluetoothStateChangedEventArgs(BluetoothConnectionState.Disconnected));
        }

        /// <summary>
        /// If the info carries no UUIDs, the device's services are searched for either of two known
        /// services and the matching characteristic UUID is stored. A device offering neither ends
        /// the handler with no state event. Any exception, including a null _deviceInfo, reports
        /// ErrorOccured.
        /// </summary>
        private async void AdapterOnDeviceConnected(object? sender, DeviceEventArgs e)
        {
            try
            {
                if (_deviceInfo.ServiceUuid == null || _deviceInfo.CharacteristicUuid == null)
                {
                    Guid ServiceUUID_FFE0    = Guid.Parse("0000ffe0-0000-1000-8000-00805f9b34fb");
                    Guid serviceUUID_0329 = Guid.Parse("03290000-eab4-dea1-b24e-44ec023874db");

                    IReadOnlyList<IService> services = await e.Device.GetServicesAsync();

                    // When a device offers both services, this first check wins.
                    if (services.Any(c => c.Id == ServiceUUID_FFE0))
                    {
                        _deviceInfo.ServiceUuid          = ServiceUUID_FFE0.ToString();
                        _deviceInfo.CharacteristicUuid   = "0000ffe1-0000-1000-8000-00805f9b34fb";
                    }
                    else if (services.Any(c => c.Id == serviceUUID_0329))
                    {
                        _deviceInfo.ServiceUuid          = serviceUUID_0329.ToString();
                        _deviceInfo.CharacteristicUuid   = "03290310-EAB4-DEA1-B24E-44EC023874DB";
                    }
                    else
                    {
                        return;
                    }
                }

                // If the stored service is absent, the handler ends without any state event.
                var service = await e.Device.GetServiceAsync(Guid.Parse(_deviceInfo.ServiceUuid));
                if (service == null)
                    return;

                _characteristic = await service.GetCharacteristicAsync(Guid.Parse(_deviceInfo.CharacteristicUuid));
                // The handler is attached before updates start, so notifications arriving right
                // after StartUpdatesAsync reach the queue.
                _characteristic.ValueUpdated += CharacteristicOnValueUpdated;
                await _characteristic.StartUpdatesAsync();

                await Task.Delay(3000);
                OnStateChanged?.Invoke(new BluetoothStateChangedEventArgs(BluetoothConnectionState.Connected));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                OnStateChanged?.Invoke(new BluetoothStateChangedEventArgs(BluetoothConnectionState.ErrorOccured));
            }
        }

        /// <summary>
        /// Disconnects and disposes every connected device the adapter lists, not only the tracked
        /// one, then forgets the tracked device; no state event is raised here.
        /// </summary>
        public async Task Disconnect()
        {
            foreach (var device in _adapter.ConnectedDevices)
            {
                if (device.State == DeviceState.Connected)
                {
                    await _adapter.DisconnectDeviceAsync(device);
                    device.Dispose();
                }
            }
            _bleDevice = null;
        }

        /// <summary>
        /// Only detaches the four adapter handlers; after this, scan results, connects and
        /// disconnects no longer reach this instance.
        /// </summary>
        public void Dispose()
        {
            _adapter.DeviceConnected     -= AdapterOnDeviceConnected;
            _adapter.DeviceDisconnected  -= AdapterOnDeviceDisconnected;
            _adapter.DeviceDiscovered    -= AdapterOnDeviceDiscovered;
            _adapter.DeviceConnectionError -= AdapterOnDeviceConnectionError;
        }

        /// <summary>
        /// Returns a new list holding at most the selected device; devices found by the scan are
        /// not included.
        /// </summary>
        public ICollection<BluetoothDeviceInfo> GetDevices()
        {
            return SelectedDeviceInfo != null 
                ? new List<BluetoothDeviceInfo> { SelectedDeviceInfo }
                : new List<BluetoothDeviceInfo>();
        }

        private readonly Thread _threadReceive;

        /// <summary>
        /// Writes only outside Shooter Pro mode, with a subscribed characteristic that allows
        /// writes and whose device is connected. Otherwise, or when the write throws, it returns
        /// without telling the caller.
        /// </summary>
        public async Task SendPacket(byte[] data)
        {
            if (this.IsShooterProMode)
                return;
            try
            {
                if (_characteristic == null) return;

                if (_characteristic.CanWrite
                    && _characteristic.Service.Device.State == DeviceState.Connected)
                {
                    await _characteristic.WriteAsync(data);
                }
            }
            catch { }
        }

        /// <summary>
        /// Loops forever on its background thread, taking at most one queued chunk per 20 ms pass.
        /// Exceptions are caught per pass, so the loop keeps running.
        /// </summary>
        private void StartThreadReceive()
        {
            // The two marker bytes that BaseProtocol.BuildPacket places at offsets 3 and 4 of
            // every frame.
            byte[] start_packet = new byte[] { 0xda, 0xa5 };

            while (true)
            {
                try
                {
                    Thread.Sleep(20);
                    if (_queue.TryDequeue(out Memory<byte> memory))
                    {
                        if (this.IsShooterProMode)
                        {
                            byte[] receivedData = memory.ToArray();

                            // Пропускаем запросы (2 байта: 0x00 0x00)
                            if (receivedData.Length == 2 && receivedData[0] == 0x00 && receivedData[1] == 0x00)
                            {
                                continue; // Это запрос, пропускаем
                            }

                            // Обрабатываем ответы от Shooter PRO
                            if (receivedData.Length == 12 || receivedData.Length == 20)
                            {
                                // Пакет соответствует размеру, обрабатываем сразу
                                OnShooterProReceived?.Invoke(receivedData);
                            }
                            else if (receivedData.Length > 0 && receivedData.Length % 12 == 0 && receivedData.Length % 20 != 0)
                            {
                                // Это склеенные пакеты 12-байтного размера, разделяем
                                for (int i = 0; i < receivedData.Length; i += 12)
                                {
                                    // Example: a 36-byte chunk becomes three 12-byte packets at
                                    // offsets 0, 12 and 24. Lengths divisible by both sizes, such
                                    // as 60, skip both splits and go to the buffer.
                                    OnShooterProReceived?.Invoke(receivedData.Skip(i).Take(12).ToArray());
                                }
                            }
                            else if (receivedData.Length > 0 && receivedData.Length % 20 == 0 && receivedData.Length % 12 != 0)
                            {
                                // Это склеенные пакеты 20-байтного размера, разделяем
                                for (int i = 0; i < receivedData.Length; i += 20)
                                {
                                    // Example: a 40-byte chunk becomes two 20-byte packets at
                                    // offsets 0 and 20.
                                    OnShooterProReceived?.Invoke(receivedData.Skip(i).Take(20).ToArray());
                                }
                            }
                            else
                            {
                                // Добавляем в буфер для дальнейшей обработки
                                _shooterProBuf.AddRange(receivedData);

                                // Извлекаем полные 20-байтные пакеты из начала буфера
                                while (_shooterProBuf.Count >= 20)
                                {
                                    // Example: a 30-byte chunk yields one 20-byte packet and
                                    // leaves 10 bytes. Those bytes prefix the next chunk that
                                    // reaches this branch, while a later exact 12-byte chunk
                                    // bypasses them.
                                    byte[] packet20 = _shooterProBuf.Take(20).ToArray();
                                    _shooterProBuf.RemoveRange(0, 20);

                                    OnShooterProReceived?.Invoke(packet20);
                                }
                            }
                        }
                        else
                        {
                            // In normal mode the chunk is appended, and nothing is parsed until at
                            // least the 8-byte header length is buffered.
                            _buf.AddRange(memory.ToArray());
                            if (_buf.Count >= 8)
                            {
                                // Takes the last marker, so when several frames are buffered,
                                // everything before the header of the last one is discarded.
                                int index = FindSequenceLast(_buf, start_packet);
                                if(index == -1)
                                    continue;
                                // Compares the two bytes at marker offsets 3 and 4 with the last
                                // two of the three fixed bytes BuildPacket writes after the
                                // marker. The byte at offset 2 is not checked. On a mismatch the
                                // bytes stay and the next chunk is appended.
                                if(!(_buf[index] == 0xda && _buf[index + 1] == 0xa5 && _buf[index + 3] == 0xd6 && _buf[index + 4] == 0xcb))
                                    continue;
                                // The marker sits at frame offset 3, after the type byte and two
                                // length bytes, so trimming index - 3 bytes puts the type byte
                                // first. Example: five stray bytes before a frame put the marker
                                // at 8, and 5 bytes are removed.
                                _buf.RemoveRange(0, index - 3);
                                byte[] packet;
                                // Drains every complete frame now buffered; a partial one stays
                                // for later chunks.
                                while (TryGetPacket(ref _buf, out packet))
                                {
                                    OnReceived?.Invoke(packet);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {

                }
            }
        }

        /// <summary>
        /// Returns the first start index of the sequence, or -1; a list shorter than the sequence
        /// runs no iterations.
        /// </summary>
        private int FindSequence(List<byte> list, byte[] sequence)
        {
            for (int i = 0; i < list.Count - sequence.Length + 1; i++)
            {
                if (list.Skip(i).Take(sequence.Length).SequenceEqual(sequence))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Same match as FindSequence but scanning from the end, returning the highest start index
        /// or -1. A list shorter than the sequence starts below zero and returns -1 at once.
        /// </summary>
        private int FindSequenceLast(List<byte> list, byte[] sequence)
        {
            for (int i = list.Count - sequence.Length; i >= 0; i--)
            {
                if (list.Skip(i).Take(sequence.Length).SequenceEqual(sequence))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Takes one frame from the front of buf, which must already begin at a type byte. Example:
        /// bytes 2, 2, 0, the five fixed bytes and a 2-byte body give length 2. The result is a
        /// 10-byte packet, and those 10 bytes are removed from buf.
        /// </summary>
        private bool TryGetPacket(ref List<byte> buf, out byte[] packet)
        {
            packet = new byte[1];

            if (buf.Count < 8)
                return false;

            // Read in host byte order, the same order BitConverter.GetBytes used in BuildPacket.
            ushort length = BitConverter.ToUInt16(buf.ToArray(), 1);

            if (((8 + length) > buf.Count))
                return false;

            // A zero length returns false without removing anything, so the draining loop stops
            // and the bytes stay buffered.
            if (length == 0)
                return false;

            packet = new byte[8 + length];

            Buffer.BlockCopy(buf.ToArray(), 0, packet, 0, 8 + length);

            buf.RemoveRange(0, 8 + length);

            return true;
        }

        private readonly Thread _threadCheckConnected;
        private void ThreadCheckConnected()
        {
            while (true)
            {
                try
                {
                    Thread.Sleep(1000);
                    if (_bleDevice?.State != DeviceState.Connected)
                    {
                    }
                }
                catch { }
            }
        }
    }
}
