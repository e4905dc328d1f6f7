/*
 * Blazor settings dialog for the meteo part of the app. Show copies the current MeteoManager
 * settings into a private working object, re-renders, and opens the dialog through a JavaScript
 * module. Each select edits only that copy. Handle_Save then installs the copy as the live
 * settings, persists it, applies the pro-mode flag, restarts the meteo event only when the poll
 * period changed, notifies the parent through OnUpdate, and closes the dialog. A second dialog
 * shows the text that Handle_ShooterProModeChange chooses.
 */
using SeldeNex.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace SeldeNex.Pages
{
    public class AppSettingsModal : ComponentBase
    {
        /// <summary>
        /// Shared by every select that AddSelect renders; the dark: variants follow the 'dark'
        /// class that MainLayout toggles on the root element.
        /// </summary>
        private const string SelectClass = "w-full px-3 py-2 text-sm border border-gray-300 dark:border-gray-600 rounded-md bg-white dark:bg-gray-700 text-gray-900 dark:text-gray-100 focus:outline-none focus:ring-2 focus:ring-blue-500 focus:border-blue-500";

        /// <summary>
        /// Invoked after a save so the parent can refresh what it shows.
        /// </summary>
        [Parameter] public Action OnUpdate { get; set; }

        [Inject] private AppManager _AppManager { get; set; }
        [Inject] private IJSRuntime _JsRuntime { get; set; }

        /// <summary>
        /// Working copy that the form edits. Show replaces it with a fresh copy each time, so edits
        /// only reach MeteoManager through Handle_Save.
        /// </summary>
        private MeteoAppSettings _settings = new MeteoAppSettings();
        /// <summary>
        /// Starts empty and is only set by Handle_ShooterProModeChange before the info dialog
        /// opens.
        /// </summary>
        private string _shooterProModeInfoMessage = string.Empty;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The id "app_settings" is the name the JavaScript open call, the inline close button
            // and Handle_Save's eval all use to find this dialog.
            builder.OpenElement(0, "dialog");
            builder.AddAttribute(1, "id", "app_settings");
            builder.AddAttribute(2, "class", "fixed inset-0 z-100 bg-transparent p-0 m-0 overflow-auto backdrop:bg-black/50 w-full min-h-screen");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "flex items-center justify-center p-4");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "bg-[#ECECEC] dark:bg-[#1C1B1F] dark:text-slate-400 border dark:border-[#696270] rounded-lg w-full max-w-sm p-6 overflow-y-auto flex flex-col max-h-[90vh]");
            builder.AddMarkupContent(7, "<h3 class=\"text-lg font-semibold mb-4\">Настройки</h3>");

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "space-y-4");
            // Each option posts its value string, not its label, and the binder converts that
            // string back to the type of the bound setting.
            AddSelect(builder, 10, "Интервал опроса метеостанции", _settings.MeteoPeriod, value => _settings.MeteoPeriod = value,
                ("1", "0.5 секунды"), ("2", "1 секунда"), ("6", "2 секунды"), ("10", "3 секунды"),
                ("14", "4 секунды"), ("18", "5 секунд"), ("22", "6 секунд"));
            AddSelect(builder, 11, "Единицы измерения давления", _settings.Pressure, value => _settings.Pressure = value,
                ("0", "Гектопаскаль (гПа, hPa)"), ("1", "Миллиметр ртутного столба (мм рт. ст.)"));
            AddSelect(builder, 12, "Единицы измерения направления ветра", _settings.WindDirection, value => _settings.WindDirection = value,
                ("0", "Градусы"), ("1", "Деления угломера"));
            AddSelect(builder, 13, "Тип компаса", _settings.CompassType, value => _settings.CompassType = value,
                ("0", "Минуты"), ("1", "Часы"), ("2", "Градусы"));
            // Values are milliseconds that match their labels; for example, "15000" is 15 seconds.
            AddSelect(builder, 14, "Интервал оповещения сек.", _settings.VoiceInterval, value => _settings.VoiceInterval = value,
                ("5000", "5 секунд"), ("10000", "10 секунд"), ("15000", "15 секунд"), ("30000", "30 секунд"), ("60000", "1 минута"));
            AddSelect(builder, 15, "Формат оповещения скорости ветра", _settings.WindSpeedFormat, value => _settings.WindSpeedFormat = value,
                ("0", "До целых"), ("1", "До десятых"));
            builder.CloseElement();

            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "mt-6 flex justify-end space-x-2");
            builder.OpenElement(18, "button");
            builder.AddAttribute(19, "class", "px-4 py-2 text-sm font-medium text-white bg-blue-600 hover:bg-blue-700 rounded-md focus:outline-none focus:ring-2 focus:ring-blue-500 focus:ring-offset-2 transition-colors");
            builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Handle_Save));
            builder.AddContent(21, "Записать");
            builder.CloseElement();
            // Closing here runs only in the browser and never calls back into C#, so unsaved edits
            // stay in _settings until the next Show overwrites them.
            builder.AddMarkupContent(22, "<button class=\"px-4 py-2 text-sm font-medium text-gray-700 bg-gray-200 hover:bg-gray-300 dark:text-gray-300 dark:bg-gray-600 dark:hover:bg-gray-500 rounded-md focus:outline-none focus:ring-2 focus:ring-gray-500 focus:ring-offset-2 transition-colors\" onclick=\"document.getElementById('app_settings').close()\">Закрыть</button>");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Separate dialog with its own id, opened by Handle_ShooterProModeChange through
            // ShowModalById.
            builder.OpenElement(23, "dialog");
            builder.AddAttribute(24, "id", "shooter_pro_mode_info");
            builder.AddAttribute(25, "class", "fixed inset-0 z-50 bg-transparent p-0 m-0 overflow-auto backdrop:bg-black/50");
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "fixed inset-0 flex items-center justify-center p-4");
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "bg-white dark:bg-gray-800 rounded-lg shadow-xl w-full max-w-sm p-6");
            builder.AddMarkupContent(30, "<h3 class=\"text-lg font-semibold mb-4\">Информация</h3>");
            builder.OpenElement(31, "p");
            builder.AddAttribute(32, "class", "py-4 whitespace-pre-line text-gray-700 dark:text-gray-300");
            // Added as text, not markup; the whitespace-pre-line class makes the "\n" in the
            // message show as a line break.
            builder.AddContent(33, _shooterProModeInfoMessage);
            builder.CloseElement();
            builder.AddMarkupContent(34, "<div class=\"mt-4 flex justify-end\"><button class=\"px-4 py-2 text-sm font-medium text-white bg-blue-600 hover:bg-blue-700 rounded-md focus:outline-none focus:ring-2 focus:ring-blue-500 focus:ring-offset-2 transition-colors\" onclick=\"document.getElementById('shooter_pro_mode_info').close()\">Ок</button></div>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Renders one labelled select bound two-way to a value of type T. OpenRegion gives the
        /// select its own sequence space, so the inner numbers 0 to 9 can repeat across calls while
        /// the caller's sequence tells the regions apart.
        /// </summary>
        private void AddSelect<T>(RenderTreeBuilder builder, int sequence, string label, T value, Action<T> setValue, params (string Value, string Text)[] options)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "w-full");
            builder.AddMarkupContent(2, "<label class=\"block mb-1\"><span class=\"text-xs text-orange-500\">" + label + "</span></label>");
            builder.OpenElement(3, "select");
            builder.AddAttribute(4, "class", SelectClass);
            // BindConverter formats the current value as the string the browser compares with each
            // option's value to pick the selected one.
            builder.AddAttribute(5, "value", BindConverter.FormatValue(value));
            // The binder parses the changed string into T and passes it to setValue, which writes
            // into _settings.
            builder.AddAttribute(6, "onchange", EventCallback.Factory.CreateBinder(this, setValue, value));
            // Tells the renderer that onchange updates the value attribute, so it keeps the DOM
            // and its own tree consistent.
            builder.SetUpdatesAttributeName("value");
            foreach (var option in options)
            {
                // Every option reuses sequences 7 to 9; repeated numbers inside a loop are matched
                // by position.
                builder.OpenElement(7, "option");
                builder.AddAttribute(8, "value", option.Value);
                builder.AddContent(9, option.Text);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        public async void Show()
        {
            // Each field is copied one by one, so edits in the form cannot change the live
            // settings object before a save.
            _settings = new MeteoAppSettings
            {
                MeteoPeriod = _AppManager.MeteoManager.MeteoAppSettings.MeteoPeriod,
                WindDirection = _AppManager.MeteoManager.MeteoAppSettings.WindDirection,
                CompassType = _AppManager.MeteoManager.MeteoAppSettings.CompassType,
                Pressure = _AppManager.MeteoManager.MeteoAppSettings.Pressure,
                TemperatureType = _AppManager.MeteoManager.MeteoAppSettings.TemperatureType,
                ThemeName = _AppManager.MeteoManager.MeteoAppSettings.ThemeName,
                VoiceInterval = _AppManager.MeteoManager.MeteoAppSettings.VoiceInterval,
                IsShooterProMode = _AppManager.MeteoManager.MeteoAppSettings.IsShooterProMode,
                WindSpeedFormat = _AppManager.MeteoManager.MeteoAppSettings.WindSpeedFormat
            };
            // The re-render runs on the renderer's context so the selects show the copied values
            // before the dialog opens.
            await InvokeAsync(StateHasChanged);
            // The module is imported on each call and disposed when the method ends by await
            // using.
            await using var module = await _JsRuntime.InvokeAsync<IJSObjectReference>("import", "./Pages/AppSettingsModal.razor.js");
            await module.InvokeVoidAsync("ShowAppSettings", "app_settings");
        }

        private async Task Handle_ShooterProModeChange(ChangeEventArgs e)
        {
            // A null value counts as false.
            _settings.IsShooterProMode = (bool)(e.Value ?? false);
            _shooterProModeInfoMessage = _settings.IsShooterProMode
                ? "При переходе в режим Стрелок Про необходимо перезапустить приложение и конвертер.\nПриложение будет показывать такие же данные, как и в Стрелок Про."
                : "Приложение переходит в стандартный режим работы.\nНеобходимо перезапустить приложение.";

            await using var module = await _JsRuntime.InvokeAsync<IJSObjectReference>("import", "./Pages/AppSettingsModal.razor.js");
            await module.InvokeVoidAsync("ShowModalById", "shooter_pro_mode_info");
        }

        private async void Handle_Save()
        {
            // This must be computed before the assignment below, because afterwards both sides are
            // the same object and the comparison would always be false.
            bool refresh_interval = _settings.MeteoPeriod != _AppManager.MeteoManager.MeteoAppSettings.MeteoPeriod;
            // The working copy itself becomes the live settings; the fresh copy that Show makes is
            // what keeps later form edits off it.
            _AppManager.MeteoManager.MeteoAppSettings = _settings;
            _AppManager.MeteoManager.SaveSettings(_settings);

            _AppManager.MeteoManager.UpdateShooterProMode(_settings.IsShooterProMode);

            // The meteo event is restarted only on a period change; for example, moving from "2"
            // to "6" restarts it, while changing only the pressure unit does not.
            if (refresh_interval)
                _AppManager.MeteoManager.StartMeteoEvent();

            // The parent is notified before the dialog closes.
            OnUpdate?.Invoke();
            await _JsRuntime.InvokeVoidAsync("eval", "document.getElementById('app_settings').close()");
        }
    }
}
