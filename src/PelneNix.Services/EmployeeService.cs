using PelneNix.Core;
using PelneNix.Core.Validation;
using PelneNix.Data;
using PelneNix.Data.Repositories;

namespace PelneNix.Services;

/// <summary>
/// Everything to do with employees.
/// Every change is written to the audit log.
/// </summary>
public sealed class EmployeeService(Database db, UserSession session, AuditService audit, FileStore files, SettingsService settings, IClock clock, AppLog log)
{
    /// <summary>How long an employee is kept off the Time Clock after too many wrong PINs.</summary>
    public static readonly TimeSpan KioskLockout = TimeSpan.FromMinutes(2);

    /// <summary>Wrong PINs allowed in a row before the employee is locked out.</summary>
    public const int MaxKioskAttempts = 5;

    private const int KioskPinIterations = 60000;

    public List<Employee> List(EmployeeFilter? filter = null)
    {
        using DbSession s = db.Open();
        // A null filter means the default EmployeeFilter.
        return EmployeeRepository.List(s, filter ?? new EmployeeFilter());
    }

    public List<Employee> Active() => List(new EmployeeFilter(Status: EmployeeStatuses.Active));

    public Employee? Get(long id)
    {
        using DbSession s = db.Open();
        return EmployeeRepository.Get(s, id);
    }

    public Employee? ByNumber(string number)
    {
        using DbSession s = db.Open();
        return EmployeeRepository.ByNumber(s, number);
    }

    public string NextNumber()
    {
        using DbSession s = db.Open();
        return EmployeeRepository.NextNumber(s, settings.EmployeePrefix);
    }

    // --- Departments ------------------------------------------------------

    public List<Department> Departments(bool activeOnly = false)
    {
        using DbSession s = db.Open();
        return DepartmentRepository.List(s, activeOnly);
    }

    public Department AddDepartment(string name)
    {
        session.Require(Permission.ManageEmployees);
        ValidationResult result = Validators.Department(name);
        using DbSession s = db.Begin();
        // A blank name skips the lookup and is left to the validator's error. The duplicate error
        // is added before throwing, so both kinds of problem are reported together.
        if (!Rules.IsBlank(name) && DepartmentRepository.ByName(s, name) is not null)
        {
            result.Add(nameof(Department.Name), "That department already exists.", ValidationCodes.Duplicate);
        }
        result.ThrowIfInvalid();
        long id = DepartmentRepository.Insert(s, Rules.Clean(name));
        audit.Write(s, AuditActions.SettingsChanged, "Settings", id, $"Department {Rules.Clean(name)} added.");
        s.Commit();
        return new Department { Id = id, Name = Rules.Clean(name), IsActive = true };
    }

    public void UpdateDepartment(Department d)
    {
        session.Require(Permission.ManageEmployees);
        ValidationResult result = Validators.Department(d.Name);
        using DbSession s = db.Begin();
        Department? dup = DepartmentRepository.ByName(s, d.Name);
        if (dup is not null && dup.Id != d.Id)
        {
            result.Add(nameof(Department.Name), "That department already exists.", ValidationCodes.Duplicate);
        }
        result.ThrowIfInvalid();
        // Cleaning happens only after validation has passed.
        d.Name = Rules.Clean(d.Name);
        DepartmentRepository.Update(s, d);
        audit.Write(s, AuditActions.SettingsChanged, "Settings", d.Id, $"Department {d.Name} updated ({(d.IsActive ? "active" : "inactive")}).");
        s.Commit();
    }

    /// <summary>
    /// Warnings (not errors) about employees with the same email or the same name and date of birth.
    /// Duplicates are flagged, never blocked: there are plenty of legitimate ones in a small team.
    /// </summary>
    public ValidationResult CheckDuplicates(Employee e)
    {
        ValidationResult result = new();
        using DbSession s = db.Open();

        // A blank email is skipped, so employees without one aren't all reported as duplicates.
        // Passing e.Id keeps the employee from matching itself.
        if (!Rules.IsBlank(e.Email))
        {
            foreach (Employee dup in EmployeeRepository.ByEmail(s, e.Email, e.Id))
            {
                result.Warn(nameof(Employee.Email), $"{dup.FullName} ({dup.EmployeeNumber}) already uses this email address.", "DuplicateEmail");
            }
        }
        // The person check needs a date of birth and both names.
        if (e.DateOfBirth is { } dob && !Rules.IsBlank(e.FirstName) && !Rules.IsBlank(e.LastName))
        {
            foreach (Employee dup in EmployeeRepository.ByNameAndBirth(s, e.FirstName, e.LastName, dob, e.Id))
            {
                result.Warn(nameof(Employee.FirstName), $"{dup.FullName} ({dup.EmployeeNumber}) has the same name and date of birth. Is this the same person?", "DuplicatePerson");
            }
        }
        return result;
    }

    /// <summary>Adds a new employee, or updates an existing one. Throws ValidationException for bad input.</summary>
    public Employee Save(Employee e)
    {
        session.Require(Permission.ManageEmployees);
        // Normalising comes first, so validation and the number lookup see the trimmed,
        // upper-cased ID and "emp-101 " finds "EMP-101".
        Normalise(e);
        ValidationResult result = Validators.Employee(e, clock.Today);

        using DbSession s = db.Begin();

        // Unique employee number.
        Employee? existing = Rules.IsBlank(e.EmployeeNumber) ? null : EmployeeRepository.ByNumber(s, e.EmployeeNumber);
        // A match with the same Id is the record being edited, not a clash.
        if (existing is not null && existing.Id != e.Id)
        {
            // Archived employees keep their number, so it can't be reused.
            result.Add(nameof(Employee.EmployeeNumber), $"Employee ID {e.EmployeeNumber} is already used by {existing.FullName}{(existing.IsArchived ? " (archived)" : "")}.", ValidationCodes.Duplicate);
        }
        // This applies only to saved employees (Id > 0), because a new one has no id that could be
        // chosen as supervisor.
        if (e.SupervisorEmployeeId is { } sup && sup == e.Id && e.Id > 0)
        {
            result.Add(nameof(Employee.SupervisorEmployeeId), "An employee can't be their own supervisor.", ValidationCodes.Self);
        }
        // Any department id not in the repository's list is rejected, including a stale id.
        if (e.DepartmentId is { } dep && DepartmentRepository.List(s).All(d => d.Id != dep))
        {
            result.Add(nameof(Employee.DepartmentId), "Choose a department from the list.", ValidationCodes.Department);
        }

        result.ThrowIfInvalid();

        DateTime now = clock.UtcNow;
        e.UpdatedAt = now;

        // An Id of 0 marks a new employee. Anything else is an update of an existing row.
        if (e.Id == 0)
        {
            e.CreatedAt = now;
            e.Id = EmployeeRepository.Insert(s, e);
            audit.Write(s, AuditActions.EmployeeAdded, "Employee", e.Id, $"Employee {e.FullName} ({e.EmployeeNumber}) added — {e.Position}, {e.EmploymentType}.");
        }
        else
        {
            // Record what actually changed.
            Employee before = EmployeeRepository.Get(s, e.Id) ?? throw new BusinessRuleException("That employee no longer exists.");
            // The path is taken from the stored row, so whatever photo path the form sent is
            // ignored.
            e.PhotoPath = before.PhotoPath; // photos change through SetPhoto, not this form
            EmployeeRepository.Update(s, e);
            audit.Write(s, AuditActions.EmployeeEdited, "Employee", e.Id, $"Employee {e.FullName} ({e.EmployeeNumber}) updated{Changes(before, e)}.");
        }

        s.Commit();
        // Returns the row as read back after the commit, not the object that was passed in.
        return Get(e.Id)!;
    }

    // Trims text, normalises case on the ID / state, and drops the time from dates.
    private static void Normalise(Employee e)
    {
        e.EmployeeNumber = Rules.Clean(e.EmployeeNumber).ToUpperInvariant();
        e.FirstName = Rules.Clean(e.FirstName);
        e.LastName = Rules.Clean(e.LastName);
        e.PreferredName = Rules.Clean(e.PreferredName);
        e.Email = Rules.Clean(e.Email);
        e.Phone = Rules.Clean(e.Phone);
        e.Address = Rules.Clean(e.Address);
        e.Suburb = Rules.Clean(e.Suburb);
        e.State = Rules.Clean(e.State).ToUpperInvariant();
        e.Postcode = Rules.Clean(e.Postcode);
        e.Position = Rules.Clean(e.Position);
        e.EmergencyContactName = Rules.Clean(e.EmergencyContactName);
        e.EmergencyContactPhone = Rules.Clean(e.EmergencyContactPhone);
        e.Notes = (e.Notes ?? "").Trim();
        // Dates are cut to midnight, so a stray time part can't break the birth-date duplicate
        // check or show as a change.
        e.StartDate = e.StartDate.Date;
        e.EndDate = e.EndDate?.Date;
        e.DateOfBirth = e.DateOfBirth?.Date;
    }

    /// <summary>
    /// Only the names of changed fields are listed, never their values. Tuples compare member by
    /// member, so grouped fields appear once. An example result is ": position, hourly rate", or ""
    /// when nothing changed.
    /// </summary>
    private static string Changes(Employee before, Employee after)
    {
        List<string> changed = [];
        void Field(string name, object? was, object? now) { if (!Equals(was, now)) { changed.Add(name); } }
        Field("Employee ID", before.EmployeeNumber, after.EmployeeNumber);
        Field("name", before.FullName, after.FullName);
        Field("preferred name", before.PreferredName, after.PreferredName);
        Field("position", before.Position, after.Position);
        Field("department", before.DepartmentId, after.DepartmentId);
        Field("employment type", before.EmploymentType, after.EmploymentType);
        Field("status", before.Status, after.Status);
        Field("start date", before.StartDate, after.StartDate);
        Field("end date", before.EndDate, after.EndDate);
        Field("supervisor", before.SupervisorEmployeeId, after.SupervisorEmployeeId);
        Field("hourly rate", before.DefaultHourlyRate, after.DefaultHourlyRate);
        Field("standard day", before.StandardDayMinutes, after.StandardDayMinutes);
        Field("contact details", (before.Email, before.Phone), (after.Email, after.Phone));
        Field("address", (before.Address, before.Suburb, before.State, before.Postcode), (after.Address, after.Suburb, after.State, after.Postcode));
        Field("date of birth", before.DateOfBirth, after.DateOfBirth);
        Field("emergency contact", (before.EmergencyContactName, before.EmergencyContactPhone), (after.EmergencyContactName, after.EmergencyContactPhone));
        Field("notes", before.Notes, after.Notes);
        return changed.Count == 0 ? "" : ": " + string.Join(", ", changed);
    }

    // --- Photos -----------------------------------------------------------

    /// <summary>Copies the picked image into the file store and keeps the relative path. Null removes the photo.</summary>
    public void SetPhoto(long employeeId, string? sourceFile)
    {
        session.Require(Permission.ManageEmployees);

        StoredCopy? stored = null;
        try
        {
            // The copy is made before the transaction, so if anything later fails, the catch below
            // removes it.
            stored = sourceFile is null ? null : files.Copy(sourceFile, FileKind.Photo, employeeId);
            using DbSession s = db.Begin();
            Employee e = EmployeeRepository.Get(s, employeeId) ?? throw new BusinessRuleException("That employee no longer exists.");
            // An empty path is what is stored when the photo is removed.
            EmployeeRepository.SetPhoto(s, employeeId, stored?.RelativePath ?? "", clock.UtcNow);
            audit.Write(s, AuditActions.EmployeeEdited, "Employee", employeeId,
                stored is null ? $"Photo removed for {e.FullName}." : $"Photo updated for {e.FullName}.");
            s.Commit();
        }
        catch
        {
            files.Discard(stored); // don't leave an orphaned photo behind
            throw;
        }
    }

    /// <summary>Absolute path of the employee's photo for display, or null when they don't have one.</summary>
    public string? PhotoFile(Employee e) => files.Exists(e.PhotoPath) ? files.FullPath(e.PhotoPath) : null;

    // --- Archive ----------------------------------------------------------

    /// <summary>Hides the employee from lists and the kiosk. Their timesheets, audit entries and exports are untouched.</summary>
    public void Archive(long id)
    {
        session.Require(Permission.ManageEmployees);
        using DbSession s = db.Begin();
        Employee e = EmployeeRepository.Get(s, id) ?? throw new BusinessRuleException("That employee no longer exists.");
        // Archiving is refused while the employee has an open attendance record.
        if (AttendanceRepository.Open(s, id) is not null)
        {
            // Archiving them now would leave a shift that nobody can clock out of.
            throw new BusinessRuleException($"{e.FullName} is still clocked in. Clock them out (or record the clock-out time) before archiving.");
        }
        EmployeeRepository.SetArchived(s, id, true, clock.UtcNow);
        audit.Write(s, AuditActions.EmployeeArchived, "Employee", id, $"Employee {e.FullName} ({e.EmployeeNumber}) archived. Their history is kept.");
        s.Commit();
    }

    public void Restore(long id)
    {
        session.Require(Permission.ManageEmployees);
        using DbSession s = db.Begin();
        Employee e = EmployeeRepository.Get(s, id) ?? throw new BusinessRuleException("That employee no longer exists.");
        // Restoring only clears the archived flag. Status and the kiosk PIN are left as they were.
        EmployeeRepository.SetArchived(s, id, false, clock.UtcNow);
        audit.Write(s, AuditActions.EmployeeRestored, "Employee", id, $"Employee {e.FullName} ({e.EmployeeNumber}) restored from the archive.");
        s.Commit();
    }

    // --- Kiosk PIN --------------------------------------------------------

    /// <summary>Sets (or replaces) an employee's kiosk PIN, stored as a salted hash.</summary>
    public void SetKioskPin(long employeeId, string pin, string confirm)
    {
        session.Require(Permission.ManageEmployees);
        Validators.KioskPin(pin, confirm).ThrowIfInvalid();
        using DbSession s = db.Begin();
        Employee e = EmployeeRepository.Get(s, employeeId) ?? throw new BusinessRuleException("That employee no longer exists.");
        EmployeeRepository.SetKioskPin(s, employeeId, PasswordHasher.Hash(pin, KioskPinIterations));
        audit.Write(s, AuditActions.EmployeePinSet, "Employee", employeeId, "Time Clock PIN set for " + e.FullName + ".");
        s.Commit();
    }

    /// <summary>Removes an employee's kiosk PIN, so they can't use the Time Clock until one is set.</summary>
    public void ClearKioskPin(long employeeId)
    {
        session.Require(Permission.ManageEmployees);
        using DbSession s = db.Begin();
        Employee e = EmployeeRepository.Get(s, employeeId) ?? throw new BusinessRuleException("That employee no longer exists.");
        // Clearing stores an empty hash.
        EmployeeRepository.SetKioskPin(s, employeeId, "");
        // Removal is audited under the same action as setting a PIN. Only the message tells them
        // apart.
        audit.Write(s, AuditActions.EmployeePinSet, "Employee", employeeId, "Time Clock PIN removed for " + e.FullName + ".");
        s.Commit();
    }

    /// <summary>
    /// Verifies an employee's kiosk PIN, counting failures and locking them out briefly after a few wrong tries.
    /// </summary>
    public KioskSignInResult KioskSignIn(long employeeId, string pin)
    {
        session.Require(Permission.UseTimeClock);
        using DbSession s = db.Open();
        Employee? e = EmployeeRepository.Get(s, employeeId);
        // Archived, inactive and ended employees get the same message as an unknown id.
        if (e is null || e.IsArchived || e.Status != EmployeeStatuses.Active)
        {
            return new KioskSignInResult(false, "This employee can't use the Time Clock. Please see your manager.");
        }
        if (!e.HasKioskPin)
        {
            return new KioskSignInResult(false, "You don't have a Time Clock PIN yet. Please ask your manager to set one up.");
        }
        // The lockout is checked before the PIN, so even a correct PIN is refused while it lasts
        // and no attempt is recorded.
        if (e.KioskLockoutUntilUtc is { } until && until > clock.UtcNow)
        {
            return new KioskSignInResult(false, "Too many incorrect PINs. Please wait a couple of minutes and try again.");
        }
        // A null PIN is verified as an empty string, so a missing entry counts as a wrong PIN.
        if (!PasswordHasher.Verify(pin ?? "", e.KioskPinHash))
        {
            // The count is of wrong PINs before this one, so "+ 1" includes the current failure.
            // With MaxKioskAttempts at 5, four earlier failures plus this one set the lockout to
            // now + KioskLockout.
            DateTime? lockout = e.KioskFailedAttempts + 1 >= MaxKioskAttempts ? clock.UtcNow.Add(KioskLockout) : null;
            EmployeeRepository.RecordKioskAttempt(s, e.Id, false, lockout);
            log.Warn("kiosk.pin", $"Incorrect Time Clock PIN for employee {e.Id}.");
            // The "2 minutes" in this message is fixed text and must be kept in step with
            // KioskLockout.
            return new KioskSignInResult(false, lockout is not null
                ? "Too many incorrect PINs. The Time Clock is paused for you for 2 minutes."
                : "That PIN isn't right. Please try again.");
        }
        // Recording a successful attempt happens only after the PIN verifies.
        EmployeeRepository.RecordKioskAttempt(s, e.Id, true, null);
        return new KioskSignInResult(true, "", e);
    }

    // --- Import -----------------------------------------------------------

    /// <summary>
    /// CSV import - the practical way to get a small business onto the system. The first row
    /// is the header; columns can be in any order, matched by name, and optional columns may
    /// be left out entirely.
    /// </summary>
    public static readonly string[] ImportColumns =
    [
        "Employee ID", "First Name", "Last Name", "Preferred Name", "Date of Birth", "Email", "Phone",
        "Address", "Suburb", "State", "Postcode", "Position", "Department", "Employment Type",
        "Start Date", "End Date", "Status", "Emergency Contact", "Emergency Phone", "Notes",
    ];

    /// <summary>Parses the file and reports - per row - what would be imported and what's wrong. Changes nothing.</summary>
    public ImportPreview PreviewImport(string path)
    {
        List<List<string>> rows;
        try
        {
            // Only read and access failures are turned into a message. Anything Csv.Parse throws
            // propagates.
            rows = Csv.Parse(File.ReadAllText(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new ImportPreview([], new List<string> { "The file couldn't be read. Close it in Excel and try again." });
        }
        // A file holding only a header counts as having no employee rows.
        if (rows.Count < 2)
        {
            return new ImportPreview([], new List<string> { "The file has no employee rows. Use the template (Employees › Import › Download template)." });
        }

        List<string> header = rows[0].Select(h => h.Trim()).ToList();
        // Header lookup is case-insensitive on trimmed names. If a name repeats, the first column
        // wins.
        int Col(string name) => header.FindIndex(h => h.Equals(name, StringComparison.OrdinalIgnoreCase));
        List<string> problems = [];
        // All missing required columns are reported together, and no rows are parsed until they
        // are present.
        foreach (string required in new[] { "Employee ID", "First Name", "Last Name", "Position", "Employment Type", "Start Date" })
        {
            if (Col(required) < 0) { problems.Add($"The column \"{required}\" is missing."); }
        }
        if (problems.Count > 0)
        {
            return new ImportPreview([], problems);
        }

        using DbSession s = db.Open();
        List<Department> departments = DepartmentRepository.List(s);
        HashSet<string> seenNumbers = new(StringComparer.OrdinalIgnoreCase);
        List<ImportRow> parsed = [];

        for (int i = 1; i < rows.Count; i++)
        {
            List<string> row = rows[i];
            // Cells beyond the end of a short row, or in an absent column, read as "".
            string Field(string name) => Col(name) is var c && c >= 0 && c < row.Count ? row[c].Trim() : "";
            List<string> errors = [];

            DateTime? Date(string name)
            {
                string raw = Field(name);
                if (raw.Length == 0) { return null; }
                // Parsing uses Formats.AU, so "5/3/2024" is 5 March, not May 3. Any time part is
                // dropped.
                if (DateTime.TryParseExact(raw, DateFormats, Formats.AU, System.Globalization.DateTimeStyles.AllowWhiteSpaces, out DateTime d))
                {
                    return d.Date;
                }
                errors.Add($"{name} \"{raw}\" isn't a date (use dd/mm/yyyy).");
                return null;
            }

            // The type matches exactly or with hyphens read as spaces, so "Full Time" matches
            // "Full-Time". A blank cell gives "" and is left to the validator.
            string empType = EmploymentTypes.All.FirstOrDefault(t => t.Equals(Field("Employment Type"), StringComparison.OrdinalIgnoreCase)
                || t.Replace("-", " ").Equals(Field("Employment Type"), StringComparison.OrdinalIgnoreCase)) ?? "";
            // A missing column or blank cell means Active. An unrecognised value gives "" and is
            // reported just below.
            string status = Col("Status") >= 0 && Field("Status").Length > 0 ? EmployeeStatuses.All.FirstOrDefault(t => t.Equals(Field("Status"), StringComparison.OrdinalIgnoreCase)) ?? "" : EmployeeStatuses.Active;
            if (Field("Status").Length > 0 && status.Length == 0)
            {
                errors.Add($"Status \"{Field("Status")}\" isn't recognised (use Active, Inactive or Employment Ended).");
            }
            if (Field("Employment Type").Length > 0 && empType.Length == 0)
            {
                errors.Add($"Employment type \"{Field("Employment Type")}\" isn't recognised.");
            }

            Employee e = new()
            {
                EmployeeNumber = Field("Employee ID").ToUpperInvariant(),
                FirstName = Field("First Name"),
                LastName = Field("Last Name"),
                PreferredName = Field("Preferred Name"),
                DateOfBirth = Date("Date of Birth"),
                Email = Field("Email"),
                Phone = Field("Phone"),
                Address = Field("Address"),
                Suburb = Field("Suburb"),
                State = Field("State").ToUpperInvariant(),
                Postcode = Field("Postcode"),
                Position = Field("Position"),
                EmploymentType = empType,
                StartDate = Date("Start Date") ?? default,
                EndDate = Date("End Date"),
                Status = status.Length == 0 ? EmployeeStatuses.Active : status,
                EmergencyContactName = Field("Emergency Contact"),
                EmergencyContactPhone = Field("Emergency Phone"),
                Notes = Field("Notes"),
                StandardDayMinutes = settings.StandardDayMinutes,
            };

            string dept = Field("Department");
            if (dept.Length > 0)
            {
                // An unknown department name leaves DepartmentId null without an error, and Import
                // adds the department later.
                e.DepartmentId = departments.FirstOrDefault(d => d.Name.Equals(dept, StringComparison.OrdinalIgnoreCase))?.Id;
            }

            // Run the real validators so an imported row is held to the same rules as a hand-entered one.
            errors.AddRange(Validators.Employee(e, clock.Today).Errors.Select(x => x.Message));
            if (!Rules.IsBlank(e.EmployeeNumber))
            {
                // The check is case-insensitive. The first occurrence of a number is also checked
                // against the database; later repeats only get the in-file error.
                if (!seenNumbers.Add(e.EmployeeNumber))
                {
                    errors.Add($"Employee ID {e.EmployeeNumber} appears more than once in the file.");
                }
                else if (EmployeeRepository.ByNumber(s, e.EmployeeNumber) is { } taken)
                {
                    errors.Add($"Employee ID {e.EmployeeNumber} is already used by {taken.FullName}.");
                }
            }

            // Row numbers are one-based and count the header, so the first employee row is row 2,
            // as in a spreadsheet. Repeated messages are listed once.
            parsed.Add(new ImportRow(i + 1, e, dept, errors.Distinct().ToList()));
        }

        return new ImportPreview(parsed, []);
    }

    /// <summary>Imports the file. Returns the number of employees added. Throws when the file has problems.</summary>
    public int Import(string path)
    {
        session.Require(Permission.ManageEmployees);
        // The file is read and checked again here rather than trusting an earlier preview, so rows
        // are checked as they are at import time.
        ImportPreview preview = PreviewImport(path);
        if (!preview.CanImport)
        {
            throw new BusinessRuleException("The file has problems, so nothing was imported. Fix the rows listed and try again.");
        }

        using DbSession s = db.Begin();
        DateTime now = clock.UtcNow;
        foreach (ImportRow row in preview.Rows)
        {
            Employee e = row.Employee;
            // Departments that didn't match during the preview are created here, in the same
            // transaction. A second row naming the same new department finds the one the first row
            // inserted, so it is created once.
            if (row.DepartmentName.Length > 0 && e.DepartmentId is null)
            {
                // Add the department rather than dropping the employee's link to it.
                e.DepartmentId = DepartmentRepository.ByName(s, row.DepartmentName)?.Id
                               ?? DepartmentRepository.Insert(s, row.DepartmentName);
            }
            // Import rows go through Normalise too, so they are stored with the same trimming,
            // casing and date truncation as Save.
            Normalise(e);
            e.CreatedAt = e.UpdatedAt = now;
            e.Id = EmployeeRepository.Insert(s, e);
            audit.Write(s, AuditActions.EmployeeAdded, "Employee", e.Id, $"Employee {e.FullName} ({e.EmployeeNumber}) imported from {Path.GetFileName(path)}.");
        }
        audit.Write(s, AuditActions.EmployeesImported, "Employee", null, $"{Formats.Plural(preview.Rows.Count, "employee")} imported from {Path.GetFileName(path)}.");
        // There is a single commit for every row, so either the whole file is imported or nothing
        // is.
        s.Commit();
        return preview.Rows.Count;
    }

    /// <summary>Writes a sample import file - headers plus one worked example.</summary>
    public static void WriteTemplate(string path)
    {
        string[] example =
        [
            "EMP-101", "Alex", "Citizen", "", "15/04/1990", "alex@example.com.au", "0412 345 678",
            "1 Example St", "Brisbane", "QLD", "4000", "Labourer", "Field", "Full-Time",
            "01/10/2026", "", "Active", "Sam Citizen", "0400 000 000", "",
        ];
        Csv.Write(path, ImportColumns, new[] { example });
    }

    // --- Export -----------------------------------------------------------

    /// <summary>Without permission to view employee details only the contact list is exported; with it, the personal details too.</summary>
    public string Export(string path, EmployeeFilter? filter = null)
    {
        session.Require(Permission.ViewEmployees);
        // Exporting needs only ViewEmployees. ViewPersonalDetails decides which column set is
        // written.
        bool personal = session.Can(Permission.ViewPersonalDetails);
        List<Employee> employees = List(filter ?? new EmployeeFilter());

        // The personal header list is the same as ImportColumns in the same order, and each header
        // list must stay in step with its row layout below.
        List<string> headers = personal
            ? ["Employee ID", "First Name", "Last Name", "Preferred Name", "Date of Birth", "Email", "Phone",
               "Address", "Suburb", "State", "Postcode", "Position", "Department", "Employment Type",
               "Start Date", "End Date", "Status", "Emergency Contact", "Emergency Phone", "Notes"]
            : ["Employee ID", "First Name", "Last Name", "Preferred Name", "Email", "Phone", "Position",
               "Department", "Employment Type", "Start Date", "End Date", "Status"];

        IEnumerable<IReadOnlyList<string>> rows = employees.Select(e => (IReadOnlyList<string>)(personal
            ? [e.EmployeeNumber, e.FirstName, e.LastName, e.PreferredName, Formats.Date(e.DateOfBirth), e.Email, e.Phone,
               e.Address, e.Suburb, e.State, e.Postcode, e.Position, e.DepartmentName, e.EmploymentType,
               Formats.Date(e.StartDate), Formats.Date(e.EndDate), e.Status, e.EmergencyContactName, e.EmergencyContactPhone, e.Notes]
            : [e.EmployeeNumber, e.FirstName, e.LastName, e.PreferredName, e.Email, e.Phone, e.Position,
               e.DepartmentName, e.EmploymentType, Formats.Date(e.StartDate), Formats.Date(e.EndDate), e.Status]));

        Csv.Write(path, headers, rows);
        // This audit entry is written after the file, without a session or transaction.
        audit.Write(AuditActions.DataExported, "Employee", null, $"Employee list exported ({Formats.Plural(employees.Count, "employee")}) to {Path.GetFileName(path)}.");
        return path;
    }

    // Accepts the date formats a spreadsheet typically produces.
    private static readonly string[] DateFormats = ["d/M/yyyy", "dd/MM/yyyy", "yyyy-MM-dd", "d-M-yyyy", "d MMM yyyy", "d MMMM yyyy"];
}
