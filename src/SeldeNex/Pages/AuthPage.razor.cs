/*
 * Renders a PIN entry screen with three single-digit inputs, a close button and a sign-in button.
 * After the first render it imports a page JavaScript module and calls its Init. The sign-in
 * handler later asks that same module for the entered PIN, so sign-in does nothing until the
 * import has finished. Closing returns to /stations, a matching PIN opens /UpdatePage/true, and
 * the module reference is released on disposal.
 */
using SeldeNex.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace SeldeNex.Pages
{
  [Route("/AuthPage")]
  public class AuthPage: ComponentBase, IAsyncDisposable
  {
    /// <summary>
    /// Added as raw markup three times inside the form, so the digits are not bound to any C# field
    /// and can only be read back through the JavaScript module.
    /// </summary>
    private const string PinInputMarkup =
      "<input type=\"text\" maxlength=\"1\" inputmode=\"numeric\" pattern=\"[0-9]*\" class=\"shadow-xs flex w-[64px] items-center justify-center rounded-lg border border-stroke bg-white p-2 text-center text-2xl font-medium text-gray-5 outline-none sm:text-4xl dark:border-dark-3 dark:bg-white/5\">";

    private const string CloseIconMarkup =
      "<svg xmlns=\"http://www.w3.org/2000/svg\" class=\"h-6 w-6\" fill=\"none\" viewBox=\"0 0 24 24\" stroke=\"currentColor\"><path stroke-linecap=\"round\" stroke-linejoin=\"round\" stroke-width=\"2\" d=\"M6 18L18 6M6 6l12 12\"></path></svg>";

    /// <summary>
    /// Set once on first render and shared by Handle_Auth and DisposeAsync; stays null until the
    /// import completes.
    /// </summary>
    private IJSObjectReference? _jsModule = null;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
      builder.OpenElement(0, "div");
      builder.AddAttribute(1, "class", "grid h-screen bg-[#ECECEC]");
      builder.AddAttribute(2, "style", "grid-template-rows: auto 1fr auto;");

      builder.OpenElement(3, "div");
      builder.AddAttribute(4, "class", "flex px-3 py-1 items-center");
      builder.AddMarkupContent(5, "<h3 class=\"text-xl\">Авторизация</h3>");
      builder.OpenElement(6, "div");
      builder.AddAttribute(7, "class", "flex ml-auto");
      builder.OpenElement(8, "button");
      builder.AddAttribute(9, "class", "btn btn-square btn-outline btn-sm");
      builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Handle_Close));
      builder.AddMarkupContent(11, CloseIconMarkup);
      builder.CloseElement();
      builder.CloseElement();
      builder.CloseElement();

      builder.OpenElement(13, "section");
      builder.AddAttribute(14, "class", "bg-white py-20 dark:bg-dark");
      builder.OpenElement(15, "div");
      builder.AddAttribute(16, "class", "container");
      builder.OpenElement(17, "div");
      builder.AddMarkupContent(18, "<p class=\"mb-1.5 text-sm font-medium text-dark dark:text-white\">Secure pin code</p>");
      // All three inputs go out in one markup frame, so Blazor treats them as a unit and does not
      // track what the user types.
      builder.AddMarkupContent(19, "<form id=\"otp-form\" class=\"flex gap-2\">" + PinInputMarkup + PinInputMarkup + PinInputMarkup + "</form>");
      builder.OpenElement(20, "button");
      builder.AddAttribute(21, "class", "btn w-full mt-3");
      builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Handle_Auth));
      builder.AddMarkupContent(23, "Войти");
      builder.CloseElement();
      builder.CloseElement();
      builder.CloseElement();
      builder.CloseElement();

      builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
      if (firstRender)
      {
         // The import runs only after the first render, when the page elements exist for Init to
         // work on.
         this._jsModule = await _JsRuntime.InvokeAsync<IJSObjectReference>("import", "./Pages/AuthPage.razor.js");
         await this._jsModule.InvokeVoidAsync("Init");
      }
      await base.OnAfterRenderAsync(firstRender);
    }

    private void Handle_Close()
    {
      this._NavigationManager.NavigateTo("/stations", forceLoad: false);
    }
    /// <summary>
    /// Does nothing while the module is not loaded; otherwise it navigates only when GetPin returns
    /// a string equal to the fixed value, and any other input leaves the page unchanged.
    /// </summary>
    private async void Handle_Auth()
    {
      if (this._jsModule != null)
      {
        var pin= await this._jsModule.InvokeAsync<string>("GetPin");
        if(pin == "203")
        {
          this._NavigationManager.NavigateTo("/UpdatePage/true", forceLoad: false);
        }
      }
    }
    public async ValueTask DisposeAsync()
    {
      // Skipped when disposal happens before the first-render import has set the module.
      if (this._jsModule != null)
        await this._jsModule.DisposeAsync();
    }
    [Inject]
    private IJSRuntime _JsRuntime { get; set; } = default!; 
    [Inject]
    private NavigationManager _NavigationManager { get; set; } = default!;
  }

}
