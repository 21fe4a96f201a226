/*
 * Distinguishes the two railing element kinds: swept profiles and arrays.
 */
namespace Welrolor;

public enum RailingType
{
    Sweep,
    Array,
}
