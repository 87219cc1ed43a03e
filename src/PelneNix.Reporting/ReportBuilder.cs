/*
 * Builds printable reports. Build checks the user's permissions and validates the filter, then
 * fills in a default date range for the report kind when the user left the dates empty. It creates
 * a ReportDocument with header data and a label for each filter the user set, then hands it to one
 * private method per report kind, which appends summary, heading, table and paragraph blocks to
 * doc.Blocks. The builder keeps no per-report state beyond the app services, so each Build call
 * produces a fresh document. StatusTone colours the status column of tables that have one, and
 * AttendanceTable is shared by the employee detail and attendance reports.
 */
using PelneNix.Core;
using PelneNix.Core.Validation;
using PelneNix.Data.Repositories;
using PelneNix.Services;

namespace PelneNix.Reporting;

/// <summary>
/// Turns a <see cref="ReportKind"/> and a filter into a <see cref="ReportDocument"/>.
/// </summary>
public sealed class ReportBuilder
{
    /// <summary>
    /// The services every report reads from: session, clock, settings, setup and the employee,
    /// attendance, timesheet, leave, document and audit repositories.
    /// </summary>
    private readonly AppServices app;

    public ReportBuilder(AppServices app) => this.app = app;

    private static string D(DateTime? d) => Formats.Date(d);
    /// <summary>
    /// Unlike the other formatters this one depends on the TwentyFourHour setting, so the same
    /// record prints its times differently depending on that setting.
    /// </summary>
    private string T(DateTime? d) => Formats.Time(d, app.Settings.TwentyFourHour);
    private static string H(int minutes) => Formats.Hours(minutes);
    private static string Dur(int? minutes) => Formats.Duration(minutes);

    /// <summary>Maps a status text to the tone it is displayed with.</summary>
    public static Tone StatusTone(string s) => s switch
    {
        "Active" or "Complete" or "Approved" or "Valid" => Tone.Good,
        "Locked" or "In Progress" => Tone.Info,
        "Expiring" or "Needs Review" or "Pending" or "Missing Clock-Out" => Tone.Warning,
        "Expired" or "Declined" or "Rejected" or "Employment Ended" => Tone.Bad,
        _ when s.StartsWith("Expiring") || s.StartsWith("Expires") => Tone.Warning,
        _ when s.StartsWith("Expired") => Tone.Bad,
        _ => Tone.Neutral
    };

    /// <summary>
    /// Reads the filter and the report catalog entry, returns a filled document, and returns before
    /// any data is read if either validation check fails.
    /// </summary>
    public ReportDocument Build(ReportKind kind, ReportFilter f)
    {
        // Permission checks run first, so nothing is read for a user without RunReports; audit
        // history also needs ViewAudit.
        app.Session.Require(Permission.RunReports);
        if (kind == ReportKind.AuditHistory) app.Session.Require(Permission.ViewAudit);

        ReportDefinition definition = ReportCatalog.Get(kind);

        // The rules. A report that needs the choice the user left empty is an error
        // they are shown, not a blank report they are handed.
        var problems = new ValidationResult();
        // EmployeeDetail dereferences the looked-up employee with a null-forgiving operator,
        // relying on this check for any definition with NeedsEmployee set.
        if (definition.NeedsEmployee && f.EmployeeId is null)
            problems.Add("Employee", "Choose an employee for this report.", "Required");
        // Only checked when both dates are given, and equal dates pass; From 10 Mar with To 9 Mar
        // fails, while From 10 Mar with To 10 Mar runs a one-day report.
        if (f.From is { } a && f.To is { } b && b < a)
            problems.Add(nameof(ReportFilter.To), "The end date can't be before the start date.", "DateOrder");
        // Both problems are collected into one result before this check, so a user who got both
        // wrong sees both at once.
        problems.ThrowIfInvalid();

        // A user-given From is truncated to its date. Otherwise, with today 15 Mar 2024: the leave
        // calendar starts 1 Mar, leave starts 1 Jan 2024, document expiry and audit start 14 Feb,
        // and every other kind starts seven days before the date WeekOf returns for today.
        DateTime today = app.Clock.Today;
        DateTime from = (f.From?.Date) ?? (kind switch
        {
            ReportKind.LeaveCalendar => new DateTime(today.Year, today.Month, 1),
            ReportKind.Leave => new DateTime(today.Year, 1, 1),
            ReportKind.DocumentExpiry or ReportKind.AuditHistory => today.AddDays(-30),
            _ => app.Timesheets.WeekOf(today).AddDays(-7)
        });
        // When To is empty: the leave calendar ends the day before one month after from (defaulted
        // from 1 Mar gives 31 Mar, a chosen from 10 Mar gives 9 Apr), and leave ends 31 Dec.
        // Attendance, timesheet and balance reports with no From end the day before WeekOf(today),
        // so the default window is the seven days before that date. Everything else ends today,
        // including those kinds when only From was given.
        DateTime to = (f.To?.Date) ?? (kind switch
        {
            ReportKind.LeaveCalendar => from.AddMonths(1).AddDays(-1),
            ReportKind.Leave => new DateTime(today.Year, 12, 31),
            _ when f.From is null && kind is ReportKind.Attendance or ReportKind.Timesheet or ReportKind.LeaveBalance or ReportKind.LeaveCalendar
                => app.Timesheets.WeekOf(today).AddDays(-1),
            _ => today
        });

        // The logo path is looked up only when the report-logo setting is on; otherwise LogoPath
        // stays null.
        Business business = app.Setup.Business();
        string? logo = app.Settings.ReportIncludeLogo ? app.Setup.LogoFile() : null;

        // from and to are always computed, but DateRange shows them only for definitions that use
        // a date range, for example "1 Mar 2024 – 31 Mar 2024"; other reports get an empty string.
        var doc = new ReportDocument
        {
            Title = definition.Title,
            Business = business,
            LogoPath = logo,
            Generated = app.Clock.Now,
            GeneratedBy = app.Session.Name,
            Landscape = definition.Landscape,
            DateRange = definition.UsesDateRange
                ? $"{from:d MMM yyyy} – {to:d MMM yyyy}"
                : ""
        };

        // Filter values are recorded on the report so a printed copy says what it shows.
        Employee? employee = f.EmployeeId is not null ? app.Employees.Get((long)f.EmployeeId) : null;
        // The employee label pairs the name with the employee number so two people with the same
        // name can be told apart on paper.
        if (employee is not null)
            doc.Filters.Add(("Employee", $"{employee.FullName} ({employee.EmployeeNumber})"));
        // A department id that isn't in the Departments(false) list still gets a label, with an
        // empty name.
        if (f.DepartmentId is { } did)
            doc.Filters.Add(("Department", app.Employees.Departments(false).FirstOrDefault(x => x.Id == did)?.Name ?? ""));
        if (f.LeaveTypeId is { } lid)
            doc.Filters.Add(("Leave type", app.Leave.Type(lid)?.Name ?? ""));
        // The status label shows the raw filter text; each report decides for itself how that text
        // is matched.
        if (!string.IsNullOrEmpty(f.Status))
            doc.Filters.Add(("Status", f.Status));

        // A kind with no case here returns the document with its header and filter labels but no
        // blocks.
        switch (kind)
        {
            case ReportKind.EmployeeList: EmployeeList(doc, f); break;
            case ReportKind.EmployeeDetail: EmployeeDetail(doc, employee!); break;
            case ReportKind.Attendance: Attendance(doc, f, from, to); break;
            case ReportKind.Timesheet: Timesheets(doc, f, from, to); break;
            case ReportKind.ManualEntries: ManualEntries(doc, f, from, to); break;
            case ReportKind.Corrections: Corrections(doc, f, from, to); break;
            case ReportKind.Approvals: Approvals(doc, f, from, to); break;
            case ReportKind.Leave: Leave(doc, f, from, to); break;
            case ReportKind.LeaveBalance: Balances(doc, f); break;
            case ReportKind.LeaveCalendar: LeaveCalendar(doc, f, from, to); break;
            case ReportKind.DocumentExpiry: DocumentExpiry(doc, f); break;
            case ReportKind.AuditHistory: Audit(doc, from, to); break;
        }
        return doc;
    }

    // ---- the people the filter selects ----

    private List<Employee> Employees(ReportFilter f, bool includeArchived = true)
        => app.Employees.List(new EmployeeFilter(DepartmentId: f.DepartmentId,
                IncludeArchived: includeArchived))
            .Where(e => f.EmployeeId is null || e.Id == f.EmployeeId)
            .ToList();

    /// <summary>
    /// An Archived status is turned into an archived-only query with no status value. A null status
    /// includes archived staff, and any other status is passed through with archived staff left
    /// out.
    /// </summary>
    private void EmployeeList(ReportDocument doc, ReportFilter f)
    {
        var list = app.Employees.List(new EmployeeFilter(DepartmentId: f.DepartmentId,
            Status: f.Status == "Archived" ? null : f.Status,
            IncludeArchived: f.Status is null, ArchivedOnly: f.Status == "Archived"));

        // Employment types other than these three are counted only in the Employees total, so the
        // three figures need not add up to it.
        doc.Blocks.Add(new SummaryBlock(new[]
        {
            ("Employees", list.Count.ToString()),
            ("Full-Time", list.Count(e => e.EmploymentType == "Full-Time").ToString()),
            ("Part-Time", list.Count(e => e.EmploymentType == "Part-Time").ToString()),
            ("Casual", list.Count(e => e.EmploymentType == "Casual").ToString())
        }));
        // Widths are relative shares of the page width, one per column. Column 8 is the status,
        // where archived staff show Archived, which StatusTone leaves Neutral.
        doc.Blocks.Add(new TableBlock(
            new[] { "Employee ID", "Name", "Position", "Department", "Employment Type", "Start Date", "Phone", "Email", "Status" },
            list.Select(e => (IReadOnlyList<string>)new[] { e.EmployeeNumber, e.FullName, e.Position, e.DepartmentName,
                e.EmploymentType, D(e.StartDate), e.Phone, e.Email, e.IsArchived ? "Archived" : e.Status }).ToList(),
            new float[] { .8f, 1.4f, 1.2f, 1f, 1f, .8f, 1f, 1.8f, .9f }, StatusColumn: 8,
            ToneOf: StatusTone));
    }

    /// <summary>
    /// Lays out one employee's profile: the facts, recorded leave balances, documents, the last
    /// four weeks of attendance and recent leave requests, each under its own heading.
    /// </summary>
    private void EmployeeDetail(ReportDocument doc, Employee e)
    {
        // Checked once here; the answer only decides whether the personal facts are added below.
        bool personal = app.Session.Can(Permission.ViewPersonalDetails);

        doc.Blocks.Add(new HeadingBlock(e.FullName + " — " + e.Position));
        // The label/value pairs printed beside the photo. The PIN shows only whether one is set,
        // never its value.
        var facts = new List<(string, string)>
        {
            ("Employee ID", e.EmployeeNumber), ("Status", e.IsArchived ? "Archived" : e.Status),
            ("Preferred name", e.PreferredName), ("Department", e.DepartmentName),
            ("Employment type", e.EmploymentType), ("Supervisor", e.SupervisorName),
            ("Start date", D(e.StartDate)), ("End date", D(e.EndDate)),
            ("Email", e.Email), ("Phone", e.Phone),
            ("Standard day", Dur(e.StandardDayMinutes)),
            ("Time Clock PIN", e.HasKioskPin ? "Set" : "Not set")
        };
        // The address joins only the non-empty parts, with spaces between them. The emergency
        // contact is trimmed, so a name with no phone leaves no trailing space.
        if (personal)
        {
            // Personal and employment-rate fields travel with the same right the application gets them with.
            facts.AddRange(new[]
            {
                ("Date of birth", D(e.DateOfBirth)),
                ("Address", string.Join(" ", new[] { e.Address, e.Suburb, e.State, e.Postcode }.Where(s => s.Length > 0))),
                ("Emergency contact", (e.EmergencyContactName + " " + e.EmergencyContactPhone).Trim()),
                ("Default hourly rate", e.DefaultHourlyRate is { } r ? Formats.Money(r) : "")
            });
        }
        // The photo file is passed with the facts, so both are laid out in one block.
        doc.Blocks.Add(new FactsBlock(facts, app.Employees.PhotoFile(e)));

        // Leave
        var balances = app.Leave.Balances(e.Id);
        // The balances section is left out when no balances are recorded, whereas the documents
        // section always appears, with a muted line when it is empty.
        if (balances.Count > 0)
        {
            doc.Blocks.Add(new HeadingBlock("Recorded leave balances"));
            doc.Blocks.Add(new TableBlock(
                new[] { "Leave type", "Recorded balance (h)", "Pending requests (h)" },
                balances.Select(b => (IReadOnlyList<string>)new[] { b.Type.Name, H(b.Minutes), H(b.PendingMinutes) }).ToList()));
        }

        var docs = app.Documents.List(new DocumentFilter(EmployeeId: e.Id));
        doc.Blocks.Add(new HeadingBlock("Documents"));
        doc.Blocks.Add(docs.Count == 0
            ? new ParagraphBlock("No documents recorded.", Muted: true)
            : new TableBlock(
                new[] { "Title", "Type", "Number", "Issued", "Expires", "Status" },
                docs.Select(d => (IReadOnlyList<string>)new[] { d.Title, d.DocumentTypeName, d.DocumentNumber,
                    D(d.IssueDate), D(d.ExpiryDate), app.Documents.Status(d) }).ToList(),
                StatusColumn: 5, ToneOf: StatusTone));

        // Attendance for the last four weeks.
        DateTime today = app.Clock.Today;
        // The range runs from 28 days before today to today, for this employee only, and the table
        // leaves out the employee columns because the page is already about one person.
        var att = app.Attendance.Records(today.AddDays(-28), today, e.Id);
        doc.Blocks.Add(new HeadingBlock("Attendance — last 4 weeks"));
        doc.Blocks.Add(att.Count == 0
            ? new ParagraphBlock("No attendance recorded in the last four weeks.", Muted: true)
            : AttendanceTable(att, withEmployee: false));

        // The first fifteen requests in the order Requests returns them; no sorting is done here.
        var requests = app.Leave.Requests(new LeaveFilter(EmployeeId: e.Id)).Take(15).ToList();
        if (requests.Count > 0)
        {
            doc.Blocks.Add(new HeadingBlock("Recent leave requests"));
            doc.Blocks.Add(new TableBlock(
                new[] { "Leave type", "Dates", "Hours", "Status" },
                requests.Select(q => (IReadOnlyList<string>)new[] { q.LeaveTypeName, q.DateText, H(q.RequestedMinutes), q.Status }).ToList(),
                StatusColumn: 3, ToneOf: StatusTone));
        }
    }

    /// <summary>
    /// Builds the shared attendance table: one row per record, a status derived from the record, a
    /// notes column, and a footer that totals worked time.
    /// </summary>
    private TableBlock AttendanceTable(List<AttendanceRecord> records, bool withEmployee)
    {
        var rows = new List<IReadOnlyList<string>>();
        int worked = 0;
        foreach (var a in records)
        {
            // Calc supplies break and worked minutes. A record with no worked figure adds zero to
            // the footer total while its own cell is formatted from null.
            var c = app.Attendance.Calc(a);
            worked += c.WorkedMinutes ?? 0;
            // Open records show In Progress, and closed records with no clock-out show Missing
            // Clock-Out; anything else is Complete. The status filter in Attendance repeats this
            // rule and must stay in step with it.
            string status = a.Status == "Open" ? "In Progress" : a.ClockOut is null ? "Missing Clock-Out" : "Complete";
            // A manual entry or a correction is never silent in a printed record.
            string extra = string.Join("; ", new[]
            {
                a.IsManual ? "MANUAL ENTRY: " + a.ManualReason : "",
                a.CorrectionCount > 0 ? Formats.Plural(a.CorrectionCount, "correction") : "",
                a.Notes
            }.Where(x => x.Length > 0));
            // A clock-out on a later calendar day than the business date gets " (+1)", so a shift
            // dated 14 Mar that ends at 01:30 on 15 Mar shows the time with (+1). A missing
            // clock-out shows a dash.
            var row = new List<string>
            {
                D(a.BusinessDate),
                T(a.ClockIn),
                a.ClockOut is { } co ? T(co) + (co.Date > a.BusinessDate ? " (+1)" : "") : "—",
                Dur(c.TotalBreakMinutes),
                Dur(c.WorkedMinutes), status, extra
            };
            // The employee columns go in front of the row. The header and widths below get the
            // same two entries, so every list keeps its column count.
            if (withEmployee) row.InsertRange(0, new[] { a.EmployeeNumber, a.EmployeeName });
            rows.Add(row);
        }

        var header = new List<string> { "Date", "Clock In", "Clock Out", "Break", "Worked", "Status", "Notes" };
        var widths = new List<float> { .9f, .7f, .8f, .6f, .7f, 1f, 2.2f };
        if (withEmployee) { header.InsertRange(0, new[] { "Employee ID", "Employee" }); widths.InsertRange(0, new[] { .8f, 1.3f }); }
        // The footer starts with one blank per header column, so it always matches the row width,
        // whichever way withEmployee is set.
        var foot = header.Select(_ => "").ToList();
        // Looking columns up by name finds Worked at index 4 without employee columns and at index
        // 6 with them; Status moves from 5 to 7 the same way.
        foot[0] = "Total"; foot[header.IndexOf("Worked")] = Dur(worked);

        return new TableBlock(header, rows, widths, StatusColumn: header.IndexOf("Status"),
            ToneOf: StatusTone, Footer: foot);
    }

    /// <summary>
    /// Lists every shift in the range for the selected employee or department, with totals above
    /// the table.
    /// </summary>
    private void Attendance(ReportDocument doc, ReportFilter f, DateTime from, DateTime to)
    {
        var records = app.Attendance.Records(from, to, f.EmployeeId, f.DepartmentId);
        // Records are filtered on the same derived status text the table prints, so a Missing
        // Clock-Out filter matches exactly the rows that show it.
        if (!string.IsNullOrEmpty(f.Status))
            records = records.Where(a => (a.Status == "Open" ? "In Progress" : a.ClockOut is null ? "Missing Clock-Out" : "Complete") == f.Status).ToList();

        // Worked time is summed here for the summary; AttendanceTable calls Calc again for its own
        // footer, and both totals come from the same records.
        int worked = records.Sum(a => app.Attendance.Calc(a).WorkedMinutes ?? 0);
        // Missing clock-outs leave out open records, which have no clock-out only because the
        // shift is still running.
        doc.Blocks.Add(new SummaryBlock(new[]
        {
            ("Shifts", records.Count.ToString()),
            ("Employees", records.Select(a => a.EmployeeId).Distinct().Count().ToString()),
            ("Worked hours", H(worked)),
            ("Manual entries", records.Count(a => a.IsManual).ToString()),
            ("Missing clock-outs", records.Count(a => a.ClockOut is null && a.Status != "Open").ToString())
        }));
        doc.Blocks.Add(AttendanceTable(records, withEmployee: true));
    }

    /// <summary>
    /// For each selected employee, including archived ones, walks the weeks from the week holding
    /// from until a week start passes to. It emits one row per day that has records or leave, with
    /// running worked and leave totals.
    /// </summary>
    private void Timesheets(ReportDocument doc, ReportFilter f, DateTime from, DateTime to)
    {
        var rows = new List<IReadOnlyList<string>>();
        int worked = 0, leave = 0;
        foreach (var emp in Employees(f))
        {
            // A week can begin before from or end after to, so its days are filtered to the range
            // below; for example, from Wed 13 Mar drops the earlier days of that week.
            for (var w = app.Timesheets.WeekOf(from); w <= to; w = w.AddDays(7))
            {
                var week = app.Timesheets.Week(emp.Id, w);
                // Weeks with no records are skipped whole, and the status filter matches the
                // week's status, so every day in a week is either kept or dropped together.
                if (!week.HasRecords) continue;
                if (!string.IsNullOrEmpty(f.Status) && week.Status != f.Status) continue;
                // Only the days inside the requested range.
                foreach (var d in week.Days.Where(d => d.Date >= from && d.Date <= to && (d.Records.Count > 0 || d.LeaveMinutes > 0)))
                {
                    // A day with no worked figure adds zero to the total, and its cell reads Needs
                    // review instead of hours.
                    worked += d.WorkedMinutes ?? 0;
                    leave += d.LeaveMinutes;
                    rows.Add(new[] { emp.EmployeeNumber, emp.FullName, d.Date.ToString("ddd dd/MM/yyyy", Formats.AU),
                        T(d.ClockIn), T(d.ClockOut), Dur(d.BreakMinutes),
                        d.WorkedMinutes is { } m ? H(m) : "Needs review",
                        d.LeaveMinutes > 0 ? H(d.LeaveMinutes) + " " + d.Leave?.LeaveTypeName : "",
                        week.Status });
                }
            }
        }
        // Days counts rows, one per employee per day, so two people on the same date count as two.
        doc.Blocks.Add(new SummaryBlock(new[]
        {
            ("Days", rows.Count.ToString()),
            ("Worked hours", H(worked)),
            ("Leave hours", H(leave))
        }));
        doc.Blocks.Add(new TableBlock(
            new[] { "Employee ID", "Employee", "Date", "Clock In", "Clock Out", "Break", "Worked (h)", "Leave", "Timesheet" },
            rows, new float[] { .8f, 1.3f, 1.1f, .7f, .7f, .6f, .8f, 1.4f, .9f },
            StatusColumn: 8, ToneOf: StatusTone,
            Footer: new[] { "Total", "", "", "", "", "", H(worked), H(leave), "" }));
        // A muted note printed under the table, stating what the hours are based on and what the
        // program doesn't calculate.
        doc.Blocks.Add(new ParagraphBlock("Hours are calculated from recorded clock-in, clock-out and unpaid break times. " +
            "PelneNix does not calculate wages, tax, superannuation or award conditions.", Muted: true));
    }

    private void ManualEntries(ReportDocument doc, ReportFilter f, DateTime from, DateTime to)
    {
        // Department and employee scoping is passed to the attendance query, and only manual
        // records are kept.
        var manual = app.Attendance.Records(from, to, f.EmployeeId, f.DepartmentId).Where(a => a.IsManual).ToList();
        // CreatedAt is converted with ToLocalTime before it is formatted, so Recorded At shows
        // local time.
        doc.Blocks.Add(new TableBlock(
            new[] { "Date", "Employee", "Clock In", "Clock Out", "Worked", "Reason", "Recorded By", "Recorded At" },
            manual.Select(a => (IReadOnlyList<string>)new[] { D(a.BusinessDate), a.EmployeeName, T(a.ClockIn), T(a.ClockOut),
                Dur(app.Attendance.Calc(a).WorkedMinutes), a.ManualReason, a.CreatedByName,
                Formats.DateTime(a.CreatedAt.ToLocalTime()) }).ToList(),
            new float[] { .8f, 1.2f, .7f, .7f, .7f, 2.4f, 1f, 1.1f }));
    }

    private void Corrections(ReportDocument doc, ReportFilter f, DateTime from, DateTime to)
    {
        // An empty status is passed as null, so a blank filter doesn't match on status.
        var list = app.Attendance.Corrections(status: string.IsNullOrEmpty(f.Status) ? null : f.Status,
            from: from, to: to, employeeId: f.EmployeeId);
        // The department's staff list includes archived employees, so corrections for people who
        // have since left still appear.
        if (f.DepartmentId is { } did)
        {
            // Corrections do not carry a department; scoping is done on the employee.
            var ids = app.Employees.List(new EmployeeFilter(DepartmentId: did, IncludeArchived: true)).Select(e => e.Id).ToHashSet();
            list = list.Where(c => ids.Contains(c.EmployeeId)).ToList();
        }
        doc.Blocks.Add(new TableBlock(
            new[] { "Shift Date", "Employee", "Field", "Original", "Corrected", "Reason", "Requested By", "Approved By", "Status" },
            list.Select(c => (IReadOnlyList<string>)new[] { D(c.BusinessDate), c.EmployeeName, c.FieldName,
                c.OriginalValue is { } original ? Formats.DateTime(original) : "Not recorded",
                (c.CorrectedValue is { } v ? Formats.DateTime(v) : "") + (c.CorrectedEnd is { } correctedEnd ? " – " + T(correctedEnd) : ""),
                c.Reason + (c.ReviewNote.Length > 0 ? " (Review: " + c.ReviewNote + ")" : ""),
                c.RequestedByName,
                c.CorrectedByName.Length > 0 ? c.CorrectedByName + ", " + Formats.DateTime(c.CorrectedAt?.ToLocalTime()) : "",
                c.Status }).ToList(),
            new float[] { .8f, 1.1f, .8f, 1.1f, 1.1f, 2.2f, 1f, 1.3f, .8f }, StatusColumn: 8, ToneOf: StatusTone));
    }

    /// <summary>
    /// Two tables share one date range: timesheet actions from the approval history, and leave
    /// requests reviewed within the range.
    /// </summary>
    private void Approvals(ReportDocument doc, ReportFilter f, DateTime from, DateTime to)
    {
        var history = app.Timesheets.ApprovalHistory(from, to, f.EmployeeId);
        doc.Blocks.Add(new HeadingBlock("Timesheet decisions"));
        doc.Blocks.Add(new TableBlock(
            new[] { "When", "Employee", "Week Starting", "Action", "By", "Note" },
            history.Select(a => (IReadOnlyList<string>)new[] { Formats.DateTime(a.OccurredAt.ToLocalTime()),
                a.EmployeeName, D(a.WeekStart), a.Action, a.UserName, a.Note }).ToList(),
            new float[] { 1.1f, 1.2f, .9f, 1f, 1f, 2.4f }, StatusColumn: 3, ToneOf: StatusTone));

        // Requests are matched on the local date of ReviewedAt, inclusive at both ends; requests
        // never reviewed have no ReviewedAt and are left out.
        var leave = app.Leave.Requests(new LeaveFilter(f.EmployeeId))
                       .Where(q => q.ReviewedAt is { } r && r.ToLocalTime().Date >= from && r.ToLocalTime().Date <= to)
                       .ToList();
        doc.Blocks.Add(new HeadingBlock("Leave decisions"));
        doc.Blocks.Add(new TableBlock(
            new[] { "Reviewed", "Employee", "Leave Type", "Dates", "Hours", "Decision", "By", "Note" },
            leave.Select(q => (IReadOnlyList<string>)new[] { Formats.DateTime(q.ReviewedAt?.ToLocalTime()),
                q.EmployeeName, q.LeaveTypeName, q.DateText, H(q.RequestedMinutes), q.Status, q.ReviewedByName, q.ReviewNote }).ToList(),
            new float[] { 1.1f, 1.2f, 1.1f, 1.4f, .6f, .8f, 1f, 1.8f }, StatusColumn: 5, ToneOf: StatusTone));
    }

    private void Leave(ReportDocument doc, ReportFilter f, DateTime from, DateTime to)
    {
        // Date, status, type, employee and department filtering is all done by the request query,
        // with an empty status passed as null.
        var list = app.Leave.Requests(new LeaveFilter(
            EmployeeId: f.EmployeeId, LeaveTypeId: f.LeaveTypeId,
            Status: string.IsNullOrEmpty(f.Status) ? null : f.Status,
            From: from, To: to, DepartmentId: f.DepartmentId));

        // Approved hours adds up only approved requests, while Pending and Declined are counts of
        // requests, not hours.
        doc.Blocks.Add(new SummaryBlock(new[]
        {
            ("Requests", list.Count.ToString()),
            ("Approved hours", H(list.Where(q => q.Status == "Approved").Sum(q => q.RequestedMinutes))),
            ("Pending", list.Count(q => q.Status == "Pending").ToString()),
            ("Declined", list.Count(q => q.Status == "Declined").ToString())
        }));
        // Rows are sorted by start date. For partial days, the start and end TimeSpans are added
        // to today's date only so that T can format them; the date part isn't printed.
        doc.Blocks.Add(new TableBlock(
            new[] { "Employee", "Leave Type", "From", "To", "Hours", "Reason", "Status", "Reviewed By", "Review Note" },
            list.OrderBy(q => q.StartDate).Select(q => (IReadOnlyList<string>)new[] { q.EmployeeName, q.LeaveTypeName,
                D(q.StartDate) + (q.IsPartialDay && q.StartTime is { } st ? " " + T(DateTime.Today + st) : ""),
                D(q.EndDate) + (q.IsPartialDay && q.EndTime is { } et ? " " + T(DateTime.Today + et) : ""),
                H(q.RequestedMinutes), q.Reason, q.Status, q.ReviewedByName, q.ReviewNote }).ToList(),
            new float[] { 1.2f, 1.1f, .9f, .9f, .6f, 1.8f, .8f, 1f, 1.5f }, StatusColumn: 6, ToneOf: StatusTone));
    }

    /// <summary>
    /// Scopes balances to current staff: Employees(f, false) leaves out archived people, and the
    /// leave type filter applies only when one was chosen.
    /// </summary>
    private void Balances(ReportDocument doc, ReportFilter f)
    {
        var employees = Employees(f, false).Select(e => e.Id).ToHashSet();
        var balances = app.Leave.AllBalances(f.EmployeeId)
            .Where(b => employees.Contains(b.EmployeeId) && (f.LeaveTypeId is null || b.LeaveTypeId == f.LeaveTypeId))
            .ToList();

        doc.Blocks.Add(new TableBlock(
            new[] { "Employee ID", "Employee", "Leave Type", "Recorded Balance (h)" },
            balances.Select(b => (IReadOnlyList<string>)new[] { b.EmployeeNumber, b.EmployeeName, b.LeaveTypeName, H(b.Minutes) }).ToList(),
            new float[] { .8f, 1.6f, 1.4f, 1f }));

        // The ledger appears only when a single employee is selected. A null leave type passes
        // through to Ledger, and each row shows signed hours and the running balance.
        if (f.EmployeeId is { } empId)
        {
            doc.Blocks.Add(new HeadingBlock("Ledger"));
            var ledger = app.Leave.Ledger(empId, f.LeaveTypeId);
            doc.Blocks.Add(new TableBlock(
                new[] { "Date", "Leave Type", "Transaction", "Hours", "Balance", "Reason", "Recorded By" },
                ledger.Select(l => (IReadOnlyList<string>)new[] { D(l.TransactionDate), l.LeaveTypeName, l.TransactionType,
                    Formats.SignedHours(l.Minutes), H(l.RunningBalance), l.Reason, l.CreatedByName }).ToList(),
                new float[] { .8f, 1.1f, 1.1f, .7f, .7f, 2.4f, 1f }));
        }
        // A muted note on what the balances are made of and what they are not.
        doc.Blocks.Add(new ParagraphBlock(
            "Balances are recorded figures: opening or imported balances, configured accruals, approved leave " +
            "and manual adjustments entered in PelneNix. They are not a determination of any statutory entitlement " +
            "— check entitlements against the relevant award, agreement or the Fair Work Ombudsman.", Muted: true));
    }

    /// <summary>
    /// Prints one row per date from from to to inclusive that has anyone on leave. Each row names
    /// the people away and their leave type, marks pending requests and counts the people, and
    /// dates with nobody away produce no row.
    /// </summary>
    private void LeaveCalendar(ReportDocument doc, ReportFilter f, DateTime from, DateTime to)
    {
        var list = app.Leave.Calendar(from, to, f.DepartmentId, f.EmployeeId, f.LeaveTypeId,
                                      string.IsNullOrEmpty(f.Status) ? null : f.Status);
        var rows = new List<IReadOnlyList<string>>();
        for (var d = from; d <= to; d = d.AddDays(1))
        {
            // Covers decides whether a request includes the date, so a request spanning three days
            // appears on three rows.
            var away = list.Where(q => q.Covers(d)).ToList();
            if (away.Count == 0) continue;
            rows.Add(new[] { d.ToString("ddd dd/MM/yyyy", Formats.AU),
                string.Join(", ", away.Select(q => $"{q.EmployeeName} ({q.LeaveTypeName}{(q.Status == "Pending" ? " — pending" : "")})")),
                away.Count.ToString() });
        }
        doc.Blocks.Add(new TableBlock(new[] { "Date", "Away", "People" }, rows, new float[] { 1, 5, .6f }));
    }

    /// <summary>
    /// Lists dated documents whose expiry falls in the window the status picks, soonest first, with
    /// bucket counts above the table.
    /// </summary>
    private void DocumentExpiry(ReportDocument doc, ReportFilter f)
    {
        DateTime today = app.Clock.Today;
        // Documents with no expiry date are dropped before any window test, so they never appear
        // in this report.
        var list = app.Documents.List(new DocumentFilter(EmployeeId: f.EmployeeId))
                      .Where(d => d.ExpiryDate is not null).ToList();
        // This department lookup uses EmployeeFilter's default for archived staff, unlike the one
        // in Corrections.
        if (f.DepartmentId is { } did)
        {
            var ids = app.Employees.List(new EmployeeFilter(DepartmentId: did)).Select(e => e.Id).ToHashSet();
            list = list.Where(d => ids.Contains(d.EmployeeId)).ToList();
        }
        // Expired gives -1, meaning before today only; Next N Days gives N; any other status,
        // blank included, gives int.MaxValue, meaning no window.
        int within = f.Status switch { "Expired" => -1, "Next 7 Days" => 7, "Next 30 Days" => 30, "Next 60 Days" => 60, "Next 90 Days" => 90, _ => int.MaxValue };
        // With Next 30 Days and today 1 Mar, a document expiring 31 Mar (30 days away) is kept,
        // and one from 28 Feb (-1 day) fails the not-before-today test. With no window, expired
        // documents pass too.
        list = list.Where(d => within == -1 ? d.ExpiryDate < today : (d.ExpiryDate!.Value - today).TotalDays <= within && (within == int.MaxValue || d.ExpiryDate >= today))
                   .OrderBy(d => d.ExpiryDate).ToList();

        // The counts are taken over the already filtered list, and the buckets overlap: a document
        // due in 5 days counts in all four Next buckets. Under Next 7 Days the wider buckets equal
        // the 7-day count, and Expired reads 0.
        doc.Blocks.Add(new SummaryBlock(new[]
        {
            ("Expired", list.Count(d => d.ExpiryDate < today).ToString()),
            ("Next 7 days", Count(list, today, 0, 7)), ("Next 30 days", Count(list, today, 0, 30)),
            ("Next 60 days", Count(list, today, 0, 60)), ("Next 90 days", Count(list, today, 0, 90))
        }));
        // The status text comes from ExpiryCalculator.Describe; StatusTone's prefix arms colour
        // texts that begin with Expiring, Expires or Expired.
        doc.Blocks.Add(new TableBlock(
            new[] { "Employee", "Document", "Type", "Number", "Expiry Date", "Status" },
            list.Select(d => (IReadOnlyList<string>)new[] { d.EmployeeName, d.Title, d.DocumentTypeName, d.DocumentNumber,
                D(d.ExpiryDate), Core.ExpiryCalculator.Describe(d.ExpiryDate, today) }).ToList(),
            new float[] { 1.3f, 1.4f, 1.3f, 1f, .8f, 1.2f }, StatusColumn: 5, ToneOf: StatusTone));
        // A muted note stating the report gives dates only.
        doc.Blocks.Add(new ParagraphBlock("Expiry dates are as entered in PelneNix. This report states dates only; " +
            "it does not determine whether a person may lawfully perform any work.", Muted: true));
    }

    /// <summary>
    /// Both ends are inclusive and TotalDays is fractional, so an expiry with a time-of-day part
    /// can fall just outside a bound that a whole date would meet.
    /// </summary>
    private static string Count(List<EmployeeDocument> list, DateTime today, int min, int max)
        => list.Count(d => d.ExpiryDate is { } e && (e - today).TotalDays >= min && (e - today).TotalDays <= max).ToString();

    private void Audit(ReportDocument doc, DateTime from, DateTime to)
    {
        // Adding a day to to before converting to UTC covers the whole last local day, and the
        // query caps the result at 5000 events.
        var events = app.Audit.List(new AuditFilter(FromUtc: from.ToUniversalTime(), ToUtc: to.AddDays(1).ToUniversalTime(), Limit: 5000));
        // The Record column joins the entity type with "#" and the id when an id is present, and
        // shows the type alone otherwise.
        doc.Blocks.Add(new TableBlock(
            new[] { "When", "User", "Action", "Record", "Description" },
            events.Select(a => (IReadOnlyList<string>)new[] { Formats.DateTime(a.OccurredAt.ToLocalTime()),
                a.UserName, a.Action, a.EntityType + (a.EntityId is { } n ? $" #{n}" : ""), a.Description }).ToList(),
            new float[] { 1f, .9f, 1f, .8f, 3.6f }));
    }
}
