namespace SeldeNex.Models.Domains
{
    /// <summary>
    /// Главный класс данных ветрового парус 
    /// </summary>
    public class MeteoInfo
    {
        /// <summary>
        /// индентификатор устройства (ID)
        /// </summary>
        public byte Id {  get; set; }

        /// <summary>
        /// Направление ветра относительно корпуса прибора (градусы)
        /// </summary>
        public int WindDirection { get; set; }

        /// <summary>
        /// Направление ветра от севера (градусы)
        /// </summary>
        public int WindDirectionByNord { get; set; }

        /// <summary>
        /// Скорость ветра
        /// </summary>
        public decimal WindSpeed { get; set; }

        /// <summary>
        /// Температура
        /// </summary>
        public decimal Temperature { get; set; }

        /// <summary>
        /// Атмосферное давление
        /// </summary>
        public decimal Pressure { get; set; }

        /// <summary>
        /// Влажность
        /// </summary>
        public byte Humidity { get; set; }

        public int Percentage { get; set; }

        /// <summary>
        /// Широта
        /// </summary>
        public float Latitude { get; set; }

        /// <summary>
        /// Долгота
        /// </summary>            
        public float Longitude { get; set; }

        public int Distance { get; set; }

        public bool IsEnabled { get; set; }

        public bool IsCompass { get; set; }

        public ushort CompassAzimuth { get; set; }

        public ushort CompassTilt {  get; set; }

        public ushort CompassPitch {  get; set; }

        public byte CompassDecalibration {  get; set; }

        public double HeadingMagneticNorth {  get; set; }

        /// <summary>
        /// Adding 360 before % keeps the result non-negative as long as the heading is in 0..360.
        /// Example: 10 - 350 + 360 = 20.
        /// </summary>
        public double WindDirectionByDevice
            => (this.WindDirectionByNord - this.HeadingMagneticNorth + 360) % 360;
    }
}
