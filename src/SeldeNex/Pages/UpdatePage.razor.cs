/*
 * Checks an update description on the update server when the page initializes, then renders one of
 * three states: checking, no update, or the offered version. For an offered version it shows an
 * Update button that turns into a progress bar. Handle_Update downloads the APK on a thread-pool
 * task, feeds progress back to the bar, and hands the file to AppUpdateManager to install. A
 * failed download shows a message and brings the button back. Closing returns to the stations
 * page.
 */
using SeldeNex.Models;
using SeldeNex.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SeldeNex.Pages
{
    /// <summary>
    /// Service update page, reached with the PIN: reads the update description from the update
    /// server and, when it offers a newer build, downloads and installs it. Test builds are offered
    /// only when IsTest is set.
    /// </summary>
    [Route("/UpdatePage/{IsTest:bool}")]
    public class UpdatePage : ComponentBase
    {
        private const string CloseIconMarkup =
            "<svg xmlns=\"http://www.w3.org/2000/svg\" class=\"h-6 w-6\" fill=\"none\" viewBox=\"0 0 24 24\" stroke=\"currentColor\">" +
            "<path stroke-linecap=\"round\" stroke-linejoin=\"round\" stroke-width=\"2\" d=\"M6 18L18 6M6 6l12 12\"></path></svg>";

        [Parameter] public bool IsTest { get; set; }

        [Inject] private NavigationManager _NavigationManager { get; set; } = default!;

        /// <summary>
        /// Created per page instance. _update holds the model chosen in OnInitializedAsync and is
        /// null when nothing is offered.
        /// </summary>
        private readonly AppUpdateManager _appUpdateManager = new();
        private AppUpdateModel? _update;
        /// <summary>
        /// True from construction, so the first render shows the spinner before the check finishes.
        /// </summary>
        private bool _isChecking = true;
        /// <summary>
        /// Null shows the Update button; any value shows the bar filled to that percentage.
        /// </summary>
        private double? _progress;
        private string? _message;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "h-screen bg-[#ECECEC] dark:bg-[#1C1B1F] dark:text-slate-300");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "flex px-3 py-1 items-center");
            builder.AddMarkupContent(4, "<h3 class=\"text-xl\">Обновление программы</h3>");
            builder.OpenElement(5, "button");
            builder.AddAttribute(6, "class", "ml-auto inline-flex items-center justify-center w-10 h-10 border border-gray-300 dark:border-gray-600 rounded-lg hover:bg-gray-200 dark:hover:bg-gray-700 transition-colors duration-200");
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Handle_Close));
            builder.AddMarkupContent(8, CloseIconMarkup);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "m-2 p-4 bg-white dark:bg-gray-800 rounded-lg shadow flex flex-col gap-3");
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "text-sm text-slate-500");
            builder.AddContent(13, $"Ваша версия: {AppUpdateManager.GetVersionCode()}");
            builder.CloseElement();

            if (_isChecking)
            {
                builder.AddMarkupContent(14, "<div class=\"flex items-center gap-2\"><span class=\"w-5 h-5 border-2 border-gray-400 border-t-transparent rounded-full animate-spin\"></span>Проверяем наличие обновления ...</div>");
            }
            else if (_update == null)
            {
                builder.AddMarkupContent(15, "<div class=\"font-medium\">Обновлений нет.</div>");
            }
            else
            {
                builder.OpenElement(16, "div");
                builder.AddAttribute(17, "class", "font-medium");
                builder.AddContent(18, $"Доступна версия {_update.Version}" + (_update.IsTest ? " (тестовая)" : ""));
                builder.CloseElement();

                if (_progress.HasValue)
                {
                    builder.OpenElement(19, "div");
                    builder.AddAttribute(20, "class", "w-full h-2 rounded-full bg-gray-200 dark:bg-gray-700 overflow-hidden");
                    builder.OpenElement(21, "div");
                    builder.AddAttribute(22, "class", "h-full bg-blue-600 transition-all");
                    // The width is the rounded percentage, so 42.6 gives width: 43%.
                    builder.AddAttribute(23, "style", $"width: {Math.Round(_progress.Value)}%");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(24, "button");
                    builder.AddAttribute(25, "class", "px-4 py-2 text-sm font-medium text-white bg-blue-600 hover:bg-blue-700 rounded-md transition-colors");
                    builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Handle_Update));
                    builder.AddContent(27, "Обновить");
                    builder.CloseElement();
                }
            }

            if (_message != null)
            {
                builder.OpenElement(28, "div");
                builder.AddAttribute(29, "class", "text-sm");
                builder.AddContent(30, _message);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// An update is offered when the description is an update, newer than this build, and not
        /// a test build unless this page is opened for tests.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            var model = await _appUpdateManager.IsNeedUpdate(StartupUpdatePage.UpdateServerBaseUrl + "update.json");
            // A null model or IsUpdate false gives null, as does a version not above this build.
            // With IsTest false, a test build is never offered, however new. For example, with
            // this build at 12 and the server offering 13 marked as test, it is offered only on
            // /UpdatePage/true.
            _update = model is { IsUpdate: true } && model.Version > AppUpdateManager.GetVersionCode() && (!model.IsTest || IsTest)
                ? model
                : null;
            // Cleared after the await. ComponentBase re-renders when this task completes, which
            // replaces the spinner with the result.
            _isChecking = false;
        }

        private async Task Handle_Update()
        {
            // Setting progress to 0 replaces the button with the bar at the first await, so the
            // button cannot start a second download.
            _progress = 0;
            _message = null;
            // Each report stores the value and requests a render through InvokeAsync, which runs
            // on the component's dispatcher wherever the report arrives.
            var progress = new Progress<double>(value =>
            {
                _progress = value;
                InvokeAsync(StateHasChanged);
            });

            // _update is non-null here because the button exists only when an update was offered.
            // FileName is escaped as a single path segment.
            var apkPath = await Task.Run(() => _appUpdateManager.DownloadApkAsync(StartupUpdatePage.UpdateServerBaseUrl + "apk/" + Uri.EscapeDataString(_update!.FileName), progress));
            // A null path means the download failed. Clearing progress brings the button back so
            // the user can try again.
            if (apkPath == null)
            {
                _progress = null;
                _message = "Не удалось скачать обновление.";
                return;
            }

            // The progress bar keeps its last value. The message shows on the re-render after the
            // handler completes.
            _appUpdateManager.InstallApk(apkPath);
            _message = "Установщик запущен.";
        }

        private void Handle_Close()
        {
            // Passing false navigates within the app without forcing a full page reload.
            _NavigationManager.NavigateTo("/stations", false);
        }
    }
}
