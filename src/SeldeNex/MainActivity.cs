/*
 * Android entry activity that starts the MAUI app with a splash theme. It tints the status bar and
 * navigation bar light grey, then lets the base class build the MAUI window. It also keeps the
 * display awake while the app runs.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Microsoft.Maui.Devices;
using Java.Lang;

namespace SeldeNex
{
    /// <summary>
    /// Listed configuration changes, such as rotation, screen size, density and UI mode, are
    /// handled in place instead of recreating the activity.
    /// </summary>
    [Activity(Theme = "@style/Maui.SplashTheme", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]
    public class MainActivity : MauiAppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            // The bar colours are set before base.OnCreate, and Window may still be null here, so
            // both calls are null-conditional.
            Window?.SetStatusBarColor(global::Android.Graphics.Color.ParseColor("#ECECEC"));
            Window?.SetNavigationBarColor(global::Android.Graphics.Color.ParseColor("#ECECEC"));
            base.OnCreate(savedInstanceState);

            // Keeps the screen from dimming or locking while this activity is active.
            DeviceDisplay.KeepScreenOn = true;
        }

        /// <summary>
        /// Only forwards permission results to the base implementation.
        /// </summary>
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] global::Android.Content.PM.Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }
    }
}
