/*
 * These tests run weekly timesheets and leave through a signed-in app: shifts are added as manual
 * entries in a finished week, and the week is then approved, locked, unlocked, reopened and
 * exported to CSV. They also check how approval adds recorded accrual to the leave ledger and how
 * reopening reverses it. Leave requests move from draft to pending to approved, declined or
 * cancelled, and balances are read back from the ledger after each step. Study Leave and Accruing
 * Annual are leave types that each test creates for itself.
 */
using PelneNix.Core;
using PelneNix.Core.Validation;
using PelneNix.Services;

namespace PelneNix.Tests;

public class TimesheetLeaveTests
{
    /// <summary>Monday of the finished week before TestApp.Now (Wed 10 June 2026).</summary>
    private static readonly DateTime LastMonday = new(2026, 6, 1);
    /// <summary>
    /// This is the Monday of the week after TestApp.Now, so leave starting then lies in the future.
    /// </summary>
    private static readonly DateTime NextMonday = new(2026, 6, 15);

    /// <summary>
    /// The employee number is added to the last name so that several employees in one test have
    /// different names.
    /// </summary>
    private static Employee AddEmployee(AppServices app, string number, string type = EmploymentTypes.FullTime) =>
        app.Employees.Save(new Employee
        {
            EmployeeNumber = number, FirstName = "Mia", LastName = "Nguyen " + number, Position = "Barista",
            EmploymentType = type, StartDate = new DateTime(2025, 1, 6),
        });

    /// <summary>08:00 – 16:30 with a 30-minute unpaid meal break: 480 worked minutes.</summary>
    private static void AddShift(AppServices app, long employeeId, DateTime day) =>
        app.Attendance.AddManualEntry(new ManualEntryRequest(employeeId, day, day.AddHours(8), day.AddHours(16.5),
            "Time Clock was offline", BreakStart: day.AddHours(12), BreakEnd: day.AddHours(12.5)));

    private static LeaveRequest Request(long employeeId, long typeId, DateTime start, DateTime end, int minutes) =>
        new() { EmployeeId = employeeId, LeaveTypeId = typeId, StartDate = start, EndDate = end, RequestedMinutes = minutes, Reason = "Away" };

    /// <summary>
    /// This reads the balance of one leave type from the employee's list of balances.
    /// </summary>
    private static int Balance(AppServices app, long employeeId, long typeId) =>
        app.Leave.Balances(employeeId).Single(b => b.Type.Id == typeId).Minutes;

    [Fact]
    public void Timesheet_week_is_figured_from_records_then_reviewed_approved_locked_reopened_and_exported()
    {
        var app = TestApp.SignedIn();
        var mia = AddEmployee(app, "EMP-101");
        AddShift(app, mia.Id, LastMonday);
        AddShift(app, mia.Id, LastMonday.AddDays(1));

        // Asking with Thursday still gives the week that starts on the Monday.
        var week = app.Timesheets.Week(mia.Id, LastMonday.AddDays(3));
        Assert.Equal(LastMonday, week.WeekStart);
        // Two shifts of 480 minutes each make 960.
        Assert.Equal(960, week.TotalWorkedMinutes);
        Assert.Equal(TimesheetStatuses.NeedsReview, week.Status);
        Assert.Equal(960, app.Timesheets.Summaries(LastMonday).Single(x => x.Employee.Id == mia.Id).TotalWorkedMinutes);
        Assert.Contains(app.Timesheets.AwaitingReview(), x => x.Employee.Id == mia.Id && x.WeekStart == LastMonday);

        app.Timesheets.ReturnForReview(mia.Id, LastMonday, "Check Tuesday's break");
        app.Timesheets.AddNote(mia.Id, LastMonday, "Break confirmed with Mia");
        var approved = app.Timesheets.Approve(mia.Id, LastMonday, "Looks right");

        Assert.Equal(TimesheetStatuses.Approved, approved.Status);
        Assert.Equal(960, approved.Stored!.TotalWorkedMinutes);
        // The approver's name comes from the signed-in administrator.
        Assert.Equal("David Smith", approved.Stored.ApprovedByName);
        Assert.Equal([480, 480], app.Timesheets.ApprovedEntries(approved.Stored.Id).Select(x => x.WorkedMinutes));
        // The history holds the return, the note and the approval in the order they were done.
        Assert.Equal(["Returned for Review", "Note", "Approved"], approved.History.OrderBy(h => h.Id).Select(h => h.Action));
        Assert.DoesNotContain(app.Timesheets.AwaitingReview(), x => x.Employee.Id == mia.Id);

        app.Timesheets.Lock(mia.Id, LastMonday);
        Assert.Equal(TimesheetStatuses.Locked, app.Timesheets.Week(mia.Id, LastMonday).Status);
        // A locked week can't be reopened until it has been unlocked.
        Assert.Throws<BusinessRuleException>(() => app.Timesheets.Reopen(mia.Id, LastMonday, "Wrong rate"));
        app.Timesheets.Unlock(mia.Id, LastMonday, "Payroll query");

        var path = Path.Combine(app.Paths.Root, "payroll.csv");
        app.Timesheets.ExportForPayroll(path, LastMonday, LastMonday.AddDays(6));
        var rows = Csv.Parse(File.ReadAllText(path));
        Assert.Equal("Employee ID", rows[0][0]);
        // Columns 0, 2, 6 and 9 hold the number, the date, the hours and the status; 480 minutes
        // are written as "8.00".
        Assert.Equal(
            [["EMP-101", "2026-06-01", "8.00", "Approved"], ["EMP-101", "2026-06-02", "8.00", "Approved"]],
            rows.Skip(1).Select(r => new[] { r[0], r[2], r[6], r[9] }));

        // Reopening sends the unlocked week back to needing review.
        app.Timesheets.Reopen(mia.Id, LastMonday, "Wrong break on Tuesday");
        Assert.Equal(TimesheetStatuses.NeedsReview, app.Timesheets.Week(mia.Id, LastMonday).Status);
    }

    [Fact]
    public void Approval_needs_a_finished_week_without_missing_clock_outs_and_its_accrual_is_reversed_on_reopen()
    {
        // The clock is kept by the test so it can be set back to last Tuesday for Sam's punch.
        var clock = new FixedClock(TestApp.Now);
        var app = TestApp.SignedIn(clock);
        // The rule accrues 0.0769 of each hour worked, and only for full-time staff.
        var annual = app.Leave.SaveType(new LeaveType
        {
            Name = "Accruing Annual", IsBalanceTracked = true, AccrualPerHourWorked = 0.0769m, AccrualEmploymentTypes = "Full-Time",
        });
        var mia = AddEmployee(app, "EMP-101");
        var sam = AddEmployee(app, "EMP-102");
        var casual = AddEmployee(app, "EMP-103", EmploymentTypes.Casual);
        AddShift(app, mia.Id, LastMonday);
        AddShift(app, casual.Id, LastMonday);

        clock.Current = LastMonday.AddDays(1).AddHours(8);   // Sam clocks in last Tuesday and never clocks out
        app.Attendance.ClockIn(sam.Id);
        clock.Current = TestApp.Now;

        // Sam's open shift from last Tuesday blocks approval of that week.
        var missing = Assert.Throws<BusinessRuleException>(() => app.Timesheets.Approve(sam.Id, LastMonday));
        Assert.Contains("Missing clock-out", missing.Message);
        // The current week is refused because it hasn't ended yet.
        Assert.Contains("isn't finished", Assert.Throws<BusinessRuleException>(() => app.Timesheets.Approve(mia.Id, TestApp.Now)).Message);
        // The refused approval left Sam's week unchanged.
        Assert.Equal(TimesheetStatuses.NeedsReview, app.Timesheets.Week(sam.Id, LastMonday).Status);

        app.Timesheets.Approve(mia.Id, LastMonday);
        app.Timesheets.Approve(casual.Id, LastMonday);

        var accrual = Assert.Single(app.Leave.Ledger(mia.Id, annual.Id));
        Assert.Equal(LedgerTypes.RecordedAccrual, accrual.TransactionType);
        Assert.Equal(37, accrual.Minutes);                    // 480 minutes × 0.0769, rounded
        Assert.Equal(37, Balance(app, mia.Id, annual.Id));
        Assert.Equal(0, Balance(app, casual.Id, annual.Id)); // the rule covers full-time staff only

        // Reopening the week posts a −37 reversal, so the balance returns to 0.
        app.Timesheets.Reopen(mia.Id, LastMonday, "Hours were wrong");

        Assert.Equal(0, Balance(app, mia.Id, annual.Id));
        Assert.Contains(app.Leave.Ledger(mia.Id, annual.Id), x => x.TransactionType == LedgerTypes.Reversal && x.Minutes == -37);
    }

    [Fact]
    public void Leave_goes_from_draft_to_approval_debiting_the_ledger_and_can_be_declined_or_cancelled()
    {
        var app = TestApp.SignedIn();
        var study = app.Leave.SaveType(new LeaveType { Name = "Study Leave", IsBalanceTracked = true });
        var mia = AddEmployee(app, "EMP-101");
        // The employee starts with 960 minutes of Study Leave.
        app.Leave.Adjust(mia.Id, study.Id, LedgerTypes.OpeningBalance, 16 * 60, TestApp.Now, "Carried over from the old payroll");

        // Monday and Tuesday are expected to give 456 minutes each.
        var minutes = app.Leave.SuggestMinutes(mia.Id, NextMonday, NextMonday.AddDays(1), false, null, null);
        Assert.Equal(2 * 456, minutes);
        // Three days are 1368 minutes, which is more than the 960 available, so a Balance warning
        // is raised.
        var tooLong = Request(mia.Id, study.Id, NextMonday, NextMonday.AddDays(2), 3 * 456);
        Assert.Contains(app.Leave.Warnings(tooLong).Warnings, w => w.Code == "Balance");
        Assert.Empty(app.Leave.Warnings(Request(mia.Id, study.Id, NextMonday, NextMonday.AddDays(1), minutes)).Warnings);

        var draft = app.Leave.SaveDraft(Request(mia.Id, study.Id, NextMonday, NextMonday.AddDays(1), minutes));
        Assert.Equal(LeaveStatuses.Draft, draft.Status);
        // A draft doesn't show on the leave calendar until it has been submitted.
        Assert.DoesNotContain(app.Leave.Calendar(NextMonday, NextMonday.AddDays(6)), r => r.Id == draft.Id);

        var pending = app.Leave.Submit(draft);
        Assert.Equal(LeaveStatuses.Pending, pending.Status);
        Assert.Contains(app.Leave.Calendar(NextMonday, NextMonday.AddDays(6)), r => r.Id == draft.Id);
        // Pending minutes are shown apart from the balance, which doesn't change until approval.
        Assert.Equal(minutes, app.Leave.Balances(mia.Id).Single(b => b.Type.Id == study.Id).PendingMinutes);

        app.Leave.Approve(pending.Id, "Enjoy the course");
        // The balance is 960 − 912 = 48 minutes.
        Assert.Equal(16 * 60 - minutes, Balance(app, mia.Id, study.Id));
        Assert.Contains(app.Leave.Ledger(mia.Id, study.Id), x => x.TransactionType == LedgerTypes.ApprovedLeave && x.Minutes == -minutes);

        var declined = app.Leave.Decline(app.Leave.Submit(Request(mia.Id, study.Id, NextMonday.AddDays(7), NextMonday.AddDays(7), 60)).Id, "Busy week");
        var cancelled = app.Leave.Cancel(app.Leave.Submit(Request(mia.Id, study.Id, NextMonday.AddDays(8), NextMonday.AddDays(8), 60)).Id, "Plans changed");
        Assert.Equal(LeaveStatuses.Declined, declined.Status);
        Assert.Equal(LeaveStatuses.Cancelled, cancelled.Status);
        // Declined and cancelled requests drop off the calendar and leave the balance as it was.
        Assert.Equal([pending.Id], app.Leave.Calendar(NextMonday, NextMonday.AddDays(13)).Select(r => r.Id));
        Assert.Equal(16 * 60 - minutes, Balance(app, mia.Id, study.Id));
    }

    [Fact]
    public void Leave_beyond_a_balance_that_may_not_go_negative_is_refused_and_cancelling_approved_leave_restores_it()
    {
        var app = TestApp.SignedIn();
        var study = app.Leave.SaveType(new LeaveType { Name = "Study Leave", IsBalanceTracked = true, AllowNegativeBalance = false });
        var mia = AddEmployee(app, "EMP-101");
        app.Leave.Adjust(mia.Id, study.Id, LedgerTypes.OpeningBalance, 8 * 60, TestApp.Now, "Carried over");

        // A request for 960 minutes against a balance of 480 is submitted, but approval is
        // refused.
        var tooMuch = app.Leave.Submit(Request(mia.Id, study.Id, NextMonday, NextMonday.AddDays(1), 16 * 60));
        Assert.Throws<BusinessRuleException>(() => app.Leave.Approve(tooMuch.Id));
        // After the refusal the request stays pending and the balance stays at 480.
        Assert.Equal(LeaveStatuses.Pending, app.Leave.Get(tooMuch.Id)!.Status);
        Assert.Equal(8 * 60, Balance(app, mia.Id, study.Id));

        // Using exactly the 480 minutes left brings the balance to 0 and is allowed.
        var day = app.Leave.Approve(app.Leave.Submit(Request(mia.Id, study.Id, NextMonday.AddDays(2), NextMonday.AddDays(2), 8 * 60)).Id);
        Assert.Equal(0, Balance(app, mia.Id, study.Id));

        // Cancelling approved leave posts a +480 reversal to the ledger.
        app.Leave.Cancel(day.Id, "Course postponed");

        Assert.Equal(8 * 60, Balance(app, mia.Id, study.Id));
        Assert.Contains(app.Leave.Ledger(mia.Id, study.Id), x => x.TransactionType == LedgerTypes.Reversal && x.Minutes == 8 * 60);
    }
}
