/*
 * Layout that renders the routed page unchanged and, after each render, sets or clears the 'dark'
 * class on the document's root element to match AppManager.Theme.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using SeldeNex.Enums;
using SeldeNex.Models;

namespace SeldeNex.Shared
{
    public class MainLayout : LayoutComponentBase
    {
        [Inject] private AppManager _AppManager { get; set; } = default!;
        [Inject] private IJSRuntime _JsRuntime { get; set; } = default!;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddContent(0, Body);
        }

        /// <summary>Every screen follows the app's theme through the root element's class.</summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // This runs after every render, not only the first one, so a theme change shows up on
            // the next render.
            await ApplyThemeAsync(_JsRuntime, _AppManager.Theme);
        }

        /// <summary>
        /// classList.toggle with a forced boolean adds 'dark' only for ThemeEnum.dark and removes
        /// it for any other theme.
        /// </summary>
        public static ValueTask ApplyThemeAsync(IJSRuntime jsRuntime, ThemeEnum theme)
            => jsRuntime.InvokeVoidAsync("eval", $"document.documentElement.classList.toggle('dark', {(theme == ThemeEnum.dark ? "true" : "false")})");
    }
}
