/*
 * Plain holder for wind direction position, wind speed, temperature and pressure, with no
 * behavior.
 */
namespace SeldeNex.Models.Domains
{
    public class MiddleMeteoInfo
    {
        public int WindDirectionPosition {  get; set; }
        public decimal WindSpeed { get; set; }
        public decimal Temperature { get; set; }
        public decimal Pressure { get; set; }
    }
}
