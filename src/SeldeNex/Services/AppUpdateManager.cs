/*
 * Checks for, downloads and launches installation of Android app updates. IsNeedUpdate fetches and
 * deserializes an update description, and GetVersionCode gives the installed build as an integer.
 * DownloadApkAsync streams the package into the cache directory while reporting percent progress,
 * and InstallApk hands the saved file to the Android package installer.
 */
using SeldeNex.Models;
using SeldeNex.Services.PartialMethods;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using System.Net.Http;

namespace SeldeNex.Services;

public class AppUpdateManager
{
    /// <summary>
    /// Returns null off Android, on a non-success status, or on any exception, so null covers both
    /// "no update" and a failed check.
    /// </summary>
    public async Task<AppUpdateModel?> IsNeedUpdate(string url)
    {
        try
        {
            if (!OperatingSystem.IsAndroid())
            {
                return null;
            }

            using HttpClient httpClient = new HttpClient();
            var response = await httpClient.GetAsync(url).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<AppUpdateModel>(content);
            }
            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }
    /// <summary>
    /// On Windows the build string is replaced by GlobalParams.VersionNum. A value that is not a
    /// plain integer, such as "1.2", yields 0.
    /// </summary>
    public static int GetVersionCode()
    {
        string? buildId = AppInfo.Current.BuildString;
        //desktop
        if (OperatingSystem.IsWindows())
        {
            buildId = GlobalParams.VersionNum;
        }

        if (int.TryParse(buildId, out var ret))
        {
            return ret;
        }
        return 0;
    }


    /// <summary>
    /// Reading only the headers first lets the body stream in 8 KB chunks instead of being buffered
    /// whole. Any failure, including a non-success status thrown by EnsureSuccessStatusCode, is
    /// caught and yields null.
    /// </summary>
    public async Task<string> DownloadApkAsync(string apkUrl, IProgress<double> progress)
    {
        try
        {
            using (var httpClient = new HttpClient())
            {
                // Скачиваем файл обновления
                HttpResponseMessage response = await httpClient.GetAsync(apkUrl, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();

                // Получаем общий размер файла
                var totalBytes = response.Content.Headers.ContentLength ?? -1L;

                // Формируем путь к файлу для сохранения APK
                var folder = FileSystem.CacheDirectory;
                // The file name is fixed, and FileMode.Create below truncates any earlier download
                // at this path.
                var apkFilePath = Path.Combine(folder, "meteo.apk");

                // Чтение содержимого и запись в файл
                await using var contentStream = await response.Content.ReadAsStreamAsync();
                await using var fileStream = new FileStream(apkFilePath, FileMode.Create, FileAccess.Write);

                var totalRead = 0L;
                var buffer = new byte[8192];
                var isMoreToRead = true;

                do
                {
                    var read = await contentStream.ReadAsync(buffer, 0, buffer.Length);
                    if (read == 0)
                    {
                        isMoreToRead = false;
                    }
                    else
                    {
                        await fileStream.WriteAsync(buffer, 0, read);

                        totalRead += read;

                        // Если размер файла известен, обновляем прогресс
                        if (totalBytes > 0)
                        {
                            // For example, with a 1,000,000-byte body the first 8192-byte read
                            // reports 0.8192. A missing Content-Length leaves totalBytes at -1, so
                            // no progress is reported.
                            var percentRead = ((double)totalRead / totalBytes) * 100;
                            progress.Report(percentRead);
                        }
                    }
                } while (isMoreToRead);
                return apkFilePath;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error downloading APK: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// The FileProvider authority is the package name plus ".fileprovider", so it has to match the
    /// provider declared for the app. GrantReadUriPermission lets the installer read the content
    /// URI, and NewTask is required because the activity is started from the application context.
    /// </summary>
    public void InstallApk(string apkFilePath)
    {
        var context = Platform.AppContext;
        Java.IO.File file = new Java.IO.File(apkFilePath);
        Android.Net.Uri apkUri = AndroidX.Core.Content.FileProvider.GetUriForFile(context, context.PackageName + ".fileprovider", file);

        var intent = new Android.Content.Intent(Android.Content.Intent.ActionView);
        intent.SetDataAndType(apkUri, "application/vnd.android.package-archive");
        intent.AddFlags(Android.Content.ActivityFlags.GrantReadUriPermission | Android.Content.ActivityFlags.NewTask);
        context.StartActivity(intent);
    }
}
