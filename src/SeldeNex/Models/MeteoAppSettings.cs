/*
 * Mutable settings read by AppManager, where CompassType chooses the clock image and ThemeName is
 * parsed into ThemeEnum at startup.
 */
namespace SeldeNex.Models
{
    public class MeteoAppSettings
    {
        public int Pressure { get; set; }
        public int WindDirection { get; set; }
        public int CompassType { get; set; }
        public int TemperatureType { get; set; }
        public bool HideMeteoDetailHeader { get; set; }
        public string ThemeName { get; set; }
        /// <summary>
        /// MeteoPeriod starts at 10 and VoiceInterval at 5000; every other member starts at its
        /// type's default.
        /// </summary>
        public byte MeteoPeriod { get; set; } = 10;
        public int VoiceInterval { get; set; } = 5000;
        public bool IsShooterProMode { get; set; }
        public int WindSpeedFormat { get; set; }
    }
}
