/*
 * Renders the station list page by hand with a RenderTreeBuilder. The page has a row of icon
 * buttons, an optional line of internet weather, one card per module from MeteoManager.Meteos, and
 * the settings modal. The modal's reference is captured so the settings button can open it. On
 * initialization the page subscribes to OnMeteoStateChanged so it re-renders on each reading.
 * Unless the injected InternetMeteoState already holds data or is loading, it fetches internet
 * weather into that state. Dispose removes the subscription, and choosing a card stores the module
 * in AppManager before navigating to the detail page.
 */
using SeldeNex.Enums;
using SeldeNex.Extensions;
using SeldeNex.Models;
using SeldeNex.Models.Domains;
using SeldeNex.Services;
using SeldeNex.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace SeldeNex.Pages
{
    /// <summary>
    /// The connected converter's modules with their live values; a card opens the module's
    /// detail. From here the settings dialog, the theme, the service PIN and the log are reached.
    /// </summary>
    [Route("/stations")]
    public class Stations : ComponentBase, IDisposable
    {
        /// <summary>
        /// Shared by every button that AddHeaderButton renders.
        /// </summary>
        private const string HeaderButtonClass =
            "inline-flex items-center justify-center w-10 h-10 rounded-lg hover:bg-gray-200 dark:hover:bg-gray-700 transition-colors duration-200";

        [Inject] private AppManager _AppManager { get; set; } = default!;
        [Inject] private NavigationManager _NavigationManager { get; set; } = default!;
        [Inject] private IJSRuntime _JsRuntime { get; set; } = default!;
        [Inject] private InternetMeteoState _InternetMeteoState { get; set; } = default!;
        [Inject] private InternetMeteoService _InternetMeteoService { get; set; } = default!;

        /// <summary>
        /// Set by the reference capture at the end of BuildRenderTree. It is null until the first
        /// render, so the settings button does nothing before then.
        /// </summary>
        private AppSettingsModal? _settingsModal;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            var settings = _AppManager.MeteoManager.MeteoAppSettings;
            // Meteos builds a new sorted list on each access. Taking it once per render keeps the
            // list fixed while the cards are built.
            var meteos = _AppManager.MeteoManager.Meteos;

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "flex flex-col h-screen bg-[#ECECEC] dark:bg-[#1C1B1F] dark:text-slate-400 overflow-hidden");

            // Header
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "flex px-3 py-1 items-center gap-1");
            // Each header button gets its own outer sequence number and renders inside a region,
            // so the helper's inner numbers can restart at 0.
            AddHeaderButton(builder, 4, "Назад", Handle_Back,
                "<path d=\"m12 19-7-7 7-7\"></path><path d=\"M19 12H5\"></path>");
            builder.AddMarkupContent(5, "<h3 class=\"text-xl text-orange-400 uppercase flex-1 text-center\">Метеостанции</h3>");
            // The icon is chosen from AppManager.Theme at render time. After a click, the event
            // callback re-renders the page, which shows the other icon.
            AddHeaderButton(builder, 6, "Тема", Handle_ChangeTheme, _AppManager.Theme == ThemeEnum.dark
                ? "<circle cx=\"12\" cy=\"12\" r=\"4\"></circle><path d=\"M12 2v2M12 20v2M4.9 4.9l1.4 1.4M17.7 17.7l1.4 1.4M2 12h2M20 12h2M4.9 19.1l1.4-1.4M17.7 6.3l1.4-1.4\"></path>"
                : "<path d=\"M12 3a6 6 0 0 0 9 9 9 9 0 1 1-9-9Z\"></path>");
            AddHeaderButton(builder, 7, "Настройки", () => _settingsModal?.Show(),
                "<circle cx=\"12\" cy=\"12\" r=\"3\"></circle><path d=\"M19.4 15a1.7 1.7 0 0 0 .3 1.8l.1.1a2 2 0 1 1-2.8 2.8l-.1-.1a1.7 1.7 0 0 0-1.8-.3 1.7 1.7 0 0 0-1 1.5V21a2 2 0 1 1-4 0v-.1a1.7 1.7 0 0 0-1.1-1.5 1.7 1.7 0 0 0-1.8.3l-.1.1a2 2 0 1 1-2.8-2.8l.1-.1a1.7 1.7 0 0 0 .3-1.8 1.7 1.7 0 0 0-1.5-1H3a2 2 0 1 1 0-4h.1a1.7 1.7 0 0 0 1.5-1.1 1.7 1.7 0 0 0-.3-1.8l-.1-.1a2 2 0 1 1 2.8-2.8l.1.1a1.7 1.7 0 0 0 1.8.3H9a1.7 1.7 0 0 0 1-1.5V3a2 2 0 1 1 4 0v.1a1.7 1.7 0 0 0 1 1.5 1.7 1.7 0 0 0 1.8-.3l.1-.1a2 2 0 1 1 2.8 2.8l-.1.1a1.7 1.7 0 0 0-.3 1.8V9a1.7 1.7 0 0 0 1.5 1H21a2 2 0 1 1 0 4h-.1a1.7 1.7 0 0 0-1.5 1Z\"></path>");
            AddHeaderButton(builder, 8, "Авторизация", () => _NavigationManager.NavigateTo("/AuthPage"),
                "<rect x=\"3\" y=\"11\" width=\"18\" height=\"11\" rx=\"2\"></rect><path d=\"M7 11V7a5 5 0 0 1 10 0v4\"></path>");
            AddHeaderButton(builder, 9, "Журнал", () => _NavigationManager.NavigateTo("/LogPage"),
                "<path d=\"M8 6h13M8 12h13M8 18h13M3 6h.01M3 12h.01M3 18h.01\"></path>");
            builder.CloseElement();

            // Internet weather at the phone's position, when it could be had
            var internet = _InternetMeteoState.MeteoInfo;
            // This is null until a load succeeds. The render that follows the completion of
            // OnInitializedAsync shows the line.
            if (internet != null)
            {
                builder.OpenElement(10, "div");
                builder.AddAttribute(11, "class", "mx-3 mb-2 text-xs text-slate-500");
                // N1 gives one decimal in the current culture, e.g. 3.25 shows as 3.3 or 3,3.
                builder.AddContent(12, $"Погода по данным интернета: ветер {internet.WindSpeed:N1} м/с, {FormatDirection(internet.WindDirection)}, {internet.Temperature:N1} °C");
                builder.CloseElement();
            }

            // Modules
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "flex flex-col gap-2 px-3 pb-3 overflow-y-auto flex-1 min-h-0");
            // With no modules yet, a waiting spinner is shown and the loop below renders nothing.
            if (meteos.Count == 0)
            {
                builder.AddMarkupContent(15,
                    "<div class=\"flex items-center justify-center gap-2 py-8 text-sm text-gray-500\">" +
                    "<span class=\"w-4 h-4 border-2 border-gray-400 border-t-transparent rounded-full animate-spin\"></span>" +
                    "Ожидание данных от метеостанции ...</div>");
            }
            // Each iteration reuses sequence numbers 16 to 28, and no key is set, so cards are
            // matched by position across renders.
            foreach (var meteo in meteos)
            {
                builder.OpenElement(16, "button");
                builder.AddAttribute(17, "class", "text-left border border-gray-200 dark:border-gray-700 shadow-sm p-3 rounded-lg bg-white dark:bg-[#2a2a2a] hover:bg-gray-50 dark:hover:bg-gray-800 transition");
                // The lambda captures this iteration's meteo, so each card selects its own module.
                builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Handle_SelectMeteo(meteo)));

                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "class", "flex items-center");
                builder.OpenElement(21, "span");
                builder.AddAttribute(22, "class", "font-medium text-orange-400 uppercase");
                builder.AddContent(23, $"Метеомодуль {meteo.Id}");
                builder.CloseElement();
                builder.OpenElement(24, "span");
                builder.AddAttribute(25, "class", "ml-auto text-xs " + (meteo.IsEnabled ? "text-green-500" : "text-red-500"));
                builder.AddContent(26, meteo.IsEnabled ? "Работает" : "Спит");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(27, "div");
                builder.AddAttribute(28, "class", "grid grid-cols-2 gap-x-4 mt-2 text-sm");
                // Sequence numbers 29 to 32 open regions, which lets AddValue reuse its inner
                // numbers 0 to 7 on every row.
                AddValue(builder, 29, "Скорость ветра", $"{meteo.WindSpeed:N1} м/с");
                AddValue(builder, 30, "Направление", FormatDirection(meteo.WindDirection));
                AddValue(builder, 31, "Температура", $"{meteo.Temperature:N1} °C");
                AddValue(builder, 32, "Батарея", $"{meteo.Percentage}%");
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();

            // The modal's OnUpdate re-renders this page through InvokeAsync, so settings changed
            // there, such as the direction format, show on the cards.
            builder.OpenComponent<AppSettingsModal>(33);
            builder.AddComponentParameter(34, nameof(AppSettingsModal.OnUpdate), (Action)(() => InvokeAsync(StateHasChanged)));
            builder.AddComponentReferenceCapture(35, value => _settingsModal = (AppSettingsModal)value);
            builder.CloseComponent();
        }

        private void AddHeaderButton(RenderTreeBuilder builder, int sequence, string title, Action onClick, string iconPaths)
        {
            // The region gives the button its own sequence space, so the inner numbers 0 to 4
            // repeat across the five buttons without clashing.
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "class", HeaderButtonClass);
            builder.AddAttribute(2, "title", title);
            builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
            // iconPaths is inserted as raw markup inside the svg element; every caller here passes
            // literal path and shape elements.
            builder.AddMarkupContent(4, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"22\" height=\"22\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\">" + iconPaths + "</svg>");
            builder.CloseElement();
            builder.CloseRegion();
        }

        private static void AddValue(RenderTreeBuilder builder, int sequence, string label, string value)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "flex");
            builder.OpenElement(2, "span");
            builder.AddAttribute(3, "class", "text-slate-500");
            builder.AddContent(4, label);
            builder.CloseElement();
            builder.OpenElement(5, "span");
            builder.AddAttribute(6, "class", "ml-auto");
            builder.AddContent(7, value);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>Degrees, or goniometer divisions, as the WindDirection setting chooses.</summary>
        private string FormatDirection(int angle)
            => _AppManager.MeteoManager.MeteoAppSettings.WindDirection == 0 ? $"{angle}°" : angle.AngleToGoniometerDivision();

        protected override async Task OnInitializedAsync()
        {
            // Subscribing happens before the early return, so the page re-renders on readings even
            // when internet weather is already loaded.
            _AppManager.MeteoManager.OnMeteoStateChanged += Handle_MeteoStateChanged;

            // The flags in InternetMeteoState prevent a second fetch while data is present or
            // another load is running.
            if (_InternetMeteoState.MeteoInfo != null || _InternetMeteoState.IsLoading)
                return;

            // Set before the await, so a page initialized during the load skips its own fetch.
            _InternetMeteoState.IsLoading = true;
            try
            {
                _InternetMeteoState.MeteoInfo = await _InternetMeteoService.GetInternetMeteoInfo();
                // Stamped only on success. A failure leaves MeteoInfo null, so the next
                // initialization tries again.
                _InternetMeteoState.LastUpdate = DateTime.Now;
            }
            catch (Exception ex)
            {
                // Without location permission or a network the page goes on without it.
                Console.WriteLine($"Internet weather: {ex.Message}");
            }
            finally
            {
                _InternetMeteoState.IsLoading = false;
            }
        }

        /// <summary>
        /// Readings arrive from the manager's event outside the renderer, so the re-render is
        /// marshalled through InvokeAsync.
        /// </summary>
        private void Handle_MeteoStateChanged() => InvokeAsync(StateHasChanged);

        private void Handle_Back() => _NavigationManager.NavigateTo("/");

        private void Handle_SelectMeteo(MeteoInfo meteo)
        {
            // The route carries no module id; the chosen module travels through
            // AppManager.SelectedMeteo.
            _AppManager.SelectedMeteo = meteo;
            _NavigationManager.NavigateTo("/station_detail");
        }

        /// <summary>Switches light and dark, keeps the choice in the settings and applies it.</summary>
        private async void Handle_ChangeTheme()
        {
            var theme = _AppManager.Theme == ThemeEnum.dark ? ThemeEnum.light : ThemeEnum.dark;
            _AppManager.ChangeTheme(theme);
            _AppManager.MeteoManager.MeteoAppSettings.ThemeName = theme.ToString();
            // Saves all the settings to preferences, not only the theme name.
            _AppManager.MeteoManager.SaveSettings();
            await MainLayout.ApplyThemeAsync(_JsRuntime, theme);
        }

        public void Dispose()
        {
            // Without this, the manager would keep a reference to the page and keep requesting
            // renders after it is disposed.
            _AppManager.MeteoManager.OnMeteoStateChanged -= Handle_MeteoStateChanged;
        }
    }
}
