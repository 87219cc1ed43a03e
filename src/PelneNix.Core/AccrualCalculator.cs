namespace PelneNix.Core;

/// <summary>Turns recorded worked minutes into accrued leave minutes at a simple manual rate.</summary>
public static class AccrualCalculator
{
    public static int Minutes(int workedMinutes, decimal ratePerHourWorked)
    {
        if (workedMinutes <= 0 || ratePerHourWorked <= 0) return 0;
        // Half minutes round away from zero: 90 worked minutes at 0.05 gives 4.5, recorded as 5.
        return (int)Math.Round(workedMinutes * ratePerHourWorked, MidpointRounding.AwayFromZero);
    }
}
