/*
 * Runs an update check when the app starts and shows the result as a Blazor page built by hand in
 * BuildRenderTree. On first load it reads the installed version code, creates one update flow and
 * subscribes to its StateChanged event and to the window's Resumed event. It then asks the server
 * whether a newer build exists. Each state the flow reports replaces _state and triggers a redraw,
 * so the page shows a spinner, a failure, or the update card with progress and buttons. The page
 * navigates to "/" when there is no internet, when no update is found, or when the user dismisses
 * the page.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MauiAppUpdater;

namespace SeldeNex.Pages;

/// <summary>
/// The page is reached at this route and leaves only through GoToMainAsync, which always navigates
/// to the root path.
/// </summary>
[Route("/startup-update")]
public class StartupUpdatePage : ComponentBase, IDisposable
{
    /// <summary>
    /// This is the fallback server address, used when SELDENEX_UPDATE_SERVER is unset or set to an
    /// empty string, since the pattern needs Length &gt; 0.
    /// </summary>
    private const string ServerBaseUrl = "https://app.updates.example/";

    /// <summary>
    /// The update server: ServerBaseUrl, unless the setting SELDENEX_UPDATE_SERVER names another.
    /// </summary>
    public static string UpdateServerBaseUrl
        => Environment.GetEnvironmentVariable("SELDENEX_UPDATE_SERVER") is { Length: > 0 } url ? url : ServerBaseUrl;

    /// <summary>
    /// Holds the latest snapshot reported by the flow. It starts as an empty default, and
    /// RunCheckAsync replaces it with a Failed state if CheckAsync throws. Every rendering branch
    /// reads only this field and _isChecking.
    /// </summary>
    private UpdateFlowState _state = new();

    /// <summary>
    /// Stays null until EnsureFlow runs, so every handler checks it and does nothing when it is
    /// null.
    /// </summary>
    private AppUpdaterFlow? _flow;
    /// <summary>
    /// Starts true so the first render shows the spinner before the check begins. It is reset only
    /// after CheckAsync returns or throws; a throw shows the failure.
    /// </summary>
    private bool _isChecking = true;
    /// <summary>
    /// Makes Dispose idempotent, so a second call does not unsubscribe again.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Read once in OnInitializedAsync. It is shown in the header and on the update card and sent
    /// as CurrentVersionCode in the check request.
    /// </summary>
    private int _currentVersionCode;

    /// <summary>
    /// Keeps the exact window whose Resumed event was subscribed, so that
    /// UnsubscribeFromResumeEvent removes the handler from the same instance.
    /// </summary>
    private Window? _window;

    [Inject]
    private NavigationManager _NavigationManager { get; set; } = default!;

    /// <summary>
    /// The sequence numbers passed to the builder are fixed literals. Blazor diffs by them, so each
    /// must stay unique and tied to its position. The body chooses one branch in order: spinner
    /// while checking, then the failure box, then the update card. If no branch matches, for
    /// example NoUpdate just before navigating away, the card is left empty.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "grid h-screen bg-[#ECECEC] dark:bg-[#1C1B1F] dark:text-slate-300");
        builder.AddAttribute(2, "style", "grid-template-rows: auto 1fr auto;");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "flex px-3 py-2 items-center border-b border-gray-200 dark:border-gray-700");
        builder.AddMarkupContent(5, "<h3 class=\"text-xl\">Обновление программы</h3>\r\n        ");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "ml-auto text-xs text-slate-500");
        builder.AddContent(8, "v");
        builder.AddContent(9, _currentVersionCode);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(10, "\r\n\r\n    ");

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "px-4 py-4 flex items-start justify-center overflow-y-auto");
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "w-full max-w-xl rounded-xl border border-gray-300 dark:border-gray-700 bg-white dark:bg-[#2a2a2a] shadow-sm p-4 flex flex-col gap-4");

        if (_isChecking)
        {
            builder.AddMarkupContent(15, "<div class=\"flex flex-col items-center justify-center gap-3 py-8\"><span class=\"w-8 h-8 border-2 border-gray-400 border-t-transparent rounded-full animate-spin\"></span>\r\n                    <h2 class=\"text-lg font-semibold text-center\">Проверяем наличие обновления</h2>\r\n                    <p class=\"text-sm text-slate-500 text-center\">Подождите несколько секунд...</p></div>");
        }
        else if (_state.Stage == UpdateFlowStage.Failed)
        {
            // A Failed state set in RunCheckAsync carries no Message, so the fallback text after
            // ?? is what the user sees in that case.
            builder.AddMarkupContent(16, "<div class=\"flex items-center gap-2\"><span class=\"px-2 py-1 text-xs rounded-md bg-red-100 text-red-700 dark:bg-red-900/40 dark:text-red-300\">Ошибка</span>\r\n                    <h2 class=\"text-lg font-semibold\">Не удалось проверить обновление</h2></div>");

            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "text-sm leading-5 text-slate-600 dark:text-slate-300 rounded-lg border border-red-200 dark:border-red-900/40 bg-red-50 dark:bg-red-950/20 p-3");
            builder.AddContent(19, _state.Message ?? "Произошла ошибка при проверке обновления.");
            builder.CloseElement();

            builder.OpenElement(20, "button");
            builder.AddAttribute(21, "class", "px-4 py-2 text-sm font-medium rounded-md border border-gray-300 dark:border-gray-600 hover:bg-gray-100 dark:hover:bg-gray-800 transition-colors active:scale-95");
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToMainAsync));
            builder.AddMarkupContent(23, "\r\n                    Понятно\r\n                ");
            builder.CloseElement();
        }
        else if (_state.CheckResponse is not null && _state.CheckResponse.HasUpdate)
        {
            var response = _state.CheckResponse;

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "flex items-center gap-2");
            builder.AddMarkupContent(26, "<span class=\"px-2 py-1 text-xs rounded-md bg-blue-100 text-blue-700 dark:bg-blue-900/40 dark:text-blue-300\">Найдено обновление</span>\r\n                    ");
            builder.OpenElement(27, "h2");
            builder.AddAttribute(28, "class", "text-lg font-semibold");
            builder.AddMarkupContent(29, "Доступна версия ");
            builder.AddContent(30, response.LatestVersionCode);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "grid grid-cols-1 sm:grid-cols-3 gap-2 text-sm");

            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "rounded-lg border border-gray-200 dark:border-gray-700 p-2");
            builder.AddMarkupContent(35, "<div class=\"text-slate-500 text-xs\">Статус</div>\r\n                        ");
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "font-medium");
            builder.AddContent(38, response.IsMandatory ? "Обязательное" : "Необязательное");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(39, "\r\n                    ");

            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "rounded-lg border border-gray-200 dark:border-gray-700 p-2");
            builder.AddMarkupContent(42, "<div class=\"text-slate-500 text-xs\">Ваша версия</div>\r\n                        ");
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "font-medium");
            builder.AddContent(45, _currentVersionCode);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(46, "\r\n                    ");

            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "rounded-lg border border-gray-200 dark:border-gray-700 p-2");
            builder.AddMarkupContent(49, "<div class=\"text-slate-500 text-xs\">Новая версия</div>\r\n                        ");
            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "font-medium");
            builder.AddContent(52, response.LatestVersionCode);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            if (!string.IsNullOrWhiteSpace(response.ReleaseNotes))
            {
                builder.OpenElement(53, "div");
                builder.AddAttribute(54, "class", "rounded-lg border border-gray-200 dark:border-gray-700 p-3 text-sm leading-5");
                builder.AddMarkupContent(55, "<div class=\"text-slate-500 text-xs mb-1\">Описание</div>\r\n                        ");
                builder.OpenElement(56, "div");
                builder.AddContent(57, response.ReleaseNotes);
                builder.CloseElement();
                builder.CloseElement();
            }

            // The progress block appears only while the stage is Downloading. It disappears on any
            // other stage, even though the last Progress value stays in _state.
            if (_state.Stage == UpdateFlowStage.Downloading)
            {
                builder.OpenElement(58, "div");
                builder.AddAttribute(59, "class", "rounded-lg border border-gray-200 dark:border-gray-700 p-3");

                builder.OpenElement(60, "div");
                builder.AddAttribute(61, "class", "flex justify-between text-sm mb-2");
                builder.AddMarkupContent(62, "<span>Загрузка обновления</span>\r\n                            ");
                builder.OpenElement(63, "span");
                // The label rounds without clamping and treats a null Progress as 0. For example,
                // 0.456 gives 45.6, which rounds to "46%".
                builder.AddContent(64, $"{Math.Round(_state.Progress.GetValueOrDefault() * 100d, 0)}%");
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(65, "\r\n                        ");

                builder.OpenElement(66, "div");
                builder.AddAttribute(67, "class", "h-2 rounded bg-gray-200 dark:bg-gray-700 overflow-hidden");
                builder.OpenElement(68, "div");
                builder.AddAttribute(69, "class", "h-2 bg-blue-500 transition-all duration-200");
                // The bar width is clamped to 0..1 before scaling, so a value of 1.2 still draws a
                // 100% bar and a negative value draws an empty one.
                var percent = Math.Clamp(_state.Progress.GetValueOrDefault(), 0d, 1d) * 100d;
                // Invariant culture keeps the decimal point as "." in the CSS width, so 0.456
                // gives "width:45.6%". A culture that uses a comma would produce an invalid style.
                builder.AddAttribute(70, "style", "width:" + percent.ToString(CultureInfo.InvariantCulture) + "%");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.OpenElement(71, "div");
            builder.AddAttribute(72, "class", "flex flex-col sm:flex-row gap-2");

            // A null PermissionState counts as "no permission", so the settings button shows until
            // the flow reports CanInstallPackages as true. Only after that does the install button
            // replace it.
            if (!HasInstallPermission())
            {
                builder.OpenElement(73, "button");
                builder.AddAttribute(74, "class", "px-4 py-2 text-sm font-medium rounded-md border border-gray-300 dark:border-gray-600 hover:bg-gray-100 dark:hover:bg-gray-800 transition-colors active:scale-95 disabled:opacity-60 disabled:cursor-not-allowed");
                // Every action button is disabled during Checking, Downloading and
                // OpeningInstaller, so a second click cannot start a parallel operation.
                builder.AddAttribute(75, "disabled", IsBusy());
                builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenPermissionSettingsAsync));
                builder.AddMarkupContent(77, "\r\n                            Выдать разрешение\r\n                        ");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(78, "button");
                builder.AddAttribute(79, "class", "px-4 py-2 text-sm font-semibold rounded-md border border-gray-300 dark:border-gray-500 bg-white dark:bg-[#1f1f1f] text-black dark:text-white hover:bg-gray-100 dark:hover:bg-gray-800 transition-colors active:scale-95 disabled:opacity-60 disabled:cursor-not-allowed");
                builder.AddAttribute(80, "disabled", IsBusy());
                builder.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadAndInstallAsync));
                builder.AddMarkupContent(82, "\r\n                            Обновить\r\n                        ");
                builder.CloseElement();
            }

            // The button that goes to "/" without updating exists only for non-mandatory updates.
            // A mandatory update leaves the user with the permission or install button only.
            if (!response.IsMandatory)
            {
                builder.OpenElement(83, "button");
                builder.AddAttribute(84, "class", "px-4 py-2 text-sm font-medium rounded-md border border-gray-300 dark:border-gray-600 hover:bg-gray-100 dark:hover:bg-gray-800 transition-colors active:scale-95 disabled:opacity-60 disabled:cursor-not-allowed");
                builder.AddAttribute(85, "disabled", IsBusy());
                builder.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToMainAsync));
                builder.AddMarkupContent(87, "\r\n                            Потом\r\n                        ");
                builder.CloseElement();
            }

            builder.CloseElement();

            // Messages are hidden for PermissionRequired and UpdateAvailable. Those stages are
            // already shown by the buttons and the card.
            if (!string.IsNullOrWhiteSpace(_state.Message)
                && _state.Stage is not UpdateFlowStage.PermissionRequired
                && _state.Stage is not UpdateFlowStage.UpdateAvailable)
            {
                builder.OpenElement(88, "p");
                builder.AddAttribute(89, "class", "text-sm text-slate-500");
                builder.AddContent(90, _state.Message);
                builder.CloseElement();
            }
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Order matters: the version code must be set before the request is built, and the flow and
    /// its StateChanged handler must exist before RunCheckAsync calls CheckAsync.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _currentVersionCode = ReadCurrentVersionCode();

        EnsureFlow();
        SubscribeToResumeEvent();

        await RunCheckAsync();
    }

    /// <summary>
    /// Returns early when a flow already exists, so the StateChanged handler is attached at most
    /// once per component instance.
    /// </summary>
    private void EnsureFlow()
    {
        if (_flow is not null)
            return;

        var options = new AppUpdaterClientOptions
        {
            BaseUrl = UpdateServerBaseUrl
        };

        _flow = MauiAppUpdaterFactory.CreateFlow(options);
        _flow.StateChanged += OnFlowStateChanged;
    }

    private async Task RunCheckAsync()
    {
        if (_flow is null)
            return;

        // Any value other than NetworkAccess.Internet, including limited access, skips the check
        // entirely and goes straight to the main page.
        if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
        {
            await GoToMainAsync();
            return;
        }

        _isChecking = true;
        // Forces a render of the spinner before the network call, because the check may take a
        // while.
        await InvokeAsync(StateHasChanged);

        // The platform is sent as the fixed "android", and the app id is the package name reported
        // by AppInfo.
        var request = new UpdateCheckRequest
        {
            AppId = AppInfo.Current.PackageName,
            CurrentVersionCode = _currentVersionCode,
            Platform = "android"
        };

        try
        {
            await _flow.CheckAsync(request);
        }
        catch (Exception)
        {
            // An exception is swallowed and turned into a local Failed state with no message,
            // which the failure branch then renders.
            _state = new UpdateFlowState { Stage = UpdateFlowStage.Failed };
        }

        _isChecking = false;
        await InvokeAsync(StateHasChanged);

        // Reads _state after the check has completed, so a NoUpdate reported through StateChanged
        // sends the user on without any click.
        if (_state.Stage == UpdateFlowStage.NoUpdate)
        {
            await GoToMainAsync();
        }
    }

    private async Task OpenPermissionSettingsAsync()
    {
        if (_flow is null)
            return;

        await _flow.OpenInstallPermissionSettingsAsync();
    }

    private async Task DownloadAndInstallAsync()
    {
        if (_flow is null)
            return;

        await _flow.DownloadAndInstallAsync();
    }

    /// <summary>
    /// Returns a completed task so it fits the async EventCallback signature and can be awaited in
    /// RunCheckAsync.
    /// </summary>
    private Task GoToMainAsync()
    {
        _NavigationManager.NavigateTo("/", false, false);
        return Task.CompletedTask;
    }

    private bool IsBusy()
    {
        return _state.Stage is UpdateFlowStage.Checking
            or UpdateFlowStage.Downloading
            or UpdateFlowStage.OpeningInstaller;
    }

    /// <summary>
    /// Only an explicit true counts. Both false and a missing PermissionState are treated as "no
    /// permission".
    /// </summary>
    private bool HasInstallPermission()
    {
        return _state.PermissionState?.CanInstallPackages == true;
    }

    /// <summary>
    /// BuildString must be a plain integer. For example, "42" yields 42, while "1.0.3" or an empty
    /// string fails to parse and yields 1.
    /// </summary>
    private int ReadCurrentVersionCode()
    {
        if (int.TryParse(AppInfo.Current.BuildString, out var versionCode))
        {
            return versionCode;
        }

        return 1;
    }

    /// <summary>
    /// The flow may raise this event off the renderer's thread. InvokeAsync moves both the
    /// assignment and the redraw onto the component's dispatcher, and its returned task is
    /// intentionally discarded.
    /// </summary>
    private void OnFlowStateChanged(object? sender, UpdateFlowStateChangedEventArgs e)
    {
        _ = InvokeAsync(async () =>
        {
            _state = e.State;

            await InvokeAsync(StateHasChanged);
        });
    }

    private void SubscribeToResumeEvent()
    {
        // Only the first window of the current application is watched. If none exists, resume
        // events are not observed at all.
        _window = Application.Current?.Windows.FirstOrDefault();

        if (_window is null)
            return;

        _window.Resumed += OnWindowResumed;
    }

    private void UnsubscribeFromResumeEvent()
    {
        if (_window is not null)
        {
            _window.Resumed -= OnWindowResumed;
            _window = null;
        }
    }

    /// <summary>
    /// Returning from system settings raises Resumed, so this re-queries the install permission.
    /// The page redraws only if the flow then raises StateChanged. The returned task is not
    /// awaited.
    /// </summary>
    private void OnWindowResumed(object? sender, EventArgs e)
    {
        if (_flow is null)
            return;

        _ = _flow.RefreshPermissionAsync();
    }

    /// <summary>
    /// Detaches both event handlers, so neither the flow nor the window can call into this
    /// component after it is torn down.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;

        if (_flow is not null)
        {
            _flow.StateChanged -= OnFlowStateChanged;
        }

        UnsubscribeFromResumeEvent();
    }
}
