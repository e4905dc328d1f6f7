/*
 * Talks to an update server through the injected HttpClient. It asks whether a newer build exists,
 * streams the package into the app cache directory and checks its hash, and passes permission and
 * install calls on to InstallPermissionBridge. CheckForUpdateAsync throws on bad input or a
 * non-success status. DownloadUpdateAsync reports most problems as a failure result instead. The
 * check URL is relative, so the HttpClient needs a BaseAddress; the download URL must be absolute.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Maui.Storage;

namespace MauiAppUpdater;

public sealed class AppUpdaterClient
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching when reading the
    /// server JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _httpClient;

    public AppUpdaterClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<UpdateCheckResponse> CheckForUpdateAsync(UpdateCheckRequest request, CancellationToken cancellationToken = default)
    {
        // Validation runs before the URL is built, so a missing AppId or Platform fails with
        // ArgumentException before any network call.
        ValidateCheckRequest(request);
        // The string values are escaped (AppId "my app" becomes "my%20app"); the version code is
        // an int and needs no escaping.
        var url = $"api/mobile-update/check?appId={Uri.EscapeDataString(request.AppId)}&currentVersionCode={request.CurrentVersionCode}&platform={Uri.EscapeDataString(request.Platform)}";
        using var response = await _httpClient.GetAsync(url, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check so the server's error text can go into the
        // exception message.
        var payload = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"Update check failed with status {(int)response.StatusCode}: {payload}", null, response.StatusCode);
        }

        // A body of JSON null deserializes to null and becomes InvalidOperationException;
        // malformed JSON throws JsonException instead.
        return JsonSerializer.Deserialize<UpdateCheckResponse>(payload, JsonOptions)
            ?? throw new InvalidOperationException("Server returned empty update payload.");
    }

    public async Task<UpdateInstallPreparationResult> DownloadUpdateAsync(
        UpdatePackageDescriptor packageDescriptor,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(packageDescriptor.ApkUrl))
        {
            return UpdateInstallPreparationResult.Fail("APK URL is empty.");
        }

        var downloadUri = Uri.TryCreate(packageDescriptor.ApkUrl, UriKind.Absolute, out var absolute) ? absolute : null;
        if (downloadUri == null)
        {
            return UpdateInstallPreparationResult.Fail("APK URL is invalid.");
        }

        // The timestamp name has one-second resolution, so two unnamed downloads in the same
        // second share a file.
        var fileName = string.IsNullOrWhiteSpace(packageDescriptor.FileName)
            ? $"update-{DateTime.UtcNow:yyyyMMddHHmmss}.apk"
            : packageDescriptor.FileName!;
        var cacheDirectory = Path.GetFullPath(FileSystem.CacheDirectory);
        // A name such as "../x.apk" or an absolute path resolves outside the cache directory, and
        // the prefix check below rejects it.
        var targetPath = Path.GetFullPath(Path.Combine(cacheDirectory, fileName));
        // The trailing separator stops a sibling such as "/cache2/x.apk" from passing a plain
        // "/cache" prefix test.
        var cacheDirectoryPrefix = Path.EndsInDirectorySeparator(cacheDirectory)
            ? cacheDirectory
            : cacheDirectory + Path.DirectorySeparatorChar;
        if (!targetPath.StartsWith(cacheDirectoryPrefix, StringComparison.Ordinal))
        {
            return UpdateInstallPreparationResult.Fail("APK file name is invalid.");
        }

        // Needed when the file name contains a subfolder, e.g. "a/b.apk".
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);

        // ResponseHeadersRead streams the body instead of buffering the whole APK in memory.
        using var response = await _httpClient.GetAsync(downloadUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return UpdateInstallPreparationResult.Fail($"APK download failed with status {(int)response.StatusCode}.");
        }

        var contentLength = response.Content.Headers.ContentLength;
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // File.Create truncates any existing file of the same name.
        await using var destination = File.Create(targetPath);
        var buffer = new byte[81920];
        long totalRead = 0;

        while (true)
        {
            var read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            totalRead += read;
            // With Content-Length 200000, the first 81920-byte chunk reports 0.4096. Without a
            // positive length, no intermediate progress is reported.
            if (contentLength.HasValue && contentLength.Value > 0)
            {
                progress?.Report((double)totalRead / contentLength.Value);
            }
        }

        // The final report of 1 is sent even when the length was unknown.
        progress?.Report(1);
        // The file must be closed before hashing reopens it for reading; the later dispose from
        // await using then has no further effect.
        await destination.DisposeAsync().ConfigureAwait(false);

        // Without an expected hash, the downloaded file is returned with no verification.
        if (!string.IsNullOrWhiteSpace(packageDescriptor.ApkSha256))
        {
            var actual = await ComputeSha256Async(targetPath, cancellationToken).ConfigureAwait(false);
            if (!string.Equals(actual, packageDescriptor.ApkSha256, StringComparison.OrdinalIgnoreCase))
            {
                // The mismatched file is deleted so it cannot be picked up later.
                File.Delete(targetPath);
                return UpdateInstallPreparationResult.Fail($"APK hash mismatch. Expected={packageDescriptor.ApkSha256}, Actual={actual}");
            }
        }

        return UpdateInstallPreparationResult.Success(targetPath);
    }

    public InstallPermissionState GetInstallPermissionState()
    {
        return InstallPermissionBridge.GetState();
    }

    public Task OpenInstallPermissionSettingsAsync()
    {
        return InstallPermissionBridge.OpenSettingsAsync();
    }

    public async Task<UpdateInstallLaunchResult> LaunchInstallAsync(string apkPath)
    {
        return await InstallPermissionBridge.LaunchInstallAsync(apkPath);
    }

    private static void ValidateCheckRequest(UpdateCheckRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.AppId))
        {
            throw new ArgumentException("AppId is required.", nameof(request));
        }

        if (request.CurrentVersionCode < 0)
        {
            throw new ArgumentException("CurrentVersionCode cannot be negative.", nameof(request));
        }

        if (string.IsNullOrWhiteSpace(request.Platform))
        {
            throw new ArgumentException("Platform is required.", nameof(request));
        }
    }

    private static async Task<string> ComputeSha256Async(string filePath, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(filePath);
        using var sha = SHA256.Create();
        var hash = await sha.ComputeHashAsync(stream, cancellationToken).ConfigureAwait(false);
        // This produces uppercase hex; the comparison above ignores case, so a lowercase expected
        // hash still matches.
        return Convert.ToHexString(hash);
    }
}
