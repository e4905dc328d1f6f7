// Stand-in for the Essentials implementations of an Android 11 phone on the internet (DeviceInfo,
// AppInfo, Connectivity, FileSystem, Preferences, Compass, TextToSpeech, DeviceDisplay) and MAUI's
// dispatcher, installed through MAUI's own SetCurrent/SetDefault.
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Media;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace Microsoft.Maui
{
    public static class StandInDevice
    {
        private static bool _installed;

        /// <summary>
        /// Installs the device once; the app's identity and version come from the assembly
        /// metadata that the app's build file writes (ApplicationId, ApplicationVersion...).
        /// </summary>
        public static void Install(Assembly appAssembly)
        {
            if (_installed)
                return;
            _installed = true;

            var metadata = appAssembly.GetCustomAttributes<AssemblyMetadataAttribute>().ToDictionary(a => a.Key, a => a.Value ?? "");
            Set(typeof(DeviceInfo), "SetCurrent", new StandInDeviceInfo());
            Set(typeof(AppInfo), "SetCurrent", new StandInAppInfo(
                metadata.GetValueOrDefault("ApplicationId", appAssembly.GetName().Name!),
                metadata.GetValueOrDefault("ApplicationDisplayVersion", "1.0"),
                metadata.GetValueOrDefault("ApplicationVersion", "1")));
            Set(typeof(Connectivity), "SetCurrent", new StandInConnectivity());
            Set(typeof(FileSystem), "SetCurrent", new StandInFileSystem(AppInfo.Current.PackageName));
            Set(typeof(Preferences), "SetDefault", new StandInPreferences(Path.Combine(FileSystem.AppDataDirectory, "preferences.json")));
            Set(typeof(Compass), "SetDefault", new StandInCompass());
            Set(typeof(TextToSpeech), "SetDefault", new StandInTextToSpeech());
            Set(typeof(DeviceDisplay), "SetCurrent", new StandInDeviceDisplay());
            DispatcherProvider.SetCurrent(new StandInDispatcherProvider());
        }

        private static void Set(Type api, string method, object implementation)
            => api.GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!.Invoke(null, [implementation]);
    }

    internal sealed class StandInDeviceInfo : IDeviceInfo
    {
        public string Model => "Stand-in phone";
        public string Manufacturer => "SeldeNex";
        public string Name => "Stand-in phone";
        public string VersionString => "11";
        public Version Version => new(11, 0);
        public DevicePlatform Platform => DevicePlatform.Android;
        public DeviceIdiom Idiom => DeviceIdiom.Phone;
        public DeviceType DeviceType => DeviceType.Virtual;
    }

    internal sealed class StandInAppInfo(string packageName, string versionString, string buildString) : IAppInfo
    {
        public string PackageName => packageName;
        public string Name => "SeldeNex";
        public string VersionString => versionString;
        public Version Version => Version.Parse(versionString);
        public string BuildString => buildString;
        public void ShowSettingsUI() => Console.WriteLine("[android] app settings shown");
        public AppTheme RequestedTheme => AppTheme.Light;
        public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    }

    internal sealed class StandInConnectivity : IConnectivity
    {
        public IEnumerable<ConnectionProfile> ConnectionProfiles => [ConnectionProfile.WiFi];
        public NetworkAccess NetworkAccess => NetworkAccess.Internet;
        /// <summary>
        /// Handlers are dropped and the event is never raised, where MAUI raises it when the
        /// network changes.
        /// </summary>
        public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged { add { } remove { } }
    }

    /// <summary>
    /// The app's folders under the user's data folder, or under SELDENEX_DATA_DIR when that is set.
    /// </summary>
    internal sealed class StandInFileSystem : IFileSystem
    {
        private readonly string _root;

        public StandInFileSystem(string packageName)
        {
            _root = Environment.GetEnvironmentVariable("SELDENEX_DATA_DIR") is { Length: > 0 } dir
                ? dir
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), packageName);
            Directory.CreateDirectory(CacheDirectory);
            Directory.CreateDirectory(AppDataDirectory);
        }

        public string CacheDirectory => Path.Combine(_root, "cache");
        public string AppDataDirectory => Path.Combine(_root, "files");
        /// <summary>
        /// Files come from the program's output folder instead of the APK's assets that MAUI reads
        /// on Android.
        /// </summary>
        public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));
        public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
    }

    /// <summary>Preferences kept as JSON in one file, so they survive a restart.</summary>
    internal sealed class StandInPreferences(string path) : IPreferences
    {
        private readonly object _lock = new();

        private Dictionary<string, Dictionary<string, JsonElement>> Load()
            => File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, JsonElement>>>(File.ReadAllText(path)) ?? [] : [];

        private void Change(string? sharedName, Action<Dictionary<string, JsonElement>> change)
        {
            lock (_lock)
            {
                var all = Load();
                var name = sharedName ?? "";
                change(all.TryGetValue(name, out var values) ? values : all[name] = []);
                File.WriteAllText(path, JsonSerializer.Serialize(all));
            }
        }

        public bool ContainsKey(string key, string? sharedName = null)
        {
            lock (_lock)
                return Load().TryGetValue(sharedName ?? "", out var values) && values.ContainsKey(key);
        }

        public void Remove(string key, string? sharedName = null) => Change(sharedName, values => values.Remove(key));

        public void Clear(string? sharedName = null) => Change(sharedName, values => values.Clear());

        /// <summary>
        /// Any JSON-serializable type is stored, while MAUI's Preferences throws
        /// NotSupportedException for types other than its simple ones such as string, numbers, bool
        /// and DateTime.
        /// </summary>
        public void Set<T>(string key, T value, string? sharedName = null)
            => Change(sharedName, values => values[key] = JsonSerializer.SerializeToElement(value));

        public T Get<T>(string key, T defaultValue, string? sharedName = null)
        {
            lock (_lock)
                return Load().TryGetValue(sharedName ?? "", out var values) && values.TryGetValue(key, out var value)
                    ? value.Deserialize<T>()!
                    : defaultValue;
        }
    }

    /// <summary>
    /// A compass that, while started, reads the heading SELDENEX_HEADING (degrees, default 0)
    /// about five times a second.
    /// </summary>
    internal sealed class StandInCompass : ICompass
    {
        private Timer? _timer;

        public bool IsSupported => true;
        public bool IsMonitoring => _timer != null;
        public event EventHandler<CompassChangedEventArgs>? ReadingChanged;

        public void Start(SensorSpeed sensorSpeed) => Start(sensorSpeed, false);

        public void Start(SensorSpeed sensorSpeed, bool applyLowPassFilter)
        {
            var heading = double.TryParse(Environment.GetEnvironmentVariable("SELDENEX_HEADING"), System.Globalization.CultureInfo.InvariantCulture, out var h) ? h : 0;
            // A second Start keeps the first timer and its heading, where MAUI throws
            // InvalidOperationException when the compass is already monitoring; the speed and
            // filter are ignored and readings come every 200 ms on thread-pool threads.
            _timer ??= new Timer(_ => ReadingChanged?.Invoke(this, new CompassChangedEventArgs(new CompassData(heading))), null, 0, 200);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    /// <summary>Speech with a Russian voice: each text it speaks is printed and raised as Spoke.</summary>
    public sealed class StandInTextToSpeech : ITextToSpeech
    {
        public static event Action<string>? Spoke;

        private static readonly Locale Russian = (Locale)Activator.CreateInstance(typeof(Locale), BindingFlags.Instance | BindingFlags.NonPublic, null, ["ru", "RU", "Русский (Россия)", "ru-RU"], null)!;

        public Task<IEnumerable<Locale>> GetLocalesAsync() => Task.FromResult<IEnumerable<Locale>>([Russian]);

        public Task SpeakAsync(string text, SpeechOptions? options = null, CancellationToken cancelToken = default)
        {
            // Completes at once and ignores the cancellation token, whereas MAUI's task ends when
            // the speech has been spoken.
            Console.WriteLine($"[tts {options?.Locale?.Id ?? "default"}] {text}");
            Spoke?.Invoke(text);
            return Task.CompletedTask;
        }
    }

    internal sealed class StandInDeviceDisplay : IDeviceDisplay
    {
        public bool KeepScreenOn { get; set; }
        /// <summary>
        /// A fixed 1080 by 2400 portrait screen at density 2.75; MainDisplayInfoChanged is never
        /// raised.
        /// </summary>
        public DisplayInfo MainDisplayInfo => new(1080, 2400, 2.75, DisplayOrientation.Portrait, DisplayRotation.Rotation0);
        public event EventHandler<DisplayInfoChangedEventArgs>? MainDisplayInfoChanged { add { } remove { } }
    }

    /// <summary>One dispatcher for the app; work is run on the thread pool.</summary>
    internal sealed class StandInDispatcherProvider : IDispatcherProvider
    {
        private readonly StandInDispatcher _dispatcher = new();

        public IDispatcher GetForCurrentThread() => _dispatcher;
    }

    internal sealed class StandInDispatcher : IDispatcher
    {
        /// <summary>
        /// Always false, so callers run their work directly on whatever thread they are on; MAUI's
        /// Android dispatcher reports true off the main thread.
        /// </summary>
        public bool IsDispatchRequired => false;

        /// <summary>
        /// Each action runs as its own thread-pool work item, so actions may overlap and finish out
        /// of order, unlike MAUI's dispatcher, which runs them one at a time in order on the main
        /// thread.
        /// </summary>
        public bool Dispatch(Action action) => ThreadPool.QueueUserWorkItem(_ => action());

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            Task.Delay(delay).ContinueWith(_ => action());
            return true;
        }

        public IDispatcherTimer CreateTimer() => new StandInDispatcherTimer();
    }

    internal sealed class StandInDispatcherTimer : IDispatcherTimer
    {
        private Timer? _timer;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer != null;
        public event EventHandler? Tick;

        /// <summary>
        /// Ticks arrive on thread-pool threads rather than a dispatcher thread, and a change of
        /// Interval while running takes effect only after Stop and Start.
        /// </summary>
        public void Start()
            => _timer ??= new Timer(_ =>
            {
                if (!IsRepeating)
                    Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }, null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}
