namespace PelneNix.Reporting;

/// <summary>Kinds of report the app can produce.</summary>
public enum ReportKind
{
    /// <summary>
    /// Values count up from zero in this order, so reordering renumbers them.
    /// </summary>
    EmployeeList, EmployeeDetail, Attendance, Timesheet, Leave, LeaveBalance,
    LeaveCalendar, DocumentExpiry, ManualEntries, Corrections, Approvals, AuditHistory
}

/// <summary>A coloured status tag inside a table cell.</summary>
public enum Tone { Neutral, Good, Warning, Bad, Info }
