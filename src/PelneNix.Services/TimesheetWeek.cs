using PelneNix.Core;

namespace PelneNix.Services;

/// <summary>One day of a weekly timesheet: its records with their calculations, and any approved leave.</summary>
public sealed class TimesheetDay
{
    public DateTime Date { get; init; }
    public List<AttendanceRecord> Records { get; init; } = new();

    /// <summary>The calculation of each record, in the same order as <see cref="Records"/>.</summary>
    public List<ShiftCalculation> Calcs { get; init; } = new();

    public LeaveRequest? Leave { get; init; }
    public int LeaveMinutes { get; init; }
    public bool IsFuture { get; init; }

    public DateTime? ClockIn => Records.Count > 0 ? Records.Min(r => r.ClockIn) : null;
    /// <summary>
    /// Blank while any shift of the day is still open, even if the others have ended.
    /// </summary>
    public DateTime? ClockOut => Records.Count > 0 && Records.All(r => r.ClockOut is not null) ? Records.Max(r => r.ClockOut) : null;
    public int BreakMinutes => Calcs.Sum(c => c.TotalBreakMinutes);
    public int UnpaidBreakMinutes => Calcs.Sum(c => c.UnpaidBreakMinutes);

    /// <summary>Worked minutes (rounded when rounding is on), or null when a shift can't be calculated.</summary>
    public int? WorkedMinutes => Calcs.Any(c => c.WorkedMinutes is null) ? null : Calcs.Sum(c => c.RoundedWorkedMinutes ?? c.WorkedMinutes!.Value);
}

/// <summary>One employee's week, calculated from the records; <see cref="Stored"/> is the approval snapshot, if any.</summary>
public sealed class TimesheetWeek
{
    public required Employee Employee { get; init; }
    public DateTime WeekStart { get; init; }
    public DateTime WeekEnd => WeekStart.AddDays(6);
    public List<TimesheetDay> Days { get; init; } = new();
    public Timesheet? Stored { get; init; }
    public List<AttendanceCorrection> Corrections { get; init; } = new();
    public int RoundingMinutes { get; init; }
    public List<TimesheetApproval> History { get; init; } = new();
    public string Status { get; init; } = TimesheetStatuses.Draft;

    /// <summary>
    /// Locked counts as approved.
    /// </summary>
    public bool IsApproved => Status is TimesheetStatuses.Approved or TimesheetStatuses.Locked;
    /// <summary>
    /// A day with only leave counts, so a leave-only week can be approved and exported.
    /// </summary>
    public bool HasRecords => Days.Any(d => d.Records.Count > 0 || d.LeaveMinutes > 0);

    /// <summary>
    /// A single day that can't be calculated makes the whole week total null.
    /// </summary>
    public int? TotalWorkedMinutes => Days.Any(d => d.WorkedMinutes is null) ? null : Days.Sum(d => d.WorkedMinutes!.Value);
    public int TotalLeaveMinutes => Days.Sum(d => d.LeaveMinutes);

    /// <summary>What must be resolved before the week can be approved: problems with finished shifts, and pending corrections.</summary>
    public IReadOnlyList<string> Warnings =>
        Days.SelectMany(d => d.Records.Zip(d.Calcs)
                .Where(x => x.First.Status != AttendanceRecordStatuses.Open)
                .SelectMany(x => x.Second.Issues.Select(i => $"{Formats.ShortDate(d.Date)}: {i}")))
            .Concat(Corrections.Where(c => c.Status == CorrectionStatuses.Pending)
                .Select(c => $"{Formats.ShortDate(c.BusinessDate)}: a {c.FieldName.ToLowerInvariant()} correction is waiting for review."))
            .ToList();
}

public sealed record TimesheetSummary(
    Employee Employee, DateTime WeekStart, string Status, int? TotalWorkedMinutes, int TotalLeaveMinutes, int WarningCount, bool HasRecords);
