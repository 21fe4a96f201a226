/*
 * Two-member enum; SunlightHours is zero, so it is the default value.
 */
namespace Welrolor
{
    public enum SunlightMode
    {
        SunlightHours,
        Irradiance,
    }
}
