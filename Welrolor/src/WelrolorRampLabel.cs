namespace Welrolor
{
    /// <summary>
    /// None is zero, so an unset WelrolorRampLabel defaults to None.
    /// </summary>
    public enum WelrolorRampLabel
    {
        None,
        Slope,
        StartElevation,
        EndElevation,
    }
}
