/*
 * Android application class whose only job is to hand MAUI the app built by
 * MauiProgram.CreateMauiApp.
 */
using System;
using Android.App;
using Android.Runtime;

namespace SeldeNex
{
    [Application]
    public class MainApplication : MauiApplication
    {
        /// <summary>
        /// Android calls this constructor with a native handle and its ownership.
        /// </summary>
        public MainApplication(IntPtr handle, JniHandleOwnership ownership)
            : base(handle, ownership)
        {
        }

        protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
    }
}
