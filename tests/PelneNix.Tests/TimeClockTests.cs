/*
 * These tests drive the Time Clock and attendance records through one signed-in app on a fixed
 * clock, moving the clock forward between punches so worked minutes can be checked exactly. Each
 * test gets a fresh data folder and one employee from WithEmployee, then adds staff, kiosk users,
 * leave or manual shifts as it needs. Refusals are checked by catching BusinessRuleException
 * messages or ValidationException error codes, and then checking that the record was left
 * unchanged.
 */
using PelneNix.Core;
using PelneNix.Core.Validation;
using PelneNix.Services;

namespace PelneNix.Tests;

public class TimeClockTests
{
    private static readonly DateTime Today = TestApp.Now.Date;
    private static readonly DateTime Yesterday = Today.AddDays(-1);

    /// <summary>
    /// The clock is returned so a test can advance it between punches; the employee is saved after
    /// the administrator signs in.
    /// </summary>
    private static (AppServices App, FixedClock Clock, Employee Mia) WithEmployee(DateTime now)
    {
        var clock = new FixedClock(now);
        var app = TestApp.SignedIn(clock);
        return (app, clock, app.Employees.Save(StartAndPeopleTests.Staff("EMP-001")));
    }

    /// <summary>
    /// The break always lasts 30 minutes from breakAt; for example, 9 to 17 with breakAt 12 gives a
    /// 12:00–12:30 break and 480 − 30 = 450 worked minutes.
    /// </summary>
    private static ManualEntryRequest Shift(long employeeId, DateTime day, double from, double to, double? breakAt = null) =>
        new(employeeId, day, day.AddHours(from), day.AddHours(to), "Clock was offline",
            BreakStart: breakAt is { } b ? day.AddHours(b) : null, BreakEnd: breakAt is { } e ? day.AddHours(e + 0.5) : null);

    [Fact]
    public void Time_clock_moves_through_the_day_and_worked_minutes_exclude_the_unpaid_break()
    {
        // The clock starts at 08:00 today, so the whole shift ends at 16:30, before any later day.
        var (app, clock, mia) = WithEmployee(Today.AddHours(8));
        app.Employees.SetKioskPin(mia.Id, "2580", "2580");
        app.Auth.CreateUser(new User { Username = "kiosk", DisplayName = "Front Counter", Role = Roles.Kiosk }, "7391", "7391");
        // The punches below run while the kiosk user is signed in, not the administrator.
        app.Auth.SignIn("kiosk", "7391");
        AttendanceState State() => app.Attendance.Status(mia.Id).State;

        Assert.True(app.Employees.KioskSignIn(mia.Id, "2580").Success);
        app.Attendance.ClockIn(mia.Id);
        Assert.Equal(AttendanceState.Working, State());
        // The elapsed time is 4 h working, 30 min on break, then 4 h working, which is 510 minutes
        // on the clock.
        clock.Advance(TimeSpan.FromHours(4));
        app.Attendance.StartBreak(mia.Id);
        Assert.Equal(AttendanceState.OnBreak, State());
        clock.Advance(TimeSpan.FromMinutes(30));
        app.Attendance.EndBreak(mia.Id);
        Assert.Equal(AttendanceState.Working, State());
        clock.Advance(TimeSpan.FromHours(4));
        var record = app.Attendance.ClockOut(mia.Id);

        Assert.Equal(AttendanceState.ClockedOut, State());
        // The 30-minute break is unpaid, so 510 − 30 = 480, and the record, the status and the
        // timesheet day all agree.
        Assert.Equal(480, app.Attendance.Calc(record).WorkedMinutes);
        Assert.Equal(480, app.Attendance.Status(mia.Id).WorkedTodayMinutes);
        Assert.Equal(480, app.Timesheets.Week(mia.Id, Today).Days.Single(d => d.Date == Today).WorkedMinutes);
    }

    [Fact]
    public void Time_clock_refuses_punches_out_of_turn_and_archived_staff()
    {
        var (app, _, mia) = WithEmployee(Today.AddHours(8));
        // This returns the refusal message so each wrong-turn punch can be matched by its ending
        // text.
        string Refused(Action punch) => Assert.Throws<BusinessRuleException>(punch).Message;

        Assert.EndsWith("needs to clock in before starting a break.", Refused(() => app.Attendance.StartBreak(mia.Id)));
        Assert.EndsWith("isn't clocked in, so they can't clock out.", Refused(() => app.Attendance.ClockOut(mia.Id)));
        app.Attendance.ClockIn(mia.Id);
        Assert.EndsWith("is already clocked in.", Refused(() => app.Attendance.ClockIn(mia.Id)));
        Assert.EndsWith("isn't on a break.", Refused(() => app.Attendance.EndBreak(mia.Id)));
        app.Attendance.StartBreak(mia.Id);
        // A clock-out is refused while the break is still open.
        Assert.EndsWith("End the break before clocking out.", Refused(() => app.Attendance.ClockOut(mia.Id)));
        // Archiving is refused while the employee is still on a break, because that still counts
        // as clocked in.
        Assert.StartsWith("Mia Nguyen is still clocked in.", Refused(() => app.Employees.Archive(mia.Id)));

        var tom = app.Employees.Save(StartAndPeopleTests.Staff("EMP-002", "Tom", "Lee"));
        app.Employees.Archive(tom.Id);
        // An archived employee can't clock in at all.
        Assert.EndsWith("isn't an active employee, so they can't use the Time Clock.", Refused(() => app.Attendance.ClockIn(tom.Id)));
    }

    [Fact]
    public void Kiosk_pins_must_be_hard_to_guess_and_wrong_pins_lock_the_employee_out_for_a_while()
    {
        var (app, clock, mia) = WithEmployee(TestApp.Now);
        string Try(string pin) => app.Employees.KioskSignIn(mia.Id, pin).Message;

        // Signing in is refused before any PIN has been set.
        Assert.StartsWith("You don't have a Time Clock PIN yet.", Try("2580"));
        // "1234" is refused with a Weak error, and "2580" is then accepted.
        Assert.True(Assert.Throws<ValidationException>(() => app.Employees.SetKioskPin(mia.Id, "1234", "1234")).Result.Has("Weak"));
        app.Employees.SetKioskPin(mia.Id, "2580", "2580");
        // Every wrong try before the last allowed one gives the same plain message; the
        // MaxKioskAttempts-th wrong try starts the lockout.
        for (var i = 1; i < EmployeeService.MaxKioskAttempts; i++) Assert.Equal("That PIN isn't right. Please try again.", Try("9999"));
        Assert.Equal("Too many incorrect PINs. The Time Clock is paused for you for 2 minutes.", Try("9999"));

        // During the lockout even the correct PIN fails.
        var locked = app.Employees.KioskSignIn(mia.Id, "2580");
        Assert.False(locked.Success);
        Assert.StartsWith("Too many incorrect PINs. Please wait", locked.Message);
        // Moving one second past KioskLockout is enough to allow sign-in again.
        clock.Advance(EmployeeService.KioskLockout + TimeSpan.FromSeconds(1));
        Assert.True(app.Employees.KioskSignIn(mia.Id, "2580").Success);
    }

    [Fact]
    public void Manual_entries_and_corrections_change_records_and_keep_the_originals()
    {
        var (app, _, mia) = WithEmployee(TestApp.Now);

        var shift = app.Attendance.AddManualEntry(Shift(mia.Id, Yesterday, 9, 17, breakAt: 12));
        // The shift from 09:00 to 17:00 with a 12:00–12:30 unpaid break gives 450 minutes and is
        // marked as a manual entry.
        Assert.Equal((AttendanceSources.Manual, 450), (shift.Source, app.Attendance.Calc(shift).WorkedMinutes));

        // A correction made directly by the administrator is approved at once and moves clock-in
        // to 08:30.
        Assert.Equal(CorrectionStatuses.Approved, app.Attendance.Correct(shift.Id, CorrectionFields.ClockIn, Yesterday.AddHours(8.5), "Started early").Status);
        var asked = app.Attendance.RequestCorrection(mia.Id, shift.Id, CorrectionFields.ClockOut, Yesterday.AddHours(17.5), "Stayed late");
        // A requested correction leaves clock-out at 17:00 until it is approved.
        Assert.Equal(Yesterday.AddHours(17), app.Attendance.Get(shift.Id).ClockOut);
        app.Attendance.ApproveCorrection(asked.Id);
        var declined = app.Attendance.RequestCorrection(mia.Id, shift.Id, CorrectionFields.ClockOut, Yesterday.AddHours(18), "Stayed later");
        app.Attendance.RejectCorrection(declined.Id, "Site closed at 17:30");
        // This adds an unpaid 15-minute break from 15:00 to 15:15.
        app.Attendance.AddMissedBreak(shift.Id, Yesterday.AddHours(15), Yesterday.AddHours(15.25), paid: false, "Forgot to punch");
        app.Attendance.SetNotes(shift.Id, "  Checked with site  ");

        var record = app.Attendance.Get(shift.Id);
        Assert.Equal((Yesterday.AddHours(8.5), Yesterday.AddHours(9)), (record.ClockIn, record.OriginalClockIn));
        Assert.Equal((Yesterday.AddHours(17.5), Yesterday.AddHours(17)), (record.ClockOut, record.OriginalClockOut));
        Assert.Equal(2, record.Breaks.Count);
        // 08:30 to 17:30 is 540 minutes, less the 30-minute lunch and the 15-minute missed break,
        // which gives 495.
        Assert.Equal(540 - 45, app.Attendance.Calc(record).WorkedMinutes);
        // The notes were saved with their surrounding spaces trimmed.
        Assert.Equal("Checked with site", record.Notes);
        Assert.Equal(CorrectionStatuses.Rejected, app.Attendance.Corrections(shift.Id).Single(c => c.Id == declined.Id).Status);
    }

    [Fact]
    public void Manual_entries_and_corrections_that_do_not_fit_are_refused()
    {
        var (app, _, mia) = WithEmployee(TestApp.Now);
        var shift = app.Attendance.AddManualEntry(Shift(mia.Id, Yesterday, 9, 17, breakAt: 12));
        string[] Codes(Action change) => Assert.Throws<ValidationException>(change).Result.Errors.Select(e => e.Code).ToArray();

        // 16:00–18:00 overlaps the 09:00–17:00 shift.
        Assert.Equal(["Overlap"], Codes(() => app.Attendance.AddManualEntry(Shift(mia.Id, Yesterday, 16, 18))));
        // The break runs 19:45–20:15, so it ends after the 20:00 clock-out.
        Assert.Equal(["Outside"], Codes(() => app.Attendance.AddManualEntry(Shift(mia.Id, Yesterday, 18, 20, breakAt: 19.75))));
        // The entry ends at 11:00, which is later than the clock's 10:00.
        Assert.Equal(["Future"], Codes(() => app.Attendance.AddManualEntry(Shift(mia.Id, Today, 8, 11))));
        // Setting clock-in to its current 09:00 is refused as no change.
        Assert.Equal(["Same"], Codes(() => app.Attendance.Correct(shift.Id, CorrectionFields.ClockIn, Yesterday.AddHours(9), "No change")));
        // A clock-out at 08:00 would come before the 09:00 clock-in.
        Assert.Equal(["TimeOrder"], Codes(() => app.Attendance.Correct(shift.Id, CorrectionFields.ClockOut, Yesterday.AddHours(8), "Typo")));
        // 12:00–13:00 overlaps the existing 12:00–12:30 break.
        Assert.Equal(["Overlap"], Codes(() => app.Attendance.AddMissedBreak(shift.Id, Yesterday.AddHours(12), Yesterday.AddHours(13), false, "Lunch")));

        var tom = app.Employees.Save(StartAndPeopleTests.Staff("EMP-002", "Tom", "Lee"));
        // Tom may not ask for a correction to Mia's shift.
        Assert.StartsWith("You can only ask for corrections to your own times.", Assert.Throws<BusinessRuleException>(() =>
            app.Attendance.RequestCorrection(tom.Id, shift.Id, CorrectionFields.ClockIn, Yesterday.AddHours(8), "Mine")).Message);
        var asked = app.Attendance.RequestCorrection(mia.Id, shift.Id, CorrectionFields.ClockIn, Yesterday.AddHours(8), "Early");
        app.Attendance.RejectCorrection(asked.Id, "No");
        // A correction that was rejected can't be approved later.
        Assert.Equal("This correction has already been rejected.",
            Assert.Throws<BusinessRuleException>(() => app.Attendance.ApproveCorrection(asked.Id)).Message);
    }

    [Fact]
    public void Shifts_in_an_approved_week_cannot_be_changed()
    {
        var (app, _, mia) = WithEmployee(TestApp.Now);
        // This is seven days before the start of Today's week, so the shift lies in a finished
        // week that can be approved.
        var monday = app.Timesheets.WeekOf(Today).AddDays(-7);
        var shift = app.Attendance.AddManualEntry(Shift(mia.Id, monday, 9, 17, breakAt: 12));
        app.Timesheets.Approve(mia.Id, monday);
        string Refused(Action change) => Assert.Throws<BusinessRuleException>(change).Message;

        Assert.Contains("is approved. Reopen it before changing times.",
            Refused(() => app.Attendance.Correct(shift.Id, CorrectionFields.ClockIn, monday.AddHours(8), "Started early")));
        // New manual entries are refused for any day of the approved week, not just the day of the
        // existing shift.
        Assert.Contains("is approved.", Refused(() => app.Attendance.AddManualEntry(Shift(mia.Id, monday.AddDays(1), 9, 17))));
        Assert.Contains("is approved.", Refused(() => app.Attendance.AddMissedBreak(shift.Id, monday.AddHours(15), monday.AddHours(15.25), false, "Tea")));
        // The refused changes left the clock-in at 09:00 and the week with its single record.
        Assert.Equal(monday.AddHours(9), app.Attendance.Get(shift.Id).ClockIn);
        Assert.Single(app.Attendance.Records(monday, monday.AddDays(6)));
    }

    [Fact]
    public void Day_view_shows_who_is_in_on_break_or_on_leave_and_shifts_open_16_hours_are_missing_clock_outs()
    {
        // Dan clocks in at 08:00 yesterday; after 25 hours it is 09:00 today and his shift is
        // still open.
        var (app, clock, dan) = WithEmployee(Yesterday.AddHours(8));
        app.Attendance.ClockIn(dan.Id);
        clock.Advance(TimeSpan.FromHours(25));
        var ann = app.Employees.Save(StartAndPeopleTests.Staff("EMP-002", "Ann", "Ho"));
        var ben = app.Employees.Save(StartAndPeopleTests.Staff("EMP-003", "Ben", "Ray"));
        var cat = app.Employees.Save(StartAndPeopleTests.Staff("EMP-004", "Cat", "Lim"));
        app.Attendance.ClockIn(ann.Id);
        app.Attendance.ClockIn(ben.Id);
        // Ann and Ben clocked in at 09:00, so at 10:30 Ann has 90 worked minutes.
        clock.Advance(TimeSpan.FromMinutes(90));
        app.Attendance.StartBreak(ben.Id);
        var unpaid = app.Leave.Types().Single(t => t.Name == "Unpaid Leave");
        // Cat's approved leave covers today only, so she shows the leave type's name while still
        // not clocked in.
        var leave = app.Leave.Submit(new LeaveRequest { EmployeeId = cat.Id, LeaveTypeId = unpaid.Id, StartDate = Today, EndDate = Today, RequestedMinutes = 456 });
        app.Leave.Approve(leave.Id);

        // Each row of the day view is keyed by employee id so the checks can pick each person out.
        var day = app.Attendance.Day(Today).ToDictionary(r => r.Employee.Id);

        Assert.Equal(AttendanceState.Working, day[ann.Id].State);
        Assert.Equal(90, day[ann.Id].WorkedMinutes);
        Assert.Equal(AttendanceState.OnBreak, day[ben.Id].State);
        Assert.Equal(("Unpaid Leave", AttendanceState.NotClockedIn), (day[cat.Id].StatusText, day[cat.Id].State));
        Assert.Equal("Missing Clock-Out", day[dan.Id].StatusText);
        Assert.Equal(dan.Id, Assert.Single(app.Attendance.MissingClockOuts()).EmployeeId);
        // The open shift is flagged both on today's view and on yesterday's, the day it started.
        Assert.Equal("Missing Clock-Out", app.Attendance.Day(Yesterday).Single(r => r.Employee.Id == dan.Id).StatusText);
    }
}
