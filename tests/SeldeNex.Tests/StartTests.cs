/*
 * Starts MainApplication and MainActivity by hand, then checks that the window shows MainPage with
 * a BlazorWebView mounting Main at #app, that the screen is kept on, and that the web view's
 * address serves the host page.
 */
using System.Net;
using System.Net.Sockets;
using Android.Runtime;
using Microsoft.AspNetCore.Components.WebView.Maui;

namespace SeldeNex.Tests;

public class StartTests
{
    [Fact]
    public async Task Launch_ShowsMainPageWithBlazorWebViewServingMainAtApp()
    {
        // Binding to port 0 gets a free loopback port; it is released and its number passed in
        // SELDENEX_PORT before the app starts.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Environment.SetEnvironmentVariable("SELDENEX_PORT", ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
        listener.Stop();

        var application = new MainApplication(IntPtr.Zero, JniHandleOwnership.DoNotTransfer);
        application.OnCreate();
        var activity = new MainActivity();
        activity.PerformCreate(null);

        var page = Assert.IsType<MainPage>(activity.MauiWindow!.Page);
        var webView = Assert.IsType<BlazorWebView>(page.Content);
        var root = Assert.Single(webView.RootComponents);
        Assert.Equal(("#app", typeof(Main)), (root.Selector, root.ComponentType));
        Assert.True(Microsoft.Maui.Devices.DeviceDisplay.KeepScreenOn);

        // Any route opens the host page, with the web view's shim and the app's element.
        var hostPage = await new HttpClient().GetStringAsync(new Uri(webView.Address!, "stations"));
        Assert.Contains("window.external", hostPage);
        Assert.Contains("<div id=\"app\">", hostPage);
        Assert.Contains("_framework/blazor.webview.js", hostPage);
    }
}
