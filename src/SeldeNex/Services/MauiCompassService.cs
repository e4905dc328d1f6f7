/*
 * Tracks the device compass heading in CurrentAzimuth. The constructor subscribes to readings and
 * starts the sensor at UI speed when a compass is supported. Every method checks support first, so
 * without a compass nothing happens and the azimuth stays 0.
 */
using Microsoft.Maui.Devices.Sensors;

namespace SeldeNex.Services
{
    public class MauiCompassService : IDisposable
    {
        public MauiCompassService()
        {
            if (Compass.IsSupported)
            {
                Compass.ReadingChanged += Compass_ReadingChanged;
                Start();
            }
        }

        public int CurrentAzimuth { get; private set; }

        public bool IsSupported => Compass.IsSupported;

        public void Start()
        {
            if (Compass.IsSupported)
            {
                Compass.Start(SensorSpeed.UI);
            }
        }

        public void Stop()
        {
            if (Compass.IsSupported)
            {
                Compass.Stop();
            }
        }

        private void Compass_ReadingChanged(object? sender, CompassChangedEventArgs e)
        {
            // The cast truncates toward zero, so a heading of 359.8 becomes 359.
            CurrentAzimuth = (int)e.Reading.HeadingMagneticNorth;
        }

        public void Dispose()
        {
            if (Compass.IsSupported)
            {
                Compass.ReadingChanged -= Compass_ReadingChanged;
                Compass.Stop();
            }
        }
    }
}
