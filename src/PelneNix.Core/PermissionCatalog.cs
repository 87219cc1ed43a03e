namespace PelneNix.Core;

/// <summary>
/// Every permission PelneNix knows about, with the name shown to the person and a one-line explanation that
/// says what it really allows. This list has to stay in step with <see cref="Permission"/> — the users screen
/// builds its checkboxes from it, so a permission missing here simply can't be granted.
/// </summary>
public static class PermissionCatalog
{
    /// <summary>
    /// One row per permission: Group is the heading it sits under, Title the checkbox label,
    /// Description the line explaining it. Entries are matched on Permission alone, so each
    /// permission should appear exactly once.
    /// </summary>
    public sealed record Info(Permission Permission, string Group, string Title, string Description);

    /// <summary>
    /// A short linear search. If a permission has no row in All, First throws
    /// InvalidOperationException rather than returning null, so a new Permission value needs its
    /// row here before anything calls Get with it.
    /// </summary>
    public static Info Get(Permission p) => All.First(i => i.Permission == p);

    /// <summary>Ordered the way they appear in the screen. Grouped so related things stay together.</summary>
    public static readonly IReadOnlyList<Info> All = new[]
    {
        new Info(Permission.ViewDashboard, "General", "View the dashboard", "See today's attendance, action items and upcoming leave."),

        new Info(Permission.ViewEmployees, "People", "View employees", "Open the employee list and employee profiles."),
        new Info(Permission.ManageEmployees, "People", "Add and edit employees", "Add, edit, archive and import employees and set Time Clock PINs."),
        new Info(Permission.ViewPersonalDetails, "People", "View personal details", "See dates of birth, home addresses, emergency contacts and hourly rates."),
        new Info(Permission.ManageDocuments, "People", "Manage employee documents", "Add, open and archive employee documents."),

        new Info(Permission.UseTimeClock, "Time", "Open the Time Clock", "Start the Time Clock (kiosk) on this computer."),
        new Info(Permission.ViewAttendance, "Time", "View attendance", "See attendance records, breaks and corrections."),
        new Info(Permission.ManageAttendance, "Time", "Manual entries and corrections", "Add manual time entries and correct recorded times (with a reason)."),
        new Info(Permission.ApproveCorrections, "Time", "Approve corrections", "Approve or reject correction requests made at the Time Clock."),

        new Info(Permission.ViewTimesheets, "Time", "View timesheets", "See weekly timesheets."),
        new Info(Permission.ApproveTimesheets, "Time", "Approve timesheets", "Approve, return and reopen weekly timesheets."),
        new Info(Permission.LockTimesheets, "Time", "Lock timesheets", "Lock approved timesheets (for example after payroll) and unlock them."),

        new Info(Permission.ViewLeave, "Leave", "View leave", "See leave requests, the leave calendar and recorded balances."),
        new Info(Permission.ManageLeave, "Leave", "Create leave requests", "Create and cancel leave requests for employees."),
        new Info(Permission.ApproveLeave, "Leave", "Approve leave", "Approve or decline leave requests."),
        new Info(Permission.AdjustLeaveBalances, "Leave", "Adjust leave balances", "Record opening balances and manual adjustments (a reason is always required)."),

        new Info(Permission.RunReports, "Reporting", "Run reports", "Preview, print and export reports."),
        new Info(Permission.ViewAudit, "Reporting", "View audit history", "See who did what and when."),

        new Info(Permission.ManageBackups, "System", "Create backups", "Create backups and change automatic backup settings."),
        new Info(Permission.RestoreBackups, "System", "Restore backups", "Replace current data with a backup (a safety backup is always made first)."),
        new Info(Permission.ManageSettings, "System", "Change settings", "Change business, attendance, leave and document settings."),
        new Info(Permission.ManageUsers, "System", "Manage users and permissions", "Add users, reset PINs and choose what managers can do."),
        new Info(Permission.ManageLicence, "System", "Manage the licence", "Activate or remove the PelneNix licence on this computer."),
    };

    /// <summary>What a manager starts with. Enough to run the business day to day, no more.</summary>
    public static readonly IReadOnlyList<Permission> ManagerDefaults = new[]
    {
        Permission.ViewDashboard,
        Permission.ViewEmployees, Permission.ManageEmployees, Permission.ManageDocuments,
        Permission.UseTimeClock,
        Permission.ViewAttendance, Permission.ManageAttendance, Permission.ApproveCorrections,
        Permission.ViewTimesheets, Permission.ApproveTimesheets,
        Permission.ViewLeave, Permission.ManageLeave, Permission.ApproveLeave,
        Permission.RunReports,
        Permission.ManageBackups,

        // Not personal details, not system settings, not managing users, not the licence: those stay with the
        // administrator unless the administrator changes this list on purpose.
    };

    /// <summary>
    /// A kiosk account starts with the Time Clock and nothing else: no dashboard, employee list,
    /// attendance or reports, in line with the Kiosk role's "Time Clock only" wording.
    /// </summary>
    public static readonly IReadOnlyList<Permission> KioskDefaults = new[] { Permission.UseTimeClock };
}
