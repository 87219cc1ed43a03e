/*
 * Describes a document expiry date against today in three wordings: a banded status, a relative
 * sentence and a list badge whose warning window the caller picks. Each compares calendar dates
 * only, so the time of day never shifts the result.
 */
namespace PelneNix.Core;

public static class ExpiryCalculator
{
    public static string Status(DateTime? expiry, DateTime today)
    {
        if (expiry is not { } e) return "No expiry";
        int days = (e.Date - today.Date).Days;
        // Example: an expiry 10 days out gives "Expires within 30 days". An expiry of today (0
        // days) still counts as not expired.
        return days < 0 ? "Expired"
            : days <= 7 ? "Expires within 7 days"
            : days <= 30 ? "Expires within 30 days"
            : days <= 60 ? "Expires within 60 days"
            : days <= 90 ? "Expires within 90 days"
            : "Valid";
    }

    /// <summary>Plain-English version of the same date, for the expiry panel.</summary>
    public static string Describe(DateTime? expiry, DateTime today)
    {
        if (expiry is not { } e) return "No expiry date";
        int days = (e.Date - today.Date).Days;
        return days < -1 ? $"Expired {-days} days ago"
            : days == -1 ? "Expired yesterday"
            : days == 0 ? "Expires today"
            : days == 1 ? "Expires tomorrow"
            : $"Expires in {days} days";
    }

    /// <summary>Plain wording for the document list, matching the reminders setting.</summary>
    public static string Badge(DateTime? expiry, DateTime today, int warnDays)
    {
        if (expiry is not { } e) return "No Expiry";
        int days = (e.Date - today.Date).Days;
        // With warnDays 14 and one day left, the badge reads "Expiring (1 day)". With a negative
        // warnDays, every unexpired date reads Valid.
        return days < 0 ? "Expired"
            : days <= warnDays ? "Expiring (" + Formats.Plural(days, "day") + ")"
            : "Valid";
    }
}
