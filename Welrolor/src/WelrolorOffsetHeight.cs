namespace Welrolor
{
    /// <summary>
    /// Values start at zero, so default(WelrolorOffsetHeight) is InPlane.
    /// </summary>
    public enum WelrolorOffsetHeight
    {
        InPlane,
        OnPlane,
        Draped,
    }
}
