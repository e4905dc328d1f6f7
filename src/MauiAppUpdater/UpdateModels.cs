/*
 * Data shapes for an update flow. They cover the client options and check request sent to the
 * update server, its check response, the package to fetch, and the results of preparing and
 * launching an install. They also hold the permission state and the stage, error code and snapshot
 * that a flow reports through its state-changed event. MauiAppUpdaterFactory builds an
 * AppUpdaterFlow on an AppUpdaterClient whose HttpClient is rooted at BaseUrl.
 */
namespace MauiAppUpdater;

public sealed class AppUpdaterClientOptions
{
    public string BaseUrl { get; set; } = string.Empty;
}

public sealed class UpdateCheckRequest
{
    public string AppId { get; set; } = string.Empty;
    public int CurrentVersionCode { get; set; }
    public string Platform { get; set; } = string.Empty;
}

/// <summary>
/// The update server's answer to a check, in web casing: appId, hasUpdate, latestVersionCode,
/// isMandatory, releaseNotes, apkUrl, apkSha256.
/// </summary>
public sealed class UpdateCheckResponse
{
    public string? AppId { get; set; }
    public bool HasUpdate { get; set; }
    public int LatestVersionCode { get; set; }
    public bool IsMandatory { get; set; }
    public string? ReleaseNotes { get; set; }
    public string? ApkUrl { get; set; }
    public string? ApkSha256 { get; set; }
}

public sealed class UpdatePackageDescriptor
{
    public string ApkUrl { get; set; } = string.Empty;
    public string? ApkSha256 { get; set; }
    public string? FileName { get; set; }
}

public sealed class UpdateInstallPreparationResult
{
    /// <summary>
    /// The setters are private init, so Success and Fail are the only ways to build this result.
    /// Fail leaves IsSuccess false and ApkPath null.
    /// </summary>
    public bool IsSuccess { get; private init; }
    public string? ApkPath { get; private init; }
    public string? ErrorMessage { get; private init; }

    public static UpdateInstallPreparationResult Success(string apkPath) => new() { IsSuccess = true, ApkPath = apkPath };

    public static UpdateInstallPreparationResult Fail(string errorMessage) => new() { ErrorMessage = errorMessage };
}

public sealed class UpdateInstallLaunchResult
{
    /// <summary>
    /// As with the preparation result, a Fail result carries only ErrorMessage, and IsSuccess stays
    /// false.
    /// </summary>
    public bool IsSuccess { get; private init; }
    public string? ErrorMessage { get; private init; }

    public static UpdateInstallLaunchResult Success() => new() { IsSuccess = true };

    public static UpdateInstallLaunchResult Fail(string errorMessage) => new() { ErrorMessage = errorMessage };
}

public sealed class InstallPermissionState
{
    public bool CanInstallPackages { get; set; }
    public string? Hint { get; set; }
}

public enum UpdateFlowStage
{
    Idle,
    Checking,
    NoUpdate,
    UpdateAvailable,
    PermissionRequired,
    ReadyToDownload,
    Downloading,
    ReadyToInstall,
    Installing,
    OpeningInstaller,
    InstallLaunched,
    Failed,
}

public enum UpdateErrorCode
{
    None,
    NoUpdate,
    Network,
    Validation,
    PermissionMissing,
    DownloadFailed,
    HashMismatch,
    InstallerFailed,
    Unknown,
}

public sealed class UpdateFlowState
{
    public UpdateFlowStage Stage { get; set; }
    public string? Message { get; set; }
    public UpdateErrorCode ErrorCode { get; set; }
    public UpdateCheckRequest? Request { get; set; }
    public UpdateCheckResponse? CheckResponse { get; set; }
    public InstallPermissionState? PermissionState { get; set; }
    public string? ApkPath { get; set; }
    public double? Progress { get; set; }
    /// <summary>
    /// IsError is derived from Stage alone. Setting ErrorCode without moving Stage to Failed does
    /// not make the state an error.
    /// </summary>
    public bool IsError => Stage == UpdateFlowStage.Failed;
}

public sealed class UpdateFlowStateChangedEventArgs(UpdateFlowState state) : EventArgs
{
    public UpdateFlowState State { get; } = state;
}

public static class MauiAppUpdaterFactory
{
    /// <summary>
    /// new Uri throws UriFormatException when BaseUrl is left at its empty default, so the options
    /// must carry an absolute URL. Each call creates a new HttpClient.
    /// </summary>
    public static AppUpdaterFlow CreateFlow(AppUpdaterClientOptions options)
        => new(new AppUpdaterClient(new HttpClient { BaseAddress = new Uri(options.BaseUrl) }));
}
