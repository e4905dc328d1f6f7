/*
 * Static values for the app's display version, its numeric form and the BLE protocol version.
 */
namespace SeldeNex.Models
{
    public static class GlobalParams
    {
        public static string Version { get; } = "V 1.29";
        public static string VersionNum { get; } = "29";
        public static byte BleProtocolVersion { get; } = 6;

    }

}
