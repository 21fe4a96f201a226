namespace UI
{
    /// <summary>
    /// The units a value can carry. None (the default) is a plain number with no unit. The
    /// variant spellings used across the plug-in are aliases with the same value as the unit they
    /// name, so Units treats them alike.
    /// </summary>
    public enum Unit
    {
        None,

        // Length
        Meter,
        Millimeter,
        Centimeter,
        Kilometer,
        Foot,
        FootUS,
        Inch,
        Mile,

        // Angle and slope
        Degree,
        Radian,
        Percent,
        Permille,
        Ratio,
        InchesPerFoot,

        // Area
        MillimeterSq,
        CentimeterSq,
        MeterSq,
        KilometerSq,
        InchSq,
        FootSq,
        MileSq,

        // Volume, speed and time
        MeterCube,
        KilometerHr,
        Hours,

        // Variant spellings
        Meters = Meter,
        Metres = Meter,
        Metre = Meter,
        m = Meter,
        Millimeters = Millimeter,
        Feet = Foot,
        International_Feet = Foot,
        Degrees = Degree,
        Percentage = Percent,
        Number = None,
        Decimal = None,
        Unset = None,
        Unknown = None,
        Undefined = None,
    }
}
