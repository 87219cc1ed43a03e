using PelneNix.Core;
using PelneNix.Core.Validation;
using PelneNix.Data;
using PelneNix.Data.Repositories;

namespace PelneNix.Services;

/// <summary>
/// Clocking in, breaks, manual entries and corrections.
/// </summary>
/// <remarks>
/// Every method runs its check and its write in <b>one</b> transaction. Nothing
/// is decided from a snapshot read earlier on a different connection — which
/// matters when two clock-ins, or a clock-in and a manual entry, race.
/// </remarks>
public sealed class AttendanceService(Database db, UserSession session, AuditService audit,
    SettingsService settings, IClock clock)
{
    /// <summary>When a shift counts as forgotten: 16 hours after it began.</summary>
    public static readonly TimeSpan MissingClockOutAfter = TimeSpan.FromHours(16);

    /// <summary>Now — to the second. The Time Clock never needs milliseconds.</summary>
    private DateTime Now => TruncateSeconds(clock.Now);

    /// <param name="t">The time to truncate.</param>
    private static DateTime TruncateSeconds(DateTime t) =>
        new(t.Year, t.Month, t.Day, t.Hour, t.Minute, t.Second, t.Kind == DateTimeKind.Utc ? DateTimeKind.Local : t.Kind);

    // =================================================================== state

    /// <summary>Flags shifts that have been open for more than 16 hours.</summary>
    /// <param name="s">The open session.</param>
    private void FlagStale(DbSession s) =>
        AttendanceRepository.FlagMissingClockOuts(s, Now - MissingClockOutAfter, clock.UtcNow);

    /// <summary>
    /// Where this employee is right now, plus what they've done today.
    /// </summary>
    /// <param name="employeeId">The employee.</param>
    public EmployeeClockStatus Status(long employeeId)
    {
        using var s = db.Begin();

        // Flag first, so the "forgotten" lookup below sees any shift that crossed the 16-hour mark
        // just now. For example, a clock-in at 18:00 is flagged from 10:00 the next day.
        FlagStale(s);
        var status = StatusCore(s, employeeId);
        s.Commit();
        return status;
    }

    /// <summary>
    /// Where this employee is right now, on one already-open connection.
    /// </summary>
    /// <remarks>
    /// Shares the caller's transaction, so the check and the write it guards happen
    /// under one lock.
    /// </remarks>
    /// <param name="s">The open session.</param>
    /// <param name="employeeId">The employee.</param>
    private EmployeeClockStatus StatusCore(DbSession s, long employeeId)
    {
        var employee = EmployeeRepository.Get(s, employeeId)
            ?? throw new BusinessRuleException("That employee no longer exists.");

        var today = clock.Today;
        var open = AttendanceRepository.Open(s, employeeId);
        var todays = AttendanceRepository.ForEmployee(s, employeeId, today, today);

        // Only shifts already flagged count, which is why FlagStale runs before this.
        var forgotten = AttendanceRepository.WithoutClockOut(s)
            .FirstOrDefault(r => r.EmployeeId == employeeId && r.Status == "Missing Clock-Out");

        // With no open shift, any closed shift today means ClockedOut. With an open shift, a break
        // without an end means OnBreak.
        var state = open is null
            ? todays.Any(r => r.ClockOut is not null) ? AttendanceState.ClockedOut : AttendanceState.NotClockedIn
            : open.Breaks.Any(b => b.EndTime is null) ? AttendanceState.OnBreak : AttendanceState.Working;

        // Only approved leave covering today counts, and only the first match is kept.
        var leave = LeaveRepository.List(s, new LeaveFilter(employeeId, To: today, From: today, Status: "Approved"))
            .FirstOrDefault();

        // Today's total = today's closed shifts, plus live time on anything still open.
        var worked = todays.Sum(r =>
            r.ClockOut is not null
                ? Calc(r).WorkedMinutes ?? 0
                : TimeCalculator.ElapsedSoFar(r.ClockIn, Spans(r), Now));

        // The last closed shift in the order ForEmployee returns them.
        var lastClosed = todays.LastOrDefault(r => r.ClockOut is not null);

        return new EmployeeClockStatus(employee, state, open, lastClosed, leave, forgotten, worked);
    }

    /// <summary>A record's breaks as calculator spans.</summary>
    /// <param name="r">The record.</param>
    public static IEnumerable<BreakSpan> Spans(AttendanceRecord r) =>
        r.Breaks.Select(b => new BreakSpan(b.StartTime, b.EndTime, b.IsPaid));

    /// <summary>Works out a record's wages, at the rounding in Settings.</summary>
    /// <param name="r">The record.</param>
    public ShiftCalculation Calc(AttendanceRecord r) =>
        TimeCalculator.Calculate(r.ClockIn, r.ClockOut, Spans(r), settings.RoundingMinutes);

    // ================================================================ clocking

    /// <summary>Starts an employee's day.</summary>
    /// <param name="employeeId">The employee clocking in.</param>
    /// <param name="source">Where the punch came from.</param>
    public AttendanceRecord ClockIn(long employeeId, string source = "Time Clock")
    {
        // The permission is checked before any connection is opened.
        session.Require(Permission.UseTimeClock);

        using var s = db.Begin();
        FlagStale(s);

        // The status read and the insert share transaction s. Two racing clock-ins therefore can't
        // both see the employee as not clocked in.
        var status = StatusCore(s, employeeId);
        // This runs before the clocked-in check, so an inactive employee always gets this message.
        RequireActive(status.Employee);

        if (!status.CanClockIn)
            throw new BusinessRuleException($"{status.Employee.DisplayName} is already clocked in.");

        // One reading of the clock for ClockIn, OriginalClockIn and BusinessDate, so all three
        // agree. A shift that runs past midnight stays on the date it began.
        var now = Now;
        var record = new AttendanceRecord
        {
            EmployeeId = employeeId,
            BusinessDate = now.Date,
            ClockIn = now,
            OriginalClockIn = now,
            Status = "Open",
            Source = source,
            CreatedByUserId = session.UserId,
            CreatedByName = session.Name,
            CreatedAt = clock.UtcNow,
            UpdatedAt = clock.UtcNow,
        };
        record.Id = AttendanceRepository.Insert(s, record);

        // The audit line is written in the same transaction as the record, so one is never
        // committed without the other.
        audit.Write(s, "Clock In", "Attendance", record.Id,
            $"{status.Employee.FullName} clocked in at {Formats.Time(now)} ({source}).");
        s.Commit();
        return record;
    }

    /// <summary>
    /// Opens a break. Paid or unpaid follows Settings unless the caller says otherwise.
    /// </summary>
    /// <param name="employeeId">The employee.</param>
    /// <param name="breakType">The kind of break, or null for the default.</param>
    /// <param name="paid">Whether it's paid, or null to follow Settings.</param>
    public BreakRecord StartBreak(long employeeId, string breakType = null, bool? paid = null)
    {
        session.Require(Permission.UseTimeClock);

        using var s = db.Begin();
        FlagStale(s);

        var status = StatusCore(s, employeeId);
        // OnBreak is tested first so the user gets the more specific message.
        if (status.State == AttendanceState.OnBreak)
            throw new BusinessRuleException($"{status.Employee.DisplayName} is already on a break.");
        if (!status.CanStartBreak)
            throw new BusinessRuleException($"{status.Employee.DisplayName} needs to clock in before starting a break.");

        var now = Now;
        var brk = new BreakRecord
        {
            AttendanceId = status.Current!.Id,
            StartTime = now,
            OriginalStartTime = now,
            BreakType = breakType ?? settings.DefaultBreakType,
            IsPaid = paid ?? settings.BreaksPaid,
            CreatedAt = clock.UtcNow,
        };
        brk.Id = AttendanceRepository.InsertBreak(s, brk);

        audit.Write(s, "Break Start", "Break", brk.Id,
            $"{status.Employee.FullName} started a {brk.BreakType.ToLowerInvariant()} ({(brk.IsPaid ? "paid" : "unpaid")}) at {Formats.Time(now)}.");
        s.Commit();
        return brk;
    }

    /// <summary>Ends the employee's open break.</summary>
    /// <param name="employeeId">The employee.</param>
    public void EndBreak(long employeeId)
    {
        session.Require(Permission.UseTimeClock);

        using var s = db.Begin();

        var status = StatusCore(s, employeeId);
        if (!status.CanEndBreak)
            throw new BusinessRuleException($"{status.Employee.DisplayName} isn't on a break.");

        var now = Now;
        var brk = status.OpenBreak!;
        // If the clock reads earlier than the break start, the end is clamped to the start, so a
        // stored break never has negative length.
        AttendanceRepository.EndBreak(s, brk.Id, now < brk.StartTime ? brk.StartTime : now);

        audit.Write(s, "Break End", "Break", brk.Id,
            $"{status.Employee.FullName} ended their break at {Formats.Time(now)} ({Formats.Duration((int)(now - brk.StartTime).TotalMinutes)}).");
        s.Commit();
    }

    /// <summary>Ends the employee's day and works out the wages.</summary>
    /// <param name="employeeId">The employee.</param>
    public AttendanceRecord ClockOut(long employeeId)
    {
        session.Require(Permission.UseTimeClock);

        using var s = db.Begin();

        var status = StatusCore(s, employeeId);
        // A shift can't be closed while a break is still open.
        if (status.State == AttendanceState.OnBreak)
            throw new BusinessRuleException($"{status.Employee.DisplayName} is on a break. End the break before clocking out.");
        if (!status.CanClockOut)
            throw new BusinessRuleException($"{status.Employee.DisplayName} isn't clocked in, so they can't clock out.");

        var now = Now;
        var record = status.Current!;
        // Clamped like a break end. A clock-in at 09:00:10 with the clock reading 09:00:05 stores
        // a clock-out of 09:00:10, which is zero minutes.
        AttendanceRepository.SetClockOut(s, record.Id, now < record.ClockIn ? record.ClockIn : now, clock.UtcNow);

        // Read back so the wage calculation sees the stored clock-out together with the breaks.
        var updated = AttendanceRepository.Get(s, record.Id)!;
        var calc = Calc(updated);
        audit.Write(s, "Clock Out", "Attendance", record.Id,
            $"{status.Employee.FullName} clocked out at {Formats.Time(now)} — worked {Formats.Duration(calc.WorkedMinutes)}.");

        s.Commit();
        return updated;
    }

    /// <summary>Refuses anyone who isn't currently working.</summary>
    /// <param name="e">The employee.</param>
    private static void RequireActive(Employee e)
    {
        // An archived employee is refused even if their status says Active.
        if (e.IsArchived || e.Status != "Active")
            throw new BusinessRuleException($"{e.FullName} isn't an active employee, so they can't use the Time Clock.");
    }

    // =============================================================== manual entry

    /// <summary>
    /// Adds a shift someone was there for but the clock didn't record.
    /// </summary>
    /// <param name="q">The shift, its break and why.</param>
    public AttendanceRecord AddManualEntry(ManualEntryRequest q)
    {
        session.Require(Permission.ManageAttendance);

        // Errors are collected in one result and thrown together, so the user sees every problem
        // at once.
        var result = Validators.ManualEntry(q.EmployeeId, q.Date, q.ClockIn, q.ClockOut, q.Reason, clock.Now);

        if (q.BreakStart.HasValue != q.BreakEnd.HasValue)
            result.Add("Break", "Enter both the break start and end, or leave both empty.", "Break");
        // When the break is both reversed and outside the shift, the time-order message wins.
        if (q.BreakStart.HasValue && q.BreakEnd.HasValue &&
            (q.BreakEnd.Value <= q.BreakStart.Value || q.BreakStart.Value < q.ClockIn || q.BreakEnd.Value > q.ClockOut))
            result.Add("Break", q.BreakEnd.Value <= q.BreakStart.Value ? "Break end must be after the break start." : "The break must be inside the shift.",
                q.BreakEnd.Value <= q.BreakStart.Value ? "TimeOrder" : "Outside");

        using var s = db.Begin();

        // A non-positive id isn't looked up, and employee stays null.
        var employee = q.EmployeeId > 0 ? EmployeeRepository.Get(s, q.EmployeeId) : null;
        if (q.EmployeeId > 0 && employee is null)
            result.Add("Employee", "That employee no longer exists.", "Missing");

        // Overlap is only looked for once every other check has passed.
        if (result.IsValid)
        {
            // Two shifts can't overlap.
            var overlap = AttendanceRepository.Overlapping(s, q.EmployeeId, q.ClockIn, q.ClockOut, 0).FirstOrDefault();
            if (overlap is not null)
                result.Add("ClockIn", $"This overlaps another shift for {employee!.DisplayName} ({Formats.Time(overlap.ClockIn)} – {(overlap.ClockOut is { } oc ? Formats.Time(oc) : "still open")}). Correct that shift instead.", "Overlap");
        }

        // Input errors are reported before the week-lock check runs.
        result.ThrowIfInvalid();
        RequireEditableWeek(s, employee!, q.Date);

        var now = clock.UtcNow;
        // A manual entry is stored as Complete, and its originals equal the entered times.
        var record = new AttendanceRecord
        {
            EmployeeId = q.EmployeeId,
            BusinessDate = q.Date.Date,
            ClockIn = q.ClockIn,
            ClockOut = q.ClockOut,
            OriginalClockIn = q.ClockIn,
            OriginalClockOut = q.ClockOut,
            Status = "Complete",
            Source = "Manual Entry",
            ManualReason = q.Reason.Clean(),
            Notes = q.Notes.Clean(),
            CreatedByUserId = session.UserId,
            CreatedByName = session.Name,
            CreatedAt = now,
            UpdatedAt = now,
        };
        record.Id = AttendanceRepository.Insert(s, record);

        // The break goes in the same transaction as the shift. Its type is always "Meal break".
        if (q.BreakStart is { } bs && q.BreakEnd is { } be)
            AttendanceRepository.InsertBreak(s, new BreakRecord
            {
                AttendanceId = record.Id,
                StartTime = bs,
                EndTime = be,
                OriginalStartTime = bs,
                OriginalEndTime = be,
                BreakType = "Meal break",
                IsPaid = q.BreakPaid,
                Notes = "Recorded with manual entry",
                CreatedAt = now,
            });

        audit.Write(s, "Manual Entry", "Attendance", record.Id,
            $"MANUAL ENTRY for {employee!.FullName} on {Formats.Date(q.Date)}: {Formats.Time(q.ClockIn)} – {Formats.Time(q.ClockOut)}. Reason: {q.Reason.Clean()}");

        s.Commit();
        // Read back on a fresh connection after commit, so the returned record includes the break
        // just added.
        return Get(record.Id)!;
    }

    // ============================================================== corrections

    /// <summary>
    /// Changes one time on a shift. An administrator's goes straight through; anyone
    /// else's waits for one.
    /// </summary>
    /// <remarks>
    /// The original time is kept alongside the new one, who did it, and the reason —
    /// so a wage can always be explained after the fact.
    /// </remarks>
    public AttendanceCorrection Correct(long attendanceId, string field, DateTime? correctedValue, string reason,
        long? breakId = null)
    {
        session.Require(Permission.ManageAttendance);
        // Applied at once only if the caller can also approve timesheets; otherwise it waits as
        // Pending.
        return CorrectCore(attendanceId, field, correctedValue, reason, breakId, session.Can(Permission.ApproveTimesheets), session.Name);
    }

    /// <summary>
    /// An employee asking for their own time to be put right. It does nothing to the
    /// shift until someone with approval rights accepts it.
    /// </summary>
    /// <param name="employeeId">The employee asking, who must own the shift.</param>
    /// <param name="attendanceId">The shift.</param>
    /// <param name="field">Which time is wrong.</param>
    /// <param name="correctedValue">What it should have been.</param>
    /// <param name="reason">Why.</param>
    public AttendanceCorrection RequestCorrection(long employeeId, long attendanceId, string field,
        DateTime? correctedValue, string reason)
    {
        session.Require(Permission.UseTimeClock);

        // Ownership is checked here. CorrectCore reads the record again inside its own
        // transaction.
        var record = Get(attendanceId)
            ?? throw new BusinessRuleException("That attendance record no longer exists.");

        if (record.EmployeeId != employeeId)
            throw new BusinessRuleException("You can only ask for corrections to your own times.");

        // Never applied, and no break id is passed. A request for "Break Start" or "Break End"
        // therefore fails with "Choose the break to correct."
        return CorrectCore(attendanceId, field, correctedValue, reason, null, apply: false, $"{record.EmployeeName} (Time Clock)");
    }

    /// <summary>Records a correction, and applies it if it may.</summary>
    /// <param name="attendanceId">The shift.</param>
    /// <param name="field">Which time.</param>
    /// <param name="correctedValue">The new time, or null.</param>
    /// <param name="reason">Why.</param>
    /// <param name="breakId">Which break, if the field is one.</param>
    /// <param name="apply">Whether it applies straight away.</param>
    /// <param name="requestedBy">Who asked for it.</param>
    private AttendanceCorrection CorrectCore(long attendanceId, string field, DateTime? correctedValue, string reason,
        long? breakId, bool apply, string requestedBy)
    {
        var result = Validators.Correction(field, correctedValue, reason, clock.Now);

        using var s = db.Begin();

        var record = AttendanceRepository.Get(s, attendanceId)
            ?? throw new BusinessRuleException("That attendance record no longer exists.");
        var employee = EmployeeRepository.Get(s, record.EmployeeId)!;

        BreakRecord? brk = null;
        // The break id must belong to this shift; an id from another shift isn't found.
        if (field is "Break Start" or "Break End")
        {
            brk = breakId is { } id ? record.Breaks.FirstOrDefault(b => b.Id == id) : null;
            if (brk is null)
                result.Add("Break", "Choose the break to correct.", "Required");
        }

        // The value being replaced, kept so the correction can be undone or shown later.
        DateTime? original = field switch
        {
            "Clock In" => record.ClockIn,
            "Clock Out" => record.ClockOut,
            "Break Start" => brk?.StartTime,
            "Break End" => brk?.EndTime,
            _ => null,
        };

        // Runs only once the earlier checks have passed.
        if (result.IsValid)
            CheckFitsShift(result, record, field, correctedValue!.Value, brk);

        // A correction that changes nothing is refused.
        if (result.IsValid && original == correctedValue)
            result.Add("CorrectedValue", "That's the same as the recorded time.", "Same");

        result.ThrowIfInvalid();

        RequireEditableWeek(s, employee, record.BusinessDate);

        var now = clock.UtcNow;
        // The corrected-by fields are left empty while the correction is pending, and
        // ReviewCorrection fills them on approval.
        var correction = new AttendanceCorrection
        {
            AttendanceId = record.Id,
            BreakId = brk?.Id,
            FieldName = field,
            OriginalValue = original,
            CorrectedValue = correctedValue,
            Reason = reason.Clean(),
            Status = apply ? "Approved" : "Pending",
            RequestedByUserId = session.UserId,
            RequestedByName = requestedBy,
            RequestedAt = now,
            CorrectedByUserId = apply ? session.UserId : null,
            CorrectedByName = apply ? session.Name : "",
            CorrectedAt = apply ? now : null,
        };
        correction.Id = AttendanceRepository.InsertCorrection(s, correction);

        // Apply can throw, for a clock-out while a break is still open, and Commit is not reached
        // then.
        if (apply)
            Apply(s, record, correction);

        audit.Write(s, apply ? "Attendance Correction" : "Correction Requested", "Attendance", record.Id,
            $"{field} for {employee.FullName} on {Formats.Date(record.BusinessDate)} {(apply ? "corrected" : "correction requested")}: " +
            $"{Describe(original)} → {Describe(correctedValue)}. Reason: {correction.Reason}");

        s.Commit();
        return correction;
    }

    /// <summary>A time for the audit log, which has no notion of "nothing".</summary>
    /// <param name="t">The time, or null.</param>
    private static string Describe(DateTime? t) => t is { } v ? Formats.DateTime(v) : "not recorded";

    /// <summary>Checks a corrected time still fits inside its shift, whoever does it.</summary>
    /// <param name="r">The result to add to.</param>
    /// <param name="a">The shift.</param>
    /// <param name="field">Which time.</param>
    /// <param name="value">The new time.</param>
    /// <param name="brk">Which break, if the field is one.</param>
    private static void CheckFitsShift(ValidationResult r, AttendanceRecord a, string field, DateTime value, BreakRecord? brk)
    {
        // Builds the shift as it would look after the change. With a 09:00–17:00 shift, a
        // corrected clock-out of 08:30 is refused as TimeOrder. A shift with no clock-out skips
        // both shift checks.
        var clockIn = field == "Clock In" ? value : a.ClockIn;
        var clockOut = field == "Clock Out" ? value : a.ClockOut;

        if (clockOut is { } o && o <= clockIn)
            r.Add("CorrectedValue", field == "Clock In"
                ? "Clock in must be before the clock-out time."
                : "Clock out must be after the clock-in time.", "TimeOrder");
        if (clockOut is { } outTime && (outTime - clockIn).TotalMinutes > TimeCalculator.LongShiftMinutes)
            r.Add("CorrectedValue", "That would make the shift longer than 16 hours.", "TooLong");

        if (brk is not null)
        {
            var start = field == "Break Start" ? value : brk.StartTime;
            var end = field == "Break End" ? value : brk.EndTime;
            // A break with no end skips the order check.
            if (end is { } e && e <= start)
                r.Add("CorrectedValue", "The break must end after it starts.", "TimeOrder");
            // An open break is checked by its start alone against the clock-out.
            if (start < clockIn || (clockOut is { } co && (end ?? start) > co))
                r.Add("CorrectedValue", "The break must be inside the shift.", "Outside");
        }
    }

    /// <summary>Carries a correction out to the shift or break it points at.</summary>
    /// <param name="s">The open session.</param>
    /// <param name="a">The shift.</param>
    /// <param name="c">The correction.</param>
    private void Apply(DbSession s, AttendanceRecord a, AttendanceCorrection c)
    {
        var value = c.CorrectedValue!.Value;

        // "Break Added" is not handled here; ApproveCorrection inserts that break itself.
        if (c.FieldName is "Clock In" or "Clock Out")
        {
            // A shift can't close while a break is still open — that would leave the
            // break running forever.
            if (c.FieldName == "Clock Out")
            {
                var open = a.Breaks.FirstOrDefault(b => b.EndTime is null);
                if (open is not null)
                    throw new BusinessRuleException($"This shift has a break with no end time (started {Formats.Time(open.StartTime)}). Correct the break end first.");
            }

            AttendanceRepository.ApplyCorrection(s, a.Id, c.FieldName, value, clock.UtcNow);
        }
        else if (c.FieldName is "Break Start" or "Break End")
        {
            AttendanceRepository.ApplyBreakCorrection(s, c.BreakId!.Value, c.FieldName, value);
        }
    }

    /// <summary>
    /// Adds a break someone took but forgot to clock. Paid or unpaid is a decision
    /// someone has to own, so it's recorded explicitly.
    /// </summary>
    public AttendanceCorrection AddMissedBreak(long attendanceId, DateTime start, DateTime end, bool paid, string reason)
    {
        session.Require(Permission.ManageAttendance);

        var result = new ValidationResult();
        // Checks are collected so all errors are reported together.
        if (end <= start) result.Add("BreakEnd", "Break end must be after the break start.", "TimeOrder");
        if (reason.IsBlank()) result.Add("Reason", "Correction reason is required.", "Required");

        using var s = db.Begin();

        var record = AttendanceRepository.Get(s, attendanceId)
            ?? throw new BusinessRuleException("That attendance record no longer exists.");

        // An open shift has no upper bound for the break.
        if (start < record.ClockIn || (record.ClockOut is { } o && end > o))
            result.Add("BreakStart", "The break must be inside the shift.", "Outside");

        // Touching breaks don't overlap: one ending at 12:00 and the next starting at 12:00 are
        // both allowed. A break with no end counts as running forever.
        if (record.Breaks.Any(existing => existing.StartTime < end && (existing.EndTime ?? DateTime.MaxValue) > start))
            result.Add("BreakStart", "This overlaps a break that's already recorded.", "Overlap");

        // Input errors are reported before the week-lock check.
        result.ThrowIfInvalid();

        var employee = EmployeeRepository.Get(s, record.EmployeeId)!;
        RequireEditableWeek(s, employee, record.BusinessDate);

        var approve = session.Can(Permission.ApproveTimesheets);
        var now = clock.UtcNow;

        long? breakId = null;
        // The break is inserted only with approval rights. A request keeps start, end and paid on
        // the correction so approval can insert it later.
        if (approve)
            breakId = AttendanceRepository.InsertBreak(s, new BreakRecord
            {
                AttendanceId = record.Id,
                StartTime = start,
                EndTime = end,
                OriginalStartTime = start,
                OriginalEndTime = end,
                BreakType = "Meal break",
                IsPaid = paid,
                Notes = "Added by correction: " + reason.Clean(),
                CreatedAt = now,
            });

        // OriginalValue is null because there was no break before.
        var correction = new AttendanceCorrection
        {
            AttendanceId = record.Id,
            BreakId = breakId,
            FieldName = "Break Added",
            OriginalValue = null,
            CorrectedValue = start,
            CorrectedEnd = end,
            BreakPaid = paid,
            Reason = reason.Clean(),
            Status = approve ? "Approved" : "Pending",
            RequestedByUserId = session.UserId,
            RequestedByName = session.Name,
            RequestedAt = now,
            CorrectedByUserId = approve ? session.UserId : null,
            CorrectedByName = approve ? session.Name : "",
            CorrectedAt = approve ? now : null,
        };
        correction.Id = AttendanceRepository.InsertCorrection(s, correction);

        audit.Write(s, approve ? "Attendance Correction" : "Correction Requested", "Attendance", record.Id,
            $"Missed break {(approve ? "added" : "requested")} for {employee.FullName} on {Formats.Date(record.BusinessDate)}: {Formats.Time(start)} – {Formats.Time(end)}. Reason: {reason.Clean()}");

        s.Commit();
        return correction;
    }

    /// <summary>Accepts a pending correction, and applies it if it still fits the shift.</summary>
    /// <param name="correctionId">The correction.</param>
    /// <param name="note">An optional note for the record.</param>
    public void ApproveCorrection(long correctionId, string note = "")
    {
        session.Require(Permission.ApproveTimesheets);

        using var s = db.Begin();

        var c = AttendanceRepository.GetCorrection(s, correctionId)
            ?? throw new BusinessRuleException("That correction no longer exists.");
        // Only a Pending correction can be approved, so approving twice is refused.
        if (c.Status != "Pending")
            throw new BusinessRuleException($"This correction has already been {c.Status.ToLowerInvariant()}.");

        var record = AttendanceRepository.Get(s, c.AttendanceId)!;
        var employee = EmployeeRepository.Get(s, record.EmployeeId)!;
        // Checked again at approval, because the week may have been approved since the request.
        RequireEditableWeek(s, employee, record.BusinessDate);

        DateTime? original = null;

        if (c.FieldName == "Break Added")
        {
            if (c.CorrectedEnd is not { } end)
                throw new BusinessRuleException("This break request has no end time. Reject it and ask for a new request.");
            var start = c.CorrectedValue!.Value;

            // If anything's changed since it was asked for, the break may no longer
            // fit. A request has no way of being changed to something shorter, so
            // it's sent back rather than guessed at.
            if (start < record.ClockIn || (record.ClockOut is { } cout && end > cout) ||
                record.Breaks.Any(b => b.StartTime < end && (b.EndTime ?? DateTime.MaxValue) > start))
                throw new BusinessRuleException("The requested break no longer fits this shift (it overlaps another break or falls outside the shift). Reject it and ask for a new request.");

            AttendanceRepository.InsertBreak(s, new BreakRecord
            {
                AttendanceId = record.Id,
                StartTime = start,
                EndTime = end,
                OriginalStartTime = start,
                OriginalEndTime = end,
                BreakType = "Meal break",
                IsPaid = c.BreakPaid,
                Notes = "Added by approved correction",
                CreatedAt = clock.UtcNow,
            });
        }
        else
        {
            // The original is re-read at approval time, because the recorded value may have
            // changed since the request.
            var brk = c.BreakId is { } bid ? record.Breaks.FirstOrDefault(b => b.Id == bid) : null;
            original = c.FieldName switch
            {
                "Clock In" => record.ClockIn,
                "Clock Out" => record.ClockOut,
                "Break Start" => brk?.StartTime,
                "Break End" => brk?.EndTime,
                _ => null,
            };

            var check = new ValidationResult();
            // Re-checked against the shift as it stands now, not as it was when the correction was
            // requested.
            CheckFitsShift(check, record, c.FieldName, c.CorrectedValue!.Value, brk);
            if (!check.IsValid)
                throw new BusinessRuleException($"This correction no longer fits the shift: {check.Errors[0].Message} Reject it and ask for a new request.");

            Apply(s, record, c);
        }

        // For an added break, original stays null.
        AttendanceRepository.ReviewCorrection(s, c.Id, "Approved", session.UserId, session.Name, clock.UtcNow, note.Clean(), original);
        audit.Write(s, "Attendance Correction", "Attendance", record.Id,
            $"Correction approved for {employee.FullName} on {Formats.Date(record.BusinessDate)}: {c.FieldName} {Describe(original ?? c.OriginalValue)} → {Describe(c.CorrectedValue)}. Reason: {c.Reason}");
        s.Commit();
    }

    /// <summary>Sends a correction back, with the reason, and changes nothing.</summary>
    /// <param name="correctionId">The correction.</param>
    /// <param name="reason">Why it isn't being accepted.</param>
    public void RejectCorrection(long correctionId, string reason)
    {
        session.Require(Permission.ApproveTimesheets);

        // The reason is required before any connection is opened.
        if (reason.IsBlank())
            throw new ValidationException(new ValidationResult().Add("Reason", "Give a reason for rejecting the correction.", "Required"));

        using var s = db.Begin();
        var c = AttendanceRepository.GetCorrection(s, correctionId)
            ?? throw new BusinessRuleException("That correction no longer exists.");
        if (c.Status != "Pending")
            throw new BusinessRuleException($"This correction has already been {c.Status.ToLowerInvariant()}.");

        AttendanceRepository.ReviewCorrection(s, c.Id, "Rejected", session.UserId, session.Name, clock.UtcNow, reason.Clean(), null);
        audit.Write(s, "Correction Rejected", "Attendance", c.AttendanceId,
            $"Correction rejected for {c.EmployeeName} on {Formats.Date(c.BusinessDate)} ({c.FieldName}). Reason: {reason.Clean()}");
        s.Commit();
    }

    /// <summary>
    /// Refuses a change to a shift in a week that's already been paid for. Undoing an
    /// approval comes first, so the change never slips through quietly.
    /// </summary>
    /// <param name="s">The open session.</param>
    /// <param name="e">Whose week it is.</param>
    /// <param name="date">The shift's date.</param>
    internal static void RequireEditableWeek(DbSession s, Employee e, DateTime date)
    {
        // No timesheet covering the date means the shift is editable. Only Approved and Locked are
        // refused.
        var t = TimesheetRepository.Covering(s, e.Id, date);
        if (t?.Status is "Approved" or "Locked")
            throw new BusinessRuleException($"{e.DisplayName}'s timesheet for the week of {t.WeekStart:d MMM yyyy} is {t.Status.ToLowerInvariant()}. Reopen it before changing times.");
    }

    // ============================================================== reading back

    /// <summary>One attendance record.</summary>
    /// <param name="id">The record.</param>
    public AttendanceRecord Get(long id)
    {
        // A read-only connection; returns null for an unknown id, and callers check for it.
        using var s = db.Open();
        return AttendanceRepository.Get(s, id);
    }

    /// <summary>Shifts over a range, optionally for one person or one department.</summary>
    /// <param name="from">Older bound.</param>
    /// <param name="to">Newer bound.</param>
    /// <param name="employeeId">An employee to filter to, or null.</param>
    /// <param name="departmentId">A department to filter to, or null.</param>
    public List<AttendanceRecord> Records(DateTime from, DateTime to, long? employeeId = null, long? departmentId = null)
    {
        using var s = db.Open();
        return AttendanceRepository.ForRange(s, from, to, employeeId, departmentId);
    }

    /// <summary>Corrections, filtered by status, shift, employee or date.</summary>
    /// <param name="attendanceId">Only this shift, or null.</param>
    /// <param name="status">Only this status, or null.</param>
    /// <param name="from">Older bound on the shift's date, or null.</param>
    /// <param name="to">Newer bound on the shift's date, or null.</param>
    /// <param name="employeeId">Only this employee, or null.</param>
    public List<AttendanceCorrection> Corrections(long? attendanceId = null, string? status = null,
        DateTime? from = null, DateTime? to = null, long? employeeId = null)
    {
        using var s = db.Open();
        return AttendanceRepository.Corrections(s, attendanceId, status, from, to, employeeId);
    }

    /// <summary>Shifts that went past 16 hours without a clock-out.</summary>
    public List<AttendanceRecord> MissingClockOuts()
    {
        // Begin, not Open, because flagging writes.
        using var s = db.Begin();

        FlagStale(s);
        var stale = AttendanceRepository.WithoutClockOut(s);
        s.Commit();

        // Shifts open for less than 16 hours aren't listed.
        return stale.Where(r => r.Status == "Missing Clock-Out").ToList();
    }

    /// <summary>Replaces a shift's notes.</summary>
    /// <param name="attendanceId">The shift.</param>
    /// <param name="notes">The new notes.</param>
    public void SetNotes(long attendanceId, string notes)
    {
        session.Require(Permission.ManageAttendance);

        using var s = db.Begin();

        var record = AttendanceRepository.Get(s, attendanceId)
            ?? throw new BusinessRuleException("That attendance record no longer exists.");

        // Null notes are stored as an empty string, and whitespace is trimmed.
        AttendanceRepository.SetNotes(s, attendanceId, (notes ?? "").Trim(), clock.UtcNow);
        audit.Write(s, "Attendance Correction", "Attendance", attendanceId,
            $"Notes updated on {record.EmployeeName}'s shift of {Formats.Date(record.BusinessDate)}.");
        s.Commit();
    }

    // ============================================================= the day view

    /// <summary>
    /// Everyone's day: who's in, who's away on leave and who's forgotten to clock out.
    /// </summary>
    public List<DayAttendanceRow> Day(DateTime date, long? departmentId = null)
    {
        using var s = db.Begin();

        FlagStale(s);
        s.Commit();

        // Only active employees get a row.
        var employees = EmployeeRepository.List(s, new EmployeeFilter(DepartmentId: departmentId, Status: "Active"));
        var records = AttendanceRepository.ForRange(s, date, date, null, departmentId).ToLookup(r => r.EmployeeId);

        // A shift from an earlier day is always someone's forgotten clock-out.
        var forgotten = AttendanceRepository.WithoutClockOut(s, DateTime.MaxValue)
            .Where(r => r.BusinessDate < date.Date && date.Date == clock.Today)
            .ToLookup(r => r.EmployeeId);

        var leave = LeaveRepository.List(s, new LeaveFilter(Status: "Approved", To: date, From: date, DepartmentId: departmentId))
            .ToLookup(l => l.EmployeeId);

        var rows = new List<DayAttendanceRow>();
        foreach (var e in employees)
        {
            // Shifts forgotten on earlier days join this day's shifts, ordered by clock-in.
            var mine = records[e.Id].Concat(forgotten[e.Id]).OrderBy(r => r.ClockIn).ToList();
            var calcs = mine.Select(Calc).ToList();

            // Only Status "Open" counts as open, so a shift flagged as a missing clock-out doesn't
            // make the row Working.
            var open = mine.FirstOrDefault(r => r.Status == "Open");
            var state = open is null ? mine.Any(r => r.ClockOut is not null) ? AttendanceState.ClockedOut : AttendanceState.NotClockedIn
                : open.Breaks.Any(b => b.EndTime is null) ? AttendanceState.OnBreak : AttendanceState.Working;

            // A day with nobody clocked in has no total at all, rather than a zero.
            int? worked = mine.Count == 0 ? null
                : mine.All(r => r.ClockOut is not null)
                    ? calcs.Sum(c => c.WorkedMinutes ?? 0)
                    : open is not null && date.Date == clock.Today
                        ? mine.Sum(r => r.ClockOut is not null ? Calc(r).WorkedMinutes ?? 0 : TimeCalculator.ElapsedSoFar(r.ClockIn, Spans(r), Now))
                        : null;

            // Warnings come only from shifts no longer open, with duplicates removed.
            rows.Add(new DayAttendanceRow
            {
                Employee = e,
                Records = mine,
                Leave = leave[e.Id].FirstOrDefault(),
                State = state,
                BreakMinutes = calcs.Sum(c => c.TotalBreakMinutes),
                WorkedMinutes = worked,
                Warnings = mine.Select((r, i) => (Record: r, Calc: calcs[i]))
                    .Where(x => x.Record.Status != "Open")
                    .SelectMany(x => x.Calc.Issues)
                    .Distinct()
                    .ToList(),
            });
        }
        return rows;
    }
}
