/*
 * Fills a finished setup with made-up departments, employees, leave balances, three weeks of
 * attendance, corrections, leave requests and certificate documents, and supplies the default
 * business details and administrator login that Demo Mode setup uses. Load checks that setup is
 * complete and the demo flag is unset, signs in an administrator with every permission if nobody
 * is signed in, and runs LoadCore inside an elevated session scope. LoadCore writes in dependency
 * order: departments, then employees, then balances, shifts and requests, then the corrections and
 * timesheet approvals that read those shifts back. Past and open shifts go straight to the
 * repository, and the rest goes through the application services.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Microsoft.Win32;
using PelneNix.Core;
using PelneNix.Data;
using PelneNix.Data.Repositories;

namespace PelneNix.Services;

/// <summary>
/// Demo Mode: creates fictitious but realistic employees, departments, attendance, leave and documents so the
/// product can be demonstrated with believable history — opening leave balances, three weeks of clock-ins and breaks,
/// corrections, pending and approved leave requests, and expiring certificates. The "DemoData" setting records that it
/// has been loaded.
/// </summary>
public sealed class DemoDataService
{
    public DemoDataService(AppServices app) => _app = app;
    private readonly AppServices _app;

    /// <summary>Suggested details for the demo business, shown as defaults when setup is run in Demo Mode.</summary>
    public static SetupRequest SampleSetup() => new()
    {
        Business = new Business
        {
            Name = "ABC Construction Pty Ltd", Abn = "53 077 000 111", ContactName = "David Smith",
            Email = "david@abcconstruction.com.au", Phone = "0412 345 678",
            Address = "12 Trade Way", Suburb = "Brisbane", State = "QLD", Postcode = "4000",
        },
        AdminName = "David Smith",
        AdminUsername = AdminUsername,
        AdminEmail = "david@abcconstruction.com.au",
        AdminPin = AdminPin,
        AdminConfirm = AdminPin,
        EmployeePrefix = "EMP",
    };

    /// <summary>
    /// True only after a full LoadCore run, because the setting is written as its last step; it
    /// defaults to false when the setting is absent.
    /// </summary>
    public bool IsLoaded => _app.Settings.GetBool("DemoData", false);

    /// <summary>
    /// Shared by SampleSetup and the demo sign-in, so the administrator created at setup matches
    /// the account the demo expects.
    /// </summary>
    public const string AdminUsername = "david";
    public const string AdminPin = "482916";

    /// <summary>Staff clock-in PINs set on the demo employees, keyed by employee number.</summary>
    public static readonly IReadOnlyDictionary<string, string> KioskPins = new Dictionary<string, string>
    {
        ["EMP-001"] = "2580", ["EMP-002"] = "3691", ["EMP-003"] = "4702", ["EMP-004"] = "5813", ["EMP-005"] = "6924", ["EMP-006"] = "7035",
    };

    /// <summary>Loads demo data, signing in as the administrator for the duration when no one is signed in.</summary>
    public void Load()
    {
        // Demo records need the business and an administrator that setup creates, so loading
        // before setup completes is refused.
        if (!_app.Setup.IsComplete) throw new InvalidOperationException("Complete setup before loading demo data.");
        // Makes a second call a no-op once the flag is set.
        if (IsLoaded) return;

        // The signed-in user's permissions are checked by the repositories. The finally block
        // signs out inside this scope, so the sign-out happens before the elevation ends.
        using (_app.Session.Elevate())
        {
            // The repositories enforce permissions via the session; do the whole load under the admin account.
            var original = _app.Session.User;
            // Takes the first user whose role is "Administrator", inactive ones included. If none
            // exists, LoadCore still runs under whatever session state is present.
            var admin = _app.Auth.Users(includeInactive: true).FirstOrDefault(u => u.Role == "Administrator");
            // A user who is already signed in keeps their own session. Only an empty session is
            // filled, and it gets every Permission value.
            if (original is null && admin is not null) _app.Session.SignIn(admin, Enum.GetValues<Permission>());
            try
            {
                LoadCore();
            }
            finally
            {
                // Signs out only a session this method signed in, and does so whether LoadCore
                // succeeds or throws.
                if (original is null) _app.Session.SignOut();
            }
        }
    }

    /// <summary>
    /// Everything here is timed from the injected clock's today and now, so every date it writes
    /// shifts with the day it runs.
    /// </summary>
    private void LoadCore()
    {
        DateTime today = _app.Clock.Today;
        DateTime now = _app.Clock.Now;

        // ---- Departments --------------------------------------------------
        long fieldDeptId = EnsureDepartment("Field");
        // EnsureDepartment reuses a department with the exact name, so a second run adds no
        // duplicates.
        long adminDeptId = EnsureDepartment("Administration");
        EnsureDepartment("Facilities");
        // Reads the id back by name. This gives the same id that EnsureDepartment would have
        // returned.
        long facilitiesDeptId = _app.Employees.Departments().First(d => d.Name == "Facilities").Id;

        // ---- Employees ---------------------------------------------------
        Employee lead = SeedEmployee("EMP-005", "Robert", "King", "Supervisor", fieldDeptId, "Full-Time", 8,
            new DateTime(1979, 3, 2), "0413 555 019", "Chermside", rate: 52.00m);
        // The supervisor is seeded first so that its Id can be passed as SupervisorEmployeeId to
        // the two field staff.
        Employee e1 = SeedEmployee("EMP-001", "Michael", "Brown", "Electrician", fieldDeptId, "Full-Time", 3,
            new DateTime(1988, 6, 14), "0411 234 567", "Brisbane", rate: 45.50m, supervisor: lead.Id);
        Employee e2 = SeedEmployee("EMP-002", "Sarah", "Wilson", "Office Admin", adminDeptId, "Part-Time", 2,
            new DateTime(1992, 11, 3), "0422 876 543", "Paddington", rate: 34.00m);
        Employee e3 = SeedEmployee("EMP-003", "James", "Smith", "Technician", fieldDeptId, "Full-Time", 1,
            new DateTime(1995, 1, 21), "0433 765 432", "Woolloongabba", rate: 39.00m, supervisor: lead.Id);
        Employee e4 = SeedEmployee("EMP-004", "Emma", "Taylor", "Cleaner", facilitiesDeptId, "Casual", 1,
            new DateTime(1999, 8, 9), "0444 654 321", "Annerley", rate: 31.20m);
        Employee e5 = SeedEmployee("EMP-006", "Lisa", "Wong", "Accounts Admin", adminDeptId, "Part-Time", 4,
            new DateTime(1985, 5, 27), "0455 543 210", "Toowong", rate: 38.00m);
        // The order of this array sets the order in which the random offsets are drawn for each
        // day.
        Employee[] staff = { e1, e2, e3, e4, lead, e5 };

        // ---- Leave types & opening balances ---------------------------------
        var types = _app.Leave.Types();
        // First throws if setup did not create a leave type with this exact name. Personal leave
        // is matched by its name prefix only.
        LeaveType annual = types.First(t => t.Name == "Annual Leave");
        LeaveType personal = types.First(t => t.Name.StartsWith("Personal"));
        LeaveType unpaid = types.First(t => t.Name == "Unpaid Leave");

        // Opening balances are dated sixty days back, before any attendance history, so they come
        // first in each balance's history.
        DateTime openingStamp = today.AddDays(-60);
        foreach ((Employee emp, int annualHours, int personalHours) in new[]
        {
            (e1, 80, 40), (e2, 42, 22), (e3, 24, 18), (lead, 120, 60), (e5, 66, 30),
        })
        {
            // Hours are stored as minutes; for example, 80 hours becomes 4800. The casual employee
            // is not in this list and gets no opening balance.
            _app.Leave.Adjust(emp.Id, annual.Id, "Opening Balance", annualHours * 60, openingStamp, "Opening balance carried over from previous payroll system");
            _app.Leave.Adjust(emp.Id, personal.Id, "Opening Balance", personalHours * 60, openingStamp, "Opening balance carried over from previous payroll system");
        }

        // ---- Attendance history: the last three weeks ---------------------
        DateTime thisWeek = _app.Timesheets.WeekOf(today);
        // The history runs from three weeks before the start of the current timesheet week up to
        // yesterday. Today's records come only from the open shifts below.
        DateTime firstWeek = thisWeek.AddDays(-21);

        // A fixed seed repeats the same sequence on each run. Which values each shift gets still
        // depends on how many working days fall in the range, because the number of draws varies.
        var rng = new Random(20260930); // deterministic demo data
        DateTime sickDay = thisWeek.AddDays(-5);

        // All historical shifts share one database session and are committed together after the
        // loop.
        using (DbSession s = _app.Db.Begin())
        {
            // The loop stops before today, so no completed shift is written for the current day.
            for (DateTime day = firstWeek; day < today; day = day.AddDays(1))
            {
                foreach (Employee emp in staff)
                {
                    var schedule = new Dictionary<long, (int StartMinute, int HoursToWork, DayOfWeek[] Days)>
                    {   // (start minute-of-day, hours to work, days)
                        // Each entry holds the start as minutes after midnight, the hours worked
                        // and the working days; for example, 7 * 60 + 25 = 445 is 7:25.
                        [e1.Id] = (7 * 60 + 25, 9, new[] { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday }),
                        [e2.Id] = (8 * 60 + 55, 6, new[] { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday }),
                        [e3.Id] = (7 * 60 + 45, 9, new[] { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday }),
                        [e4.Id] = (17 * 60 + 30, 4, new[] { DayOfWeek.Monday, DayOfWeek.Wednesday, DayOfWeek.Friday }),
                        [lead.Id] = (6 * 60 + 55, 9, new[] { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday }),
                        [e5.Id] = (9 * 60 + 5, 6, new[] { DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday }),
                    };
                    if (!schedule[emp.Id].Days.Contains(day.DayOfWeek)) continue;
                    // No shift on this date for this employee. The approved personal leave
                    // submitted later covers the same day.
                    if (emp.Id == e5.Id && day == sickDay) continue;  // e5 was off sick this day

                    // Next(-6, 9) gives an offset of -6 to +8 minutes, so a 445-minute start lands
                    // between 7:19 and 7:33.
                    int startMinute = schedule[emp.Id].StartMinute + rng.Next(-6, 9);
                    DateTime clockIn = day.AddMinutes(startMinute);
                    // The finish is the scheduled hours plus an offset of -5 to +11 minutes.
                    DateTime clockOut = clockIn.AddHours(schedule[emp.Id].HoursToWork).AddMinutes(rng.Next(-5, 12));
                    // A nine-hour shift has its break about 4.5 hours in and a six-hour shift
                    // about 3 hours in. Shorter shifts get no break and draw no random value for
                    // it, because only the chosen branch of the conditional runs.
                    DateTime? breakStart = schedule[emp.Id].HoursToWork >= 6 ? clockIn.AddHours(schedule[emp.Id].HoursToWork >= 9 ? 4.5 : 3.0).AddMinutes(rng.Next(0, 10)) : null;
                    // The break is 30 minutes on a nine-hour day and 20 minutes otherwise. The
                    // length is ignored when breakStart is null.
                    InsertShift(s, emp, clockIn, clockOut, breakStart, schedule[emp.Id].HoursToWork >= 9 ? 30 : 20);
                }
            }
            s.Commit();
        }

        // ---- Demo state: two people clocked in, one of them on a meal break later in the day ---------------
        if (now.TimeOfDay >= TimeSpan.FromHours(9.25))
        {
            using DbSession s = _app.Db.Begin();
            // Open records are written only after 9:15, so earlier in the day nobody shows as
            // clocked in. They are dated today, a day the history loop did not fill.
            InsertOpen(s, e1, today.AddHours(7).AddMinutes(28), null);                          // Michael — currently clocked in
            InsertOpen(s, e3, today.AddHours(7).AddMinutes(51), null);                          // James — currently clocked in
            // The break starting at 12:10 is added only once it is 12:40 or later; before that,
            // this person shows as working.
            InsertOpen(s, lead, today.AddHours(8).AddMinutes(3), now.TimeOfDay >= new TimeSpan(12, 40, 0) ? today.AddHours(12).AddMinutes(10) : null); // Robert — on break after 12:40
            s.Commit();
        }

        AttendanceService attendance = _app.Attendance;

        // A Saturday call-out entered manually with notes.
        DateTime previousWeek = thisWeek.AddDays(-7);
        // Five days after the start of the previous timesheet week. The manual entry then runs
        // from 8:00 to 12:30.
        DateTime saturday = previousWeek.AddDays(5);
        attendance.AddManualEntry(new ManualEntryRequest(e1.Id, saturday, saturday.AddHours(8), saturday.AddHours(12).AddMinutes(30),
            "Saturday call-out at the Kelvin Grove site — the Time Clock wasn't available on site.", "Emergency switchboard repair"));

        // A forgotten clock-in in the previous week, fixed by an admin (records an original → corrected pair).
        AttendanceRecord? forgotten = _app.Attendance.Records(previousWeek.AddDays(1), previousWeek.AddDays(1), e3.Id).FirstOrDefault();
        // This runs only if e3 has a shift on the second day of the previous week; it moves that
        // clock-in to 7:30 of the same date.
        if (forgotten is not null) attendance.Correct(forgotten.Id, "Clock In", forgotten.ClockIn.Date.AddHours(7).AddMinutes(30), "Employee reported forgotten clock-in; arrival confirmed by supervisor.");

        // A clock-out correction request still waiting for admin review, too.
        AttendanceRecord? toBeFixed = _app.Attendance.Records(previousWeek, previousWeek.AddDays(6), e4.Id).LastOrDefault();
        // e4's records in this range come only from InsertShift, which always sets ClockOut, so
        // the null-forgiving access holds. The requested clock-out is 25 minutes after the
        // recorded one.
        if (toBeFixed is not null) attendance.RequestCorrection(e4.Id, toBeFixed.Id, "Clock Out", toBeFixed.ClockOut!.Value.AddMinutes(25),
            "Stayed back to finish the site office clean but clocked out early by mistake.");

        // A leave request that's already been approved (so balances look lived-in).
        var sickLeave = _app.Leave.Submit(new LeaveRequest { EmployeeId = e5.Id, LeaveTypeId = personal.Id, StartDate = sickDay, EndDate = sickDay,
            RequestedMinutes = 6 * 60, Reason = "Unwell — medical certificate provided." }, attachmentSource: null);
        // 360 minutes equals the part-time StandardDayMinutes set for e5.
        _app.Leave.Approve(sickLeave.Id, "Get well soon.");

        // Further requests: some are approved, the rest are left pending for the approval workflow demo.
        DayOfWeek seedDow = today.DayOfWeek;

        // A two-day request starting today, only when today is a weekday.
        if (seedDow != DayOfWeek.Saturday && seedDow != DayOfWeek.Sunday)
        {
            // The dates cover today and tomorrow. The minutes come from SuggestMinutes rather than
            // a fixed figure.
            var familyVisit = _app.Leave.Submit(new LeaveRequest
            {
                EmployeeId = e2.Id,
                LeaveTypeId = annual.Id,
                StartDate = today,
                EndDate = today.AddDays(1),
                RequestedMinutes = _app.Leave.SuggestMinutes(e2.Id, today, today.AddDays(1), false, null, null),
                Reason = "Family visit",
            }, attachmentSource: null);
            _app.Leave.Approve(familyVisit.Id, "");
        }

        // NextWeekday moves a Saturday or Sunday start forward to Monday. The two-day span can
        // still reach into a weekend.
        DateTime nextPending = NextWeekday(today.AddDays(16));
        // 2 * 456 = 912 minutes, which is two full-time standard days. This request is submitted
        // and not approved.
        _app.Leave.Submit(new LeaveRequest { EmployeeId = e1.Id, LeaveTypeId = annual.Id, StartDate = nextPending, EndDate = nextPending.AddDays(1), RequestedMinutes = 2 * 456, Reason = "Long weekend away" }, null);

        DateTime thirdPending = NextWeekday(today.AddDays(9));
        var pending = _app.Leave.Submit(new LeaveRequest { EmployeeId = e4.Id, LeaveTypeId = unpaid.Id, StartDate = thirdPending, EndDate = thirdPending.AddDays(4), RequestedMinutes = 5 * 144, Reason = "Overseas trip" }, null);
        // This request is approved, even though its variable names call it pending.
        _app.Leave.Approve(pending.Id, "Approved — enjoy the trip.");

        DateTime halfDayPending = NextWeekday(today.AddDays(21));
        // This request is left pending.
        _app.Leave.Submit(new LeaveRequest { EmployeeId = e3.Id, LeaveTypeId = unpaid.Id, StartDate = halfDayPending, EndDate = halfDayPending,
            RequestedMinutes = 38 * 6, Reason = "Moving house" }, null);

        // An approved multi-day request for the supervisor.
        DateTime multiDayPending = NextWeekday(today.AddDays(5));
        // 3 * 456 = 1368 minutes, which is three full-time standard days. This request is approved
        // straight away.
        var multiDay = _app.Leave.Submit(new LeaveRequest
        {
            EmployeeId = lead.Id,
            LeaveTypeId = annual.Id,
            StartDate = multiDayPending,
            EndDate = multiDayPending.AddDays(2),
            RequestedMinutes = 3 * 456,
            Reason = "School holidays",
        }, null);
        _app.Leave.Approve(multiDay.Id, "");

        // Day in lieu awarded to someone for working a weekend.
        _app.Leave.Adjust(e1.Id, annual.Id, "Adjustment", 8 * 60, today.AddDays(-20),
            "Day in lieu for weekend work agreed with the director");

        // Two of the older weeks look fully reviewed.
        foreach (DateTime review in new[] { thisWeek.AddDays(-21), thisWeek.AddDays(-14) })
            foreach (Employee emp in staff)
            {
                // These are the first two weeks of the history. A week is approved only if it has
                // records, no warnings and no prior approval, so weeks with warnings stay open.
                TimesheetWeek ts = _app.Timesheets.Week(emp.Id, review);
                if (ts.HasRecords && ts.Warnings.Count == 0 && !ts.IsApproved)
                    _app.Timesheets.Approve(emp.Id, review, note: "Checked against the site diary.");
            }

        // ---- Staff documents & certificates -------------------------------
        var docTypes = _app.Documents.Types();
        // Each type name must match an existing document type, or DocTypeId throws. The title is
        // printed on the image and saved as the document title.
        DocFor(e1, "White Card", "White Card", issue: today.AddYears(-3), expiry: null, number: "WC-448812");
        DocFor(e1, "Electrical Licence", "Electrical Licence", issue: today.AddYears(-2), expiry: today.AddYears(1).AddDays(90), number: "EL-208134");
        // Expiry in 12 days, dated from today; the licence's card is drawn with its number.
        DocFor(e1, "First Aid Certificate", "First Aid Certificate", issue: today.AddYears(-3).AddDays(12), expiry: today.AddDays(12), number: "HLTAID011-5521"); // Expiring soon
        DocFor(e1, "Driver Licence", "Driver Licence", issue: today.AddYears(-4), expiry: today.AddYears(2), number: "QLD 087 654 321");
        DocFor(e3, "White Card", "White Card", issue: today.AddYears(-1), expiry: null, number: "WC-551208");
        // Expired six days ago.
        DocFor(lead, "First Aid Certificate", "First Aid Certificate", issue: today.AddYears(-3), expiry: today.AddDays(-6), number: "HLTAID011-3307");   // Expired
        // No number is passed, so the image leaves out the Number line.
        DocFor(lead, "Employment Contract", "Employment Agreement", issue: today.AddYears(-8), expiry: null);
        DocFor(e4, "Working With Children Check", "Blue Card", issue: today.AddYears(-2), expiry: today.AddDays(48), number: "BC-1029384");   // Expiring soon
        DocFor(e2, "Employment Contract", "Employment Agreement", issue: today.AddYears(-2), expiry: null);
        DocFor(e5, "Training Certificate", "Safe Work Training", issue: today.AddYears(-1), expiry: today.AddYears(2));

        // Set after every step, so a run that throws partway leaves IsLoaded false. Only
        // departments and employees are found by lookup on a later run.
        _app.Settings.SetBool("DemoData", true);
        _app.Audit.Write("Demo Data Loaded", "Settings", null, "Demo Mode data loaded (ABC Construction Pty Ltd sample employees, attendance, leave and documents).");

        // Finds the employee by number or creates them, then sets their clock-in PIN.
        Employee SeedEmployee(string number, string first, string last, string position, long dept, string type, int yearsAgo,
            DateTime dob, string phone, string suburb, decimal? rate = null, long? supervisor = null)
        {
            // An employee found by number is reused unchanged; otherwise a new one is saved.
            // Either way the PIN from KioskPins is then set, and all six seeded numbers have
            // entries there.
            Employee saved = _app.Employees.ByNumber(number) ?? _app.Employees.Save(new Employee
            {
                EmployeeNumber = number,
                FirstName = first,
                LastName = last,
                Position = position,
                DepartmentId = dept,
                EmploymentType = type,
                StartDate = today.AddYears(-yearsAgo).AddDays(-37),
                DateOfBirth = dob,
                Email = first.ToLowerInvariant() + "." + last.ToLowerInvariant() + "@abcconstruction.com.au",
                Phone = phone,
                Address = "25 Builders Road",
                Suburb = suburb,
                State = "QLD",
                Postcode = "4000",
                Status = "Active",
                DefaultHourlyRate = rate,
                SupervisorEmployeeId = supervisor,
                StandardDayMinutes = type == "Part-Time" ? 360 : 456,
                EmergencyContactName = "Next of kin",
                EmergencyContactPhone = "0400 111 222",
            });
            // The PIN is passed twice, filling both the PIN and its confirmation.
            _app.Employees.SetKioskPin(saved.Id, KioskPins[number], KioskPins[number]);
            return saved;
        }

        // First throws InvalidOperationException if no type has this exact name.
        long DocTypeId(string name) => docTypes.First(t => t.Name == name).Id;

        // Draws a sample certificate image, attaches it to the employee as a document, then removes the temp file.
        void DocFor(Employee e, string type, string title, DateTime? issue, DateTime? expiry, string number = "")
        {
            // Returns a unique temporary PNG path. This method owns the file and removes it once
            // the document has been added.
            string file = CertificateImage(title, e.FullName, number, expiry);
            try
            {
                _app.Documents.Add(new NewDocument(e.Id, DocTypeId(type), title, file, number, issue, expiry, ""));
            }
            finally
            {
                // Runs whether Add succeeds or throws. An IOException while deleting is swallowed,
                // so it cannot replace the result of Add.
                try { File.Delete(file); }
                catch (IOException) { }
            }
        }
    }

    /// <summary>
    /// Looks up the department by exact name and creates it only when none exists, returning the id
    /// either way.
    /// </summary>
    private long EnsureDepartment(string name) =>
        _app.Employees.Departments().FirstOrDefault(d => d.Name == name)?.Id ?? _app.Employees.AddDepartment(name).Id;

    /// <summary>
    /// Returns d unchanged on a weekday; a Saturday moves forward two days and a Sunday one day,
    /// both to Monday.
    /// </summary>
    private static DateTime NextWeekday(DateTime d)
    {
        while (d.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) d = d.AddDays(1);
        return d;
    }

    /// <summary>Inserts a completed day's shift (clock-in, an optional meal break, and a clock-out) directly — the
    /// equivalent of several kiosk punches, without the rule validation that live punching applies.</summary>
    private void InsertShift(DbSession s, Employee e, DateTime clockIn, DateTime clockOut, DateTime? breakStart, int breakMinutes)
    {
        // Creation stamps use UTC, while the clock-in and clock-out times passed in come from the
        // local clock's dates.
        DateTime now = _app.Clock.UtcNow;
        // The original times equal the recorded times, so a later correction has a true
        // before-and-after pair to show.
        var r = new AttendanceRecord
        {
            EmployeeId = e.Id,
            BusinessDate = clockIn.Date,
            ClockIn = clockIn,
            ClockOut = clockOut,
            OriginalClockIn = clockIn,
            OriginalClockOut = clockOut,
            Status = "Complete",
            Source = "Time Clock",
            CreatedByName = "Time Clock",
            CreatedAt = now,
            UpdatedAt = now,
        };
        // Writes in the caller's session. The caller commits it, and the new Id is needed to link
        // the break.
        r.Id = AttendanceRepository.Insert(s, r);
        if (breakStart is not null)
        {
            DateTime bs = breakStart.Value;
            // Meal breaks are recorded as unpaid, and end after breakMinutes.
            AttendanceRepository.InsertBreak(s, new BreakRecord
            {
                AttendanceId = r.Id,
                StartTime = bs,
                EndTime = bs.AddMinutes(breakMinutes),
                OriginalStartTime = bs,
                OriginalEndTime = bs.AddMinutes(breakMinutes),
                BreakType = "Meal break",
                IsPaid = false,
                CreatedAt = now,
            });
        }
    }

    /// <summary>Inserts an open (still clocked in / on break) record directly, for the demo's "who's here right now".</summary>
    private void InsertOpen(DbSession s, Employee e, DateTime clockIn, DateTime? openBreak)
    {
        DateTime now = _app.Clock.UtcNow;
        // Having no ClockOut and the status "Open" is what marks this person as still clocked in.
        var r = new AttendanceRecord
        {
            EmployeeId = e.Id,
            BusinessDate = clockIn.Date,
            ClockIn = clockIn,
            OriginalClockIn = clockIn,
            Status = "Open",
            Source = "Time Clock",
            CreatedByName = "Time Clock",
            CreatedAt = now,
            UpdatedAt = now,
        };
        r.Id = AttendanceRepository.Insert(s, r);
        if (openBreak is not null)
        {
            DateTime bs = openBreak.Value;
            // A break with no EndTime marks the employee as on break right now.
            AttendanceRepository.InsertBreak(s, new BreakRecord
            {
                AttendanceId = r.Id,
                StartTime = bs,
                OriginalStartTime = bs,
                BreakType = "Meal break",
                CreatedAt = now,
            });
        }
    }

    /// <summary>Draws a small sample certificate/licence image in the temp folder and returns its path.</summary>
    private string CertificateImage(string title, string name, string number, DateTime? expiry)
    {
        // The "N" format writes the Guid as 32 digits with no hyphens, so parallel or repeated
        // calls never share a file name.
        string path = Path.Combine(_app.Paths.Temp, $"demo-{Guid.NewGuid():N}.png");
        using (var bmp = new Bitmap(900, 560))
        {
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.Clear(Color.White);
                using var border = new Pen(Color.FromArgb(7, 59, 103), 10);
                // A 10-pixel border drawn 15 pixels in on a 900 by 560 canvas, with an 80-pixel
                // header band filled across its top.
                g.DrawRectangle(border, 15, 15, 870, 530);
                using var header = new SolidBrush(Color.FromArgb(8, 124, 240));
                g.FillRectangle(header, 15, 15, 870, 80);
                using var big = new Font("Segoe UI Semibold", 30);
                using var med = new Font("Segoe UI", 18);
                using var small = new Font("Segoe UI", 13);
                g.DrawString(title.ToUpperInvariant(), big, Brushes.White, 40, 28);
                g.DrawString("This certifies that", small, Brushes.DimGray, 40, 140);
                g.DrawString(name, big, Brushes.Black, 40, 170);
                // The number line is drawn only when a number was given, which the default empty
                // string leaves out.
                if (number.Length > 0) g.DrawString("Number: " + number, med, Brushes.Black, 40, 260);
                g.DrawString(expiry is null ? "No expiry" : "Expires: " + Formats.Date(expiry), med, Brushes.Black, 40, 300);
                g.DrawString("SAMPLE DOCUMENT — PelneNix Demo Mode", small, Brushes.Gray, 40, 480);
            }
            // Saved before the bitmap is disposed; the caller deletes the file.
            bmp.Save(path, ImageFormat.Png);
        }
        return path;
    }
}
