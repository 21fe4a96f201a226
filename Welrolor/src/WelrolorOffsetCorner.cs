/*
 * Three-member enum; Round is zero, so an unset WelrolorOffsetCorner is Round.
 */
namespace Welrolor
{
    public enum WelrolorOffsetCorner
    {
        Round,
        Sharp,
        Chamfer
    }
}
