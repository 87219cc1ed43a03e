/*
 * Stores and reads weekly timesheets, their per-day entries and their approval log through SQL on
 * a DbSession. Ensure calls Get and inserts a new Draft timesheet only when none exists for that
 * employee and week. ReplaceEntries rewrites a timesheet's entries as a whole. ApprovalHistory
 * joins approvals to timesheets and employees, producing ApprovalHistoryRow records. Dates are cut
 * to .Date before querying, so a time of day in the argument does not change which rows match.
 */
using Dapper;
using PelneNix.Core;

namespace PelneNix.Data.Repositories;

public static class TimesheetRepository
{
    public static Timesheet? Get(DbSession s, long employeeId, DateTime weekStart) =>
        s.Single<Timesheet>("SELECT * FROM Timesheets WHERE EmployeeId = @employeeId AND WeekStart = @weekStart",
            new { employeeId, weekStart = weekStart.Date });

    public static Timesheet? GetById(DbSession s, long id) =>
        s.Single<Timesheet>("SELECT * FROM Timesheets WHERE Id = @id", new { id });

    /// <summary>
    /// Both bounds apply to WeekStart and are inclusive. A null employeeId makes the IS NULL test
    /// true, so timesheets for all employees are returned.
    /// </summary>
    public static List<Timesheet> ForRange(DbSession s, DateTime from, DateTime to, long? employeeId = null) =>
        s.Query<Timesheet>("SELECT * FROM Timesheets WHERE WeekStart >= @from AND WeekStart <= @to AND (@employeeId IS NULL OR EmployeeId = @employeeId) ORDER BY WeekStart",
            new { from = from.Date, to = to.Date, employeeId }).ToList();

    /// <summary>The timesheet whose week covers a date (for keeping timesheets in sync with punches).</summary>
    public static Timesheet? Covering(DbSession s, long employeeId, DateTime date) =>
        s.Single<Timesheet>("SELECT * FROM Timesheets WHERE EmployeeId = @employeeId AND WeekStart <= @date AND WeekEnd >= @date",
            new { employeeId, date = date.Date });

    /// <summary>
    /// Returns the existing timesheet if there is one; otherwise it inserts one. WeekEnd is six
    /// days after the start, so a week starting on a Monday ends on the following Sunday. New rows
    /// start with zero totals, an empty note and IsReturned false. The Id comes from the value
    /// Insert returns.
    /// </summary>
    public static Timesheet Ensure(DbSession s, long employeeId, DateTime weekStart, DateTime now)
    {
        var t = Get(s, employeeId, weekStart);
        if (t != null) return t;
        t = new Timesheet { EmployeeId = employeeId, WeekStart = weekStart.Date, WeekEnd = weekStart.Date.AddDays(6),
            Status = "Draft", CreatedAt = now, UpdatedAt = now };
        t.Id = s.Insert(@"INSERT INTO Timesheets(EmployeeId, WeekStart, WeekEnd, Status, TotalWorkedMinutes, TotalLeaveMinutes, ApprovalNote, IsReturned, CreatedAt, UpdatedAt)
VALUES (@EmployeeId, @WeekStart, @WeekEnd, @Status, 0, 0, '', 0, @CreatedAt, @UpdatedAt)", t);
        return t;
    }

    /// <summary>
    /// Only status, totals, approval fields and UpdatedAt are written. EmployeeId, the week dates
    /// and CreatedAt stay as they were inserted.
    /// </summary>
    public static void Update(DbSession s, Timesheet t)
    {
        s.Execute(@"UPDATE Timesheets SET Status = @Status, TotalWorkedMinutes = @TotalWorkedMinutes, TotalLeaveMinutes = @TotalLeaveMinutes,
    ApprovedByUserId = @ApprovedByUserId, ApprovedByName = @ApprovedByName, ApprovedAt = @ApprovedAt, ApprovalNote = @ApprovalNote,
    IsReturned = @IsReturned, UpdatedAt = @UpdatedAt
WHERE Id = @Id", t);
    }

    /// <summary>Replaces the day entries of a timesheet wholesale.</summary>
    public static void ReplaceEntries(DbSession s, long timesheetId, IEnumerable<TimesheetEntry> entries)
    {
        // Deleting first means entries missing from the new list are dropped. An empty list leaves
        // the timesheet with no entries.
        s.Execute("DELETE FROM TimesheetEntries WHERE TimesheetId = @timesheetId", new { timesheetId });
        foreach (var e in entries)
        {
            // This sets TimesheetId on the caller's own entry objects.
            e.TimesheetId = timesheetId;
            s.Execute(@"INSERT INTO TimesheetEntries(TimesheetId, WorkDate, AttendanceId, ClockIn, ClockOut, BreakMinutes, WorkedMinutes, LeaveMinutes, LeaveType, Notes)
VALUES (@TimesheetId, @WorkDate, @AttendanceId, @ClockIn, @ClockOut, @BreakMinutes, @WorkedMinutes, @LeaveMinutes, @LeaveType, @Notes)", e);
        }
    }

    /// <summary>
    /// Sorting by ClockIn within each WorkDate puts several entries on one day in time order.
    /// </summary>
    public static List<TimesheetEntry> Entries(DbSession s, long timesheetId) =>
        s.Query<TimesheetEntry>("SELECT * FROM TimesheetEntries WHERE TimesheetId = @timesheetId ORDER BY WorkDate, ClockIn",
            new { timesheetId }).ToList();

    public static void AddApproval(DbSession s, TimesheetApproval a) =>
        s.Execute(@"INSERT INTO TimesheetApprovals(TimesheetId, Action, Note, UserId, UserName, OccurredAt) VALUES (@TimesheetId, @Action, @Note, @UserId, @UserName, @OccurredAt)", a);

    /// <summary>
    /// Approvals are listed newest first. Id DESC orders approvals that share the same OccurredAt.
    /// </summary>
    public static List<TimesheetApproval> Approvals(DbSession s, long timesheetId) =>
        s.Query<TimesheetApproval>("SELECT * FROM TimesheetApprovals WHERE TimesheetId = @timesheetId ORDER BY OccurredAt DESC, Id DESC",
            new { timesheetId }).ToList();

    /// <summary>
    /// The time window is half-open, from fromUtc up to but not including toUtc. The inner joins
    /// leave out approvals whose timesheet or employee row is missing. EmployeeName is the first
    /// and last name joined by a space.
    /// </summary>
    public static List<ApprovalHistoryRow> ApprovalHistory(DbSession s, DateTime fromUtc, DateTime toUtc, long? employeeId = null) =>
        s.Query<ApprovalHistoryRow>(
            @"SELECT ta.Action, ta.Note, ta.UserName, ta.OccurredAt, t.EmployeeId, t.WeekStart, e.FirstName || ' ' || e.LastName AS EmployeeName
FROM TimesheetApprovals ta JOIN Timesheets t ON t.Id = ta.TimesheetId JOIN Employees e ON e.Id = t.EmployeeId
WHERE ta.OccurredAt >= @fromUtc AND ta.OccurredAt < @toUtc AND (@employeeId IS NULL OR t.EmployeeId = @employeeId)
ORDER BY ta.OccurredAt DESC, ta.Id DESC", new { fromUtc, toUtc, employeeId }).ToList();
}

/// <summary>
/// Its properties match the column names and aliases selected in ApprovalHistory, which Dapper uses
/// to fill them.
/// </summary>
public sealed class ApprovalHistoryRow
{
    public DateTime OccurredAt { get; set; }
    public string Action { get; set; } = "";
    public string Note { get; set; } = "";
    public string UserName { get; set; } = "";
    public long EmployeeId { get; set; }
    public DateTime WeekStart { get; set; }
    public string EmployeeName { get; set; } = "";
}
