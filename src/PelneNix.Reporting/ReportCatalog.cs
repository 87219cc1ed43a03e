/*
 * Holds the fixed set of report definitions, built once as a static list with one ReportDefinition
 * per report and looked up by ReportKind. Each entry carries its title, description and group,
 * flags for which filters apply, the status values offered for the status filter, and whether the
 * page is landscape. Get scans All in order and returns the first entry whose kind matches, so
 * every kind a caller asks for must have an entry here.
 */
using PelneNix.Core;

namespace PelneNix.Reporting;

/// <summary>
/// The reports, each stating which filters it uses so the screen can switch the
/// rest off. A report with no employee/department column must not be asked an
/// employee/department question — the filter is greyed instead.
/// </summary>
public static class ReportCatalog
{
    /// <summary>
    /// Shared empty status list for the reports that offer no status choices, so those entries
    /// carry an empty list rather than null.
    /// </summary>
    private static readonly string[] None = [];

    /// <summary>
    /// Get returns the first match in this order, so a repeated kind would resolve to the earlier
    /// entry. Only Employee Detail sets NeedsEmployee, so it is the one report that requires a
    /// single employee. The Employee List statuses are EmployeeStatuses.All with "Archived"
    /// appended as one more choice. From Attendance onward, NeedsEmployee is passed by position as
    /// false while the other flags are named, so the argument order of ReportDefinition must hold.
    /// Statuses and Landscape come last in each entry.
    /// </summary>
    public static readonly IReadOnlyList<ReportDefinition> All =
    [
        new(ReportKind.EmployeeList, "Employee List",
            "Every employee with position, department, employment type and status.",
            "People",
            NeedsEmployee: false, UsesEmployee: false, UsesDepartment: true, UsesDateRange: false, UsesLeaveType: false,
            EmployeeStatuses.All.Concat(["Archived"]).ToArray(), Landscape: true),

        new(ReportKind.EmployeeDetail, "Employee Detail",
            "One employee's record: employment, contacts, documents, leave balances and recent attendance.",
            "People",
            NeedsEmployee: true, UsesEmployee: true, UsesDepartment: false, UsesDateRange: false, UsesLeaveType: false,
            None, Landscape: false),

        new(ReportKind.Attendance, "Attendance Report",
            "Clock-in and clock-out records with breaks and worked time.",
            "Time",
            false, UsesEmployee: true, UsesDepartment: true, UsesDateRange: true, UsesLeaveType: false,
            ["Complete", "Missing Clock-Out", "In Progress"], Landscape: true),

        new(ReportKind.Timesheet, "Timesheet Report",
            "Weekly timesheets with daily hours, leave, totals and approval status.",
            "Time",
            false, UsesEmployee: true, UsesDepartment: true, UsesDateRange: true, UsesLeaveType: false,
            TimesheetStatuses.All, Landscape: true),

        new(ReportKind.ManualEntries, "Manual Entry Report",
            "Every manual time entry with the reason and who recorded it.",
            "Time",
            false, UsesEmployee: true, UsesDepartment: true, UsesDateRange: true, UsesLeaveType: false,
            None, Landscape: true),

        new(ReportKind.Corrections, "Correction Report",
            "Original and corrected times with reasons, requested by and approved by.",
            "Time",
            false, UsesEmployee: true, UsesDepartment: true, UsesDateRange: true, UsesLeaveType: false,
            ["Approved", "Pending", "Rejected"], Landscape: true),

        new(ReportKind.Approvals, "Approval Report",
            "Timesheet approvals, returns, reopenings and locks, plus leave decisions.",
            "Time",
            false, UsesEmployee: true, UsesDepartment: false, UsesDateRange: true, UsesLeaveType: false,
            None, Landscape: true),

        new(ReportKind.Leave, "Leave Report",
            "Leave requests with dates, hours, status and who reviewed them.",
            "Leave",
            false, UsesEmployee: true, UsesDepartment: true, UsesDateRange: true, UsesLeaveType: true,
            LeaveStatuses.All, Landscape: true),

        new(ReportKind.LeaveBalance, "Leave Balance Report",
            "Recorded balances per employee and leave type, from the leave ledger.",
            "Leave",
            false, UsesEmployee: true, UsesDepartment: true, UsesDateRange: false, UsesLeaveType: true,
            None, Landscape: false),

        new(ReportKind.LeaveCalendar, "Leave Calendar Report",
            "Approved and pending leave by date — who is away and when.",
            "Leave",
            false, UsesEmployee: false, UsesDepartment: true, UsesDateRange: true, UsesLeaveType: true,
            ["Approved", "Pending"], Landscape: true),

        new(ReportKind.DocumentExpiry, "Document Expiry Report",
            "Employee documents by expiry date: expired, and expiring within 7, 30, 60 and 90 days.",
            "People",
            false, UsesEmployee: true, UsesDepartment: true, UsesDateRange: false, UsesLeaveType: false,
            ["Expired", "Next 7 Days", "Next 30 Days", "Next 60 Days", "Next 90 Days"], Landscape: false),

        new(ReportKind.AuditHistory, "Audit History",
            "Who did what and when — the record of important actions.",
            "System",
            false, UsesEmployee: false, UsesDepartment: false, UsesDateRange: true, UsesLeaveType: false,
            None, Landscape: true),
    ];

    /// <summary>
    /// Linear search over the twelve entries. A kind with no entry makes First throw
    /// InvalidOperationException instead of returning null.
    /// </summary>
    public static ReportDefinition Get(ReportKind kind) => All.First(r => r.Kind == kind);
}
