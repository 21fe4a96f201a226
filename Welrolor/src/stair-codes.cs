/*
 * Holds a fixed table of stair standards and checks a measured StairSchedule against one of them.
 * The table is built once into _all when the type initialises, with the landscape default first so
 * that Get and IndexOf can fall back to it. Evaluate converts the schedule's length figures from
 * document units to metres. It then emits one StairCheckItem for each figure the chosen code sets,
 * skipping any limit left at zero. Worst and CountFailing condense those items into a verdict, and
 * BuildReport lays out the limits, notes, checks and disclaimer as fixed-width text.
 */
using System;
using System.Collections.Generic;

namespace Welrolor
{
  /// <summary>
  /// Stair design figures drawn from the documents themselves, for a landscape tool:
  /// mainly external steps, with general access figures for context.
  /// </summary>
  public sealed class StairCode
  {
    /// <summary>
    /// Matched case-insensitively by Get and IndexOf, so keys must stay unique regardless of case.
    /// </summary>
    public string Key;
    /// <summary>
    /// Region and Title are joined by ToString and by the report heading.
    /// </summary>
    public string Region;
    public string Title;
    public string Document;

    /// <summary>
    /// All limits below are in metres; a zero means the code sets no figure, and every check in
    /// Evaluate is skipped for a zero limit.
    /// </summary>
    public double MinRise;
    public double MaxRise;
    public double MinGoing;
    public double MaxGoing;
    public double MinWidth;

    public int MinRisersPerFlight;
    public int MaxRisersPerFlight;
    /// <summary>
    /// Used only when both this and AltGoingThreshold are above zero; RequiredMaxRisers then swaps
    /// it in once the going reaches the threshold.
    /// </summary>
    public int AltMaxRisersPerFlight;
    public double AltGoingThreshold;
    /// <summary>
    /// Highest climb allowed between landings, compared with the schedule's MaxFlightRise; zero
    /// skips the check.
    /// </summary>
    public double MaxFlightRise;

    /// <summary>
    /// Minimum landing length. 0 means no fixed figure - see the two below.
    /// Dimensions are stored in metres, documents imperial measurements are kept
    /// in metres even where US practice is in feet-and-inches.
    /// </summary>
    public double MinLandingLength;
    /// <summary>
    /// A multiple of the going, so the landing requirement scales with the tread, for example 3.0
    /// on a 0.30 going asks for 0.90.
    /// </summary>
    public double MinLandingGoings;
    /// <summary>
    /// When set, RequiredLanding raises the requirement to at least the flight width.
    /// </summary>
    public bool LandingAtLeastWidth;

    /// <summary>
    /// Evaluate adds a 2R+G check only when the minimum is above zero; a zero maximum then leaves
    /// the band open above.
    /// </summary>
    public double TwoRPlusGMin;
    public double TwoRPlusGMax;

    /// <summary>
    /// Compared with the schedule's pitch in degrees; zero means no pitch limit.
    /// </summary>
    public double MaxPitchDegrees;
    public string Notes;

    public override string ToString()
    {
      // Gives a readable list entry, for example "UK  -  Utility stair".
      return Region + "  -  " + Title;
    }
  }

  public static class StairCodes
  {
    /// <summary>
    /// Matches the Key of the first table entry, which Get and IndexOf fall back to.
    /// </summary>
    public const string DefaultKey = "landscape-external";

    /// <summary>
    /// Appended, word-wrapped, to the end of every report built by BuildReport.
    /// </summary>
    public const string Disclaimer =
      "Indicative design figures only, transcribed from the documents named. " +
      "Editions change and local amendments apply - confirm against the current " +
      "document and with your approving authority before relying on any of it.";

    /// <summary>
    /// Table order matters: IndexOf returns positions in this list, and entry 0 is the fallback.
    /// </summary>
    public static IList<StairCode> All
    {
      get { return _all; }
    }

    /// <summary>
    /// Returns the entry whose key matches, ignoring case; a null, empty or unknown key resolves to
    /// the default entry through the recursive call on the last line.
    /// </summary>
    public static StairCode Get(string key)
    {
      if (!string.IsNullOrEmpty(key))
      {
        for (int i = 0; i < _all.Count; i++)
          if (string.Equals(_all[i].Key, key, StringComparison.OrdinalIgnoreCase))
            return _all[i];
      }
      if (string.Equals(key, DefaultKey, StringComparison.OrdinalIgnoreCase)) return _all[0];
      return Get(DefaultKey);
    }

    /// <summary>
    /// Returns the list position of a key, or 0 for an unknown or null key, which is the default
    /// entry's position.
    /// </summary>
    public static int IndexOf(string key)
    {
      for (int i = 0; i < _all.Count; i++)
        if (string.Equals(_all[i].Key, key, StringComparison.OrdinalIgnoreCase))
          return i;
      return 0;
    }

    /// <summary>
    /// Builds the list of codes. Each code sets only the fields it stipulates and leaves the rest
    /// at zero, so the checks and report rows for those fields are omitted.
    /// </summary>
    private static List<StairCode> BuildTable()
    {
      return new List<StairCode>
      {
        // The landscape default.
        new StairCode
        {
          // The default must stay first in this list, because Get and IndexOf return index 0 as
          // their fallback.
          Key = DefaultKey,
          Region = "Guide",
          Title = "Comfortable external steps",
          Document = "Landscape practice guide - not a statutory code",
          MinRise = 0.100, MaxRise = 0.165,
          MinGoing = 0.300, MaxGoing = 0.500,
          MinWidth = 1.200,
          MinRisersPerFlight = 2, MaxRisersPerFlight = 12,
          MinLandingLength = 1.200, LandingAtLeastWidth = true,
          TwoRPlusGMin = 0.600, TwoRPlusGMax = 0.660,
          Notes = "Outdoor steps read shallower than indoor stairs because people " +
                  "walk them looking at the view, often without a handrail. " +
                  "A 150 rise on a 350 going (2R+G = 650) is the usual starting point. " +
                  "Single steps are a trip hazard - use two risers or a ramp."
        },

        new StairCode
        {
          Key = "uk-adm-external",
          Region = "UK",
          Title = "External stepped access",
          Document = "Approved Document M Volume 2, para 1.33",
          MinRise = 0.150, MaxRise = 0.170,
          MinGoing = 0.280, MaxGoing = 0.425,
          MinWidth = 1.200,
          MinRisersPerFlight = 2, MaxRisersPerFlight = 12,
          AltMaxRisersPerFlight = 18, AltGoingThreshold = 0.350,
          MinLandingLength = 1.200,
          TwoRPlusGMin = 0.550, TwoRPlusGMax = 0.700,
          Notes = "Applies where external steps form part of an accessible approach. " +
                  "Rise 150-170, going 280-425; schools prefer 150 rise on 280 going. " +
                  "Flights are limited to 12 risers, or 18 once the going reaches 350. " +
                  "Risers are not open, and a continuous handrail runs both sides. " +
                  "Flights wider than 1800 are divided into 1000-1800 channels. " +
                  "The 2R+G band is the BS 8300 / Part K comfort rule, not an AD M figure."
        },

        new StairCode
        {
          Key = "uk-adk-general",
          Region = "UK",
          Title = "General access stair",
          Document = "Approved Document K 2013, Table 1.1",
          MinRise = 0.150, MaxRise = 0.170,
          MinGoing = 0.250, MaxGoing = 0.400,
          MinRisersPerFlight = 2, MaxRisersPerFlight = 12,
          LandingAtLeastWidth = true,
          TwoRPlusGMin = 0.550, TwoRPlusGMax = 0.700,
          Notes = "The normal day-to-day route between levels in a building other than a " +
                  "dwelling, including a common stair serving flats. 12 risers between " +
                  "landings, exceptionally 16 where the plan area is restricted. " +
                  "Landings at the top and bottom of every flight are at least as long as " +
                  "the flight is wide. More than 36 risers in consecutive flights needs a " +
                  "change of direction. AD K sets no width itself."
        },

        new StairCode
        {
          Key = "uk-adk-utility",
          Region = "UK",
          Title = "Utility stair",
          Document = "Approved Document K 2013, Table 1.1",
          MinRise = 0.150, MaxRise = 0.190,
          MinGoing = 0.250, MaxGoing = 0.400,
          MinRisersPerFlight = 2, MaxRisersPerFlight = 16,
          LandingAtLeastWidth = true,
          TwoRPlusGMin = 0.550, TwoRPlusGMax = 0.700,
          Notes = "A stair used for escape, maintenance access, or anything other than " +
                  "the usual day-to-day route. 16 risers between landings."
        },

        new StairCode
        {
          Key = "uk-adk-private",
          Region = "UK",
          Title = "Private stair (single dwelling)",
          Document = "Approved Document K 2013, Table 1.1",
          MinRise = 0.150, MaxRise = 0.220,
          MinGoing = 0.220, MaxGoing = 0.300,
          MinRisersPerFlight = 2, MaxRisersPerFlight = 16,
          LandingAtLeastWidth = true,
          TwoRPlusGMin = 0.550, TwoRPlusGMax = 0.700,
          MaxPitchDegrees = 42.0,
          Notes = "Inside one dwelling only. A stair serving more than one dwelling is a " +
                  "common stair and takes the general access figures instead - using the " +
                  "220 rise on a shared stair is the classic flat-conversion failure. " +
                  "Maximum pitch 42 degrees."
        },

        new StairCode
        {
          Key = "us-ibc",
          Region = "US",
          Title = "Means of egress stairway",
          Document = "IBC 2021, section 1011",
          MinRise = 0.102, MaxRise = 0.178,
          MinGoing = 0.279,
          MinWidth = 1.118,
          MinRisersPerFlight = 2,
          MaxFlightRise = 3.658,
          MinLandingLength = 1.219, LandingAtLeastWidth = true,
          Notes = "Riser 4-7 in (102-178), tread depth 11 in (279) minimum, no maximum. " +
                  "A landing is required every 12 ft (3658) of vertical rise, at least " +
                  "48 in (1219) in the direction of travel and no narrower than the stair. " +
                  "Minimum width 44 in (1118), reducing to 36 in (914) where the occupant " +
                  "load is under 50. Within a flight the largest and smallest riser may " +
                  "differ by no more than 3/8 in (9.5)."
        },

        new StairCode
        {
          Key = "us-irc",
          Region = "US",
          Title = "Dwelling stair",
          Document = "IRC 2021, section R311.7",
          MaxRise = 0.197,
          MinGoing = 0.254,
          MinWidth = 0.914,
          MinRisersPerFlight = 2,
          MaxFlightRise = 3.658,
          MinLandingLength = 0.914, LandingAtLeastWidth = true,
          Notes = "Riser 7 3/4 in (197) maximum, tread depth 10 in (254) minimum, clear " +
                  "width 36 in (914). No minimum riser is set. Landings are at least " +
                  "36 in (914) in the direction of travel. Risers within a flight may " +
                  "differ by no more than 3/8 in (9.5), and so may treads - this is the " +
                  "most commonly failed item."
        },

        new StairCode
        {
          Key = "de-din18065-allgemein",
          Region = "DE",
          Title = "Notwendige Treppe, allgemein",
          Document = "DIN 18065:2020",
          MinRise = 0.140, MaxRise = 0.190,
          MinGoing = 0.260, MaxGoing = 0.370,
          MinWidth = 1.000,
          MinRisersPerFlight = 3, MaxRisersPerFlight = 18,
          MinLandingGoings = 3.0,
          LandingAtLeastWidth = true,
          TwoRPlusGMin = 0.590, TwoRPlusGMax = 0.650,
          Notes = "Steigung 140-190, Auftritt 260-370, nutzbare Laufbreite ab 1000. " +
                  "Schrittmassregel 2s + a = 590-650, Zielwert 630. Nach spaetestens 18 " +
                  "Steigungen ein Zwischenpodest; der Podestauftritt betraegt mindestens " +
                  "3 Auftritte des Laufs und mindestens die nutzbare Laufbreite. Keine " +
                  "Toleranz auf die Grenzmasse; benachbarte Stufen duerfen um hoechstens " +
                  "5 mm abweichen. Die Landesbauordnung geht der DIN vor."
        },

        new StairCode
        {
          Key = "de-din18065-wohnung",
          Region = "DE",
          Title = "Wohngebaeude bis 2 Wohnungen",
          Document = "DIN 18065:2020",
          MinRise = 0.140, MaxRise = 0.200,
          MinGoing = 0.230, MaxGoing = 0.370,
          MinWidth = 0.800,
          MinRisersPerFlight = 3, MaxRisersPerFlight = 18,
          MinLandingGoings = 2.5,
          LandingAtLeastWidth = true,
          TwoRPlusGMin = 0.590, TwoRPlusGMax = 0.650,
          Notes = "Gilt fuer Ein- und Zweifamilienhaeuser sowie Treppen innerhalb einer " +
                  "Wohnung. Steigung 140-200, Auftritt 230-370, nutzbare Laufbreite ab 800. " +
                  "Podestauftritt mindestens 2,5 Auftritte des kleinsten anschliessenden " +
                  "Auftritts."
        },

        new StairCode
        {
          Key = "au-ncc-class1",
          Region = "AU",
          Title = "Class 1 (houses)",
          Document = "NCC Housing Provisions, part 11.2",
          MinRise = 0.115, MaxRise = 0.190,
          MinGoing = 0.240, MaxGoing = 0.355,
          MinRisersPerFlight = 2, MaxRisersPerFlight = 18,
          MinLandingLength = 0.750,
          TwoRPlusGMin = 0.550, TwoRPlusGMax = 0.700,
          Notes = "Riser 115-190, going 240-355, and 2R+G must land between 550 and 700 " +
                  "- the slope relationship is a hard requirement here, not a comfort note. " +
                  "2 to 18 risers per flight. Adjacent risers or goings may vary by no more " +
                  "than 5, and the largest and smallest in a flight by no more than 10."
        },

        new StairCode
        {
          Key = "au-ncc-class2-9",
          Region = "AU",
          Title = "Class 2-9 (commercial, multi-residential)",
          Document = "NCC Volume One, part D3",
          MinRise = 0.115, MaxRise = 0.190,
          MinGoing = 0.250, MaxGoing = 0.355,
          MinRisersPerFlight = 2, MaxRisersPerFlight = 18,
          MinLandingLength = 0.750,
          TwoRPlusGMin = 0.550, TwoRPlusGMax = 0.700,
          Notes = "As Class 1, with the minimum going tightened to 250."
        },

        new StairCode
        {
          Key = "sg-bca-scdf",
          Region = "SG",
          Title = "Exit staircase",
          Document = "BCA Approved Document E.3 / SCDF Fire Code 2023 cl.2.3",
          MaxRise = 0.175,
          MinGoing = 0.275,
          MinWidth = 1.000,
          MinRisersPerFlight = 2, MaxRisersPerFlight = 18,
          MinLandingLength = 1.000, LandingAtLeastWidth = true,
          Notes = "Riser 175 maximum. Tread depth 275 minimum for common areas of " +
                  "residential buildings, relaxing to 225 within a residential unit. " +
                  "An intermediate landing is required within every 18 risers and the " +
                  "clear landing width is at least 1000. BCA gives a general staircase " +
                  "clear width of 900; exit staircases take 1000. Risers and treads are " +
                  "uniform throughout a flight."
        },

        new StairCode
        {
          Key = "hk-bpr",
          Region = "HK",
          Title = "Main staircase",
          Document = "Building (Planning) Regulations Cap.123F, reg.39",
          MaxRise = 0.175,
          MinGoing = 0.225,
          MinWidth = 0.900,
          MinRisersPerFlight = 2, MaxRisersPerFlight = 16,
          LandingAtLeastWidth = true,
          Notes = "Riser 175 maximum, tread 225 minimum measured at the centre of the " +
                  "flight, clear width 900 minimum, clear height 2000, and no more than " +
                  "16 steps in any flight without a landing. The Buildings Department " +
                  "recommends a more generous 300 tread for external staircases. " +
                  "Means-of-escape stairs also pick up the Code of Practice for Fire " +
                  "Safety in Buildings."
        }
      };
    }

    /// <summary>
    /// The landing length a code asks for, given the going and flight width in metres.
    /// </summary>
    public static double RequiredLanding(StairCode code, double going, double width)
    {
      // A null code yields zero, which Evaluate treats as no landing requirement.
      if (code == null) return 0.0;
      // Takes the largest of the fixed length, the going multiple and the width. For example, with
      // no fixed length, 3 goings on a 0.30 going and a 1.2 width, the result is max(0, 0.90, 1.2)
      // = 1.2.
      double required = code.MinLandingLength;
      if (code.MinLandingGoings > 0.0 && going > 0.0)
        required = Math.Max(required, code.MinLandingGoings * going);
      if (code.LandingAtLeastWidth && width > 0.0)
        required = Math.Max(required, width);
      return required;
    }

    /// <summary>The riser limit in force, which for AD M is 18 once the going reaches 350.</summary>
    public static int RequiredMaxRisers(StairCode code, double going)
    {
      // A null code yields zero, and Evaluate skips the flight check for zero.
      if (code == null) return 0;
      // For the entry with 12 and 18 risers and a 0.350 threshold, a 0.340 going gives 12 and a
      // 0.360 going gives 18.
      if (code.AltMaxRisersPerFlight > 0 && code.AltGoingThreshold > 0.0 && going >= code.AltGoingThreshold)
        return code.AltMaxRisersPerFlight;
      return code.MaxRisersPerFlight;
    }

    /// <summary>
    /// Check a measured stair against a code. Figures the code does not stipulate are
    /// left out rather than reported as passing.
    /// </summary>
    internal static List<StairCheckItem> Evaluate(StairCode code, StairSchedule schedule)
    {
      // An empty list is returned for a missing code, an invalid schedule or one with no risers;
      // BuildReport prints a fallback line when the list is empty.
      List<StairCheckItem> items = new List<StairCheckItem>();
      if (code == null || schedule == null || !schedule.IsValid || schedule.RiserCount == 0)
        return items;

      // The range check uses the smallest riser as the low end and the largest as the high end, so
      // a sloped run whose rise drifts is tested at both extremes.
      double rise = ToMetres(schedule.MinRiser);
      double riserMax = ToMetres(schedule.MaxRiser);
      double going = ToMetres(schedule.Run);
      double goingMin = ToMetres(schedule.MinGoing);
      double goingMax = ToMetres(schedule.MaxGoing);
      double width = ToMetres(schedule.Width);
      // Tested on the raw document value; a widest going of zero means the stair has no treads to
      // measure.
      bool hasTread = schedule.MaxGoing > 0.0;

      if (code.MinRise > 0.0 || code.MaxRise > 0.0)
        items.Add(Span("Rise", rise, riserMax, code.MinRise, code.MaxRise));

      // Going and 2R+G are tread figures - a treads-only stair has none, so they are
      // left out rather than reported against whatever value the run happens to hold.
      if (hasTread)
      {
        // As with the rise, the narrowest going must clear the minimum and the widest must stay
        // under the maximum.
        if (code.MinGoing > 0.0 || code.MaxGoing > 0.0)
          items.Add(Span("Going", goingMin, goingMax, code.MinGoing, code.MaxGoing));

        // The low end pairs the smallest riser with the smallest going, and the high end pairs the
        // largest of each. For example, risers 0.150-0.160 and goings 0.300-0.320 give
        // 0.600-0.640.
        if (code.TwoRPlusGMin > 0.0)
          items.Add(Span("2R+G", 2.0 * rise + goingMin, 2.0 * riserMax + goingMax,
            code.TwoRPlusGMin, code.TwoRPlusGMax));
      }

      // Width has only a minimum here; passing 0.0 as the maximum leaves it open-ended.
      if (code.MinWidth > 0.0)
        items.Add(Range("Width", width, code.MinWidth, 0.0));

      if (code.MaxPitchDegrees > 0.0)
      {
        // Pitch comes from the typical riser and run rather than the extremes, with 0.05 degrees
        // of slack, so 42.04 shows as 42.0 and passes against a 42.0 limit.
        double pitch = schedule.PitchDegrees;
        items.Add(new StairCheckItem("Pitch",
          pitch <= code.MaxPitchDegrees + 0.05 ? StairCheckResult.Pass : StairCheckResult.Fail,
          pitch.ToString("0.0") + " deg, max " + code.MaxPitchDegrees.ToString("0.0")));
      }

      // With treads, the smallest going picks the riser limit, so one tight tread below the
      // threshold keeps the lower count. Without treads, the run is used instead.
      int maxFlight = RequiredMaxRisers(code, hasTread ? goingMin : going);
      if (maxFlight > 0)
      {
        // Compared with the longest flight, not the total, so a stair split by landings can exceed
        // the limit overall and still pass.
        bool ok = schedule.MaxRisersInAFlight <= maxFlight;
        items.Add(new StairCheckItem("Flight", ok ? StairCheckResult.Pass : StairCheckResult.Fail,
          schedule.MaxRisersInAFlight.ToString() + " risers, max " + maxFlight.ToString()));
      }

      // The total riser count of the stair is compared with the code's per-flight minimum; a limit
      // of 1 or less is not reported.
      if (code.MinRisersPerFlight > 1 && schedule.RiserCount > 0)
      {
        bool ok = schedule.RiserCount >= code.MinRisersPerFlight;
        items.Add(new StairCheckItem("Min risers", ok ? StairCheckResult.Pass : StairCheckResult.Fail,
          schedule.RiserCount.ToString() + " total, min " + code.MinRisersPerFlight.ToString()));
      }

      if (code.MaxFlightRise > 0.0)
      {
        double climb = ToMetres(schedule.MaxFlightRise);
        // Passes up to one micrometre over the limit, so a climb that converts to exactly the
        // limit is not failed by rounding.
        bool ok = climb <= code.MaxFlightRise + 1e-6;
        items.Add(new StairCheckItem("Flight rise", ok ? StairCheckResult.Pass : StairCheckResult.Fail,
          Mm(climb) + ", max " + Mm(code.MaxFlightRise)));
      }

      // The landing figure uses the run as the going and the flight width.
      double requiredLanding = RequiredLanding(code, going, width);

      // With landings present, the shortest one decides the result.
      if (requiredLanding > 0.0 && schedule.LandingCount > 0)
      {
        double have = ToMetres(schedule.MinLandingLength);
        bool ok = have >= requiredLanding - 1e-6;
        items.Add(new StairCheckItem("Landing", ok ? StairCheckResult.Pass : StairCheckResult.Fail,
          Mm(have) + ", min " + Mm(requiredLanding)));
      }
      else if (requiredLanding > 0.0 && maxFlight > 0 && schedule.RiserCount > maxFlight)
      {
        items.Add(new StairCheckItem("Landing", StairCheckResult.Fail,
          "none, but the stair needs one"));
      }

      return items;
    }

    /// <summary>Worst result among a set of checks, for the headline verdict.</summary>
    internal static StairCheckResult Worst(List<StairCheckItem> items)
    {
      // Starts at Pass, so an empty or null list reads as passing.
      StairCheckResult worst = StairCheckResult.Pass;
      if (items == null) return worst;
      for (int i = 0; i < items.Count; i++)
        if (items[i].Result > worst) worst = items[i].Result;
      return worst;
    }

    internal static int CountFailing(List<StairCheckItem> items)
    {
      int count = 0;
      if (items == null) return 0;
      for (int i = 0; i < items.Count; i++)
        if (items[i].Result != StairCheckResult.Pass) count++;
      return count;
    }

    /// <summary>
    /// Checks a measured span against a band: the low end against the minimum, the high end against
    /// the maximum, each with one micrometre of slack. A zero limit is ignored.
    /// </summary>
    private static StairCheckItem Span(string label, double low, double high,
      double minimum, double maximum)
    {
      bool ok = true;
      if (minimum > 0.0 && low < minimum - 1e-6) ok = false;
      if (maximum > 0.0 && high > maximum + 1e-6) ok = false;

      string bound;
      if (minimum > 0.0 && maximum > 0.0) bound = Mm(minimum) + " - " + Mm(maximum);
      else if (minimum > 0.0) bound = "min " + Mm(minimum);
      else bound = "max " + Mm(maximum);

      // A spread shows as a range, for example low 0.150 and high 0.155 read "150-155 mm"; with no
      // spread, a single "150 mm" is shown.
      string measured = high - low > 1e-9
        ? (low * 1000.0).ToString("0") + "-" + Mm(high) : Mm(low);

      return new StairCheckItem(label, ok ? StairCheckResult.Pass : StairCheckResult.Fail,
        measured + ", " + bound);
    }

    /// <summary>
    /// The single-value form of Span, used where the schedule gives one figure rather than a
    /// spread.
    /// </summary>
    private static StairCheckItem Range(string label, double value, double minimum, double maximum)
    {
      bool ok = true;
      if (minimum > 0.0 && value < minimum - 1e-6) ok = false;
      if (maximum > 0.0 && value > maximum + 1e-6) ok = false;

      string bound;
      if (minimum > 0.0 && maximum > 0.0) bound = Mm(minimum) + " - " + Mm(maximum);
      else if (minimum > 0.0) bound = "min " + Mm(minimum);
      else bound = "max " + Mm(maximum);

      return new StairCheckItem(label, ok ? StairCheckResult.Pass : StairCheckResult.Fail,
        Mm(value) + ", " + bound);
    }

    /// <summary>
    /// Schedule figures are in document units while every code figure is in metres, so each
    /// schedule length passes through here before it is compared.
    /// </summary>
    private static double ToMetres(double documentUnits)
    {
      double result;
      UI.Units.ConvertUnit(documentUnits, Runtime.DocumentUnit.Unit, UI.Unit.Meter, out result);
      return result;
    }

    internal static string Mm(double metres)
    {
      // Rounds to whole millimetres, for example 1.2192 becomes "1219 mm".
      return (metres * 1000.0).ToString("0") + " mm";
    }

    /// <summary>The full standard, as text, for the Standard tab.</summary>
    internal static string BuildReport(StairCode code, StairSchedule schedule)
    {
      // Fills a fixed-width text layout; labels are padded to 18 characters so each value lines up
      // under the others.
      System.Text.StringBuilder sb = new System.Text.StringBuilder();
      if (code == null) return string.Empty;

      sb.AppendLine(code.Region + "  -  " + code.Title);
      sb.AppendLine(code.Document);
      sb.AppendLine();
      sb.AppendLine("LIMITS");
      // Row prints "not set" for a figure of zero, so every code shows the same four limit rows.
      sb.AppendLine(Row("Rise", code.MinRise, code.MaxRise));
      sb.AppendLine(Row("Going", code.MinGoing, code.MaxGoing));
      sb.AppendLine(Row("2R + G", code.TwoRPlusGMin, code.TwoRPlusGMax));
      sb.AppendLine(Row("Clear width", code.MinWidth, 0.0));

      if (code.MaxRisersPerFlight > 0)
      {
        string flight = "  " + "Risers / flight".PadRight(18) + code.MaxRisersPerFlight.ToString() + " max";
        // The alternative count is shown only when both the count and its threshold are set, the
        // same condition RequiredMaxRisers uses.
        if (code.AltMaxRisersPerFlight > 0 && code.AltGoingThreshold > 0.0)
          flight += " (" + code.AltMaxRisersPerFlight.ToString() + " where the going reaches " +
                    Mm(code.AltGoingThreshold) + ")";
        sb.AppendLine(flight);
      }
      if (code.MinRisersPerFlight > 1)
        sb.AppendLine("  " + "Risers / flight".PadRight(18) + code.MinRisersPerFlight.ToString() + " min");
      if (code.MaxFlightRise > 0.0)
        sb.AppendLine("  " + "Rise between".PadRight(18) + Mm(code.MaxFlightRise) + " max");
      if (code.MinLandingLength > 0.0)
        sb.AppendLine("  " + "Landing".PadRight(18) + Mm(code.MinLandingLength) + " min");
      // Each landing rule that applies gets its own line, so a code may list two or three landing
      // figures at once.
      if (code.MinLandingGoings > 0.0)
        sb.AppendLine("  " + "Landing".PadRight(18) + code.MinLandingGoings.ToString("0.#") + " x going min");
      if (code.LandingAtLeastWidth)
        sb.AppendLine("  " + "Landing".PadRight(18) + "at least the flight width");
      if (code.MaxPitchDegrees > 0.0)
        sb.AppendLine("  " + "Pitch".PadRight(18) + code.MaxPitchDegrees.ToString("0.#") + " deg max");

      sb.AppendLine();
      sb.AppendLine("NOTES");
      sb.AppendLine(Wrap(code.Notes, 74, "  "));

      // Evaluate is run again here, so this section always matches the code and schedule passed
      // in.
      if (schedule != null && schedule.IsValid)
      {
        sb.AppendLine();
        sb.AppendLine("THIS STAIR");
        List<StairCheckItem> items = Evaluate(code, schedule);
        for (int i = 0; i < items.Count; i++)
        {
          // Any result other than Pass or Warn is shown as a failure.
          string mark = items[i].Result == StairCheckResult.Pass ? "[ ok ]" :
                        items[i].Result == StairCheckResult.Warn ? "[ ?  ]" : "[FAIL]";
          sb.AppendLine("  " + mark + " " + items[i].Label.PadRight(12) + items[i].Detail);
        }
        // A valid stair can still produce no checks when the code sets none of the figures
        // Evaluate tests.
        if (items.Count == 0)
          sb.AppendLine("  Nothing in this document applies to the current dimensions.");
      }

      sb.AppendLine();
      sb.AppendLine("--");
      sb.AppendLine(Wrap(Disclaimer, 74, ""));
      return sb.ToString();
    }

    private static string Row(string label, double minimum, double maximum)
    {
      string value;
      if (minimum > 0.0 && maximum > 0.0) value = Mm(minimum) + "  -  " + Mm(maximum);
      else if (minimum > 0.0) value = Mm(minimum) + " min";
      else if (maximum > 0.0) value = Mm(maximum) + " max";
      else value = "not set";
      return "  " + label.PadRight(18) + value;
    }

    /// <summary>
    /// Wraps on single spaces so each line's text, not counting the indent, stays within width
    /// characters where possible. A word longer than width still goes on a line of its own.
    /// </summary>
    private static string Wrap(string text, int width, string indent)
    {
      if (string.IsNullOrEmpty(text)) return string.Empty;
      System.Text.StringBuilder sb = new System.Text.StringBuilder();
      string[] words = text.Split(' ');
      int column = 0;
      sb.Append(indent);
      for (int i = 0; i < words.Length; i++)
      {
        // Breaks only after the first word of a line, which is why an over-long word is never
        // split or dropped.
        if (column > 0 && column + words[i].Length + 1 > width)
        {
          sb.AppendLine();
          sb.Append(indent);
          column = 0;
        }
        // The separating space is counted in the column, so a 70-character line takes another word
        // of at most 3 characters under width 74.
        if (column > 0) { sb.Append(' '); column++; }
        sb.Append(words[i]);
        column += words[i].Length;
      }
      return sb.ToString();
    }

    /// <summary>
    /// Built once when the type initialises. Declared after the constants it uses, which are
    /// compile-time values, so BuildTable can read DefaultKey.
    /// </summary>
    private static readonly List<StairCode> _all = BuildTable();
  }
}
