/*
 * Lists the permissions a role can hold. Members are numbered from zero in declaration order, so
 * inserting or reordering one renumbers every member after it.
 */
namespace PelneNix.Core;

/// <summary>
/// What a role may do.
/// </summary>
public enum Permission
{
    ViewDashboard,
    ViewEmployees,
    ManageEmployees,
    ViewPersonalDetails,
    UseTimeClock,
    ViewAttendance,
    ManageAttendance,
    ApproveCorrections,
    ViewTimesheets,
    ApproveTimesheets,
    LockTimesheets,
    ViewLeave,
    ManageLeave,
    ApproveLeave,
    AdjustLeaveBalances,
    ManageDocuments,
    RunReports,
    ViewAudit,
    ManageBackups,
    RestoreBackups,
    ManageSettings,
    ManageUsers,
    ManageLicence
}
