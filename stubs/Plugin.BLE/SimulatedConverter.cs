// Stand-in for the Bluetooth LE radio and a "Cyclone-1500" converter: one adapter that finds one
// simulated converter, connects it, and lets it answer the converter's protocol (see
// shared/DESIGN.md) on service FFE0 / characteristic FFE1, with notifications of at most 20 bytes.
// Its modules and their readings come from the JSON file named by SELDENEX_CONVERTER, by default
// converter.json beside this assembly.
using System.Text.Json;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Exceptions;

namespace Plugin.BLE
{
    internal sealed class SimulatedBluetoothLE : IBluetoothLE
    {
        /// <summary>
        /// Both flags are fixed at true here, whereas the library reports whether the phone
        /// supports Bluetooth LE and whether its radio is on.
        /// </summary>
        public bool IsAvailable => true;

        public bool IsOn => true;

        public IAdapter Adapter { get; } = new SimulatedAdapter(ConverterSettings.Load());
    }

    /// <summary>The converter's identity and its modules' readings, as the JSON file gives them.</summary>
    public sealed class ConverterSettings
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "Cyclone-1500";
        public byte ProtocolVersion { get; set; } = 6;
        public List<ModuleReading> Modules { get; set; } = [];

        public static ConverterSettings Load()
        {
            var path = Environment.GetEnvironmentVariable("SELDENEX_CONVERTER") is { Length: > 0 } file
                ? file
                : Path.Combine(Path.GetDirectoryName(typeof(ConverterSettings).Assembly.Location)!, "converter.json");
            return JsonSerializer.Deserialize<ConverterSettings>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        }
    }

    public sealed class ModuleReading
    {
        public byte Id { get; set; }
        public byte Mode { get; set; } = 1;
        public byte WindSpeed { get; set; }
        public ushort WindDirection { get; set; }
        public sbyte Temperature { get; set; }
        public ushort Pressure { get; set; }
        public byte Humidity { get; set; }
        public byte Battery { get; set; }
        public ushort CompassAzimuth { get; set; }
        public ushort CompassTilt { get; set; }
        public ushort CompassPitch { get; set; }
        public byte CompassDecalibration { get; set; }

        /// <summary>The 17-byte record: id, mode, speed, direction, temperature, pressure,
        /// humidity, battery, compass azimuth, tilt, pitch and decalibration.</summary>
        public IEnumerable<byte> ToRecord()
            => new[] { Id, Mode, WindSpeed }.Concat(BitConverter.GetBytes(WindDirection)).Append((byte)Temperature)
                .Concat(BitConverter.GetBytes(Pressure)).Append(Humidity).Append(Battery)
                .Concat(BitConverter.GetBytes(CompassAzimuth)).Concat(BitConverter.GetBytes(CompassTilt))
                .Concat(BitConverter.GetBytes(CompassPitch)).Append(CompassDecalibration);
    }

    internal sealed class SimulatedAdapter(ConverterSettings settings) : IAdapter
    {
        private readonly SimulatedDevice _converter = new(settings);
        private CancellationTokenSource? _scan;

        public event EventHandler<DeviceEventArgs>? DeviceDiscovered;
        public event EventHandler<DeviceEventArgs>? DeviceConnected;
        public event EventHandler<DeviceEventArgs>? DeviceDisconnected;
        public event EventHandler<DeviceErrorEventArgs>? DeviceConnectionError;

        public int ScanTimeout { get; set; } = 10000;

        public IReadOnlyList<IDevice> ConnectedDevices
            => _converter.State == DeviceState.Connected ? [_converter] : [];

        /// <summary>Finds the converter shortly after the scan starts; the scan ends at its
        /// timeout, on cancellation or on StopScanningForDevicesAsync.</summary>
        public async Task StartScanningForDevicesAsync(ScanFilterOptions? scanFilterOptions = null, Func<IDevice, bool>? deviceFilter = null, bool allowDuplicatesKey = false, CancellationToken cancellationToken = default)
        {
            _scan = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var token = _scan.Token;
            try
            {
                await Task.Delay(300, token);
                // Only deviceFilter is applied; scanFilterOptions and allowDuplicatesKey are
                // ignored, and the one converter is reported once per scan.
                if (deviceFilter == null || deviceFilter(_converter))
                    DeviceDiscovered?.Invoke(this, new DeviceEventArgs { Device = _converter });
                await Task.Delay(ScanTimeout, token);
            }
            catch (OperationCanceledException)
            {
            }
        }

        public Task StopScanningForDevicesAsync()
        {
            _scan?.Cancel();
            return Task.CompletedTask;
        }

        public Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid, ConnectParameters connectParameters = default, CancellationToken cancellationToken = default)
        {
            // Connects at once with no radio link, ignoring connectParameters and the token; any
            // other id throws, and DeviceConnectionError is never raised by this stub.
            if (deviceGuid != _converter.Id)
                throw new DeviceConnectionException(deviceGuid, "", $"Device {deviceGuid} is out of reach.");

            _converter.State = DeviceState.Connected;
            DeviceConnected?.Invoke(this, new DeviceEventArgs { Device = _converter });
            return Task.FromResult<IDevice>(_converter);
        }

        public Task DisconnectDeviceAsync(IDevice device)
        {
            // Disconnects the single converter whatever device is passed.
            _converter.Disconnect();
            DeviceDisconnected?.Invoke(this, new DeviceEventArgs { Device = device });
            return Task.CompletedTask;
        }
    }

    internal sealed class SimulatedDevice : IDevice, IService, ICharacteristic
    {
        private static readonly Guid ServiceId = Guid.Parse("0000ffe0-0000-1000-8000-00805f9b34fb");
        private static readonly Guid CharacteristicId = Guid.Parse("0000ffe1-0000-1000-8000-00805f9b34fb");
        private static readonly byte[] Marker = [0xda, 0xa5, 0x13, 0xd6, 0xcb];

        private readonly ConverterSettings _settings;
        private readonly object _sendLock = new();
        private Timer? _periodic;
        private bool _notifying;

        public SimulatedDevice(ConverterSettings settings) => _settings = settings;

        public event EventHandler<CharacteristicUpdatedEventArgs>? ValueUpdated;

        public Guid Id => _settings.Id;
        public string Name => _settings.Name;
        public DeviceState State { get; set; }
        public byte[] Value { get; private set; } = [];
        public bool CanWrite => true;
        public IService Service => this;
        public IDevice Device => this;
        Guid IService.Id => ServiceId;
        Guid ICharacteristic.Id => CharacteristicId;

        public Task<IReadOnlyList<IService>> GetServicesAsync(CancellationToken cancellationToken = default)
            => Task.FromResult<IReadOnlyList<IService>>([this]);

        public Task<IService?> GetServiceAsync(Guid id, CancellationToken cancellationToken = default)
            => Task.FromResult<IService?>(id == ServiceId ? this : null);

        public Task<ICharacteristic?> GetCharacteristicAsync(Guid id)
            => Task.FromResult<ICharacteristic?>(id == CharacteristicId ? this : null);

        public Task StartUpdatesAsync(CancellationToken cancellationToken = default)
        {
            // Only sets a flag; no subscription reaches a device, and Reply drops every frame
            // while the flag is false.
            _notifying = true;
            return Task.CompletedTask;
        }

        public Task StopUpdatesAsync(CancellationToken cancellationToken = default)
        {
            _notifying = false;
            return Task.CompletedTask;
        }

        /// <summary>Takes one command frame and answers it as the converter does.</summary>
        public Task<int> WriteAsync(byte[] data, CancellationToken cancellationToken = default)
        {
            if (data.Length < 9 || !data.AsSpan(3, 5).SequenceEqual(Marker))
                return Task.FromResult(0);

            var body = data.AsSpan(8, Math.Min(BitConverter.ToUInt16(data, 1), data.Length - 8)).ToArray();
            byte Arg(int index) => index < body.Length ? body[index] : (byte)0;
            switch (body[0])
            {
                case 0x64:
                    Reply([0x64, _settings.ProtocolVersion]);
                    break;
                case 0x65:
                    Reply(Readings(0x65, 0));
                    break;
                case 0x66:
                    var slave = Arg(2);
                    lock (_sendLock)
                    {
                        _periodic?.Dispose();
                        _periodic = new Timer(_ => Reply(Readings(0x66, slave)), null, 0, Math.Max(1, (int)Arg(1)) * 200);
                    }
                    break;
                case 0x67:
                    StopPeriodic();
                    Reply([0x67, 0]);
                    break;
                case 0x6D:
                case 0x6E:
                    foreach (var module in _settings.Modules.Where(m => m.Id == Arg(1)))
                        module.Mode = (byte)(body[0] == 0x6D ? 0 : 1);
                    Reply([body[0], 0]);
                    break;
            }

            return Task.FromResult(data.Length);
        }

        private byte[] Readings(byte command, byte slave)
        {
            var modules = _settings.Modules.Where(m => slave == 0 || m.Id == slave).ToList();
            return [command, (byte)modules.Count, .. modules.SelectMany(m => m.ToRecord())];
        }

        /// <summary>Sends one reply frame (type 0x01) as notifications of at most 20 bytes; one
        /// frame's chunks are never mixed with another's.</summary>
        private void Reply(byte[] body)
        {
            byte[] frame = [0x01, .. BitConverter.GetBytes((ushort)body.Length), .. Marker, .. body];
            lock (_sendLock)
            {
                if (State != DeviceState.Connected || !_notifying)
                    return;
                foreach (var chunk in frame.Chunk(20))
                {
                    Value = chunk;
                    ValueUpdated?.Invoke(this, new CharacteristicUpdatedEventArgs(this));
                }
            }
        }

        private void StopPeriodic()
        {
            lock (_sendLock)
            {
                _periodic?.Dispose();
                _periodic = null;
            }
        }

        public void Disconnect()
        {
            StopPeriodic();
            State = DeviceState.Disconnected;
            _notifying = false;
        }

        public void Dispose()
        {
        }
    }
}
