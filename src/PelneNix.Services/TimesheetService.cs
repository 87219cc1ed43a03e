/*
 * Builds an employee's weekly timesheet from attendance records, approved leave and corrections,
 * and moves the stored timesheet between Approved, Needs Review and Locked. Every read and action
 * goes through WeekCore, which recomputes days, totals and status from the records. Reads and
 * approval call FlagStale first, so forgotten clock-outs are flagged before the status is judged.
 * Each action checks a permission, rebuilds or loads the week, updates the stored row, adds an
 * approval-history entry and an audit entry, then commits them together in one session. Approve
 * also freezes a snapshot of entries and records leave accrual, which Reopen reverses.
 */
using PelneNix.Core;
using PelneNix.Core.Validation;
using PelneNix.Data;
using PelneNix.Data.Repositories;

namespace PelneNix.Services;

/// <summary>
/// Weekly timesheets: the calculated view, approving, reopening, locking and payroll export.
/// The numbers shown on screen are always computed from the records, so they cannot drift; an
/// approval stores a snapshot of those numbers at that moment.
/// </summary>
public sealed class TimesheetService
{
    private readonly Database db;
    private readonly UserSession session;
    private readonly AuditService audit;
    private readonly SettingsService settings;
    private readonly LeaveService leave;
    /// <summary>
    /// Supplies Now, UtcNow and Today: Today decides whether a week is finished and which days are
    /// future, and UtcNow stamps every stored change.
    /// </summary>
    private readonly IClock clock;

    public TimesheetService(Database db, UserSession session, AuditService audit, SettingsService settings, LeaveService leave, IClock clock)
    {
        this.db = db;
        this.session = session;
        this.audit = audit;
        this.settings = settings;
        this.leave = leave;
        this.clock = clock;
    }

    /// <summary>
    /// Normalises any date to the first day of its week under the configured WeekStart, so two days
    /// of the same week address the same stored timesheet.
    /// </summary>
    public DateTime WeekOf(DateTime date) => WeekHelper.StartOfWeek(date, settings.WeekStart);

    public TimesheetWeek Week(long employeeId, DateTime anyDayInWeek)
    {
        // The flags written by FlagStale are kept only because the session is committed before
        // returning.
        using var s = db.Begin();
        FlagStale(s);
        var week = WeekCore(s, employeeId, WeekOf(anyDayInWeek));
        s.Commit();
        return week;
    }

    /// <summary>Flags shifts whose clock-out was forgotten.</summary>
    private void FlagStale(DbSession s) =>
        AttendanceRepository.FlagMissingClockOuts(s, clock.Now - AttendanceService.MissingClockOutAfter, clock.UtcNow);

    /// <summary>
    /// Loads the employee, the week's attendance, approved leave and the stored timesheet, then
    /// builds one TimesheetDay per date and derives the status; throws if the employee row is gone.
    /// </summary>
    private TimesheetWeek WeekCore(DbSession s, long employeeId, DateTime weekStart)
    {
        var employee = EmployeeRepository.Get(s, employeeId)
            ?? throw new BusinessRuleException("That employee no longer exists.");
        // weekStart plus six days is the last date of the seven-day week; it is the To bound of
        // both queries below.
        var weekEnd = weekStart.AddDays(6);

        // Keyed by date with the time dropped so records[date] matches; a lookup gives an empty
        // sequence, not an error, for a day with no records.
        var records = AttendanceRepository.ForEmployee(s, employeeId, weekStart, weekEnd)
            .ToLookup(r => r.BusinessDate.Date);

        // Only approved leave reaches LeaveMinutes; pending or rejected requests are ignored.
        var leaveRequests = LeaveRepository.List(s, new LeaveFilter(EmployeeId: employeeId,
                Status: "Approved", From: weekStart, To: weekEnd));

        var workDays = settings.WorkDays;
        var rounding = settings.RoundingMinutes;

        var days = new List<TimesheetDay>();
        foreach (var date in WeekHelper.Days(weekStart))
        {
            // Records and Calcs are parallel lists, Calcs[i] belonging to Records[i]; Snapshot
            // relies on this when it indexes both.
            var dayRecords = records[date].ToList();
            var calcs = dayRecords.Select(r => TimeCalculator.Calculate(
                    r.ClockIn, r.ClockOut, AttendanceService.Spans(r), rounding))
                .ToList();

            // If several approved requests cover the date, only the first returned sets the day's
            // leave minutes and type.
            var leaveRecord = leaveRequests.FirstOrDefault(l => l.Covers(date));
            // IsFuture compares against clock.Today, so today itself is not a future day.
            days.Add(new TimesheetDay
            {
                Date = date,
                Records = dayRecords,
                Calcs = calcs,
                Leave = leaveRecord,
                LeaveMinutes = leaveRecord is null ? 0 : LeaveMinutesOn(leaveRecord, date, workDays),
                IsFuture = date > clock.Today,
            });
        }

        // Null until some action creates the row through TimesheetRepository.Ensure.
        var stored = TimesheetRepository.Get(s, employeeId, weekStart);
        var corrections = AttendanceRepository.Corrections(s, null, null, weekStart, weekEnd, employeeId);

        // A provisional week is built first so the status can be worked out from its figures.
        var provisional = new TimesheetWeek
        {
            Employee = employee,
            WeekStart = weekStart,
            Days = days,
            Stored = stored,
            Corrections = corrections,
            RoundingMinutes = rounding,
            History = stored is null ? [] : TimesheetRepository.Approvals(s, stored.Id),
        };

        // The final week repeats the provisional one with Status filled in, reusing its History so
        // approvals are read once.
        return new TimesheetWeek
        {
            Employee = employee,
            WeekStart = weekStart,
            Days = days,
            Stored = stored,
            Corrections = corrections,
            RoundingMinutes = rounding,
            History = provisional.History,
            Status = StatusOf(provisional, stored),
        };
    }

    /// <summary>
    /// The minutes of an approved leave request that fall on a given day. A partial-day or
    /// single-day request counts in full on its day; a longer one is spread evenly over its
    /// working days, with any remainder going to the earliest of them.
    /// </summary>
    public static int LeaveMinutesOn(LeaveRequest q, DateTime day, IReadOnlyCollection<DayOfWeek> workDays)
    {
        // A date outside the request gives nothing.
        if (!q.Covers(day)) return 0;
        // Partial-day and single-day requests return the full amount for the covered day, even
        // when that day is not a configured work day.
        if (q.IsPartialDay || q.StartDate.Date == q.EndDate.Date) return q.RequestedMinutes;

        var workingDays = LeaveCalculator.WorkingDays(q.StartDate, q.EndDate, workDays);
        // A non-working day inside a multi-day request gets nothing, and a request with no working
        // days yields 0 instead of dividing by zero.
        if (workingDays == 0 || !workDays.Contains(day.DayOfWeek)) return 0;

        // The count of working days from the start up to this day, less one, is the day's
        // zero-based position among the request's working days.
        int index = LeaveCalculator.WorkingDays(q.StartDate, day, workDays) - 1;
        // Example: 2,402 minutes over five working days is 480 each with remainder 2, so indexes 0
        // and 1 get 481 and the other three 480, totalling 2,402.
        return q.RequestedMinutes / workingDays + (index < q.RequestedMinutes % workingDays ? 1 : 0);
    }

    /// <summary>
    /// Order matters: a stored Approved or Locked status wins; a week without records is Draft even
    /// if it was returned; a returned week or any warning means Needs Review.
    /// </summary>
    private string StatusOf(TimesheetWeek week, Timesheet? stored)
    {
        if (stored?.Status is "Approved" or "Locked") return stored.Status;
        if (!week.HasRecords) return "Draft";
        if (stored?.IsReturned == true) return "Needs Review";
        if (week.Warnings.Count > 0) return "Needs Review";
        // A clean week stays In Progress through its last day, including when WeekEnd equals
        // today, and becomes Needs Review from the next day.
        return week.WeekEnd >= clock.Today ? "In Progress" : "Needs Review";
    }

    public List<TimesheetSummary> Summaries(DateTime anyDayInWeek, long? departmentId = null)
    {
        var weekStart = WeekOf(anyDayInWeek);
        using var s = db.Begin();
        // The flags are committed before the employee list is built, so every summary below sees
        // them.
        FlagStale(s);
        s.Commit();

        var employees = EmployeeRepository.List(s,
            new EmployeeFilter(DepartmentId: departmentId, IncludeArchived: false));

        // Employees whose Status isn't Active are listed only when they have attendance that week;
        // the attendance query runs only for them because || short-circuits.
        return employees
            .Where(e => e.Status == "Active"
                || AttendanceRepository.ForEmployee(s, e.Id, weekStart, weekStart.AddDays(6)).Count > 0)
            .Select(e =>
            {
                var week = WeekCore(s, e.Id, weekStart);
                return new TimesheetSummary(e, weekStart, week.Status, week.TotalWorkedMinutes,
                    week.TotalLeaveMinutes, week.Warnings.Count, week.HasRecords);
            })
            .ToList();
    }

    /// <summary>For the Timesheets page's "needs my attention" list: recent finished weeks with
    /// attendance that still need review, newest first.</summary>
    public List<TimesheetSummary> AwaitingReview(int weeksBack = 8)
    {
        // With weeksBack = 8, oldest is 56 days before the current week's start; the range ends
        // the day before it, so the current week is never a candidate.
        var current = WeekOf(clock.Today);
        var oldest = current.AddDays(-7 * weeksBack);
        var result = new List<TimesheetSummary>();

        using var s = db.Begin();
        FlagStale(s);
        s.Commit();

        // Attendance is reduced to distinct employee-and-week pairs, so each week is built once;
        // weeks with leave but no attendance never become candidates.
        var candidates = AttendanceRepository.ForRange(s, oldest, current.AddDays(-1), null, null)
            .Select(r => (EmployeeId: r.EmployeeId, WeekStart: WeekOf(r.BusinessDate)))
            .Distinct()
            .ToList()
            .OrderByDescending(x => x.WeekStart);

        foreach (var (employeeId, weekStart) in candidates)
        {
            var week = WeekCore(s, employeeId, weekStart);
            // Only Needs Review weeks are kept; hasRecords is passed as true because every
            // candidate came from an attendance record.
            if (week.Status == "Needs Review")
                result.Add(new TimesheetSummary(week.Employee, weekStart, week.Status,
                    week.TotalWorkedMinutes, week.TotalLeaveMinutes, week.Warnings.Count, true));
        }

        return result;
    }

    // ---------------------------------------------------------------------------------------- actions

    /// <summary>Freezes the figures (and their payroll breakdown) with who approved them and when.</summary>
    public TimesheetWeek Approve(long employeeId, DateTime anyDayInWeek, string note = "")
    {
        session.Require(Permission.ApproveTimesheets);
        var weekStart = WeekOf(anyDayInWeek);

        using var s = db.Begin();
        // Flagging in the same transaction means the week built next sees any flags this call just
        // wrote.
        FlagStale(s);
        var week = WeekCore(s, employeeId, weekStart);

        // The checks run in this order, so the message shown is for the first rule broken.
        if (week.IsApproved)
            throw new BusinessRuleException($"This timesheet is already {week.Status.ToLowerInvariant()}.");

        // A week can be approved only from the day after its last day, which the message names.
        if (week.WeekEnd >= clock.Today)
            throw new BusinessRuleException(
                $"This week isn't finished yet. Timesheets can be approved from {week.WeekEnd.AddDays(1):dddd d MMMM}.");

        if (!week.HasRecords)
            throw new BusinessRuleException("There's nothing to approve — no attendance or leave was recorded this week.");

        // At most six warnings are listed, each on its own bulleted line.
        if (week.Warnings.Count > 0)
            throw new BusinessRuleException(
                "This timesheet needs attention before it can be approved:" + Environment.NewLine +
                string.Join(Environment.NewLine, week.Warnings.Take(6).Select(w => "•  " + w)));

        var now = clock.UtcNow;
        var ts = TimesheetRepository.Ensure(s, employeeId, weekStart, now);

        // Entries are replaced wholesale with the current calculation, so a week approved,
        // reopened and approved again keeps only the latest snapshot.
        TimesheetRepository.ReplaceEntries(s, ts.Id, Snapshot(week));

        ts.Status = "Approved";
        ts.TotalWorkedMinutes = week.TotalWorkedMinutes!.Value;
        ts.TotalLeaveMinutes = week.TotalLeaveMinutes;
        ts.ApprovedByUserId = session.UserId;
        ts.ApprovedByName = session.Name;
        ts.ApprovedAt = now;
        ts.ApprovalNote = Rules.Clean(note);
        // Clearing IsReturned stops StatusOf reporting Needs Review from this flag if the week is
        // later reopened or unlocked.
        ts.IsReturned = false;
        ts.UpdatedAt = now;
        TimesheetRepository.Update(s, ts);

        TimesheetRepository.AddApproval(s, new TimesheetApproval
        {
            TimesheetId = ts.Id,
            Action = "Approved",
            Note = ts.ApprovalNote,
            UserId = session.UserId,
            UserName = session.Name,
            OccurredAt = now,
        });

        audit.Write(s, "Timesheet Approved", "Timesheet", ts.Id,
            $"Timesheet for {week.Employee.FullName}, week of {weekStart:d MMM yyyy} approved: " +
            $"{Formats.Duration(ts.TotalWorkedMinutes)} worked, {Formats.Duration(ts.TotalLeaveMinutes)} leave." +
            (ts.ApprovalNote.Length > 0 ? " Note: " + ts.ApprovalNote : ""));

        // Accrual is recorded inside the same transaction, so it commits or rolls back with the
        // approval.
        leave.RecordAccrual(s, week.Employee, ts, ts.TotalWorkedMinutes);

        s.Commit();
        // Rebuilds the week in a new session after commit, so the caller gets the stored Approved
        // status and history.
        return Week(employeeId, weekStart);
    }

    /// <summary>
    /// Turns each calculated day into stored entries: one per attendance record, plus the
    /// leave-only entry below.
    /// </summary>
    private static IEnumerable<TimesheetEntry> Snapshot(TimesheetWeek week)
    {
        foreach (var day in week.Days)
        {
            // A day with no records but approved leave still produces an entry so the stored
            // timesheet shows the leave.
            if (day.Records.Count == 0 && day.LeaveMinutes > 0)
            {
                yield return new TimesheetEntry
                {
                    WorkDate = day.Date,
                    LeaveMinutes = day.LeaveMinutes,
                    LeaveType = day.Leave?.LeaveTypeName ?? "",
                };
            }

            // Leave minutes and type go on the first record of the day only, so summing entries
            // counts the day's leave once.
            for (int i = 0; i < day.Records.Count; i++)
            {
                var r = day.Records[i];
                var calc = day.Calcs[i];
                // A calc with no worked minutes is stored as 0; Notes joins the manual reason, a
                // correction count and the record's notes with "; ", skipping empty parts.
                yield return new TimesheetEntry
                {
                    WorkDate = day.Date,
                    AttendanceId = r.Id,
                    ClockIn = r.ClockIn,
                    ClockOut = r.ClockOut,
                    BreakMinutes = calc.TotalBreakMinutes,
                    WorkedMinutes = calc.WorkedMinutes ?? 0,
                    LeaveMinutes = i == 0 ? day.LeaveMinutes : 0,
                    LeaveType = i == 0 ? day.Leave?.LeaveTypeName ?? "" : "",
                    Notes = string.Join("; ", new[]
                    {
                        r.IsManual ? "Manual entry: " + r.ManualReason : "",
                        r.CorrectionCount > 0 ? Formats.Plural(r.CorrectionCount, "correction") : "",
                        r.Notes,
                    }.Where(x => x.Length > 0)),
                };
            }
        }
    }

    /// <summary>Send a week back for attention — e.g. fix a missing clock-out first.</summary>
    public void ReturnForReview(long employeeId, DateTime anyDayInWeek, string note)
    {
        session.Require(Permission.ApproveTimesheets);
        // A blank note is rejected before any session is opened.
        if (Rules.IsBlank(note))
            throw new ValidationException(new ValidationResult().Add("Note", "Explain what needs reviewing.", "Required"));

        var weekStart = WeekOf(anyDayInWeek);

        using var s = db.Begin();
        var week = WeekCore(s, employeeId, weekStart);
        // A week that IsApproved reports as approved is refused here and pointed to Reopen.
        if (week.IsApproved) throw new BusinessRuleException("This timesheet is approved. Reopen it instead.");

        var now = clock.UtcNow;
        // Ensure supplies a stored row even for a week never acted on, so a week can be returned
        // before any approval.
        var ts = TimesheetRepository.Ensure(s, employeeId, weekStart, now);
        ts.Status = "Needs Review";
        // StatusOf reads the stored Status only when it is Approved or Locked; IsReturned is what
        // keeps this week in Needs Review until Approve clears it.
        ts.IsReturned = true;
        ts.UpdatedAt = now;
        TimesheetRepository.Update(s, ts);

        TimesheetRepository.AddApproval(s, new TimesheetApproval
        {
            TimesheetId = ts.Id,
            Action = "Returned for Review",
            Note = Rules.Clean(note),
            UserId = session.UserId,
            UserName = session.Name,
            OccurredAt = now,
        });

        audit.Write(s, "Timesheet Returned", "Timesheet", ts.Id,
            $"Timesheet for {week.Employee.FullName}, week of {weekStart:d MMM yyyy} returned for review: {Rules.Clean(note)}");
        s.Commit();
    }

    /// <summary>Reopening an approved week is logged, and the reason is kept with the timesheet.</summary>
    public void Reopen(long employeeId, DateTime anyDayInWeek, string reason)
    {
        session.Require(Permission.ApproveTimesheets);
        if (Rules.IsBlank(reason))
            throw new ValidationException(new ValidationResult().Add("Reason", "Give a reason for reopening this timesheet.", "Required"));

        var weekStart = WeekOf(anyDayInWeek);

        using var s = db.Begin();
        var ts = TimesheetRepository.Get(s, employeeId, weekStart);
        // Only a stored Approved row can be reopened; a Locked row gets a message to unlock first,
        // and a missing row gets the general message.
        if (ts is null || ts.Status != "Approved")
            throw new BusinessRuleException(ts?.Status == "Locked"
                ? "This timesheet is locked. Unlock it first (administrators or people allowed to lock timesheets)."
                : "Only approved timesheets can be reopened.");

        var employee = EmployeeRepository.Get(s, employeeId)!;
        var now = clock.UtcNow;
        // The accrual from the approval is reversed in the same transaction, before the status
        // changes.
        leave.ReverseAccrual(s, ts, Rules.Clean(reason));
        // The approval fields and frozen entries stay on the row; the audit text below reads
        // ApprovedByName, and the next Approve replaces the entries.
        ts.Status = "Needs Review";
        ts.IsReturned = true;
        ts.UpdatedAt = now;
        TimesheetRepository.Update(s, ts);

        TimesheetRepository.AddApproval(s, new TimesheetApproval
        {
            TimesheetId = ts.Id,
            Action = "Reopened",
            Note = Rules.Clean(reason),
            UserId = session.UserId,
            UserName = session.Name,
            OccurredAt = now,
        });

        audit.Write(s, "Timesheet Reopened", "Timesheet", ts.Id,
            $"Timesheet for {employee.FullName}, week of {weekStart:d MMM yyyy} reopened (was approved by {ts.ApprovedByName}). Reason: {Rules.Clean(reason)}");
        s.Commit();
    }

    /// <summary>Locking prevents any change until someone with the unlock permission says so.</summary>
    public void Lock(long employeeId, DateTime anyDayInWeek)
    {
        session.Require(Permission.LockTimesheets);
        var weekStart = WeekOf(anyDayInWeek);

        using var s = db.Begin();
        var ts = TimesheetRepository.Get(s, employeeId, weekStart);
        // Locking starts only from Approved and Unlock returns to Approved, so a locked week must
        // be unlocked, then reopened, before its figures can change.
        if (ts is null || ts.Status != "Approved") throw new BusinessRuleException("Only approved timesheets can be locked.");

        var employee = EmployeeRepository.Get(s, employeeId)!;
        var now = clock.UtcNow;
        ts.Status = "Locked";
        ts.UpdatedAt = now;
        TimesheetRepository.Update(s, ts);
        TimesheetRepository.AddApproval(s, new TimesheetApproval
        {
            TimesheetId = ts.Id, Action = "Locked", UserId = session.UserId, UserName = session.Name, OccurredAt = now,
        });
        audit.Write(s, "Timesheet Locked", "Timesheet", ts.Id, $"Timesheet for {employee.FullName}, week of {weekStart:d MMM yyyy} locked.");
        s.Commit();
    }

    public void Unlock(long employeeId, DateTime anyDayInWeek, string reason)
    {
        session.Require(Permission.LockTimesheets);
        // Unlike Lock, unlocking requires a reason, which goes into the history and audit.
        if (Rules.IsBlank(reason))
            throw new ValidationException(new ValidationResult().Add("Reason", "Give a reason for unlocking this timesheet.", "Required"));

        var weekStart = WeekOf(anyDayInWeek);
        using var s = db.Begin();
        var ts = TimesheetRepository.Get(s, employeeId, weekStart);
        if (ts is null || ts.Status != "Locked") throw new BusinessRuleException("This timesheet isn't locked.");

        var employee = EmployeeRepository.Get(s, employeeId)!;
        var now = clock.UtcNow;
        // Unlocking restores Approved; the snapshot and accrual are left as they were.
        ts.Status = "Approved";
        ts.UpdatedAt = now;
        TimesheetRepository.Update(s, ts);
        TimesheetRepository.AddApproval(s, new TimesheetApproval
        {
            TimesheetId = ts.Id, Action = "Unlocked", Note = Rules.Clean(reason),
            UserId = session.UserId, UserName = session.Name, OccurredAt = now,
        });
        audit.Write(s, "Timesheet Unlocked", "Timesheet", ts.Id,
            $"Timesheet for {employee.FullName}, week of {weekStart:d MMM yyyy} unlocked. Reason: {Rules.Clean(reason)}");
        s.Commit();
    }

    public void AddNote(long employeeId, DateTime anyDayInWeek, string note)
    {
        // Needs ManageAttendance rather than the approval permission; the note joins the approval
        // history and leaves the status alone.
        session.Require(Permission.ManageAttendance);
        if (Rules.IsBlank(note))
            throw new ValidationException(new ValidationResult().Add("Note", "Write a note.", "Required"));

        var weekStart = WeekOf(anyDayInWeek);
        using var s = db.Begin();
        var employee = EmployeeRepository.Get(s, employeeId)
            ?? throw new BusinessRuleException("That employee no longer exists.");

        var now = clock.UtcNow;
        // Ensure may create the timesheet row just to hold the note.
        var ts = TimesheetRepository.Ensure(s, employeeId, weekStart, now);
        TimesheetRepository.AddApproval(s, new TimesheetApproval
        {
            TimesheetId = ts.Id, Action = "Note", Note = Rules.Clean(note),
            UserId = session.UserId, UserName = session.Name, OccurredAt = now,
        });
        // The audit entry says a note was added but does not repeat its text.
        audit.Write(s, "Timesheet Note", "Timesheet", ts.Id,
            $"Note added to {employee.FullName}'s timesheet for the week of {weekStart:d MMM yyyy}.");
        s.Commit();
    }

    /// <summary>The frozen entries of an approved week, for printing.</summary>
    public List<TimesheetEntry> ApprovedEntries(long timesheetId)
    {
        // Read-only session with no commit; the entries are whatever the last approval stored.
        using var s = db.Open();
        return TimesheetRepository.Entries(s, timesheetId);
    }

    public List<ApprovalHistoryRow> ApprovalHistory(DateTime from, DateTime to, long? employeeId = null)
    {
        using var s = db.Open();
        // Both bounds are midnight local time converted to UTC; the end bound is the start of the
        // day after "to", so that whole day is covered.
        return TimesheetRepository.ApprovalHistory(s, from.Date.ToUniversalTime(),
            to.Date.AddDays(1).ToUniversalTime(), employeeId);
    }

    // ---------------------------------------------------------------------------------------- export

    /// <summary>
    /// Flat CSV of approved (or, optionally, all) weeks for payroll.
    /// The file is written where the caller chooses to save it.
    /// </summary>
    public string ExportForPayroll(string path, DateTime from, DateTime to, bool approvedOnly = true)
    {
        session.Require(Permission.RunReports);
        using var s = db.Open();

        var rows = new List<IReadOnlyList<string>>();
        // Archived employees are included, so weeks of people no longer active still export.
        foreach (var e in EmployeeRepository.List(s, new EmployeeFilter(IncludeArchived: true)))
        {
            // Weeks run from the week containing "from" to the last one starting on or before
            // "to"; the day filter below trims the ends.
            for (var weekStart = WeekOf(from); weekStart <= to; weekStart = weekStart.AddDays(7))
            {
                // No FlagStale call here: the export uses whatever missing-clock-out flags are
                // already stored.
                var week = WeekCore(s, e.Id, weekStart);
                // With approvedOnly, every unapproved week is skipped whole; otherwise each week
                // with records is exported, its status in the last column.
                if (!week.HasRecords || (approvedOnly && !week.IsApproved)) continue;

                // One row per day in range with attendance or leave, built from day-level values
                // rather than per record.
                foreach (var day in week.Days.Where(d => d.Date >= from.Date && d.Date <= to.Date
                    && (d.Records.Count > 0 || d.LeaveMinutes > 0)))
                {
                    // A day with unknown worked minutes gets an empty Worked cell rather than 0,
                    // and a day without leave an empty Leave cell.
                    rows.Add(
                    [
                        e.EmployeeNumber,
                        e.FullName,
                        day.Date.ToString("yyyy-MM-dd"),
                        Formats.Time(day.ClockIn),
                        Formats.Time(day.ClockOut),
                        Formats.Hours(day.UnpaidBreakMinutes),
                        day.WorkedMinutes is { } w ? Formats.Hours(w) : "",
                        day.LeaveMinutes > 0 ? Formats.Hours(day.LeaveMinutes) : "",
                        day.Leave?.LeaveTypeName ?? "",
                        week.Status,
                    ]);
                }
            }
        }

        // Header and row cells are in the same order, so adding a column means changing both.
        Csv.Write(path,
            ["Employee ID", "Employee", "Date", "Clock In", "Clock Out", "Unpaid Break (h)", "Worked (h)", "Leave (h)", "Leave Type", "Timesheet Status"],
            rows);
        // This audit call takes no session; only the file name, not the full path, is logged.
        audit.Write("Data Exported", "Timesheet", null,
            $"Timesheet hours exported for {Formats.Date(from)} – {Formats.Date(to)} ({Formats.Plural(rows.Count, "row")}) to {Path.GetFileName(path)}.");
        return path;
    }
}
