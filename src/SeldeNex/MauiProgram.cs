/*
 * Builds the MAUI app. It registers App, the Open Sans font, the Blazor WebView, and the
 * singletons that components inject.
 */
using Android.Graphics;
using SeldeNex.Models;
using SeldeNex.Services;
using Microsoft.Extensions.Logging;

namespace SeldeNex
{
    public static class MauiProgram
    {
        public static MauiApp CreateMauiApp()
        {
            var builder = MauiApp.CreateBuilder();
            builder
                .UseMauiApp<App>()
                .ConfigureFonts(fonts =>
        {
            fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
        });

            builder.Services.AddMauiBlazorWebView();
            // AppManager is constructed at once with the service collection itself and registered
            // as a single ready-made instance.
            builder.Services.AddSingleton(new AppManager(builder.Services));

            // The state and service types are created lazily by the container, one instance each.
            builder.Services.AddSingleton<InternetMeteoState>();
            builder.Services.AddSingleton<InternetMeteoService>();

            return builder.Build();
        }
    }
}
