/*
 * Estimates annual-leave minutes either from a partial-day time range or from the listed workdays
 * in an inclusive date range multiplied by the standard day length.
 */
namespace PelneNix.Core;

public static class LeaveCalculator
{
    public static int WorkingDays(DateTime start, DateTime end, IReadOnlyCollection<DayOfWeek> workDays)
    {
        if (end.Date < start.Date) return 0;
        var count = 0;
        // Both ends are counted, so Monday to Friday with StandardWorkDays gives 5.
        for (var d = start.Date; d <= end.Date; d = d.AddDays(1))
            if (workDays.Contains(d.DayOfWeek)) count++;
        return count;
    }

    /// <summary>Suggests minutes for an annual-leave request.</summary>
    public static int SuggestMinutes(DateTime start, DateTime end, bool partialDay, TimeSpan? from, TimeSpan? to,
        int standardDayMinutes, IReadOnlyCollection<DayOfWeek> workDays)
    {
        if (partialDay)
        {
            // For example, 9:00 to 12:30 gives 210. A missing time, or an end that is not after
            // the start, gives 0.
            if (from is { } f && to is { } t && t > f) return (int)(t - f).TotalMinutes;
            return 0;
        }
        // A negative standardDayMinutes is treated as 0.
        return WorkingDays(start, end, workDays) * Math.Max(0, standardDayMinutes);
    }

    public static readonly DayOfWeek[] StandardWorkDays = { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday };
}
