/*
 * Renders a settings dialog inside an EditForm and writes the chosen values back to the meteo
 * settings. A private model is rebuilt from MeteoAppSettings in OnParametersSet and again in Open,
 * so each opening starts from the stored values and drops unsaved choices. Each select is bound to
 * a model property through a binder callback. Submitting copies the values into the settings,
 * saves them, mirrors them as JSON to JavaScript storage, hides the dialog and then notifies
 * AppManager. JavaScript functions show and hide the dialog, and modal_menu.init runs once after
 * the first render.
 */
using SeldeNex.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace SeldeNex.Components;

public class ModalMenu : ComponentBase
{
    /// <summary>
    /// Form model whose option lists are filled in the constructor, while the selected Id
    /// properties are set by InitModel and then updated by the select binders.
    /// </summary>
    private class ModalMenuModel
    {
        public ModalMenuModel()
        {
            // Each Id is the number stored in MeteoPeriod, narrowed to byte on submit; the Text is
            // only the visible label.
            Intervals =
            [
                new() { Id = 2, Text = "1 секунда" },
                new() { Id = 6, Text = "2 секунды" },
                new() { Id = 10, Text = "3 секунды" },
                new() { Id = 14, Text = "4 секунды" },
                new() { Id = 18, Text = "5 секунд" },
                new() { Id = 22, Text = "6 секунд" },
            ];
            PressureList =
            [
                new() { Id = 0, Text = "Гектопаскаль (гПа, hPa)" },
                new() { Id = 1, Text = "Миллиметр ртутного столба (мм рт. ст.)" },
            ];
            WindDirectionList =
            [
                new() { Id = 0, Text = "Градусы" },
                new() { Id = 1, Text = "Деления угломера" },
            ];
        }
        public List<OptionItemModel> Intervals { get; private set; }
        public int IntervalId { get; set; }

        public List<OptionItemModel> PressureList { get; private set; }
        public int PressureId { get; set; }


        public List<OptionItemModel> WindDirectionList { get; private set; }
        public int WindDirectionId { get; set; }

        /// <summary>
        /// CompassType has no option list here; its three options, with values 0, 1 and 2, are
        /// written inline in RenderFormContent.
        /// </summary>
        public int CompassType { get; set; }

    }

    private class OptionItemModel
    {
        public int Id { get; set; }
        public string? Text { get; set; }
    }

    /// <summary>
    /// Assigned in OnParametersSet, which runs before the first render, so BuildRenderTree can read
    /// it without a null check.
    /// </summary>
    private ModalMenuModel _model;

    [Inject]
    private AppManager _AppManager { get; set; } = default!;

    [Inject]
    private IJSRuntime _JsRuntime { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-menu");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "modal-menu-content");
        builder.AddMarkupContent(4, "<h2>\r\n            Настройки приложения\r\n        </h2>\r\n        ");
        builder.OpenComponent<EditForm>(5);
        // The form is posted by the footer's type=submit button. With no validators attached,
        // every submit is valid and reaches Handle_ValidSubmit.
        builder.AddComponentParameter(6, "Model", _model);
        builder.AddComponentParameter(7, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, Handle_ValidSubmit));
        // The EditContext argument is ignored; the lambda returns RenderFormContent as a plain
        // RenderFragment, so that method builds the form body.
        builder.AddAttribute(8, "ChildContent", (RenderFragment<EditContext>)(context => RenderFormContent));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderFormContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "modal-menu-items");

        // Each AddSelectItem call opens a region, so it takes a single outer sequence number (11,
        // 22, 33); the lambda writes the picked Id back into the model.
        AddSelectItem(builder, 11, "Интервал опроса метеостанции",
            _model.IntervalId, value => _model.IntervalId = value, _model.Intervals);
        builder.AddMarkupContent(21, "\r\n                ");

        AddSelectItem(builder, 22, "Единицы измерения давления",
            _model.PressureId, value => _model.PressureId = value, _model.PressureList);
        builder.AddMarkupContent(32, "\r\n                ");

        AddSelectItem(builder, 33, "Единицы измерения направления ветра",
            _model.WindDirectionId, value => _model.WindDirectionId = value, _model.WindDirectionList);
        builder.AddMarkupContent(43, "\r\n\r\n                ");

        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "modal-menu-item");
        builder.AddMarkupContent(46, "<p>\r\n                        Тип компаса\r\n                    </p>\r\n                    ");
        builder.OpenElement(47, "select");
        builder.AddAttribute(48, "class", "modal-menu-select");
        // Same binding as in AddSelectItem, written inline: the int is formatted for the value
        // attribute, and the binder parses the changed string back into CompassType.
        builder.AddAttribute(49, "value", BindConverter.FormatValue(_model.CompassType));
        builder.AddAttribute(50, "onchange", EventCallback.Factory.CreateBinder(this, value => { _model.CompassType = value; }, _model.CompassType));
        // Tells the renderer that onchange updates value, so the DOM value stays in step with the
        // model after the user picks an option.
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(51, "option");
        builder.AddAttribute(52, "value", "0");
        builder.AddMarkupContent(53, "Минуты");
        builder.CloseElement();
        builder.AddMarkupContent(54, "\r\n                        ");
        builder.OpenElement(55, "option");
        builder.AddAttribute(56, "value", "1");
        builder.AddMarkupContent(57, "Часы");
        builder.CloseElement();
        builder.AddMarkupContent(58, "\r\n                        ");
        builder.OpenElement(59, "option");
        builder.AddAttribute(60, "value", "2");
        builder.AddMarkupContent(61, "Градусы");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(62, "\r\n            ");

        builder.OpenElement(63, "div");
        builder.AddAttribute(64, "class", "modal-menu-footer");
        builder.OpenElement(65, "div");
        builder.AddAttribute(66, "class", "modal-menu-btn");
        // Clicking this submit button posts the EditForm, while the close button below only hides
        // the dialog without saving.
        builder.AddMarkupContent(67, "<button type=\"submit\" class=\"menu-btn btn-save\"><i class=\"fa-regular fa-floppy-disk\"></i>Записать</button>\r\n                    ");
        builder.OpenElement(68, "button");
        builder.AddAttribute(69, "type", "button");
        builder.AddAttribute(70, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Handle_Close));
        builder.AddAttribute(71, "class", "menu-btn btn-close");
        builder.AddMarkupContent(72, "<i class=\"fa-solid fa-xmark\"></i>Закрыть");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders one labelled select inside its own region, so inner sequence numbers 0 to 9 cannot
    /// collide with the caller's. The current value is formatted to a string, and CreateBinder
    /// parses the chosen option back to int and passes it to setValue.
    /// </summary>
    private void AddSelectItem(RenderTreeBuilder builder, int sequence, string title, int value, Action<int> setValue, List<OptionItemModel> options)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-menu-item");
        builder.AddMarkupContent(2, $"<p>\r\n                        {title}\r\n                    </p>\r\n                    ");
        builder.OpenElement(3, "select");
        builder.AddAttribute(4, "class", "modal-menu-select");
        builder.AddAttribute(5, "value", BindConverter.FormatValue(value));
        builder.AddAttribute(6, "onchange", EventCallback.Factory.CreateBinder(this, setValue, value));
        builder.SetUpdatesAttributeName("value");
        // Sequence numbers 7 to 9 repeat for every option, the usual pattern inside loops; each
        // option's value is its Id.
        foreach (var option in options)
        {
            builder.OpenElement(7, "option");
            builder.AddAttribute(8, "value", option.Id);
            builder.AddContent(9, option.Text);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Because the model is rebuilt here, any parameter update from the parent resets unsaved
    /// selections to the stored settings.
    /// </summary>
    protected override void OnParametersSet()
    {
        InitModel();
        base.OnParametersSet();
    }

    private void InitModel()
    {
        _model = new ModalMenuModel
        {
            IntervalId = _AppManager.MeteoManager.MeteoAppSettings.MeteoPeriod,
            PressureId = _AppManager.MeteoManager.MeteoAppSettings.Pressure,
            WindDirectionId = _AppManager.MeteoManager.MeteoAppSettings.WindDirection,
            CompassType = _AppManager.MeteoManager.MeteoAppSettings.CompassType
        };
    }

    /// <summary>
    /// The JavaScript init needs the rendered DOM, so it runs only after the first render.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            await _JsRuntime.InvokeVoidAsync("modal_menu.init");
        }
        await base.OnAfterRenderAsync(firstRender);
    }

    /// <summary>
    /// The settings are saved and mirrored before MeteoSettingsChange is called, so listeners read
    /// the new values. IntervalId is narrowed to byte, and the listed Ids 2 to 22 fit.
    /// </summary>
    private async void Handle_ValidSubmit()
    {
        _AppManager.MeteoManager.MeteoAppSettings.MeteoPeriod = (byte)_model.IntervalId;
        _AppManager.MeteoManager.MeteoAppSettings.Pressure = _model.PressureId;
        _AppManager.MeteoManager.MeteoAppSettings.WindDirection = _model.WindDirectionId;
        _AppManager.MeteoManager.MeteoAppSettings.CompassType = _model.CompassType;

        _AppManager.MeteoManager.SaveSettings();

        // The settings go to JavaScript as JSON under the same meteo_settings key that
        // AppPreferencesService uses.
        var json = Newtonsoft.Json.JsonConvert.SerializeObject(_AppManager.MeteoManager.MeteoAppSettings);
        await _JsRuntime.InvokeVoidAsync("meteo_storage.set", "meteo_settings", json);

        await _JsRuntime.InvokeVoidAsync("modal_menu.close");
        _AppManager.MeteoSettingsChange();
    }

    /// <summary>
    /// Reloads the model from settings and re-renders through InvokeAsync, so callers outside the
    /// renderer's context can use it. Only then is the dialog shown.
    /// </summary>
    public async void Open()
    {
        InitModel();
        await InvokeAsync(StateHasChanged);
        await _JsRuntime.InvokeVoidAsync("modal_menu.open");
    }

    /// <summary>
    /// Only hides the dialog; the model keeps its edits until Open or a parameter update rebuilds
    /// it.
    /// </summary>
    private async void Handle_Close()
    {
        await _JsRuntime.InvokeVoidAsync("modal_menu.close");
    }
}
