using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace SeldeNex.Components;

/// <summary>
/// Overlay with a spinner and Text over the page while a command is awaited.
/// </summary>
public class BusyContentControl : ComponentBase
{
    private bool _isBusy;

    [Parameter] public string Text { get; set; } = string.Empty;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!_isBusy)
            return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "fixed inset-0 z-[200] flex flex-col items-center justify-center gap-3 bg-black/50 text-white");
        builder.AddMarkupContent(2, "<span class=\"w-10 h-10 border-4 border-gray-300 border-t-transparent rounded-full animate-spin\"></span>");
        builder.OpenElement(3, "span");
        builder.AddContent(4, Text);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// May be called from BLE threads; the re-render goes through the component's dispatcher.
    /// </summary>
    public void SetBusy(bool isBusy)
    {
        _isBusy = isBusy;
        InvokeAsync(StateHasChanged);
    }
}
