namespace PelneNix.Core;

/// <summary>Shift maths. Unpaid breaks are not counted as worked time.</summary>
public static class TimeCalculator
{
    /// <summary>
    /// This is also the hard limit for manual entries in Validators.ManualEntry.
    /// </summary>
    public const int LongShiftMinutes = 16 * 60; // flag shifts longer than 16 hours

    /// <summary>
    /// Works the numbers for one shift. Returns what we can say so far even when data is missing or broken,
    /// plus the reasons a manager needs to resolve before approving.
    /// </summary>
    public static ShiftCalculation Calculate(
        DateTime clockIn,
        DateTime? clockOut,
        IEnumerable<BreakSpan> breaks,
        int roundingMinutes = 0)
    {
        var issues = new List<string>();
        // Sorted by start, so the overlap check only needs to compare neighbouring breaks.
        var list = breaks.OrderBy(b => b.Start).ToList();
        // An open break is reported either way. The wording depends on whether the shift itself
        // has ended.
        if (list.Any(b => b.End is null)) issues.Add(clockOut is null ? "A break is still in progress." : "A break has no end time.");
        if (clockOut is null)
        {
            issues.Add("Missing clock-out.");
            // Without a clock-out the worked time is unknown, so report nothing rather than zeros.
            return new ShiftCalculation(
                WorkedMinutes: null,
                RoundedWorkedMinutes: null,
                UnpaidBreakMinutes: ClosedBreakMinutes(list, clockIn, null, paid: false),
                PaidBreakMinutes: ClosedBreakMinutes(list, clockIn, null, paid: true),
                Complete: false,
                Issues: issues);
        }
        var outTime = clockOut.Value;
        if (outTime < clockIn)
        {
            issues.Add("Clock-out is earlier than clock-in.");
            // A reversed shift yields no figures at all, and break minutes are not worked out
            // either.
            return new ShiftCalculation(null, null, 0, 0, false, issues);
        }
        // Flag overlaps
        for (var i = 1; i < list.Count; i++)
            if (list[i - 1].End is { } end && list[i].Start < end) { issues.Add("Breaks overlap."); break; }

        // An open break is tested by its start only.
        if (list.Any(b => b.Start < clockIn || (b.End ?? b.Start) > outTime)) issues.Add("A break falls outside the shift.");
        if (list.Any(b => b.End is { } end && end < b.Start)) issues.Add("A break ends before it starts.");

        // Keep the full precision the closed breaks already have (seconds) rather than truncating to whole
        // minutes before subtracting them from the shift.
        var unpaidSeconds = ClosedBreakSeconds(list, clockIn, outTime, false);
        var paidSeconds = ClosedBreakSeconds(list, clockIn, outTime, true);

        var grossSeconds = (outTime - clockIn).TotalSeconds;
        // This is only a warning; the figures are still produced.
        if (grossSeconds / 60.0 > LongShiftMinutes) issues.Add($"Shift is longer than {LongShiftMinutes / 60} hours.");
        // Floors to whole minutes. Example: 8h 59m 59s gross minus 30m unpaid is 509.98, which
        // gives 509. Max(0) keeps the result from going negative when unpaid breaks add up to more
        // than the shift.
        var worked = (int)Math.Floor(Math.Max(0d, grossSeconds - unpaidSeconds) / 60.0);

        int? rounded = null;
        if (roundingMinutes > 0)
        {
            // Both ends are rounded, but the unrounded unpaid breaks are subtracted. Example with
            // 15: 8:53 to 17:07 becomes 9:00 to 17:00, which is 480 minus 30 unpaid, giving 450.
            var r = RoundNearest(clockIn, roundingMinutes);
            var o = RoundNearest(outTime, roundingMinutes);
            rounded = Math.Max(0, (int)Math.Round((o - r).TotalMinutes - unpaidSeconds / 60.0, MidpointRounding.AwayFromZero));
        }

        return new ShiftCalculation(
            worked,
            rounded,
            PaidBreakMinutes: (int)Math.Round(paidSeconds / 60.0, MidpointRounding.AwayFromZero),
            UnpaidBreakMinutes: (int)Math.Round(unpaidSeconds / 60.0, MidpointRounding.AwayFromZero),
            Complete: list.All(b => b.End is not null),
            Issues: issues);
    }

    /// <summary>
    /// Halves go up: 90 seconds gives 2.
    /// </summary>
    private static int ClosedBreakMinutes(List<BreakSpan> list, DateTime clockIn, DateTime? clockOut, bool paid) =>
        (int)Math.Round(ClosedBreakSeconds(list, clockIn, clockOut, paid) / 60.0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Only closed breaks count. Each one is clipped to the shift, and with a null clockOut only
    /// the start is clipped.
    /// </summary>
    private static double ClosedBreakSeconds(List<BreakSpan> list, DateTime clockIn, DateTime? clockOut, bool paid)
    {
        double total = 0;
        foreach (var b in list.Where(b => b.IsPaid == paid && b.End is not null))
        {
            var s = b.Start < clockIn ? clockIn : b.Start;
            var e = (clockOut is not null && b.End > clockOut ? clockOut.Value : b.End!.Value);
            // A break that ends before it starts, or lies wholly outside the shift, adds nothing
            // after clipping.
            if (e > s) total += (e - s).TotalSeconds;
        }
        return total;
    }

    /// <summary>Minutes worked so far at 'now' (for kiosk display), subtracting unpaid breaks. Whole minutes.</summary>
    public static int ElapsedSoFar(DateTime clockIn, IEnumerable<BreakSpan> breaks, DateTime now)
    {
        // Also covers a now that is earlier than clockIn.
        if (now <= clockIn) return 0;
        double unpaidSeconds = 0;
        // Unlike Calculate, breaks are not clipped to the shift, and an open break runs up to now.
        foreach (var b in breaks.Where(b => !b.IsPaid))
        {
            var end = b.End ?? now;
            if (end > b.Start) unpaidSeconds += (end - b.Start).TotalSeconds;
        }
        // Floors, so 59 seconds of work shows 0.
        return Math.Max(0, (int)Math.Floor(((now - clockIn).TotalSeconds - unpaidSeconds) / 60.0));
    }

    /// <summary>
    /// Rounds to the nearest multiple of minutes counted from tick 0, which lines up with midnight
    /// when minutes divides a day evenly. Halves go up: with 15, 8:07:30 becomes 8:15. Kind is
    /// kept, and a minutes value of zero or less returns t unchanged.
    /// </summary>
    public static DateTime RoundNearest(DateTime t, int minutes)
    {
        if (minutes <= 0) return t;
        var unit = TimeSpan.FromMinutes(minutes).Ticks;
        return new DateTime((t.Ticks + unit / 2) / unit * unit, t.Kind);
    }

    /// <summary>Combine a date and a wall-clock time. If `notBefore` is provided and the result is earlier it rolls to the next day (overnight shifts).</summary>
    public static DateTime Combine(DateTime date, TimeSpan time, DateTime? notBefore = null)
    {
        // Only one day is ever added. Example: 1 Mar at 02:00 with notBefore 1 Mar 22:00 gives 2
        // Mar 02:00.
        var result = date.Date + time;
        if (notBefore is not null && result < notBefore.Value) result = result.AddDays(1);
        return result;
    }
}
