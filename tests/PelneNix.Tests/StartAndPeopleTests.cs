/*
 * Drives the service layer through a freshly started app in a new folder: first start and restart,
 * setup, users and permissions, PIN lockout, settings, employees, the trial licence and employee
 * CSV import. Each test builds its own app through TestApp, so no state is shared between tests.
 * Where time matters, a FixedClock is advanced to move past a lockout or trial dates. The
 * signed-in user decides what the services allow, so several tests switch users partway through.
 * Refusals are checked as BusinessRuleException messages, and bad input as ValidationException
 * field names and codes.
 */
using PelneNix.Core;
using PelneNix.Core.Validation;
using PelneNix.Data;
using PelneNix.Data.Repositories;
using PelneNix.Services;

namespace PelneNix.Tests;

public class StartAndPeopleTests
{
    /// <summary>
    /// Tests vary only the number and the names; every other field is the same for each employee
    /// made here.
    /// </summary>
    internal static Employee Staff(string number, string first = "Mia", string last = "Nguyen") => new()
    {
        EmployeeNumber = number, FirstName = first, LastName = last, Position = "Labourer",
        EmploymentType = EmploymentTypes.FullTime, Status = EmployeeStatuses.Active,
        StartDate = new DateTime(2025, 2, 3), DateOfBirth = new DateTime(1990, 5, 17),
    };

    /// <summary>
    /// The manager is created while the administrator is still signed in, because creating users
    /// needs that permission, and only then does the session switch to the new manager.
    /// </summary>
    private static User SignInManager(AppServices app)
    {
        var manager = app.Auth.CreateUser(new User { Username = "sarah", DisplayName = "Sarah Wilson", Role = Roles.Manager }, "2468", "2468");
        app.Auth.SignOut();
        app.Auth.SignIn("sarah", "2468");
        return manager;
    }

    [Fact]
    public void Start_on_a_new_folder_builds_the_schema_and_seed_and_a_second_start_applies_nothing()
    {
        var folder = TestApp.NewFolder();
        var app = TestApp.Started(folder: folder);

        // Starting creates every working folder under the app's folder.
        foreach (var dir in new[] { app.Paths.Data, app.Paths.Backups, app.Paths.Logs, app.Paths.Reports, app.Paths.Exports })
            Assert.True(Directory.Exists(dir), dir);
        // Inspect reads the database file directly and reports whether it opened, which schema
        // version it holds and a message.
        var (ok, version, message) = Database.Inspect(app.Paths.DatabaseFile);
        Assert.True(ok, message);
        Assert.Equal(Migrations.LatestVersion, version);
        using (var s = app.Db.Open())
        {
            // The seed holds three roles. The manager role gets exactly the default set, and the
            // administrator gets every permission in the catalog.
            Assert.Equal(3, s.Scalar<long>("SELECT COUNT(*) FROM Roles"));
            Assert.Equal(PermissionCatalog.ManagerDefaults.ToHashSet(), RoleRepository.PermissionsFor(s, Roles.Manager));
            Assert.Equal(PermissionCatalog.All.Count, RoleRepository.PermissionsFor(s, Roles.Administrator).Count);
        }
        Assert.Equal(DocumentService.DefaultTypes.Length, app.Documents.Types().Count);

        // A second start on the same folder must find the schema current, so Migrate returns 0,
        // and the seeded document types are not added a second time.
        var again = TestApp.Started(folder: folder);

        Assert.Equal(0, again.Db.Migrate());
        Assert.Equal(DocumentService.DefaultTypes.Length, again.Documents.Types().Count);
    }

    [Fact]
    public void Setup_stores_the_business_administrator_leave_types_and_prefix()
    {
        var app = TestApp.Started();
        var request = DemoDataService.SampleSetup();
        // The padding is trimmed before the prefix is stored, so it reads "ABC" and numbering
        // starts at ABC-001.
        request.EmployeePrefix = " ABC ";

        app.Setup.Complete(request);

        Assert.True(app.Setup.IsComplete);
        Assert.Equal("ABC Construction Pty Ltd", app.Setup.Business().Name);
        var admin = Assert.Single(app.Auth.Users());
        Assert.Equal(("david", Roles.Administrator), (admin.Username, admin.Role));
        Assert.Contains("Annual Leave", app.Leave.Types().Select(t => t.Name));
        Assert.Equal("ABC", app.Settings.EmployeePrefix);
        Assert.Equal("ABC-001", app.Employees.NextNumber());
    }

    [Fact]
    public void Setup_with_a_bad_abn_and_a_weak_pin_is_refused_with_both_errors_and_stores_nothing()
    {
        var app = TestApp.Started();
        var request = DemoDataService.SampleSetup();
        request.Business.Abn = "53 004 085 617";
        // Both problems are in one request, which shows that validation reports every error
        // together instead of stopping at the first.
        request.AdminPin = request.AdminConfirm = "1111";

        var ex = Assert.Throws<ValidationException>(() => app.Setup.Complete(request));

        // Order sorts the field names, so the check does not depend on the order in which the
        // errors were added.
        Assert.Equal(["Abn", "Pin"], ex.Result.Errors.Select(e => e.Field).Order());
        Assert.False(app.Setup.IsComplete);
        Assert.Empty(app.Auth.Users());
    }

    [Fact]
    public void Users_sign_in_with_their_role_permissions_change_pins_and_the_last_administrator_stays()
    {
        var app = TestApp.SignedIn();

        var manager = SignInManager(app);
        Assert.True(app.Session.Can(Permission.ManageEmployees));
        Assert.False(app.Session.Can(Permission.ManageUsers));
        // The manager's PIN changes here, so the old PIN must fail after signing out.
        app.Auth.ChangePin(manager.Id, "8642", "8642");
        app.Auth.SignOut();
        Assert.Null(app.Session.User);
        Assert.Throws<BusinessRuleException>(() => app.Auth.SignIn("sarah", "2468"));
        // User names are matched regardless of case.
        app.Auth.SignIn("SARAH", "8642");
        app.Auth.SignOut();

        app.Auth.SignIn(DemoDataService.AdminUsername, DemoDataService.AdminPin);
        var admin = app.Auth.Users().Single(u => u.Role == Roles.Administrator);
        // Deactivating the only administrator is refused, and that user stays in the list.
        admin.IsActive = false;
        Assert.Throws<BusinessRuleException>(() => app.Auth.UpdateUser(admin));
        Assert.Contains(app.Auth.Users(), u => u.Id == admin.Id);
        // These are the successful sign-ins so far, counting the one TestApp.SignedIn made; the
        // attempt with the old PIN is the only failure.
        Assert.Equal(4, app.Audit.List(new AuditFilter(Action: AuditActions.SignIn)).Count);
        Assert.Single(app.Audit.List(new AuditFilter(Action: AuditActions.SignInFailed)));

        // The new permissions for the role take effect once the manager signs in again.
        app.Auth.SetPermissions(Roles.Manager, PermissionCatalog.ManagerDefaults.Where(p => p != Permission.ManageEmployees));
        app.Auth.SignOut();
        app.Auth.SignIn("sarah", "8642");
        Assert.False(app.Session.Can(Permission.ManageEmployees));
        Assert.True(app.Session.Can(Permission.ApproveLeave));
    }

    [Fact]
    public void A_manager_is_refused_what_their_role_does_not_allow()
    {
        var app = TestApp.SignedIn();
        // The administrator's id is kept before switching users, so the manager's PIN change can
        // be aimed at it.
        var adminId = app.Session.UserId!.Value;
        SignInManager(app);

        Assert.Equal("You don't have permission to manage users and permissions. Ask your PelneNix administrator if you need access.",
            Assert.Throws<BusinessRuleException>(() => app.Auth.CreateUser(new User { Username = "tom", DisplayName = "Tom Lee" }, "9753", "9753")).Message);
        Assert.StartsWith("You don't have permission to manage users",
            Assert.Throws<BusinessRuleException>(() => app.Auth.ChangePin(adminId, "9753", "9753")).Message);
        Assert.StartsWith("You don't have permission to view audit history",
            Assert.Throws<BusinessRuleException>(() => app.Audit.List(new AuditFilter())).Message);
    }

    [Fact]
    public void Wrong_pins_lock_the_account_until_the_lockout_passes_and_a_right_pin_resets_the_count()
    {
        var clock = new FixedClock(TestApp.Now);
        var app = TestApp.SignedIn(clock);
        app.Auth.SignOut();
        // Every wrong attempt uses the same incorrect PIN, and only the start of the message is
        // checked.
        void Wrong(string expected) => Assert.StartsWith(expected,
            Assert.Throws<BusinessRuleException>(() => app.Auth.SignIn(DemoDataService.AdminUsername, "975310")).Message);

        // MaxAttempts − 1 failures stay below the limit. The correct PIN then resets the count, so
        // the next run again needs a full MaxAttempts failures to lock the account.
        for (var i = 1; i < AuthService.MaxAttempts; i++) Wrong("The user name or PIN isn't right");
        app.Auth.SignIn(DemoDataService.AdminUsername, DemoDataService.AdminPin);
        app.Auth.SignOut();
        for (var i = 1; i < AuthService.MaxAttempts; i++) Wrong("The user name or PIN isn't right");
        // The MaxAttempts-th failure in a row is the one that locks the account.
        Wrong("Too many incorrect PINs. Signing in is paused for 5 minutes.");

        // While the account is locked, even the correct PIN is refused.
        Assert.StartsWith("Too many incorrect PINs. Please wait", Assert.Throws<BusinessRuleException>(() =>
            app.Auth.SignIn(DemoDataService.AdminUsername, DemoDataService.AdminPin)).Message);
        // Moving the clock one second past Lockout ends the pause.
        clock.Advance(AuthService.Lockout + TimeSpan.FromSeconds(1));
        app.Auth.SignIn(DemoDataService.AdminUsername, DemoDataService.AdminPin);
        Assert.True(app.Session.IsAdministrator);
    }

    [Fact]
    public void Settings_have_defaults_and_read_back_stored_values()
    {
        var settings = TestApp.Started().Settings;

        // These defaults hold before any value is stored.
        Assert.Equal((DayOfWeek.Monday, 456, 30, 0, "Off"),
            (settings.WeekStart, settings.StandardDayMinutes, settings.ExpiryWarningDays, settings.RoundingMinutes, settings.AutoBackup));
        Assert.True(settings.GetBool("NotStored", true));

        settings.Set(nameof(settings.WeekStart), "Sunday");
        settings.Set(nameof(settings.StandardDayMinutes), "480");
        settings.Set(nameof(settings.RoundingMinutes), "15");
        settings.Set(nameof(settings.AutoBackup), "Daily");
        // Values that don't parse fall back: "soon" leaves ExpiryWarningDays at its default of 30,
        // and "Funday" is dropped from WorkDays while the valid day names are kept.
        settings.Set(nameof(settings.ExpiryWarningDays), "soon");
        settings.Set(nameof(settings.WorkDays), "Monday, Tuesday, Funday");
        settings.SetBool(nameof(settings.BreaksPaid), true);

        Assert.Equal((DayOfWeek.Sunday, 480, 15, "Daily", true),
            (settings.WeekStart, settings.StandardDayMinutes, settings.RoundingMinutes, settings.AutoBackup, settings.BreaksPaid));
        Assert.Equal(30, settings.ExpiryWarningDays);
        Assert.Equal([DayOfWeek.Monday, DayOfWeek.Tuesday], settings.WorkDays);
    }

    [Fact]
    public void Employees_are_saved_listed_archived_restored_and_numbered_and_duplicates_are_warned()
    {
        var app = TestApp.SignedIn();
        var field = app.Employees.AddDepartment("Field");
        var mia = Staff(app.Employees.NextNumber());
        mia.DepartmentId = field.Id;

        mia = app.Employees.Save(mia);

        // With EMP-001 saved, the next number steps to EMP-002.
        Assert.Equal("EMP-002", app.Employees.NextNumber());
        // The text filter matches the surname regardless of case, and the listed row carries the
        // department name for its DepartmentId.
        var listed = Assert.Single(app.Employees.List(new EmployeeFilter(Text: "nguyen")));
        Assert.Equal((mia.Id, "EMP-001", "Field"), (listed.Id, listed.EmployeeNumber, listed.DepartmentName));
        app.Employees.Archive(mia.Id);
        // An archived employee leaves the default list and appears only with ArchivedOnly; Restore
        // brings them back among the active staff.
        Assert.Empty(app.Employees.List());
        Assert.Single(app.Employees.List(new EmployeeFilter(ArchivedOnly: true)));
        app.Employees.Restore(mia.Id);
        Assert.Single(app.Employees.Active());

        // The candidate differs from Mia only in its number and in letter case, and it comes back
        // as a single warning with the code DuplicatePerson.
        Assert.Equal("DuplicatePerson", Assert.Single(app.Employees.CheckDuplicates(Staff("EMP-002", "MIA", "nguyen")).Warnings).Code);

        var gif = Path.Combine(app.Paths.Temp, "mia.gif");
        // A GIF is handed in, yet the stored photo ends in ".jpg" and starts with 0xFF, the first
        // byte of a JPEG file.
        using (var picture = new System.Drawing.Bitmap(40, 30)) picture.Save(gif, System.Drawing.Imaging.ImageFormat.Gif);
        app.Employees.SetPhoto(mia.Id, gif);
        var photo = app.Employees.PhotoFile(app.Employees.Get(mia.Id)!)!;
        Assert.Equal((".jpg", 0xFF), (Path.GetExtension(photo), File.ReadAllBytes(photo)[0]));
    }

    [Fact]
    public void Employee_save_refuses_bad_fields_a_used_number_and_an_unknown_department()
    {
        var app = TestApp.SignedIn();
        app.Employees.Save(Staff("EMP-001"));
        app.Employees.AddDepartment("Field");
        // The padded lower-case number, the blank first name and the unknown department 999 are
        // all reported together, and the employee is not saved.
        var bad = Staff(" emp-001 ", first: " ");
        bad.DepartmentId = 999;

        var ex = Assert.Throws<ValidationException>(() => app.Employees.Save(bad));

        Assert.Equal(["DepartmentId", "EmployeeNumber", "FirstName"], ex.Result.Errors.Select(e => e.Field).Order());
        Assert.Single(app.Employees.List());
        // Department names clash regardless of case.
        Assert.True(Assert.Throws<ValidationException>(() => app.Employees.AddDepartment("FIELD")).Result.Has(ValidationCodes.Duplicate));
    }

    [Fact]
    public void Trial_ending_stops_adding_employees_but_not_reading_them_or_system_work()
    {
        var clock = new FixedClock(TestApp.Now);
        var app = TestApp.SignedIn(clock);
        app.Employees.Save(Staff("EMP-001"));

        // Twelve days on, the trial is ending soon but saving still works; fifteen days on, it has
        // expired.
        clock.Advance(TimeSpan.FromDays(12));
        Assert.Equal(LicenceState.TrialEndingSoon, app.Licence.State);
        app.Employees.Save(Staff("EMP-002", "Tom", "Lee"));
        clock.Advance(TimeSpan.FromDays(3));
        Assert.Equal(LicenceState.TrialExpired, app.Licence.State);

        var ex = Assert.Throws<BusinessRuleException>(() => app.Employees.Save(Staff("EMP-003", "Ann", "Ho")));
        Assert.StartsWith("Your PelneNix trial has ended.", ex.Message);
        // Employees can still be listed after the trial expires.
        Assert.Equal(2, app.Employees.List().Count);
        // Creating a user is still allowed after the trial has expired.
        app.Auth.CreateUser(new User { Username = "sarah", DisplayName = "Sarah Wilson", Role = Roles.Manager }, "2468", "2468");
        // Inside the Elevate scope, the save goes through despite the expired trial.
        using (app.Session.Elevate())
            app.Employees.Save(Staff("EMP-003", "Ann", "Ho"));
        Assert.Equal(3, app.Employees.List().Count);
    }

    [Fact]
    public void Employee_csv_template_and_rows_import_with_a_new_department()
    {
        var app = TestApp.SignedIn();
        var file = Path.Combine(app.Paths.Temp, "staff.csv");
        // The template holds a header and a sample row for EMP-101 in the department "Field", so
        // with one appended row the import brings in two employees.
        EmployeeService.WriteTemplate(file);
        // Optional columns are left blank. The lower-case "casual" is accepted, and "3/2/2025" is
        // read day first, as 3 February 2025.
        File.AppendAllText(file, Csv.Line(["EMP-102", "Bo", "Lee", "", "", "", "", "", "", "", "", "Cook", "", "casual", "3/2/2025"]) + "\r\n");

        var preview = app.Employees.PreviewImport(file);
        // The assertion message lists every row and file problem, so a failure shows why the
        // preview refused.
        Assert.True(preview.CanImport, string.Join("; ", preview.Rows.SelectMany(r => r.Problems).Concat(preview.FileProblems)));
        Assert.Equal(2, app.Employees.Import(file));

        var staff = app.Employees.List();
        Assert.Equal(["EMP-101", "EMP-102"], staff.Select(e => e.EmployeeNumber));
        Assert.Equal(("Field", EmploymentTypes.Casual, new DateTime(2025, 2, 3)), (staff[0].DepartmentName, staff[1].EmploymentType, staff[1].StartDate));
    }

    [Fact]
    public void Employee_csv_with_a_bad_row_or_a_missing_column_shows_its_problems_and_imports_nothing()
    {
        var app = TestApp.SignedIn();
        app.Employees.Save(Staff("EMP-001"));
        var file = Path.Combine(app.Paths.Temp, "staff.csv");
        string[] header = ["Employee ID", "First Name", "Last Name", "Position", "Employment Type", "Start Date"];
        // The first row is valid. The second reuses the existing number in lower case, with an
        // unknown type and an impossible date. The third repeats the first row's number and has no
        // position.
        Csv.Write(file, header, [
            ["EMP-002", "Bo", "Lee", "Cook", "Casual", "3/2/2025"],
            ["emp-001", "Al", "Ng", "Cook", "Contractor", "31/02/2025"],
            ["EMP-002", "Cy", "Fox", "", "Casual", "3/2/2025"],
        ]);

        var preview = app.Employees.PreviewImport(file);

        Assert.False(preview.CanImport);
        Assert.Empty(preview.Rows[0].Problems);
        Assert.Contains(preview.Rows[1].Problems, p => p.StartsWith("Employment type \"Contractor\" isn't recognised"));
        Assert.Contains(preview.Rows[1].Problems, p => p.StartsWith("Start Date \"31/02/2025\" isn't a date"));
        Assert.Contains(preview.Rows[1].Problems, p => p.StartsWith("Employee ID EMP-001 is already used by Mia Nguyen"));
        Assert.Contains(preview.Rows[2].Problems, p => p == "Position is required.");
        Assert.Contains(preview.Rows[2].Problems, p => p.Contains("appears more than once"));
        // One bad row blocks the whole import, and only the employee saved earlier remains.
        Assert.StartsWith("The file has problems", Assert.Throws<BusinessRuleException>(() => app.Employees.Import(file)).Message);
        Assert.Single(app.Employees.List());

        // A required column missing from the header is reported once, as a file-level problem.
        Csv.Write(file, header.Where(h => h != "Position").ToList(), [["EMP-003", "Bo", "Lee", "Casual", "3/2/2025"]]);
        Assert.Equal(["The column \"Position\" is missing."], app.Employees.PreviewImport(file).FileProblems);
    }
}
