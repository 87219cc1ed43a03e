/*
 * Builds the dashboard's figures from today's attendance rows and from the leave, timesheet,
 * correction, attendance and document services. DashboardService.Load takes the current date from
 * the clock and derives headcounts by attendance state. For each kind of pending work it adds an
 * ActionItem when the count is above zero and its alert setting is on (each defaults to true). An
 * informational upcoming-leave row is added whenever such leave exists. Everything is returned in
 * a DashboardData, which totals the actions into a task count.
 */
using PelneNix.Core;
using PelneNix.Data;

namespace PelneNix.Services;

/// <summary>Everything the dashboard shows: headcount by attendance state, the "Action Centre" items that
/// need a human decision, today's roster, upcoming leave and expiring documents.</summary>
public sealed class DashboardData
{
    // Headcount & attendance
    public int TotalEmployees { get; init; }
    public int ClockedIn { get; init; }
    public int OnBreak { get; init; }
    public int OnLeave { get; init; }
    public int NotStarted { get; init; }
    public int ClockedOut { get; init; }

    // Action Centre
    public List<ActionItem> Actions { get; init; } = new();
    /// <summary>
    /// Example: PendingLeave 2, TimesheetsToReview 3 and UpcomingLeave 4 give ActionCount 5,
    /// because the leave row is filtered out before summing.
    /// </summary>
    public int ActionCount => Actions.Where(a => a.Kind != ActionKind.UpcomingLeave).Sum(a => a.Count); // info rows don't count as "tasks"

    // Today's roster (read-only quick list)
    public List<DayAttendanceRow> Today { get; init; } = new();

    // Upcoming leave (next 14 days, for the "who's away soon" panel)
    public List<LeaveRequest> UpcomingLeave { get; init; } = new();

    // Documents expiring within 90 days (left regardless of the alert threshold so the dashboard isn't empty of context)
    public List<EmployeeDocument> ExpiringDocuments { get; init; } = new();
}

public sealed record UpcomingLeaveItem(LeaveRequest Request);

/// <summary>Gathers the data the dashboard shows in one go.</summary>
public sealed class DashboardService
{
    private readonly Database _db;
    private readonly AttendanceService _attendance;
    private readonly TimesheetService _timesheets;
    private readonly LeaveService _leave;
    private readonly DocumentService _documents;
    private readonly SettingsService _settings;
    private readonly IClock _clock;

    public DashboardService(Database db, AttendanceService attendance, TimesheetService timesheets, LeaveService leave, DocumentService documents, SettingsService settings, IClock clock)
    {
        _db = db; _attendance = attendance; _timesheets = timesheets; _leave = leave; _documents = documents; _settings = settings; _clock = clock;
    }

    public DashboardData Load()
    {
        var today = _clock.Today;

        var day = _attendance.Day(today);
        // Working and OnBreak rows both count as clocked in, so OnBreak is a subset of ClockedIn;
        // 3 working plus 1 on break gives ClockedIn 4 and OnBreak 1.
        var clockedIn = day.Count(r => r.State is AttendanceState.Working or AttendanceState.OnBreak);
        // Only NotClockedIn rows are split by whether leave is attached; someone with leave who
        // did clock in is counted under their clock state instead.
        var onLeave = day.Count(r => r.Leave is not null && r.State == AttendanceState.NotClockedIn);
        var onBreak = day.Count(r => r.State == AttendanceState.OnBreak);
        var notStarted = day.Count(r => r.Leave is null && r.State == AttendanceState.NotClockedIn);
        var clockedOut = day.Count(r => r.State == AttendanceState.ClockedOut);

        var actions = new List<ActionItem>();

        var pendingLeave = _leave.PendingCount();
        if (_settings.GetBool("AlertPendingLeave", true) && pendingLeave > 0)
            actions.Add(new ActionItem(ActionKind.PendingLeave, pendingLeave, pendingLeave.Plural("Leave Request"), "Awaiting approval", Urgent: true));

        if (_settings.GetBool("AlertTimesheets", true))
        {
            var waiting = _timesheets.AwaitingReview(8).Count;
            if (waiting > 0) actions.Add(new ActionItem(ActionKind.TimesheetsToReview, waiting, waiting.Plural("Timesheet"), "Need review", Urgent: true));
        }

        int pendingCorr;
        // The session is opened just for this one repository query and disposed as soon as the
        // count is read.
        using (var session = _db.Open()) pendingCorr = Data.Repositories.AttendanceRepository.PendingCorrections(session);
        if (_settings.GetBool("AlertCorrections", true) && pendingCorr > 0)
            actions.Add(new ActionItem(ActionKind.PendingCorrections, pendingCorr, pendingCorr.Plural("Correction"), "Awaiting approval", Urgent: true));

        if (_settings.GetBool("AlertMissingClockOuts", true))
        {
            var missing = _attendance.MissingClockOuts().Count;
            if (missing > 0) actions.Add(new ActionItem(ActionKind.MissingClockOuts, missing, missing.Plural("Missing Clock-Out"), "Shifts with no clock-out time", Urgent: true));
        }

        // The lookahead is never under 90 days: a warning setting of 30 fetches 90 days, while 120
        // fetches 120. The whole list also fills ExpiringDocuments, whether or not the document
        // alert is on.
        var expiring = _documents.Expiring(Math.Max(90, _settings.ExpiryWarningDays));
        if (_settings.GetBool("AlertDocuments", true))
        {
            var warnDays = _settings.ExpiryWarningDays;
            // Only documents expiring within warnDays are counted; with warnDays 30, a document
            // due in 60 days is in neither count but still appears in ExpiringDocuments.
            var expiredDocs    = expiring.Count(d => d.ExpiryDate < today);
            var soonDocs       = expiring.Count(d => d.ExpiryDate >= today && d.ExpiryDate <= today.AddDays(warnDays));
            if (expiredDocs > 0) actions.Add(new ActionItem(ActionKind.ExpiredDocuments, expiredDocs, expiredDocs.Plural("Expired Document"), "Employee certificate or document", Urgent: true));
            if (soonDocs > 0)    actions.Add(new ActionItem(ActionKind.ExpiringDocuments, soonDocs, soonDocs.Plural("Document") + " Expiring", $"Within {warnDays} days", Urgent: false));
        }

        // Keeps requests from the 14-day calendar whose status is exactly "Approved" and that have
        // not already ended, sorted by start date.
        var upcoming = _leave.Calendar(today, today.AddDays(14))
                             .Where(r => r.Status == "Approved" && r.EndDate >= today)
                             .OrderBy(r => r.StartDate).ToList();
        // No setting gates this row; it is marked non-urgent and is left out of ActionCount.
        if (upcoming.Count > 0)
            actions.Add(new ActionItem(ActionKind.UpcomingLeave, upcoming.Count, upcoming.Count.Plural("Upcoming Leave"), "Next 14 days", Urgent: false));

        return new DashboardData
        {
            TotalEmployees     = day.Count,
            ClockedIn          = clockedIn,
            OnBreak            = onBreak,
            OnLeave            = onLeave,
            NotStarted         = notStarted,
            ClockedOut         = clockedOut,
            Today              = day.OrderBy(r => r.FirstIn is null ? 1 : 0).ThenBy(r => r.FirstIn).ThenBy(r => r.Employee.LastName).ToList(),
            Actions            = actions,
            UpcomingLeave      = upcoming,
            ExpiringDocuments  = expiring,
        };
    }
}
