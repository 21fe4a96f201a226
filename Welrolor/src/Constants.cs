namespace Welrolor
{
    /// <summary>
    /// Defaults shared by the sizable and railing bakes.
    /// </summary>
    public static class Constants
    {
        // Full layer paths ("::" separates parents), created when no bake layer is set.
        public const string DefaultSweepBakeLayerPath = "Welrolor::Sweeps";
        public const string DefaultArrayBakeLayerPath = "Welrolor::Arrays";
    }
}
