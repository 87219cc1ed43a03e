/*
 * A weekly timesheet header with per-day entries and an approval log, as plain data. Entries and
 * approvals point back to the header by TimesheetId. The header holds week totals in minutes,
 * while each entry holds its own break, worked and leave minutes.
 */
namespace PelneNix.Core;

public sealed class Timesheet
{
    public long Id { get; set; }
    public long EmployeeId { get; set; }
    public DateTime WeekStart { get; set; }
    public DateTime WeekEnd { get; set; }
    public string Status { get; set; } = "Draft";
    public int TotalWorkedMinutes { get; set; }
    public int TotalLeaveMinutes { get; set; }
    public long? ApprovedByUserId { get; set; }
    public DateTime? ApprovedAt { get; set; }
    public string ApprovedByName { get; set; } = "";
    public string ApprovalNote { get; set; } = "";
    /// <summary>
    /// A flag kept apart from Status, so a returned sheet is marked here rather than by a status
    /// value.
    /// </summary>
    public bool IsReturned { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public sealed class TimesheetEntry
{
    public long Id { get; set; }
    public long TimesheetId { get; set; }
    public DateTime WorkDate { get; set; }
    /// <summary>
    /// Nullable, as are ClockIn and ClockOut, so an entry can exist with no linked attendance
    /// record.
    /// </summary>
    public long? AttendanceId { get; set; }
    public DateTime? ClockIn { get; set; }
    public DateTime? ClockOut { get; set; }
    public int BreakMinutes { get; set; }
    public int WorkedMinutes { get; set; }
    public int LeaveMinutes { get; set; }
    public string LeaveType { get; set; } = "";
    public string Notes { get; set; } = "";
}

public sealed class TimesheetApproval
{
    public long Id { get; set; }
    public long TimesheetId { get; set; }
    public string Action { get; set; } = "";
    public string Note { get; set; } = "";
    public long? UserId { get; set; }
    public string UserName { get; set; } = "";
    public DateTime OccurredAt { get; set; }
}
