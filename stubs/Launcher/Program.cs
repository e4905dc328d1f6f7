// Stand-in for Android starting the app: creates MainApplication and runs its OnCreate (which
// builds the MAUI app), then creates MainActivity and runs its OnCreate, as Android does; the
// activity's page shows the BlazorWebView, served to a browser. Runs until Ctrl+C or SIGTERM stops
// the web view.
using Android.Runtime;
using Microsoft.AspNetCore.Components.WebView.Maui;

var application = new SeldeNex.MainApplication(IntPtr.Zero, JniHandleOwnership.DoNotTransfer);
application.OnCreate();

var activity = new SeldeNex.MainActivity();
activity.PerformCreate(null);

await ((BlazorWebView)((Microsoft.Maui.Controls.ContentPage)activity.MauiWindow!.Page!).Content).Stopped;
