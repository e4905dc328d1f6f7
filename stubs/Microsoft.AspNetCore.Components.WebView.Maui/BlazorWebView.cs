// Stand-in for MAUI's BlazorWebView package (Microsoft.AspNetCore.Components.WebView.Maui): the
// view, its root components and AddMauiBlazorWebView; Start serves the app to a browser.
using System.Collections.ObjectModel;
using Microsoft.Extensions.DependencyInjection;

[assembly: Microsoft.Maui.Controls.XmlnsDefinition("http://schemas.microsoft.com/dotnet/2021/maui", "Microsoft.AspNetCore.Components.WebView.Maui")]

namespace Microsoft.AspNetCore.Components.WebView.Maui
{
    public class RootComponent
    {
        public string? Selector { get; set; }

        public Type? ComponentType { get; set; }
    }

    public partial class BlazorWebView : Microsoft.Maui.Controls.View
    {
        public string? HostPage { get; set; }

        public ObservableCollection<RootComponent> RootComponents { get; } = [];
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class BlazorWebViewServiceCollectionExtensions
    {
        public static IServiceCollection AddMauiBlazorWebView(this IServiceCollection services)
            => services.AddBlazorWebView();
    }
}
