/*
 * Turns the Bluetooth manager's packets into per-module weather state and drives the converter
 * with protocol commands. The constructor loads the settings from preferences and subscribes to
 * the manager's events. On each Connected state it clears the modules and sends COMMAND_100,
 * COMMAND_101 and COMMAND_102 in that order. Each data packet then updates or creates one
 * MeteoInfo per record and appends a sample to two histories: one with the raw direction and one
 * turned by the compass azimuth. Pages read Meteos and the histories and listen to
 * OnMeteoStateChanged, while StartVoice loops speech over one module.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using Newtonsoft.Json;
using SeldeNex.Data;
using SeldeNex.Enums;
using SeldeNex.Extensions;
using SeldeNex.Interfaces;
using SeldeNex.Models.Bluetooth;
using SeldeNex.Models.Domains;
using SeldeNex.Models.Protocols;
using SeldeNex.Services;
using SeldeNex.Services.PartialMethods;

namespace SeldeNex.Models
{
    /// <summary>
    /// Speaks the converter's protocol through the Bluetooth manager: one live MeteoInfo per
    /// module with its five-minute history, the settings, the saved devices and the voice
    /// announcements.
    /// </summary>
    public class MeteoManager
    {
        /// <summary>
        /// Number of bytes in each module record of a data body; UpdateMeteos reads offsets 0
        /// through 16 of each record.
        /// </summary>
        private const int RecordLength = 17;

        private readonly IBluetoothManager _bluetoothManager;
        private readonly AppPreferencesService _preferences = new();
        private readonly MauiCompassService _compassService = new();
        /// <summary>
        /// Keyed by the module id from record byte 0. It is a concurrent dictionary so that packet
        /// handling can add modules while pages enumerate them through Meteos.
        /// </summary>
        private readonly ConcurrentDictionary<byte, MeteoInfo> _meteos = new();
        /// <summary>
        /// Generation counter for StartVoice. Each call increments it, and a running loop ends once
        /// the counter no longer equals the value that loop took.
        /// </summary>
        private int _voiceRun;

        public MeteoManager(IBluetoothManager bluetoothManager)
        {
            _bluetoothManager = bluetoothManager;

            var json = _preferences.GetMeteoSettings();
            // An empty preference, or JSON that deserializes to null, falls back to default
            // settings. Malformed JSON throws out of the constructor.
            MeteoAppSettings = (string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<MeteoAppSettings>(json)) ?? new MeteoAppSettings();
            // Pushes the loaded mode into the BLE manager as well, because storing the setting
            // alone does not reach it.
            UpdateShooterProMode(MeteoAppSettings.IsShooterProMode);

            _bluetoothManager.OnStateChanged += BluetoothManager_OnStateChanged;
            _bluetoothManager.OnReceived += BluetoothManager_OnReceived;
            _bluetoothManager.OnDiscovered += device => OnDiscovered?.Invoke(device);
            _bluetoothManager.OnError += message => OnBleError?.Invoke(message);
        }

        public event Action<BluetoothConnectionState>? OnConnectionStateChanged;

        public event Action<BluetoothDeviceInfo>? OnDiscovered;

        public event Action<string>? OnBleError;

        /// <summary>Raised after each reading has updated the modules.</summary>
        public event Action? OnMeteoStateChanged;

        /// <summary>Raised with the command code of each acknowledgement [cmd, 0].</summary>
        public event Action<byte>? OnResponseCommand;

        public MeteoAppSettings MeteoAppSettings { get; set; }

        public byte ProtocolVersion { get; private set; }

        /// <summary>The module being voiced; null stops the announcements.</summary>
        public MeteoInfo? VoiceMeteo { get; set; }

        public ConcurrentDictionary<byte, WeatherDataHistory> History { get; } = new();

        public ConcurrentDictionary<byte, WeatherDataHistory> HistoryByNord { get; } = new();

        /// <summary>The modules of the connected converter, by id.</summary>
        public IReadOnlyList<MeteoInfo> Meteos => _meteos.Values.OrderBy(m => m.Id).ToList();

        public BluetoothConnectionState ConnectionState => _bluetoothManager.ConnectionState;

        /// <summary>Starts the scan; found converters arrive through OnDiscovered.</summary>
        public void Connect() => _bluetoothManager.Connect(null);

        public Task ConnectToDeviceAsync(BluetoothDeviceInfo device) => _bluetoothManager.ConnectToDeviceAsync(device);

        public Task DisconnectAsync() => _bluetoothManager.Disconnect();

        /// <summary>Restarts the periodic data with the current MeteoPeriod.</summary>
        public async void StartMeteoEvent()
        {
            // The stop command is awaited before the start command is sent, so the two reach the
            // manager in that order. The method is async void, so the caller cannot await it or
            // catch a failed send.
            await _bluetoothManager.SendPacket(MeteoProtocol.COMMAND_103(0));
            await _bluetoothManager.SendPacket(MeteoProtocol.COMMAND_102(MeteoAppSettings.MeteoPeriod, 0));
        }

        /// <summary>Puts the module to sleep.</summary>
        public void SleepSlave(byte id) => _bluetoothManager.SendPacket(MeteoProtocol.COMMAND_109(id));

        /// <summary>Wakes the module.</summary>
        public void WakeSlave(byte id) => _bluetoothManager.SendPacket(MeteoProtocol.COMMAND_110(id));

        public void SaveSettings() => SaveSettings(MeteoAppSettings);

        /// <summary>
        /// Stores the whole settings object as JSON, the same format the constructor deserializes
        /// at start-up.
        /// </summary>
        public void SaveSettings(MeteoAppSettings settings)
            => Preferences.Set(AppPreferencesService.MeteoSettingsKey, JsonConvert.SerializeObject(settings));

        public void UpdateShooterProMode(bool isShooterProMode)
        {
            MeteoAppSettings.IsShooterProMode = isShooterProMode;
            // Only a BleBluetoothManager carries this flag; with any other manager the mode lives
            // only in the settings.
            if (_bluetoothManager is BleBluetoothManager bleBluetoothManager)
                bleBluetoothManager.IsShooterProMode = isShooterProMode;
        }

        public List<BluetoothDeviceInfo> GetDevicesList()
            => _preferences.GetLocalDevices().Select(d => new BluetoothDeviceInfo { Name = d.Name, Address = d.Address }).ToList();

        public void SaveDeviceList(List<BluetoothDeviceInfo> devices)
        {
            // Clearing first makes the given list replace the saved one rather than merge with it.
            // An empty list leaves no devices saved.
            _preferences.ClearAllDevice();
            foreach (var device in devices)
                _preferences.SaveLastDevice(new DeviceEntity { Name = device.Name, Address = device.Address });
        }

        /// <summary>
        /// Voices the module's wind every VoiceInterval ms until VoiceMeteo is cleared or another
        /// module is voiced.
        /// </summary>
        public async void StartVoice(MeteoInfo meteo)
        {
            VoiceMeteo = meteo;
            // The new generation is taken before the await below. An earlier loop therefore ends
            // at its next check, even when the same module is voiced again.
            var run = Interlocked.Increment(ref _voiceRun);
            // Picks the first locale whose language contains "ru". When none matches, locale is
            // null and the speech options carry no locale.
            var locale = (await TextToSpeech.Default.GetLocalesAsync())
                .FirstOrDefault(l => l.Language.Contains("ru", StringComparison.InvariantCultureIgnoreCase));

            // The condition is checked only between utterances. Clearing VoiceMeteo therefore
            // stops the loop only after the current speech and delay have finished.
            while (run == _voiceRun && VoiceMeteo == meteo)
            {
                await TextToSpeech.Default.SpeakAsync(GetVoiceText(meteo), new SpeechOptions { Locale = locale });
                await Task.Delay(MeteoAppSettings.VoiceInterval);
            }
        }

        private string GetVoiceText(MeteoInfo meteo)
        {
            var russian = CultureInfo.GetCultureInfo("ru-RU");
            // WindSpeedFormat 0 rounds to whole metres per second, so 4.6 is spoken as 5. Any
            // other value keeps one decimal, which gives 4,6 in Russian formatting.
            var speed = MeteoAppSettings.WindSpeedFormat == 0
                ? Math.Round(meteo.WindSpeed).ToString("0", russian)
                : meteo.WindSpeed.ToString("0.0", russian);
            // WindDirection 0 speaks degrees; any other value is converted with
            // AngleToGoniometerDivision.
            var direction = MeteoAppSettings.WindDirection == 0
                ? $"{meteo.WindDirection} градусов"
                : $"{meteo.WindDirection.AngleToGoniometerDivision()} делений угломера";
            return $"Ветер {speed} метров в секунду, направление {direction}";
        }

        /// <summary>
        /// On connection: handshake, module list, then periodic data for all modules.
        /// </summary>
        private async void BluetoothManager_OnStateChanged(BluetoothStateChangedEventArgs e)
        {
            if (e.BluetoothConnectionState == BluetoothConnectionState.Connected)
            {
                // Modules from a previous connection are dropped before the new data arrives.
                // History and HistoryByNord are not cleared, so a module id seen again keeps
                // adding to its earlier history.
                _meteos.Clear();
                await _bluetoothManager.SendPacket(MeteoProtocol.COMMAND_100());
                await _bluetoothManager.SendPacket(MeteoProtocol.COMMAND_101());
                await _bluetoothManager.SendPacket(MeteoProtocol.COMMAND_102(MeteoAppSettings.MeteoPeriod, 0));
            }

            // For Connected, listeners are told only after all three commands have been sent.
            // Every other state is passed on at once.
            OnConnectionStateChanged?.Invoke(e.BluetoothConnectionState);
        }

        /// <summary>A packet is the 8-byte header, then the body: [cmd, ...].</summary>
        private void BluetoothManager_OnReceived(byte[] packet)
        {
            // A packet of 8 bytes or fewer has no command byte after the header and is ignored.
            if (packet.Length < 9)
                return;

            var body = packet.AsSpan(8);
            switch (body[0])
            {
                case 0x64:
                    // A handshake reply without a version byte records version 0.
                    ProtocolVersion = body.Length > 1 ? body[1] : (byte)0;
                    break;
                case 0x65:
                case 0x66:
                    UpdateMeteos(body);
                    OnMeteoStateChanged?.Invoke();
                    break;
                default:
                    // Any other command counts as an acknowledgement only when its second byte is
                    // 0. One-byte bodies and bodies with a nonzero second byte are ignored.
                    if (body.Length > 1 && body[1] == 0)
                        OnResponseCommand?.Invoke(body[0]);
                    break;
            }
        }

        /// <summary>Body [cmd, count, count x 17-byte records].</summary>
        private void UpdateMeteos(ReadOnlySpan<byte> body)
        {
            // The loop stops at the count in body[1] or at the last whole record, whichever comes
            // first. For example, a 36-byte body holds two records (2 + 2×17), so a count of 3
            // still updates only two modules, and any trailing partial record is skipped.
            for (int i = 0, offset = 2; body.Length > 1 && i < body[1] && offset + RecordLength <= body.Length; i++, offset += RecordLength)
            {
                var record = body.Slice(offset, RecordLength);
                var meteo = _meteos.GetOrAdd(record[0], id => new MeteoInfo { Id = id });

                meteo.IsEnabled = record[1] != 0;
                // Speed is the raw byte, 0 to 255, with no scaling.
                meteo.WindSpeed = record[2];
                meteo.WindDirection = BinaryPrimitives.ReadUInt16LittleEndian(record[3..]);
                // Byte 5 is a signed temperature, so 0xF6 reads as −10.
                meteo.Temperature = (sbyte)record[5];
                // Pressure comes in tenths. For example, bytes 0x94 0x27 read little-endian as
                // 10132, which divided by 10 gives 1013.2.
                meteo.Pressure = BinaryPrimitives.ReadUInt16LittleEndian(record[6..]) / 10m;
                meteo.Humidity = record[8];
                meteo.Percentage = record[9];
                meteo.CompassAzimuth = BinaryPrimitives.ReadUInt16LittleEndian(record[10..]);
                meteo.CompassTilt = BinaryPrimitives.ReadUInt16LittleEndian(record[12..]);
                meteo.CompassPitch = BinaryPrimitives.ReadUInt16LittleEndian(record[14..]);
                meteo.CompassDecalibration = record[16];
                // A module counts as having a compass when any of bytes 10 through 16 is nonzero,
                // including the decalibration byte.
                meteo.IsCompass = record[10..].IndexOfAnyExcept((byte)0) >= 0;
                // The north-based direction adds the compass azimuth modulo 360, so 300 + 90 = 390
                // becomes 30.
                meteo.WindDirectionByNord = (meteo.WindDirection + meteo.CompassAzimuth) % 360;
                // This is the phone's own compass heading at the moment the record is processed,
                // not a value from the packet.
                meteo.HeadingMagneticNorth = _compassService.CurrentAzimuth;

                // Every record appends one sample to each history, even when its values are
                // unchanged.
                History.GetOrAdd(meteo.Id, _ => new WeatherDataHistory()).AddMeasurement((double)meteo.WindSpeed, meteo.WindDirection);
                HistoryByNord.GetOrAdd(meteo.Id, _ => new WeatherDataHistory()).AddMeasurement((double)meteo.WindSpeed, meteo.WindDirectionByNord);
            }
        }
    }
}
