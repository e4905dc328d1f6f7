/*
 * Builds the app's shared state when constructed: a BLE Bluetooth manager, a MeteoManager built on
 * it, the theme restored from MeteoManager's settings, and an internet weather request that is
 * started but not awaited. StartMeteoManager contains no await, so MeteoManager is already
 * assigned when the constructor reads its settings on the next step. The selected station, the
 * theme and settings changes are exposed as properties and events for other code to subscribe to.
 * Dispose detaches the state-change handler before disposing the Bluetooth manager.
 */
using SeldeNex.Models.Bluetooth;
using SeldeNex.Models.Domains;
using SeldeNex.Interfaces;
using SeldeNex.Enums;
using SeldeNex.Services.PartialMethods;
using SeldeNex.Services;
using Microsoft.Extensions.DependencyInjection;

namespace SeldeNex.Models
{
    public class AppManager : IDisposable
    {
        /// <summary>
        /// The same instance is handed to MeteoManager, and it is the one Dispose releases.
        /// </summary>
        private readonly IBluetoothManager _bluetoothManager;
        private MeteoInfo _selectedMeteo;

        public NotificationService NotificationService { get; set; } = new NotificationService();

        private readonly IServiceCollection _serviceCollection;

        public AppManager(IServiceCollection serviceCollection)
        {
  
            _serviceCollection = serviceCollection;

            _bluetoothManager = new BleBluetoothManager();
            _bluetoothManager.OnStateChanged += BluetoothManager_OnStateChanged;
            _bluetoothManager.OnError += (message) => { };

            StartMeteoManager();

            // The theme chosen on the stations screen is restored at start.
            if (Enum.TryParse<ThemeEnum>(MeteoManager.MeteoAppSettings.ThemeName, out var theme))
                ChangeTheme(theme);

            // The constructor returns once this call reaches its first incomplete await.
            InitInternetMeteoDebugAsync();       
        }

        private async void StartMeteoManager()
        {
            MeteoManager = new MeteoManager(_bluetoothManager);
        }

        public MeteoManager MeteoManager { get; private set; }

        /// <summary>
        /// Picks the compass image from CompassType: 0 gives minutes, 1 gives hours, and any other
        /// value gives degress. The dark theme uses the _dark file instead, so dark with type 1
        /// gives ./img/hours_dark.png.
        /// </summary>
        public string GetClockSrc()
        {
            if (Theme == ThemeEnum.dark)
            {
                switch (MeteoManager.MeteoAppSettings.CompassType)
                {
                    case 0:
                        return "./img/minutes_dark.png";
                    case 1:
                        return "./img/hours_dark.png";
                    default:
                        return "./img/degress_dark.png";
                }
            }

            switch (MeteoManager.MeteoAppSettings.CompassType)
            {
                case 0:
                    return "./img/minutes.png";
                case 1:
                    return "./img/hours.png";
                default:
                    return "./img/degress.png";
            }
        }

       

        /// <summary>
        /// Assigning the value already held (compared with ==) raises nothing. Null raises
        /// OnMeteoList, and any other value raises OnSelectMeteo with that value.
        /// </summary>
        public MeteoInfo SelectedMeteo
        {

            get { return _selectedMeteo; }
            set
            {
                if (_selectedMeteo == value) return;

                _selectedMeteo = value;

                if (value == null)
                {
                    OnMeteoList?.Invoke();
                }
                else
                    OnSelectMeteo?.Invoke(value);
            }
        }

       

        /// <summary>
        /// Only ChangeTheme sets this, so if the saved theme name does not parse it keeps
        /// ThemeEnum's default value.
        /// </summary>
        public ThemeEnum Theme { get; private set; }

        public void Dispose()
        {
            _bluetoothManager.OnStateChanged -= BluetoothManager_OnStateChanged;
            _bluetoothManager?.Dispose();
        }


        public event Action<MeteoInfo> OnSelectMeteo;

        public event Action OnMeteoList;

        public event Action OnMeteoSettingsChange;

        /// <summary>
        /// Lets any caller broadcast a settings change; nothing is raised when there are no
        /// subscribers.
        /// </summary>
        public void MeteoSettingsChange()
        {
           
            OnMeteoSettingsChange?.Invoke();
        }


        /// <summary>
        /// Theme is updated in memory first, then AppPreferencesService colours the system bars.
        /// </summary>
        public async void ChangeTheme(ThemeEnum theme)
        {

            Theme = theme;
            new AppPreferencesService().ChangeTheme(theme);
        }

        private async Task InitInternetMeteoDebugAsync()
        {
            var internetMeteoService = new InternetMeteoService();
            await internetMeteoService.GetInternetMeteoInfo(default(CancellationToken));
        }


        private void BluetoothManager_OnStateChanged(BluetoothStateChangedEventArgs e)
        {
            var state = e.BluetoothConnectionState;
        }
    }
}
