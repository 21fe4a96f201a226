/*
 * Nine-member enum; None is zero, so an unset TransformOperation reads None.
 */
namespace Welrolor
{
    public enum TransformOperation
    {
        None,
        ReplacingCustomCurveWithCustomCurve,
        ReplacingCustomCurveWithCurveObject,
        ReplacingCurveObjectWithCustomCurve,
        ModifyingCustomCurveBinding,
        Transforming,
        Copying,
        Undoing,
        /// <summary>
        /// Declared last, so its value is 8; inserting members above renumbers it.
        /// </summary>
        ReplacingCustomCurveWithCustomCurveWhileTransform
    }
}
