/*
 * Counts the trial days left from a UTC start, clamped to 0 through 14.
 */
namespace PelneNix.Core;

public static class TrialCalculator
{
    public const int TrialDays = 14;
    public const int EndingSoonDays = 3;

    public static int DaysRemaining(DateTime startUtc, DateTime nowUtc)
    {
        if (nowUtc < startUtc) return TrialDays;
        // Partial days are dropped: 2.9 days elapsed leaves 12.
        var elapsed = (int)Math.Floor((nowUtc - startUtc).TotalDays);
        return Math.Clamp(TrialDays - elapsed, 0, TrialDays);
    }
}
