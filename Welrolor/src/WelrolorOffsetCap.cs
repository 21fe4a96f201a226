/*
 * Three-member enum; Flat is zero, so default(WelrolorOffsetCap) is Flat, not None.
 */
namespace Welrolor
{
    public enum WelrolorOffsetCap
    {
        Flat,
        Round,
        None
    }
}
