/*
 * Two sets of fixed text labels: the kinds of entity an audit event can refer to, and the actions
 * it can record. The values are readable phrases with spaces and capitals rather than identifiers.
 * Because they are C# const fields, each value is copied into every assembly that uses it when
 * that assembly is compiled, so changing a value means rebuilding those assemblies.
 */
namespace PelneNix.Core;

/// <summary>
/// The kinds of entity an audit event refers to.
/// </summary>
public static class EntityTypes
{
    /// <summary>
    /// Each value is the readable name of an entity kind, and two-word kinds such as Leave Type
    /// keep their space.
    /// </summary>
    public const string Business = "Business";
    public const string User = "User";
    public const string Employee = "Employee";
    public const string Attendance = "Attendance";
    public const string Break = "Break";
    public const string Correction = "Correction";
    public const string Timesheet = "Timesheet";
    public const string LeaveType = "Leave Type";
    public const string LeaveRequest = "Leave Request";
    public const string LeaveLedger = "Leave Ledger";
    public const string Document = "Document";
    public const string Report = "Report";
    public const string Backup = "Backup";
    public const string Settings = "Settings";
    public const string Licence = "Licence";
}

/// <summary>
/// The actions an audit event records.
/// </summary>
public static class AuditActions
{
    /// <summary>
    /// Actions are grouped by area: business and users, employees, time clock and attendance,
    /// timesheets, leave, documents, then system tasks.
    /// </summary>
    public const string BusinessCreated = "Business Created";
    public const string BusinessUpdated = "Business Updated";
    public const string UserCreated = "User Created";
    public const string UserUpdated = "User Updated";
    public const string PinChanged = "PIN Changed";
    public const string SignIn = "Signed In";
    public const string SignOut = "Signed Out";
    public const string SignInFailed = "Sign-in Failed";
    public const string PermissionsChanged = "Permissions Changed";

    public const string EmployeeAdded = "Employee Added";
    public const string EmployeeEdited = "Employee Edited";
    public const string EmployeeArchived = "Employee Archived";
    public const string EmployeeRestored = "Employee Restored";
    public const string EmployeePinSet = "Employee PIN Set";
    public const string EmployeesImported = "Employees Imported";

    /// <summary>
    /// The time clock actions follow a shift step by step, from clock-in through break start and
    /// end to clock-out.
    /// </summary>
    public const string ClockIn = "Clock In";
    public const string BreakStart = "Break Start";
    public const string BreakEnd = "Break End";
    public const string ClockOut = "Clock Out";
    /// <summary>
    /// This has the same text as AttendanceSources.Manual, so the two strings can't be told apart
    /// by value alone.
    /// </summary>
    public const string ManualEntry = "Manual Entry";
    public const string AttendanceCorrection = "Attendance Correction";
    public const string CorrectionRequested = "Correction Requested";
    public const string CorrectionRejected = "Correction Rejected";

    public const string TimesheetApproved = "Timesheet Approved";
    public const string TimesheetReturned = "Timesheet Returned";
    public const string TimesheetReopened = "Timesheet Reopened";
    public const string TimesheetLocked = "Timesheet Locked";
    public const string TimesheetUnlocked = "Timesheet Unlocked";
    public const string TimesheetNote = "Timesheet Note";

    /// <summary>
    /// The leave actions cover a request from draft to cancellation, plus manual and accrued
    /// changes to balances.
    /// </summary>
    public const string LeaveTypeSaved = "Leave Type Saved";
    public const string LeaveSubmitted = "Leave Submitted";
    public const string LeaveDraftSaved = "Leave Draft Saved";
    public const string LeaveApproved = "Leave Approved";
    public const string LeaveDeclined = "Leave Declined";
    public const string LeaveCancelled = "Leave Cancelled";
    public const string BalanceAdjustment = "Balance Adjustment";
    public const string AccrualRecorded = "Accrual Recorded";

    public const string DocumentAdded = "Document Added";
    public const string DocumentArchived = "Document Archived";
    public const string DocumentEdited = "Document Edited";

    /// <summary>
    /// The remaining actions concern reports, exports, backups, restores, settings, the licence and
    /// demo data.
    /// </summary>
    public const string ReportGenerated = "Report Generated";
    public const string DataExported = "Data Exported";
    public const string BackupCreated = "Backup Created";
    public const string RestorePerformed = "Restore Performed";
    public const string SettingsChanged = "Settings Changed";
    public const string LicenceActivated = "Licence Activated";
    public const string LicenceRemoved = "Licence Removed";
    public const string DemoDataLoaded = "Demo Data Loaded";
}
