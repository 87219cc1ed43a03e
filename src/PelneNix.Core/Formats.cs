namespace PelneNix.Core;

/// <summary>Australian date/time formatting: DD/MM/YYYY, h:mm AM/PM, $ currency.</summary>
public static class Formats
{
    // A copy of the en-AU culture with "AM"/"PM" instead of "am"/"pm". Working on a copy means we never
    // modify the shared CultureInfo.GetCultureInfo("en-AU") singleton (which would be a global mutation).
    public static readonly System.Globalization.CultureInfo AU = CreateCulture();

    private static System.Globalization.CultureInfo CreateCulture()
    {
        // GetCultureInfo returns a read-only instance, so Clone is needed before the designators
        // can be set.
        var c = (System.Globalization.CultureInfo)System.Globalization.CultureInfo.GetCultureInfo("en-AU").Clone();
        c.DateTimeFormat.AMDesignator = "AM";
        c.DateTimeFormat.PMDesignator = "PM";
        return c;
    }

    public static string Date(DateTime? d) => d?.ToString("dd/MM/yyyy", AU) ?? "";
    public static string LongDate(DateTime d) => d.ToString("dddd, d MMMM yyyy", AU);
    public static string ShortDate(DateTime d) => d.ToString("ddd dd/MM", AU);
    /// <summary>
    /// The 24-hour form pads the hour ("07:05"); the 12-hour form does not ("7:05 AM").
    /// </summary>
    public static string Time(DateTime? d, bool twentyFourHour = false) => d is null ? "" : d.Value.ToString(twentyFourHour ? "HH:mm" : "h:mm tt", AU);
    public static string DateTime(DateTime? d) => d?.ToString("dd/MM/yyyy h:mm tt", AU) ?? "";
    public static string Money(decimal amount) => amount.ToString("C2", AU);

    /// <summary>Minutes as "8h 15m".</summary>
    public static string Duration(int? minutes)
    {
        // Null shows as a dash, so an unknown duration is never confused with "0h 00m".
        if (minutes is not int m) return "—";
        var sign = m < 0 ? "-" : "";
        m = Math.Abs(m);
        // Minutes are always two digits: -75 gives "-1h 15m" and 5 gives "0h 05m".
        return $"{sign}{m / 60}h {m % 60:00}m";
    }

    /// <summary>
    /// Invariant culture keeps the decimal point a dot: 90 minutes gives "1.50".
    /// </summary>
    public static string Hours(int minutes) =>
        ((decimal)minutes / 60).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Zero counts as positive: 0 gives "+0.00" and -45 gives "-0.75".
    /// </summary>
    public static string SignedHours(int minutes) =>
        (minutes >= 0 ? "+" : "-") + ((decimal)Math.Abs(minutes) / 60).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Only 1 is singular, so 0 gives "0 hours".
    /// </summary>
    public static string Plural(this int n, string word) => $"{n} {word}{(n == 1 ? "" : "s")}";
}
