/*
 * Orientation values, with Undefined as the default zero member.
 */
namespace SeldeNex.Enums
{
    public enum DeviceOrientation
    {
        Undefined,
        Landscape,
        Portrait
    }
}
