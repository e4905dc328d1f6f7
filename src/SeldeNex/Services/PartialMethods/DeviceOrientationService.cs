/*
 * Reads the display rotation and locks the activity's screen orientation. Init must run first with
 * a MauiAppCompatActivity, because SetOrientation writes through that static field.
 */
using Android.Runtime;
using Android.Views;
using SeldeNex.Enums;
using Microsoft.Maui;

namespace SeldeNex.Services.PartialMethods;

public class DeviceOrientationService
{
    private static MauiAppCompatActivity _activity;
    public static void Init(object activity)
    {
        _activity = (MauiAppCompatActivity)activity;
    }
    public DeviceOrientation GetOrientation()
    {
        var windowManager = Android.App.Application.Context.GetSystemService(Android.Content.Context.WindowService).JavaCast<IWindowManager>();
        // Rotation is measured from the display's natural orientation; 90 and 270 count as
        // landscape, and 0 and 180 as portrait.
        var orientation = windowManager.DefaultDisplay.Rotation;

        // Если телефон наклонен вправо, налево
        if (orientation == SurfaceOrientation.Rotation270 || orientation == SurfaceOrientation.Rotation90)
        {
            return DeviceOrientation.Landscape;
        }

        // Если телефон наклонен вверх, вниз
        else
        {
            return DeviceOrientation.Portrait;
        }

    }
    public void SetOrientation(DeviceOrientation orientation)
    {
        switch (orientation)
        {
            case DeviceOrientation.Landscape:
                {
                    _activity.RequestedOrientation = Android.Content.PM.ScreenOrientation.Landscape;
                    break;
                }

            // Any value other than Landscape locks the screen to portrait.
            case DeviceOrientation.Portrait:
            default:
                {
                    _activity.RequestedOrientation = Android.Content.PM.ScreenOrientation.Portrait;
                    break;
                }
        }
    }
}
