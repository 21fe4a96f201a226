/*
 * Carries one import status message and an optional progress fraction that may be null.
 */
#nullable enable

namespace UI
{
    public readonly struct ImportProgressInfo
    {
        public string Status { get; }
        public double? Fraction { get; }

        public ImportProgressInfo(string status, double? fraction)
        {
            Status = status;
            Fraction = fraction;
        }
    }
}
