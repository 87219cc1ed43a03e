namespace PelneNix.Core;

/// <summary>
/// The live condition of one employee's shift (open -> working/on break -> closed).
/// </summary>
public enum AttendanceState
{
    /// <summary>
    /// The first member is the enum's default, so an uninitialised AttendanceState reads as not
    /// clocked in.
    /// </summary>
    NotClockedIn,
    Working,
    OnBreak,
    ClockedOut,
}

/// <summary>
/// The persisted condition of one attendance record (a single clock-in), not the
/// live AttendanceState.
/// </summary>
public static class AttendanceRecordStatuses
{
    /// <summary>
    /// These strings are stored with each record, so changing the text stops it matching records
    /// already saved.
    /// </summary>
    public const string Open = "Open";
    public const string Complete = "Complete";
    /// <summary>
    /// The stored text contains a space and a hyphen; compare against this constant rather than
    /// retyping it.
    /// </summary>
    public const string MissingClockOut = "Missing Clock-Out";
}

/// <summary>
/// How an attendance record was created.
/// </summary>
public static class AttendanceSources
{
    /// <summary>
    /// Stored text as well, so keep it stable once records exist.
    /// </summary>
    public const string TimeClock = "Time Clock";
    public const string Manual = "Manual Entry";
}

/// <summary>
/// The states of an attendance correction.
/// </summary>
public static class CorrectionStatuses
{
    public const string Pending = "Pending";
    public const string Approved = "Approved";
    public const string Rejected = "Rejected";
}

/// <summary>One break as the shift maths sees it.</summary>
public sealed record BreakSpan(DateTime Start, DateTime? End, bool IsPaid);

/// <summary>The figures of one shift, and what stops them being final.</summary>
public sealed record ShiftCalculation(
    int? WorkedMinutes,
    int? RoundedWorkedMinutes,
    int UnpaidBreakMinutes,
    int PaidBreakMinutes,
    bool Complete,
    IReadOnlyList<string> Issues)
{
    /// <summary>
    /// Paid and unpaid together; only the unpaid part is taken out of worked time.
    /// </summary>
    public int TotalBreakMinutes => UnpaidBreakMinutes + PaidBreakMinutes;
}
