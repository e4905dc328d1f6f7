// Stand-in for MAUI's Android layer (MauiApplication, MauiAppCompatActivity, Platform's Android
// members): it runs the app's Android entry points as Android and MAUI would, on plain net10.0.
using Android.OS;
using Android.Runtime;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.DependencyInjection;

namespace Microsoft.Maui
{
    public abstract class MauiApplication : Android.App.Application
    {
        protected MauiApplication(IntPtr handle, JniHandleOwnership ownership)
        {
        }

        public static MauiApplication Current { get; private set; } = null!;

        public IServiceProvider Services { get; private set; } = null!;

        public IApplication Application { get; private set; } = null!;

        protected abstract MauiApp CreateMauiApp();

        /// <summary>
        /// Installs this stand-in device's Essentials and the MAUI dispatcher, then builds the app
        /// and keeps it, as MAUI's Android application does when Android creates it.
        /// </summary>
        public virtual void OnCreate()
        {
            StandInDevice.Install(GetType().Assembly);
            Current = this;
            var mauiApp = CreateMauiApp();
            Services = mauiApp.Services;
            Application = Services.GetRequiredService<IApplication>();
        }
    }

    public class MauiAppCompatActivity : Android.App.Activity
    {
        internal static MauiAppCompatActivity? Current { get; private set; }

        /// <summary>The MAUI window this activity shows.</summary>
        public Microsoft.Maui.Controls.Window? MauiWindow { get; private set; }

        /// <summary>
        /// Becomes the current activity, creates the window from the app (its page) and starts the
        /// BlazorWebView on that page.
        /// </summary>
        protected override void OnCreate(Bundle? savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Current = this;
            var app = MauiApplication.Current;
            MauiWindow = (Microsoft.Maui.Controls.Window)app.Application.CreateWindow(new ActivationState(new MauiContext(app.Services)));
            if ((MauiWindow.Page as Microsoft.Maui.Controls.ContentPage)?.Content is BlazorWebView webView)
                webView.Start(app.Services);
        }
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    public static class AndroidPlatformMembers
    {
        extension(Platform)
        {
            public static Android.App.Activity? CurrentActivity => MauiAppCompatActivity.Current;

            public static Android.Content.Context AppContext => Android.App.Application.Context;
        }
    }
}
