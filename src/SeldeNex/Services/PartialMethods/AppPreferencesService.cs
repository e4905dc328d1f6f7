/*
 * Using MAUI Preferences and Android APIs, stores known devices and the last used device as JSON
 * and reads the stored meteo settings string. It also tints the system bars for a theme, ends the
 * process, and checks whether location services are on.
 */
using SeldeNex.Data;
using SeldeNex.Enums;
using Newtonsoft.Json;
using static Android.Provider.Settings;

namespace SeldeNex.Services.PartialMethods;

public class AppPreferencesService
{
    public const string MeteoSettingsKey = "meteo_settings";
    private const string DevicesKey = "local_devices";
    private const string LastDeviceKey = "last_device";

    public static void Init(object window)
    {
    }

    /// <summary>
    /// A missing key yields an empty JSON array, so a fresh install returns an empty list.
    /// </summary>
    public ICollection<DeviceEntity> GetLocalDevices()
    {
        return JsonConvert.DeserializeObject<List<DeviceEntity>>(Preferences.Get(DevicesKey, "[]")) ?? [];
    }

    /// <summary>
    /// Adds the device to the saved ones (replacing one with its address) and remembers it as the
    /// last one.
    /// </summary>
    public void SaveLastDevice(DeviceEntity device)
    {
        // The list is rebuilt without any entry that has the same Address, and the device is
        // appended last, so saving a known device again moves it to the end.
        var devices = GetLocalDevices().Where(d => d.Address != device.Address).Append(device).ToList();
        Preferences.Set(DevicesKey, JsonConvert.SerializeObject(devices));
        Preferences.Set(LastDeviceKey, JsonConvert.SerializeObject(device));
    }

    public DeviceEntity GetLastDevice()
    {
        // Falls back to a new DeviceEntity when deserialization yields null, so callers never
        // receive null.
        return JsonConvert.DeserializeObject<DeviceEntity>(Preferences.Get(LastDeviceKey, "")) ?? new DeviceEntity();
    }

    public void ClearAllDevice()
    {
        Preferences.Remove(DevicesKey);
        Preferences.Remove(LastDeviceKey);
    }

    public string GetMeteoSettings()
    {
        return Preferences.Get(MeteoSettingsKey, "");
    }

    /// <summary>
    /// Only the dark theme uses the first colour, and every other value uses the second. With no
    /// current activity the null-conditional calls do nothing.
    /// </summary>
    public void ChangeTheme(ThemeEnum theme)
    {
        var activity = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
        var window = activity?.Window;

        if (theme == ThemeEnum.dark)
        {
            window?.SetStatusBarColor(Android.Graphics.Color.ParseColor("#1C1B1F"));
            window?.SetNavigationBarColor(Android.Graphics.Color.ParseColor("#1C1B1F"));

        }
        else
        {
            window?.SetStatusBarColor(Android.Graphics.Color.ParseColor("#ECECEC"));
            window?.SetNavigationBarColor(Android.Graphics.Color.ParseColor("#ECECEC"));
        }
    }

    public void CloseApplication()
    {
        Environment.Exit(0);
    }

    /// <summary>
    /// Before Android 12 it returns true without checking. On later versions, a missing
    /// LocationManager or enabled location gives true. Disabled location shows a prompt, which
    /// opens the location settings screen on the confirming answer, but the method returns false
    /// either way. Exceptions also give false.
    /// </summary>
    public async Task<bool> CheckIsLocationEnabled()
    {
        try
        {
            if (Microsoft.Maui.Devices.DeviceInfo.Version.Major < 12)
            {
                return true;
            }
            var locationManager = (Android.Locations.LocationManager?)Android.App.Application.Context.GetSystemService(Android.Content.Context.LocationService);

            if (locationManager != null && !locationManager.IsLocationEnabled)
            {
                if (Microsoft.Maui.Controls.Application.Current != null && await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("Данные о местоположении", "Для работы приложения необходимо в настройках включить данные о местоположении. перейти к настройкам?", "Да", "Нет"))
                {
                    var intent = new Android.Content.Intent(ActionLocationSourceSettings);
                    intent.AddCategory(Android.Content.Intent.CategoryDefault);
                    intent.SetFlags(Android.Content.ActivityFlags.NewTask);
                    Microsoft.Maui.ApplicationModel.Platform.CurrentActivity.StartActivityForResult(intent, 0);
                }
            }
            else
            {
                return true;
            }
        }
        catch (Exception)
        {

        }
        return false;
    }
}
