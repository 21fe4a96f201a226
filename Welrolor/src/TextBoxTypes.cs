/*
 * Four-member enum; None is zero, so an unset TextBoxTypes is None.
 */
namespace Welrolor
{
    public enum TextBoxTypes
    {
        None,
        Slope,
        Elevation_EP,
        Elevation_CP
    }
}
