/*
 * Drives the update process through a series of stages on top of AppUpdaterClient. Between calls
 * it keeps the last request, the last check response, and the path and version code of the last
 * successful download. CheckAsync must run first, because DownloadAsync, InstallAsync and
 * RefreshPermissionAsync rely on the check it stores. Every outcome goes through Publish, which
 * replaces CurrentState, raises StateChanged and hands the same object back to the caller.
 * Client-reported failures and most exceptions during check and download become Failed states.
 * Cancellation exceptions propagate.
 */
namespace MauiAppUpdater;

public sealed class AppUpdaterFlow
{
    private readonly AppUpdaterClient _client;
    /// <summary>
    /// Kept so later stages and Fail can attach the request that started the flow.
    /// </summary>
    private UpdateCheckRequest? _lastRequest;
    private UpdateCheckResponse? _lastCheck;
    private string? _cachedApkPath;
    /// <summary>
    /// Version code of the APK at _cachedApkPath. It stays 0 until a download succeeds, and the
    /// null path then prevents any cache match.
    /// </summary>
    private int _cachedVersionCode;

    public AppUpdaterFlow(AppUpdaterClient client)
    {
        _client = client;
        // The initial state is set directly, without raising StateChanged, because no handler can
        // be attached yet.
        CurrentState = new UpdateFlowState
        {
            Stage = UpdateFlowStage.Idle,
            Message = "Ожидание проверки обновления."
        };
    }

    public UpdateFlowState CurrentState { get; private set; }

    public event EventHandler<UpdateFlowStateChangedEventArgs>? StateChanged;

    public async Task<UpdateFlowState> CheckAsync(UpdateCheckRequest request, CancellationToken cancellationToken = default)
    {
        // Stored before the network call so a failure state can still report the request.
        _lastRequest = request;
        Publish(new UpdateFlowState
        {
            Stage = UpdateFlowStage.Checking,
            Message = "Проверяем наличие обновления...",
            Request = request
        });

        UpdateCheckResponse check;
        try
        {
            check = await _client.CheckForUpdateAsync(request, cancellationToken);
        }
        catch (HttpRequestException ex)
        {
            // Non-success HTTP statuses from CheckForUpdateAsync also arrive here and are classed
            // as Network.
            return Fail("Ошибка сети при проверке обновления.", UpdateErrorCode.Network, ex, request);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter lets exceptions raised after cancellation propagate. Any other error,
            // including validation ArgumentException and JSON errors, is classed as Unknown.
            return Fail("Ошибка проверки обновления.", UpdateErrorCode.Unknown, ex, request);
        }

        // Stored even when there is no update; later steps check HasUpdate before acting on it.
        _lastCheck = check;
        if (!check.HasUpdate)
        {
            return Publish(new UpdateFlowState
            {
                Stage = UpdateFlowStage.NoUpdate,
                Message = "Новых версий нет.",
                ErrorCode = UpdateErrorCode.NoUpdate,
                Request = request,
                CheckResponse = check
            });
        }

        // Permission is checked before the cache, so an already downloaded APK still yields
        // PermissionRequired while permission is missing.
        var permission = _client.GetInstallPermissionState();
        if (!permission.CanInstallPackages)
        {
            return Publish(new UpdateFlowState
            {
                Stage = UpdateFlowStage.PermissionRequired,
                Message = permission.Hint ?? "Требуется разрешение на установку из этого источника.",
                ErrorCode = UpdateErrorCode.PermissionMissing,
                Request = request,
                CheckResponse = check,
                PermissionState = permission
            });
        }

        // A cached file counts only for the same LatestVersionCode; if the server reports a newer
        // version, the old file is ignored.
        if (TryGetCachedApk(check.LatestVersionCode, out var cachedApk))
        {
            return Publish(new UpdateFlowState
            {
                Stage = UpdateFlowStage.ReadyToInstall,
                Message = "Обновление уже скачано и готово к установке.",
                Request = request,
                CheckResponse = check,
                PermissionState = permission,
                ApkPath = cachedApk
            });
        }

        return Publish(new UpdateFlowState
        {
            Stage = UpdateFlowStage.ReadyToDownload,
            Message = "Обновление найдено. Можно начинать загрузку.",
            Request = request,
            CheckResponse = check,
            PermissionState = permission
        });
    }

    public async Task<UpdateFlowState> RefreshPermissionAsync()
    {
        var permission = _client.GetInstallPermissionState();
        // Without a check that found an update, there is nothing to resume, so the flow returns to
        // Idle.
        if (_lastCheck == null || !_lastCheck.HasUpdate)
        {
            return Publish(new UpdateFlowState
            {
                Stage = UpdateFlowStage.Idle,
                Message = "Нет активного сценария обновления.",
                PermissionState = permission
            });
        }

        if (!permission.CanInstallPackages)
        {
            return Publish(new UpdateFlowState
            {
                Stage = UpdateFlowStage.PermissionRequired,
                Message = permission.Hint ?? "Требуется разрешение на установку.",
                ErrorCode = UpdateErrorCode.PermissionMissing,
                Request = _lastRequest,
                CheckResponse = _lastCheck,
                PermissionState = permission
            });
        }

        if (TryGetCachedApk(_lastCheck.LatestVersionCode, out var apkPath))
        {
            return Publish(new UpdateFlowState
            {
                Stage = UpdateFlowStage.ReadyToInstall,
                Message = "Разрешение выдано. Скачанный APK готов к установке.",
                Request = _lastRequest,
                CheckResponse = _lastCheck,
                PermissionState = permission,
                ApkPath = apkPath
            });
        }

        return Publish(new UpdateFlowState
        {
            Stage = UpdateFlowStage.ReadyToDownload,
            Message = "Разрешение выдано. Можно скачивать обновление.",
            Request = _lastRequest,
            CheckResponse = _lastCheck,
            PermissionState = permission
        });
    }

    /// <summary>
    /// The stage stays PermissionRequired after the settings screen opens. It moves on only when
    /// RefreshPermissionAsync, CheckAsync or DownloadAsync re-reads the permission.
    /// </summary>
    public async Task<UpdateFlowState> OpenInstallPermissionSettingsAsync()
    {
        await _client.OpenInstallPermissionSettingsAsync();
        return Publish(new UpdateFlowState
        {
            Stage = UpdateFlowStage.PermissionRequired,
            Message = "Открыт системный экран разрешения установки.",
            ErrorCode = UpdateErrorCode.PermissionMissing,
            Request = _lastRequest,
            CheckResponse = _lastCheck,
            PermissionState = _client.GetInstallPermissionState()
        });
    }

    public async Task<UpdateFlowState> DownloadAsync(CancellationToken cancellationToken = default)
    {
        if (_lastCheck == null || !_lastCheck.HasUpdate)
        {
            return Fail("Сначала выполните проверку обновления.", UpdateErrorCode.Validation);
        }

        var permission = _client.GetInstallPermissionState();
        if (!permission.CanInstallPackages)
        {
            return Publish(new UpdateFlowState
            {
                Stage = UpdateFlowStage.PermissionRequired,
                Message = permission.Hint ?? "Требуется разрешение на установку.",
                ErrorCode = UpdateErrorCode.PermissionMissing,
                Request = _lastRequest,
                CheckResponse = _lastCheck,
                PermissionState = permission
            });
        }

        if (TryGetCachedApk(_lastCheck.LatestVersionCode, out var cached))
        {
            return Publish(new UpdateFlowState
            {
                Stage = UpdateFlowStage.ReadyToInstall,
                Message = "APK уже скачан, повторная загрузка не требуется.",
                Request = _lastRequest,
                CheckResponse = _lastCheck,
                PermissionState = permission,
                ApkPath = cached
            });
        }

        // Published before the first chunk so listeners see Downloading at progress 0.
        Publish(new UpdateFlowState
        {
            Stage = UpdateFlowStage.Downloading,
            Message = "Скачиваем обновление...",
            Progress = 0,
            Request = _lastRequest,
            CheckResponse = _lastCheck,
            PermissionState = permission
        });

        // A missing ApkUrl becomes empty, which DownloadUpdateAsync returns as a failure result.
        // AppId "demo" with version 42 gives "demo-42.apk", so re-downloading the same version
        // reuses that name.
        var descriptor = new UpdatePackageDescriptor
        {
            ApkUrl = _lastCheck.ApkUrl ?? string.Empty,
            ApkSha256 = _lastCheck.ApkSha256,
            FileName = $"{_lastCheck.AppId}-{_lastCheck.LatestVersionCode}.apk"
        };

        // Each report publishes a new Downloading state. Progress<double> invokes this callback on
        // the context captured when it was constructed.
        var progress = new Progress<double>(value =>
        {
            Publish(new UpdateFlowState
            {
                Stage = UpdateFlowStage.Downloading,
                Message = "Скачиваем обновление...",
                Progress = value,
                Request = _lastRequest,
                CheckResponse = _lastCheck,
                PermissionState = permission
            });
        });

        UpdateInstallPreparationResult download;
        try
        {
            download = await _client.DownloadUpdateAsync(descriptor, progress, cancellationToken);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            return Fail("Не удалось скачать APK.", UpdateErrorCode.DownloadFailed, ex);
        }
        // A successful result without a path is also treated as a failed download.
        if (!download.IsSuccess || string.IsNullOrWhiteSpace(download.ApkPath))
        {
            var message = download.ErrorMessage ?? "Не удалось скачать APK.";
            // Hash mismatches are recognized only by the message text; the client's mismatch
            // message contains "hash".
            var code = message.Contains("hash", StringComparison.OrdinalIgnoreCase)
                ? UpdateErrorCode.HashMismatch
                : UpdateErrorCode.DownloadFailed;
            return Fail(message, code);
        }

        // The cache is recorded only after a successful download; path and version together form
        // the key that TryGetCachedApk checks.
        _cachedApkPath = download.ApkPath;
        _cachedVersionCode = _lastCheck.LatestVersionCode;
        return Publish(new UpdateFlowState
        {
            Stage = UpdateFlowStage.ReadyToInstall,
            Message = "APK скачан и готов к установке.",
            Request = _lastRequest,
            CheckResponse = _lastCheck,
            PermissionState = permission,
            ApkPath = download.ApkPath
        });
    }

    public async Task<UpdateFlowState> InstallAsync()
    {
        if (_lastCheck == null || !_lastCheck.HasUpdate)
        {
            return Fail("Сначала выполните проверку обновления.", UpdateErrorCode.Validation);
        }

        // Installing needs a cached file for the current latest version; if the file was deleted
        // since download, this fails with Validation.
        if (!TryGetCachedApk(_lastCheck.LatestVersionCode, out var apkPath))
        {
            return Fail("APK не найден. Сначала скачайте обновление.", UpdateErrorCode.Validation);
        }

        Publish(new UpdateFlowState
        {
            Stage = UpdateFlowStage.Installing,
            Message = "Запускаем установщик...",
            Request = _lastRequest,
            CheckResponse = _lastCheck,
            PermissionState = _client.GetInstallPermissionState(),
            ApkPath = apkPath
        });

        // Exceptions from LaunchInstallAsync are not caught here and reach the caller.
        var launch = await _client.LaunchInstallAsync(apkPath);
        if (!launch.IsSuccess)
        {
            return Fail(launch.ErrorMessage ?? "Не удалось запустить установщик.", UpdateErrorCode.InstallerFailed, apkPath: apkPath);
        }

        return Publish(new UpdateFlowState
        {
            Stage = UpdateFlowStage.InstallLaunched,
            Message = "Системный установщик запущен.",
            Request = _lastRequest,
            CheckResponse = _lastCheck,
            PermissionState = _client.GetInstallPermissionState(),
            ApkPath = apkPath
        });
    }

    public async Task<UpdateFlowState> DownloadAndInstallAsync(CancellationToken cancellationToken = default)
    {
        var download = await DownloadAsync(cancellationToken);
        // PermissionRequired and Failed both stop here without trying to install.
        if (download.IsError || download.Stage != UpdateFlowStage.ReadyToInstall)
        {
            return download;
        }

        return await InstallAsync();
    }

    /// <summary>
    /// Three checks, in order: the version matches, a path exists, and the file is still on disk.
    /// Any miss returns false with an empty path.
    /// </summary>
    private bool TryGetCachedApk(int expectedVersionCode, out string apkPath)
    {
        apkPath = string.Empty;
        if (expectedVersionCode != _cachedVersionCode)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(_cachedApkPath))
        {
            return false;
        }

        if (!File.Exists(_cachedApkPath))
        {
            return false;
        }

        apkPath = _cachedApkPath;
        return true;
    }

    private UpdateFlowState Fail(
        string message,
        UpdateErrorCode errorCode,
        Exception? exception = null,
        UpdateCheckRequest? request = null,
        string? apkPath = null)
    {
        // With an exception, its text is appended, e.g. "Не удалось скачать APK." followed by the
        // exception message. The request falls back to the stored one.
        return Publish(new UpdateFlowState
        {
            Stage = UpdateFlowStage.Failed,
            Message = exception is null ? message : $"{message} {exception.Message}",
            ErrorCode = errorCode,
            Request = request ?? _lastRequest,
            CheckResponse = _lastCheck,
            PermissionState = _client.GetInstallPermissionState(),
            ApkPath = apkPath
        });
    }

    /// <summary>
    /// Handlers run synchronously before the state is returned, so an exception thrown by a handler
    /// reaches the caller of the public method.
    /// </summary>
    private UpdateFlowState Publish(UpdateFlowState state)
    {
        CurrentState = state;
        StateChanged?.Invoke(this, new UpdateFlowStateChangedEventArgs(state));
        return state;
    }
}
