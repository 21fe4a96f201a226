using System;
using System.Collections.Generic;

namespace Welrolor
{
  /// <summary>
  /// One figure in a comparison against a standard.
  /// </summary>
  public sealed class StairCheckItem
  {
    public string Label;
    public string Detail;
    public StairCheckResult Result;

    public StairCheckItem(string label, StairCheckResult result, string detail)
    {
      Label = label;
      Result = result;
      Detail = detail;
    }
  }

  public class StairLanding
  {
    public double Length { get; set; }
    /// <summary>
    /// Defaults to 1, so a new landing sits after the first riser.
    /// </summary>
    public int AtRiser { get; set; } = 1;

    public StairLanding()
    {
    }

    public StairLanding(int atRiser, double length)
    {
      AtRiser = atRiser;
      Length = length;
    }

    public StairLanding Clone()
    {
      return new StairLanding(AtRiser, Length);
    }
  }

  /// <summary>
  /// One part of the run, measured from bottom to top.
  /// </summary>
  internal sealed class StairElement
  {
    public double Start;
    public double End;
    public double Z;
    public bool IsLanding;
    public bool IsApproach;
    public int LevelIndex;
    // The flight this part belongs to.
    public int FlightIndex;
    // Which step this part is, counted in risers from the start. -1 where the part
    // is not a step.
    public int StepIndex = -1;

    /// <summary>
    /// Negative if End is before Start; nothing here orders them.
    /// </summary>
    public double Length
    {
      get { return End - Start; }
    }
  }

  /// <summary>
  /// The measured layout of a stair along its path.
  /// </summary>
  internal sealed class StairSchedule
  {
    public double CurveLength;
    public double RequiredLength;
    public double StartZ;
    public double EndZ;
    public double TotalRise;
    /// <summary>
    /// The typical riser; the checks use MinRiser and MaxRiser instead.
    /// </summary>
    public double Riser;
    // The tightest and widest risers in the run. A sloped run changes its rise
    // a little from top to bottom, so a single number understates it.
    public double MinRiser;
    public double MaxRiser;
    /// <summary>
    /// The typical going. Evaluate also treats it as the going for landing length and, with no
    /// treads, for the riser limit.
    /// </summary>
    public double Run;
    // The tightest and widest tread seen along the run.
    public double MinGoing;
    public double MaxGoing;
    public int RiserCount;
    public int LandingCount;
    public int FlightCount;
    public int MaxRisersInAFlight;
    // The greatest height climbed between two landings.
    public double MaxFlightRise;
    public double MinLandingLength;
    public double Width;
    public bool FollowsCurve;
    public bool LandingFitUsed;
    public bool IsValid;
    public readonly List<StairElement> Elements = new List<StairElement>();
    public int Direction = 1;
    public string Message = string.Empty;

    public bool RisersVary
    {
      get { return MaxRiser - MinRiser > 1e-9; }
    }

    public bool GoingsVary
    {
      // Tolerance of 0.1 percent of the widest going.
      get { return MaxGoing - MinGoing > 0.001 * Math.Max(MaxGoing, 1e-9); }
    }

    // 2R+G for the typical riser and going.
    public double TwoRPlusG
    {
      // Uses the typical figures, unlike Evaluate's check, which brackets the minimum and maximum.
      get { return 2.0 * Riser + Run; }
    }

    // Pitch in degrees, from the typical riser and going.
    public double PitchDegrees
    {
      get
      {
        // A zero run counts as vertical, giving 90 degrees, rather than dividing by zero.
        return Run <= 1e-12 ? 90.0 : Math.Atan2(Riser, Run) * (180.0 / Math.PI);
      }
    }
  }
}
