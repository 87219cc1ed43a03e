namespace PelneNix.Core;

public static class WeekHelper
{
    /// <summary>Start of the pay week containing `date`, given which weekday a week begins on.</summary>
    public static DateTime StartOfWeek(DateTime date, DayOfWeek weekStart)
    {
        // Adding 7 keeps the offset non-negative: a Sunday with a Monday start gives (0 - 1 + 7) %
        // 7 = 6, so six days back.
        var offset = ((int)date.DayOfWeek - (int)weekStart + 7) % 7;
        return date.Date.AddDays(-offset);
    }

    public static IEnumerable<DateTime> Days(DateTime weekStart) =>
        Enumerable.Range(0, 7).Select(i => weekStart.Date.AddDays(i));

    /// <summary>
    /// The label covers seven days, ending six days after the start.
    /// </summary>
    public static string Label(DateTime weekStart) => $"{weekStart:d MMM} – {weekStart.AddDays(6):d MMM yyyy}";
}
