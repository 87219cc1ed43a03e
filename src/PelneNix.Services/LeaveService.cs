/*
 * Manages leave types, the lifecycle of leave requests and a ledger of signed minute entries from
 * which balances are read. Requests move from Draft to Pending, and then to Approved, Declined or
 * Cancelled. Each change loads, checks and writes inside one transaction from db.Begin, adding a
 * history row and an audit row before Commit; reads use short db.Open sessions. Within this class
 * a balance only ever changes by inserting a ledger entry. Approval inserts a debit, and
 * cancelling approved leave, reopening a timesheet or making a manual adjustment inserts a further
 * entry that offsets or adds to it. RecordAccrual and ReverseAccrual take the caller's session, so
 * they join its transaction and never commit.
 */
using PelneNix.Core;
using PelneNix.Core.Validation;
using PelneNix.Data;
using PelneNix.Data.Repositories;

namespace PelneNix.Services;

/// <summary>Leave types, the request workflow, and data entry for accrual and adjustments.</summary>
public sealed class LeaveService
{
    /// <summary>
    /// Reads go through db.Open() and writes through db.Begin() followed by Commit; each public
    /// method opens its own session and disposes it before returning.
    /// </summary>
    private readonly Database db;
    /// <summary>
    /// Supplies the permission checks and the user id and name stamped on every ledger, history and
    /// audit row written here.
    /// </summary>
    private readonly UserSession session;
    private readonly AuditService audit;
    private readonly SettingsService settings;
    private readonly FileStore files;
    /// <summary>
    /// Every timestamp and the notice check's idea of today come from this clock rather than from
    /// the system time directly.
    /// </summary>
    private readonly IClock clock;

    /// <summary>
    /// These values are stored as ReferenceType on ledger entries. Cancel and ReverseAccrual find
    /// earlier entries by this value plus an id, so changing one would stop existing rows from
    /// matching. Manual adjustments use RefLedger with no ReferenceId.
    /// </summary>
    public const string RefLeaveRequest = "LeaveRequest";
    public const string RefTimesheet = "Timesheet";
    public const string RefLedger = "LedgerEntry";

    public LeaveService(Database db, UserSession session, AuditService audit,
                        SettingsService settings, FileStore files, IClock clock)
    {
        this.db = db; this.session = session; this.audit = audit;
        this.settings = settings; this.files = files; this.clock = clock;
    }

    // ----- leave types ------------------------------------------------------ //

    public List<LeaveType> Types(bool activeOnly = false)
    {
        // Each read call opens and disposes its own session.
        using var s = db.Open();
        return LeaveRepository.Types(s, activeOnly);
    }

    public LeaveType? Type(long id) { using var s = db.Open(); return LeaveRepository.Type(s, id); }

    public LeaveType SaveType(LeaveType t)
    {
        // Only ManageSettings may edit leave types; passing no session makes SaveTypeCore run and
        // commit its own transaction.
        session.Require(Permission.ManageSettings);
        return SaveTypeCore(t, null);
    }

    /// <summary>
    /// When existing is supplied, the work joins the caller's transaction, and the caller must
    /// commit and dispose it; otherwise this method owns the session.
    /// </summary>
    internal LeaveType SaveTypeCore(LeaveType t, DbSession? existing)
    {
        t.Name = Rules.Clean(t.Name);
        t.ShortName = Rules.Clean(t.ShortName);
        t.Notes = Rules.Clean(t.Notes);
        // Accrual settings survive only on a tracked type with a non-zero rate. For example, a
        // tracked type with rate 0m ends up with a null rate and empty employment types, the same
        // as an untracked type.
        if (!t.IsBalanceTracked) { t.AccrualPerHourWorked = null; t.AccrualEmploymentTypes = ""; }
        if (t.AccrualPerHourWorked is null or 0m) { t.AccrualPerHourWorked = null; t.AccrualEmploymentTypes = ""; }

        // Field errors are collected first and the duplicate-name error is added to the same
        // result, so a single ThrowIfInvalid reports them all together.
        var v = Validators.LeaveType(t);
        var own = existing is null;
        var s = existing ?? db.Begin();
        try
        {
            // The name lookup is skipped for a blank name. A match with the same Id is the type
            // being edited, so a type that keeps its own name isn't flagged.
            var clash = Rules.IsBlank(t.Name) ? null : LeaveRepository.TypeByName(s, t.Name);
            if (clash is not null && clash.Id != t.Id) v.Add("Name", "A leave type with this name already exists.", "Duplicate");
            v.ThrowIfInvalid();
            // A missing short name defaults to the first ten characters of the name; for example,
            // "Long Service Leave" becomes "Long Servi". This runs after validation, so Name has
            // already been checked.
            if (t.ShortName.Length == 0) t.ShortName = t.Name.Length > 10 ? t.Name[..10] : t.Name;

            // Id 0 marks a new type; CreatedAt is set only on insert and left alone on update.
            if (t.Id == 0)
            {
                t.CreatedAt = clock.UtcNow;
                t.Id = LeaveRepository.InsertType(s, t);
            }
            else LeaveRepository.UpdateType(s, t);

            // The audit row is written through the same session, so it is committed together with
            // the saved type.
            audit.Write(s, "Leave Type Saved", "Leave Type", t.Id,
                $"Leave type {t.Name} saved ({(t.IsActive ? "active" : "inactive")}, balance " +
                $"{(t.IsBalanceTracked ? "tracked" : "not tracked")}" +
                (t.HasAccrualRule ? $", configured accrual {t.AccrualPerHourWorked:0.####} h per hour worked for {t.AccrualEmploymentTypes}" : "") + ").");
            // Commit and dispose happen only for a session this call opened; a joined session is
            // left for the caller.
            if (own) s.Commit();
            return t;
        }
        finally { if (own) s.Dispose(); }
    }

    /// <summary>The leave types proposed when building a company profile.</summary>
    public static List<LeaveType> SuggestedTypes() => new()
    {
        new() { Name = "Annual Leave", ShortName = "Annual", Colour = "#16A34A", IsBalanceTracked = true, DisplayOrder = 10, Notes = "Paid holidays." },
        new() { Name = "Personal/Sick Leave", ShortName = "Personal", Colour = "#F59E0B", IsBalanceTracked = true, DisplayOrder = 20, Notes = "Personal illness, injury or caring responsibilities." },
        new() { Name = "Unpaid Leave", ShortName = "Unpaid", Colour = "#7C3AED", IsBalanceTracked = false, DisplayOrder = 30, AllowNegativeBalance = true },
        new() { Name = "Long Service Leave", ShortName = "LSL", Colour = "#0EA5E9", IsBalanceTracked = true, DisplayOrder = 40 },
        new() { Name = "Other", ShortName = "Other", Colour = "#64748B", IsBalanceTracked = false, DisplayOrder = 90, AllowNegativeBalance = true },
    };

    // ----- requests --------------------------------------------------------- //

    public List<LeaveRequest> Requests(LeaveFilter? filter = null)
    {
        using var s = db.Open();
        // A null filter is replaced by one with every criterion null.
        return LeaveRepository.List(s, filter ?? new LeaveFilter(null, null, null, null, null, null, null));
    }

    public LeaveRequest? Get(long id) { using var s = db.Open(); return LeaveRepository.Get(s, id); }

    public List<LeaveRequestHistory> History(long requestId)
    {
        using var s = db.Open();
        return LeaveRepository.History(s, requestId);
    }

    /// <summary>
    /// The minutes to pre-fill: the hours between the two times for a partial day, or the
    /// employee's standard hours for each leave day otherwise. The user can type their own
    /// figure over it.
    /// </summary>
    public int SuggestMinutes(long employeeId, DateTime start, DateTime end,
                              bool partial, TimeSpan? from, TimeSpan? to)
    {
        using var s = db.Open();
        var emp = EmployeeRepository.Get(s, employeeId);
        // Falls back to the company standard day when the employee lookup returns null. The
        // working days come from settings either way.
        return LeaveCalculator.SuggestMinutes(start, end, partial, from, to,
            emp?.StandardDayMinutes ?? settings.StandardDayMinutes, settings.WorkDays.ToList());
    }

    /// <summary>
    /// The soft checks shown beside the Save button. Empty when there's nothing to say.
    /// </summary>
    public ValidationResult Warnings(LeaveRequest q)
    {
        var v = new ValidationResult();
        // Without both an employee and a leave type there is nothing to check, so an empty result
        // comes back.
        if (q.EmployeeId <= 0 || q.LeaveTypeId <= 0) return v;
        using var s = db.Open();
        var type = LeaveRepository.Type(s, q.LeaveTypeId);

        // Notice period, against the configured minimum (0 turns the warning off).
        var notice = settings.LeaveNoticeDays;
        // Warns only for a start date today or later that is closer than the notice period. With
        // notice 14, a start 10 days out warns (10 < 14), a start exactly 14 days out doesn't, and
        // a past start never does.
        if (notice > 0 && q.StartDate != default && (q.StartDate.Date - clock.Today).TotalDays < notice
            && q.StartDate.Date >= clock.Today)
            v.Warn(nameof(q.StartDate), $"This is less than the {Formats.Plural(notice, "day")}' notice set in Settings › Leave.", "Notice");

        // Here a shortfall is only a warning. Approve turns the same shortfall into an error
        // unless the type allows a negative balance. For example, a balance of 300 minutes and a
        // 480-minute request gives -180, so it warns.
        if (type is { IsBalanceTracked: true })
        {
            var balance = LeaveRepository.Balance(s, q.EmployeeId, q.LeaveTypeId);
            if (balance - q.RequestedMinutes < 0)
                v.Warn(nameof(q.RequestedMinutes),
                    $"The recorded {type.Name} balance is {Formats.Hours(balance)} h; this request is " +
                    $"{Formats.Hours(q.RequestedMinutes)} h.", "Balance");
        }
        return v;
    }

    /// <summary>Keep a request as a draft for later.</summary>
    public LeaveRequest SaveDraft(LeaveRequest q, string? attachmentSource = null)
        => SaveCore(q, attachmentSource, submit: false);

    /// <summary>Send a request to whoever approves it.</summary>
    public LeaveRequest Submit(LeaveRequest q, string? attachmentSource = null)
        => SaveCore(q, attachmentSource, submit: true);

    /// <summary>
    /// Shared by SaveDraft and Submit. It normalises the request, validates it, copies any
    /// attachment and writes the request, a history row and an audit row in one transaction. If
    /// anything throws, the copied file is discarded.
    /// </summary>
    private LeaveRequest SaveCore(LeaveRequest q, string? attachmentSource, bool submit)
    {
        session.Require(Permission.ManageLeave);
        q.Reason = (q.Reason ?? "").Trim();
        // Dates are cut to midnight so the end-of-employment and overlap checks compare whole
        // days.
        q.StartDate = q.StartDate.Date;
        q.EndDate = q.EndDate.Date;
        // Full-day requests keep no times, even if the caller sent some.
        if (!q.IsPartialDay) { q.StartTime = null; q.EndTime = null; }
        // Declared outside the try so the catch can still see a copy made before a later step
        // failed.
        StoredCopy? copied = null;
        try
        {
            using var s = db.Begin();
            var type = q.LeaveTypeId > 0 ? LeaveRepository.Type(s, q.LeaveTypeId) : null;
            var v = Validators.LeaveRequest(q, type);
            // The no-attachments rule can only be checked when the leave type was found.
            if (attachmentSource is not null && type is not null && !type.AttachmentAllowed)
                v.Add("Attachment", "This leave type doesn't accept attachments.", "Attachment");
            if (attachmentSource is not null)
            {
                var problem = FileStore.CheckSource(attachmentSource, FileKind.LeaveAttachment);
                if (problem is not null) v.Add("Attachment", problem, "File");
            }

            var emp = q.EmployeeId > 0 ? EmployeeRepository.Get(s, q.EmployeeId) : null;
            // A chosen employee who is missing or archived is an error; an EmployeeId of 0 is left
            // to the validator.
            if (q.EmployeeId > 0 && (emp is null || emp.IsArchived))
                v.Add(nameof(q.EmployeeId), "Choose a current employee.", "Missing");
            // A start date after the employment end date is rejected; a start on the end date
            // itself is allowed.
            if (emp is not null && q.StartDate != default && emp.EndDate is { } end && q.StartDate > end)
                v.Add(nameof(q.StartDate), $"{emp.DisplayName}'s employment ended on {Formats.Date(end)}.", "Ended");

            LeaveRequest? existing = null;
            if (q.Id > 0)
            {
                // A vanished request or one that is no longer Draft throws at once, instead of
                // being added to the field errors.
                existing = LeaveRepository.Get(s, q.Id) ?? throw new BusinessRuleException("That leave request no longer exists.");
                if (existing.Status != "Draft")
                    throw new BusinessRuleException(
                        $"This request is {existing.Status.ToLowerInvariant()}, so it can't be edited. Cancel it and create a new request if the details changed.");
            }

            // The overlap query runs only when every other check passed; only the first clash
            // found is reported.
            if (v.IsValid)
            {
                var clash = LeaveRepository.Overlapping(s, q.EmployeeId, q.StartDate, q.EndDate, q.Id).FirstOrDefault();
                if (clash is not null)
                    v.Add(nameof(q.StartDate), $"{emp!.DisplayName} already has {clash.LeaveTypeName} ({clash.Status.ToLowerInvariant()}) for {clash.DateText}.", "Overlap");
            }
            v.ThrowIfInvalid();

            string fromStatus;
            // The file is copied only after all validation has passed. Failures before this point
            // leave no file behind, and failures after it (insert, audit, commit) are cleaned up
            // by the catch.
            if (attachmentSource is not null)
            {
                copied = files.Copy(attachmentSource, FileKind.LeaveAttachment, q.EmployeeId);
                q.AttachmentPath = copied.RelativePath;
                q.AttachmentName = copied.OriginalFilename;
            }
            else if (existing is not null && string.IsNullOrEmpty(q.AttachmentPath))
            {
                // Editing a draft that had an attachment removed.
                q.AttachmentPath = ""; q.AttachmentName = "";
            }

            var now = clock.UtcNow;
            // A new request records an empty from-status in its history row.
            fromStatus = existing?.Status ?? "";
            // Submitting always lands on Pending and saving on Draft. A draft save clears
            // SubmittedAt, so a later submit stamps a fresh time.
            q.Status = submit ? "Pending" : "Draft";
            q.SubmittedAt = submit ? now : null;
            q.UpdatedAt = now;
            // CreatedAt and CreatedByName are set only on the first insert.
            if (q.Id == 0)
            {
                q.CreatedAt = now;
                q.CreatedByName = session.Name;
                q.Id = LeaveRepository.Insert(s, q);
            }
            else LeaveRepository.Update(s, q);

            LeaveRepository.AddHistory(s, new LeaveRequestHistory
            {
                LeaveRequestId = q.Id,
                FromStatus = fromStatus,
                ToStatus = q.Status,
                Note = submit ? "Submitted for approval." : "Saved as a draft.",
                UserId = session.UserId,
                UserName = session.Name,
                OccurredAt = now
            });

            audit.Write(s, submit ? "Leave Submitted" : "Leave Draft Saved", "Leave Request", q.Id,
                $"{type!.Name} for {emp!.FullName}, {q.DateText} ({Formats.Hours(q.RequestedMinutes)} h) " +
                $"{(submit ? "submitted" : "saved as a draft")}.");
            s.Commit();
            // After commit the request is re-read through Get, in its own read session, so the
            // caller gets the stored row.
            return Get(q.Id)!;
        }
        catch
        {
            // Removes any attachment copy made before the failure, then rethrows the original
            // exception.
            files.Discard(copied);
            throw;
        }
    }

    /// <summary>
    /// Approve a pending request. Approval is a separate permission from making requests.
    /// Debits the selected leave type's balance unless that type isn't balance-tracked; if the
    /// type doesn't allow a negative balance and there isn't enough recorded, this fails rather
    /// than overdrawing.
    /// </summary>
    public LeaveRequest Approve(long id, string note = "")
    {
        // Order matters: the status check, the timesheet check, the clock check and the balance
        // check all happen before any write, so a refusal leaves nothing to undo.
        session.Require(Permission.ApproveLeave);
        using var s = db.Begin();
        var q = LeaveRepository.Get(s, id) ?? throw new BusinessRuleException("That leave request no longer exists.");
        if (q.Status != "Pending") throw new BusinessRuleException($"Only pending requests can be approved. This request is {q.Status.ToLowerInvariant()}.");
        var type = LeaveRepository.Type(s, q.LeaveTypeId);
        var emp = EmployeeRepository.Get(s, q.EmployeeId);
        // Refuses if any day of the leave falls in an approved or locked timesheet week.
        RequireOpenTimesheets(s, emp!, q, "approving");

        // Never record an approval dated before the submission.
        var now = clock.UtcNow;
        if (q.SubmittedAt is { } sub && now < sub)
            throw new BusinessRuleException("The computer's clock is earlier than when this request was submitted. Check the date and time, then try again.");

        if (type!.IsBalanceTracked)
        {
            // For example, a balance of 600 minutes and a 720-minute request throws when negatives
            // aren't allowed; with AllowNegativeBalance the debit goes ahead and leaves -120.
            var balance = LeaveRepository.Balance(s, q.EmployeeId, q.LeaveTypeId);
            if (!type.AllowNegativeBalance && balance - q.RequestedMinutes < 0)
                throw new BusinessRuleException(
                    $"{emp!.DisplayName}'s recorded {type.Name} balance is {Formats.Hours(balance)} h, which isn't enough for " +
                    $"{Formats.Hours(q.RequestedMinutes)} h. Record an adjustment first, or allow negative balances for this " +
                    "leave type in Settings › Leave.");

            // The whole request is one negative entry dated on the start day and tied to the
            // request id, which is how Cancel finds it to reverse.
            LeaveRepository.InsertLedger(s, new LeaveLedgerEntry
            {
                EmployeeId = q.EmployeeId,
                LeaveTypeId = q.LeaveTypeId,
                TransactionDate = q.StartDate,
                TransactionType = "Approved Leave",
                Minutes = -q.RequestedMinutes,
                ReferenceType = RefLeaveRequest,
                ReferenceId = q.Id,
                Reason = $"{type.Name} {q.DateText}",
                CreatedByUserId = session.UserId,
                CreatedByName = session.Name,
                CreatedAt = now
            });
        }

        // Types that don't track a balance still become Approved, just with no ledger entry.
        q.Status = "Approved";
        q.ReviewedByUserId = session.UserId;
        q.ReviewedByName = session.Name;
        q.ReviewedAt = now;
        q.ReviewNote = Rules.Clean(note);
        q.UpdatedAt = now;
        LeaveRepository.Update(s, q);
        LeaveRepository.AddHistory(s, new LeaveRequestHistory
        {
            LeaveRequestId = q.Id, FromStatus = "Pending", ToStatus = "Approved",
            Note = q.ReviewNote, UserId = session.UserId, UserName = session.Name, OccurredAt = now
        });
        audit.Write(s, "Leave Approved", "Leave Request", q.Id,
            $"{type.Name} for {emp!.FullName}, {q.DateText} ({Formats.Hours(q.RequestedMinutes)} h) approved." +
            (q.ReviewNote.Length > 0 ? " Note: " + q.ReviewNote : ""));
        s.Commit();
        return Get(id)!;
    }

    /// <summary>Decline a pending request, with a reason.</summary>
    public LeaveRequest Decline(long id, string reason)
    {
        // Declining needs the approver permission and a non-blank reason. Only pending requests
        // can be declined, so no ledger entry exists to undo.
        session.Require(Permission.ApproveLeave);
        if (Rules.IsBlank(reason))
            throw new ValidationException(new ValidationResult().Add("Reason", "Give a reason for declining this request.", "Required"));

        using var s = db.Begin();
        var q = LeaveRepository.Get(s, id) ?? throw new BusinessRuleException("That leave request no longer exists.");
        if (q.Status != "Pending") throw new BusinessRuleException($"Only pending requests can be declined. This request is {q.Status.ToLowerInvariant()}.");
        var now = clock.UtcNow;
        q.Status = "Declined";
        q.ReviewedByUserId = session.UserId;
        q.ReviewedByName = session.Name;
        q.ReviewedAt = now;
        q.ReviewNote = Rules.Clean(reason);
        q.UpdatedAt = now;
        LeaveRepository.Update(s, q);
        LeaveRepository.AddHistory(s, new LeaveRequestHistory
        {
            LeaveRequestId = q.Id, FromStatus = "Pending", ToStatus = "Declined", Note = q.ReviewNote,
            UserId = session.UserId, UserName = session.Name, OccurredAt = now
        });
        // The audit text uses the type and employee names carried on the loaded request.
        audit.Write(s, "Leave Declined", "Leave Request", q.Id, $"{q.LeaveTypeName} for {q.EmployeeName}, {q.DateText} declined. Reason: {q.ReviewNote}");
        s.Commit();
        return Get(id)!;
    }

    /// <summary>Cancel a draft, or a pending (reverses nothing) / approved (reverses the ledger debit) request.</summary>
    public LeaveRequest Cancel(long id, string reason)
    {
        // Any ManageLeave user can cancel drafts and pending requests; cancelling approved leave
        // also needs ApproveLeave.
        session.Require(Permission.ManageLeave);
        if (Rules.IsBlank(reason))
            throw new ValidationException(new ValidationResult().Add("Reason", "Give a reason for cancelling this request.", "Required"));

        using var s = db.Begin();
        var q = LeaveRepository.Get(s, id) ?? throw new BusinessRuleException("That leave request no longer exists.");
        // Only Declined and Cancelled are refused here, which also stops an approved request from
        // being reversed twice.
        if (q.Status is "Declined" or "Cancelled")
            throw new BusinessRuleException($"This request is already {q.Status.ToLowerInvariant()}.");
        var emp = EmployeeRepository.Get(s, q.EmployeeId);
        var now = clock.UtcNow;

        if (q.Status == "Approved")
        {
            session.Require(Permission.ApproveLeave);
            RequireOpenTimesheets(s, emp!, q, "cancelling");
            // Each Approved Leave debit for this request gets a mirror Reversal on the same date.
            // For example, -480 becomes +480, a net of zero, and the original entry stays in the
            // ledger.
            var prior = LeaveRepository.ByReference(s, RefLeaveRequest, q.Id).Where(x => x.TransactionType == "Approved Leave");
            foreach (var e in prior)
            {
                LeaveRepository.InsertLedger(s, new LeaveLedgerEntry
                {
                    EmployeeId = e.EmployeeId,
                    LeaveTypeId = e.LeaveTypeId,
                    TransactionDate = e.TransactionDate,
                    TransactionType = "Reversal",
                    Minutes = -e.Minutes,
                    ReferenceType = RefLeaveRequest,
                    ReferenceId = q.Id,
                    Reason = "Approved leave cancelled: " + Rules.Clean(reason),
                    CreatedByUserId = session.UserId,
                    CreatedByName = session.Name,
                    CreatedAt = now
                });
            }
        }

        var fromStatus = q.Status;
        q.Status = "Cancelled";
        q.UpdatedAt = now;
        // Approved requests keep the approver's note; the cancel reason still goes into the
        // history and audit rows.
        if (fromStatus is "Pending" or "Draft") q.ReviewNote = Rules.Clean(reason);
        LeaveRepository.Update(s, q);
        LeaveRepository.AddHistory(s, new LeaveRequestHistory
        {
            LeaveRequestId = q.Id, FromStatus = fromStatus, ToStatus = "Cancelled", Note = Rules.Clean(reason),
            UserId = session.UserId, UserName = session.Name, OccurredAt = now
        });
        audit.Write(s, "Leave Cancelled", "Leave Request", q.Id,
            $"{q.LeaveTypeName} for {emp!.FullName}, {q.DateText} cancelled (was {fromStatus.ToLowerInvariant()}). Reason: {Rules.Clean(reason)}");
        s.Commit();
        return Get(id)!;
    }

    /// <summary>
    /// Approving or cancelling leave that falls inside an approved or locked week is refused
    /// until that week's timesheet is reopened.
    /// </summary>
    private static void RequireOpenTimesheets(DbSession s, Employee e, LeaveRequest q, string action)
    {
        // Walks every day from start to end inclusive and stops at the first approved or locked
        // sheet. A three-day request makes three Covering lookups, even when all three days fall
        // in one week.
        for (var d = q.StartDate.Date; d <= q.EndDate.Date; d = d.AddDays(1))
        {
            var sheet = TimesheetRepository.Covering(s, e.Id, d);
            if (sheet is not null && (sheet.Status is "Approved" or "Locked"))
                throw new BusinessRuleException(
                    $"{e.DisplayName}'s timesheet for the week of {sheet.WeekStart:d MMM yyyy} is already {sheet.Status.ToLowerInvariant()}. " +
                    $"Reopen it before {action} leave in that week.");
        }
    }

    /// <summary>
    /// Gives a full path only when the stored file exists; otherwise null.
    /// </summary>
    public string? AttachmentFile(LeaveRequest q) => files.Exists(q.AttachmentPath) ? files.FullPath(q.AttachmentPath) : null;

    // ----- calendar & balances ---------------------------------------------- //

    /// <summary>Who is away on a day.</summary>
    public List<LeaveRequest> OnLeave(DateTime date, long? departmentId = null)
        => Requests(new LeaveFilter(null, null, "Approved", date, date, departmentId, null));

    /// <summary>
    /// Leave overlapping a date range, for the calendar fill. Without a status filter, only
    /// approved and pending leave appears.
    /// </summary>
    public List<LeaveRequest> Calendar(DateTime from, DateTime to, long? departmentId = null, long? employeeId = null, long? leaveTypeId = null, string? status = null)
    {
        // The status filter goes to the repository as given. Without one, the result is narrowed
        // in memory to Approved and Pending, and either way it is ordered by start date.
        var all = Requests(new LeaveFilter(employeeId, leaveTypeId, status, from, to, departmentId, null));
        return status is not null
            ? all.OrderBy(r => r.StartDate).ToList()
            : all.Where(r => r.Status is "Approved" or "Pending").OrderBy(r => r.StartDate).ToList();
    }

    public List<LeaveLedgerEntry> Ledger(long employeeId, long? leaveTypeId = null)
    {
        using var s = db.Open();
        return LeaveRepository.Ledger(s, employeeId, leaveTypeId);
    }

    /// <summary>Current balances per tracked leave type — the SUM of the ledger, displayed not stored.</summary>
    public List<LeaveBalance> Balances(long employeeId)
    {
        // Pending requests are grouped by type once, so each balance row needs only its own ledger
        // sum.
        using var s = db.Open();
        // Balances count only approved debits; pending requests are totalled separately.
        var pendingByType = LeaveRepository.List(s, new LeaveFilter(employeeId, null, "Pending", null, null, null, null))
            .ToLookup(r => r.LeaveTypeId);

        // Only active, balance-tracked types get a row. A type with no pending requests gets an
        // empty lookup group, so its pending total is 0; two pending requests of 240 and 480 give
        // 720.
        return LeaveRepository.Types(s).Where(t => t.IsBalanceTracked && t.IsActive).Select(t =>
        {
            var balance = LeaveRepository.Balance(s, employeeId, t.Id);
            var pending = pendingByType[t.Id].Sum(r => r.RequestedMinutes);
            return new LeaveBalance(t, balance, pending);
        }).ToList();
    }

    public List<BalanceRow> AllBalances(long? employeeId = null)
    {
        using var s = db.Open();
        return LeaveRepository.Balances(s, employeeId);
    }

    /// <summary>
    /// Record a manual accrual, reduction or adjustment against a tracked balance. Every
    /// change of a balance is a new ledger entry with a reason; nothing here overwrites
    /// an earlier figure.
    /// </summary>
    public LeaveLedgerEntry Adjust(long employeeId, long leaveTypeId, string transactionType, int minutes, DateTime? date, string reason)
    {
        // Minutes are signed: positive adds to the balance and negative takes from it.
        session.Require(Permission.AdjustLeaveBalances);
        var v = Validators.LedgerAdjustment(employeeId, leaveTypeId, transactionType, minutes, reason, date);
        using var s = db.Begin();
        var type = leaveTypeId > 0 ? LeaveRepository.Type(s, leaveTypeId) : null;
        var emp = employeeId > 0 ? EmployeeRepository.Get(s, employeeId) : null;
        // An id that resolves to nothing, and a type without balance tracking, are both rejected.
        if (leaveTypeId > 0 && type is null) v.Add("LeaveType", "Choose a leave type.", "Missing");
        else if (type is not null && !type.IsBalanceTracked) v.Add("LeaveType", $"{type.Name} doesn't track a balance. Turn on balance tracking in Settings › Leave first.", "NotTracked");
        if (employeeId > 0 && emp is null) v.Add("Employee", "That employee no longer exists.", "Missing");
        // The negative check runs only when everything else is valid. For example, a balance of
        // 120 with minutes of -180 would reach -60, which is refused unless the type allows
        // negatives.
        if (v.IsValid && type is not null && !type.AllowNegativeBalance
            && LeaveRepository.Balance(s, employeeId, leaveTypeId) + minutes < 0)
            v.Add("Hours", $"This would take the recorded {type.Name} balance below zero, which isn't allowed for this leave type.", "Negative");
        v.ThrowIfInvalid();

        // Stored against RefLedger with no ReferenceId, and dated on the given day at midnight.
        var entry = new LeaveLedgerEntry
        {
            EmployeeId = employeeId,
            LeaveTypeId = leaveTypeId,
            TransactionDate = date!.Value.Date,
            TransactionType = transactionType,
            Minutes = minutes,
            ReferenceType = RefLedger,
            Reason = Rules.Clean(reason),
            CreatedByUserId = session.UserId,
            CreatedByName = session.Name,
            CreatedAt = clock.UtcNow
        };
        entry.Id = LeaveRepository.InsertLedger(s, entry);
        audit.Write(s, "Balance Adjustment", "Leave Ledger", entry.Id,
            $"{transactionType} of {Formats.SignedHours(minutes)} h {type!.Name} for {emp!.FullName}. Reason: {entry.Reason}");
        s.Commit();
        return entry;
    }

    // ----- automatic accrual ------------------------------------------------ //

    /// <summary>
    /// The leave earned by an approved week, for every active leave type whose accrual rule
    /// covers the employee's employment type. Each earned amount is a new ledger entry.
    /// </summary>
    internal List<LeaveLedgerEntry> RecordAccrual(DbSession s, Employee e, Timesheet t, int workedMinutes)
    {
        // Runs in the caller's session and never commits. Only active types whose accrual rule
        // lists the employee's employment type are considered.
        var created = new List<LeaveLedgerEntry>();
        foreach (var leaveType in LeaveRepository.Types(s, activeOnly: true)
                     .Where(x => x.HasAccrualRule && x.AccrualTypes.Contains(e.EmploymentType)))
        {
            // An accrual that works out to zero or less writes nothing.
            var minutes = AccrualCalculator.Minutes(workedMinutes, leaveType.AccrualPerHourWorked!.Value);
            if (minutes <= 0) continue;
            // Dated at the week's end and tied to the timesheet id, which is how ReverseAccrual
            // later finds it.
            var entry = new LeaveLedgerEntry
            {
                EmployeeId = e.Id, LeaveTypeId = leaveType.Id, TransactionDate = t.WeekEnd,
                TransactionType = "Recorded Accrual", Minutes = minutes, ReferenceType = RefTimesheet, ReferenceId = t.Id,
                Reason = $"Configured accrual: {leaveType.AccrualPerHourWorked:0.####} h × {Formats.Hours(workedMinutes)} approved hours, week of {t.WeekStart:d MMM yyyy}",
                CreatedByUserId = session.UserId, CreatedByName = session.Name, CreatedAt = clock.UtcNow
            };
            entry.Id = LeaveRepository.InsertLedger(s, entry);
            created.Add(entry);
            audit.Write(s, "Accrual Recorded", "Leave Ledger", entry.Id,
                $"Recorded accrual of {Formats.SignedHours(minutes)} h {leaveType.Name} for {e.FullName} ({entry.Reason}).");
        }
        return created;
    }

    /// <summary>Undoes an earlier accrual with a clearly-recorded reversal; never overwrites history.</summary>
    internal void ReverseAccrual(DbSession s, Timesheet t, string reason)
    {
        // Nets all of this timesheet's entries per leave type and reverses only what remains. For
        // example, +46, then a -46 reversal, then a new +50 gives a net of 50, so one -50 entry is
        // written; a type that is already at zero is skipped.
        foreach (var group in LeaveRepository.ByReference(s, RefTimesheet, t.Id).GroupBy(x => x.LeaveTypeId))
        {
            var net = group.Sum(x => x.Minutes);
            if (net == 0) continue;
            // The reversal copies the employee and date of the first entry in the group.
            var first = group.First();
            LeaveRepository.InsertLedger(s, new LeaveLedgerEntry
            {
                EmployeeId = first.EmployeeId, LeaveTypeId = first.LeaveTypeId, TransactionDate = first.TransactionDate,
                TransactionType = "Reversal", Minutes = -net, ReferenceType = RefTimesheet, ReferenceId = t.Id,
                Reason = $"Timesheet for week of {t.WeekStart:d MMM yyyy} reopened: {reason}",
                CreatedByUserId = session.UserId, CreatedByName = session.Name, CreatedAt = clock.UtcNow
            });
        }
    }

    /// <summary>
    /// Counts pending requests in a read session of its own.
    /// </summary>
    public int PendingCount() { using var s = db.Open(); return LeaveRepository.PendingCount(s); }
}
