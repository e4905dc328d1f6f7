/*
 * Wraps the Android calls an update install needs. GetState reports whether this app may request
 * package installs, with a hint when it may not. OpenSettingsAsync opens the system page where
 * that permission is granted for this package. LaunchInstallAsync hands a downloaded APK to the
 * system installer. All three work on the application context and return tasks that are already
 * complete.
 */
using Android.Content;
using Microsoft.Maui.ApplicationModel;

namespace MauiAppUpdater;

/// <summary>
/// Android's side of installing an update: the "install unknown apps" permission of this app and
/// the system installer.
/// </summary>
public static class InstallPermissionBridge
{
    public static InstallPermissionState GetState()
    {
        var canInstall = Platform.AppContext.PackageManager.CanRequestPackageInstalls();
        return new InstallPermissionState
        {
            CanInstallPackages = canInstall,
            Hint = canInstall ? null : "Разрешите установку приложений из этого источника в настройках."
        };
    }

    public static Task OpenSettingsAsync()
    {
        var context = Platform.AppContext;
        var intent = new Intent(Android.Provider.Settings.ActionManageUnknownAppSources, Android.Net.Uri.Parse("package:" + context.PackageName));
        intent.AddFlags(ActivityFlags.NewTask);
        context.StartActivity(intent);
        return Task.CompletedTask;
    }

    public static Task<UpdateInstallLaunchResult> LaunchInstallAsync(string apkPath)
    {
        try
        {
            var context = Platform.AppContext;
            // The file is exposed through a content URI from the FileProvider whose authority is
            // the package name plus ".fileprovider". GetUriForFile throws when the path is outside
            // that provider's roots, and the catch below turns this into a Fail result.
            var apkUri = AndroidX.Core.Content.FileProvider.GetUriForFile(context, context.PackageName + ".fileprovider", new Java.IO.File(apkPath));
            var intent = new Intent(Intent.ActionView);
            intent.SetDataAndType(apkUri, "application/vnd.android.package-archive");
            // NewTask is required because the activity is started from the application context
            // rather than from an activity. GrantReadUriPermission lets the installer read the
            // content URI.
            intent.AddFlags(ActivityFlags.GrantReadUriPermission | ActivityFlags.NewTask);
            context.StartActivity(intent);
            return Task.FromResult(UpdateInstallLaunchResult.Success());
        }
        catch (Exception ex)
        {
            return Task.FromResult(UpdateInstallLaunchResult.Fail(ex.Message));
        }
    }
}
