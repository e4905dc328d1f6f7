// Stand-in for the Android API (Mono.Android and AndroidX): only the types and members that
// SeldeNex and MauiAppUpdater call, acting as an Android 11 phone would, on plain net10.0.
// What would reach the system (an activity started, a permission asked) is printed instead.

namespace Java.Lang
{
    public class Object : Android.Runtime.IJavaObject
    {
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path) => AbsolutePath = System.IO.Path.GetFullPath(path);

        public string AbsolutePath { get; }

        public string Name => System.IO.Path.GetFileName(AbsolutePath);
    }
}

namespace Android.Runtime
{
    public interface IJavaObject
    {
    }

    public enum JniHandleOwnership
    {
        DoNotTransfer = 0,
        TransferLocalRef = 1,
        TransferGlobalRef = 2,
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }

    public static class Extensions
    {
        public static TResult JavaCast<TResult>(this IJavaObject? instance) where TResult : class, IJavaObject
            => instance as TResult ?? throw new InvalidCastException($"{instance?.GetType().Name} is not {typeof(TResult).Name}");
    }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
            public const string Bluetooth = "android.permission.BLUETOOTH";
            public const string BluetoothConnect = "android.permission.BLUETOOTH_CONNECT";
            public const string BluetoothScan = "android.permission.BLUETOOTH_SCAN";
        }
    }
}

namespace Android.Graphics
{
    public readonly struct Color
    {
        public Color(int argb) => ToArgb = argb;

        public int ToArgb { get; }

        /// <summary>"#RRGGBB" or "#AARRGGBB", as Android's Color.parseColor takes them.</summary>
        public static Color ParseColor(string colorString)
        {
            var hex = colorString.TrimStart('#');
            // Only hex strings are read: Android's Color.parseColor also takes colour names such
            // as "red", which here make Convert.ToUInt32 throw FormatException instead of
            // Android's IllegalArgumentException. Six digits get full alpha, so "#336699" becomes
            // 0xFF336699.
            var value = Convert.ToUInt32(hex, 16);
            return new Color((int)(hex.Length == 6 ? 0xFF000000 | value : value));
        }

        public override string ToString() => $"#{(uint)ToArgb:X8}";
    }
}

namespace Android.OS
{
    public class Bundle
    {
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        private readonly string _uri;

        private Uri(string uri) => _uri = uri;

        public static Uri Parse(string uriString) => new(uriString);

        public override string ToString() => _uri;
    }
}

namespace Android.Views
{
    public enum SurfaceOrientation
    {
        Rotation0 = 0,
        Rotation90 = 1,
        Rotation180 = 2,
        Rotation270 = 3,
    }

    public class Display
    {
        /// <summary>
        /// Settable and never changed by the stub, so it stays Rotation0 unless code sets it; on
        /// Android the rotation is read-only and follows the device.
        /// </summary>
        public SurfaceOrientation Rotation { get; set; }
    }

    public interface IWindowManager : Android.Runtime.IJavaObject
    {
        Display DefaultDisplay { get; }
    }

    internal sealed class WindowManager : Java.Lang.Object, IWindowManager
    {
        public Display DefaultDisplay { get; } = new();
    }

    public class Window
    {
        public Android.Graphics.Color StatusBarColor { get; private set; }

        public Android.Graphics.Color NavigationBarColor { get; private set; }

        public void SetStatusBarColor(Android.Graphics.Color color) => StatusBarColor = color;

        public void SetNavigationBarColor(Android.Graphics.Color color) => NavigationBarColor = color;
    }
}

namespace Android.Locations
{
    public class LocationManager : Java.Lang.Object
    {
        /// <summary>
        /// Settable and true from the start; on Android it is read-only and reflects the device's
        /// location switch.
        /// </summary>
        public bool IsLocationEnabled { get; set; } = true;
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionLocationSourceSettings = "android.settings.LOCATION_SOURCE_SETTINGS";
        public const string ActionManageUnknownAppSources = "android.settings.MANAGE_UNKNOWN_APP_SOURCES";
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenLayout = 0x100,
        UiMode = 0x200,
        ScreenSize = 0x400,
        SmallestScreenSize = 0x800,
        Density = 0x1000,
    }

    public enum Permission
    {
        Denied = -1,
        Granted = 0,
    }

    public enum ScreenOrientation
    {
        Unspecified = -1,
        Landscape = 0,
        Portrait = 1,
    }

    public class PackageManager
    {
        /// <summary>
        /// Whether this app may ask to install packages ("install unknown apps"); the setting
        /// SELDENEX_CAN_INSTALL_PACKAGES=false makes the stand-in phone refuse it.
        /// </summary>
        public bool CanRequestPackageInstalls()
            => !string.Equals(Environment.GetEnvironmentVariable("SELDENEX_CAN_INSTALL_PACKAGES"), "false", StringComparison.OrdinalIgnoreCase);
    }
}

namespace Android.Content
{
    [Flags]
    public enum ActivityFlags
    {
        GrantReadUriPermission = 0x1,
        NewTask = 0x10000000,
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string CategoryDefault = "android.intent.category.DEFAULT";

        private readonly List<string> _categories = [];

        public Intent(string action) => Action = action;

        public Intent(string action, Android.Net.Uri uri) : this(action) => Data = uri;

        public string Action { get; }

        public Android.Net.Uri? Data { get; private set; }

        public string? Type { get; private set; }

        public ActivityFlags Flags { get; private set; }

        public Intent AddCategory(string category)
        {
            _categories.Add(category);
            return this;
        }

        public Intent SetFlags(ActivityFlags flags)
        {
            Flags = flags;
            return this;
        }

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        public Intent SetDataAndType(Android.Net.Uri data, string type)
        {
            Data = data;
            Type = type;
            return this;
        }

        public override string ToString()
            => $"Intent {{ act={Action}" + (_categories.Count > 0 ? $" cat=[{string.Join(",", _categories)}]" : "")
               + (Data != null ? $" dat={Data}" : "") + (Type != null ? $" typ={Type}" : "") + $" flg=0x{(int)Flags:x} }}";
    }

    public class Context : Java.Lang.Object
    {
        public const string LocationService = "location";
        public const string WindowService = "window";

        private static readonly Android.Locations.LocationManager Location = new();
        private static readonly Android.Views.WindowManager Windows = new();

        /// <summary>The intents this stand-in phone was asked to start, newest last.</summary>
        public static List<Intent> StartedIntents { get; } = [];

        public virtual string PackageName => Android.App.Application.Context.PackageName;

        public PM.PackageManager PackageManager { get; } = new();

        public Java.Lang.Object? GetSystemService(string name) => name switch
        {
            LocationService => Location,
            WindowService => Windows,
            _ => null,
        };

        /// <summary>
        /// Never throws, where Android throws ActivityNotFoundException when no activity handles
        /// the intent.
        /// </summary>
        public virtual void StartActivity(Intent intent)
        {
            lock (StartedIntents)
                StartedIntents.Add(intent);
            Console.WriteLine($"[android] startActivity {intent}");
        }
    }
}

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string? Theme { get; set; }

        public bool MainLauncher { get; set; }

        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
    }

    public class Application : Android.Content.Context
    {
        private static Application? _context;

        /// <summary>The running application's context, as Android.App.Application.Context.</summary>
        public static Android.Content.Context Context => _context ??= new Application();

        protected Application()
        {
            _context = this;
        }

        public override string PackageName => Microsoft.Maui.ApplicationModel.AppInfo.Current.PackageName;
    }

    public class Activity : Android.Content.Context
    {
        public Android.Views.Window? Window { get; } = new();

        public Android.Content.PM.ScreenOrientation RequestedOrientation { get; set; } = Android.Content.PM.ScreenOrientation.Unspecified;

        public override string PackageName => Application.Context.PackageName;

        protected virtual void OnCreate(Android.OS.Bundle? savedInstanceState)
        {
        }

        /// <summary>What Android does to create the activity: runs its OnCreate.</summary>
        public void PerformCreate(Android.OS.Bundle? savedInstanceState) => OnCreate(savedInstanceState);

        /// <summary>The stand-in phone grants what is asked and answers through the callback.</summary>
        public void RequestPermissions(string[] permissions, int requestCode)
        {
            // Grants every permission and calls OnRequestPermissionsResult before returning,
            // whereas Android shows a prompt and answers later.
            Console.WriteLine($"[android] requestPermissions {string.Join(", ", permissions)}");
            OnRequestPermissionsResult(requestCode, permissions, permissions.Select(_ => Android.Content.PM.Permission.Granted).ToArray());
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [Android.Runtime.GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
        }

        /// <summary>
        /// Only starts the intent: no result ever comes back, while Android later reports one to
        /// the activity with the same requestCode.
        /// </summary>
        public void StartActivityForResult(Android.Content.Intent intent, int requestCode) => StartActivity(intent);
    }
}

namespace AndroidX.Core.Content
{
    public class FileProvider
    {
        /// <summary>A content:// address for a file this app shares under the given authority.</summary>
        public static Android.Net.Uri GetUriForFile(Android.Content.Context context, string authority, Java.IO.File file)
            => Android.Net.Uri.Parse($"content://{authority}/cache/{Uri.EscapeDataString(file.Name)}");
    }
}

namespace _Microsoft.Android.Resource.Designer
{
    public partial class ResourceConstant
    {
    }
}
