/*
 * Two theme values; light is the default zero member.
 */
namespace SeldeNex.Enums
{
    public enum ThemeEnum
    {
        light,
        dark
    }
}
