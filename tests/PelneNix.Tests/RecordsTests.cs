/*
 * Drives the service layer end to end through application instances built by TestApp. It covers
 * documents, the dashboard, audit history, backups and restore, the licence trial and activation,
 * and demo data. Each test starts from a fresh signed-in app. Some tests pass in a FixedClock and
 * advance it to step through time-dependent rules such as expiry badges, daily backups and trial
 * days. The activation tests pair the licence manager with either the refusing loopback server or
 * a mock service. They check that a refused or unverifiable activation leaves the licence state
 * and audit log unchanged.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelneNix.Core;
using PelneNix.Core.Validation;
using PelneNix.Data;
using PelneNix.Data.Repositories;
using PelneNix.LicenceServer;
using PelneNix.Services;

namespace PelneNix.Tests;

public class RecordsTests
{
    /// <summary>
    /// Dates built relative to this value line up with TestApp.Now, the instant the tests' clocks
    /// start from.
    /// </summary>
    private static readonly DateTime Today = TestApp.Now.Date;

    /// <summary>
    /// Save returns the stored employee, and later steps use its Id; only the number and last name
    /// vary between calls.
    /// </summary>
    private static Employee AddEmployee(AppServices app, string number, string lastName = "Nguyen") =>
        app.Employees.Save(new Employee
        {
            EmployeeNumber = number, FirstName = "Mia", LastName = lastName, Position = "Barista",
            EmploymentType = EmploymentTypes.FullTime, StartDate = new DateTime(2025, 1, 6),
        });

    /// <summary>
    /// Finds the leave type by the name "Unpaid Leave", so it relies on that type already existing
    /// in the app's data; the requested minutes are passed through as they are.
    /// </summary>
    private static LeaveRequest Unpaid(AppServices app, long employeeId, DateTime day) => new()
    {
        EmployeeId = employeeId, LeaveTypeId = app.Leave.Types().First(t => t.Name == "Unpaid Leave").Id,
        StartDate = day, EndDate = day, RequestedMinutes = 456, Reason = "Family",
    };

    [Fact]
    public void Document_is_stored_as_a_hashed_copy_with_expiry_badges_and_can_be_edited_and_archived()
    {
        var app = TestApp.SignedIn();
        var mia = AddEmployee(app, "EMP-101");
        var type = app.Documents.AddType("Forklift Licence", DocumentCategories.Licences);
        var source = Path.Combine(TestApp.NewFolder() + "-src", "forklift.pdf");
        Directory.CreateDirectory(Path.GetDirectoryName(source)!);
        File.WriteAllText(source, "%PDF-1.4 forklift licence FL-1");

        // The expiry date is ten days ahead, so the document is badged as expiring in 10 days. It
        // falls inside a 30-day window but not a 5-day one.
        var doc = app.Documents.Add(new NewDocument(mia.Id, type.Id, "Forklift licence", source, "FL-1", Today.AddYears(-1), Today.AddDays(10)));

        var stored = app.Documents.FilePath(doc);
        Assert.NotNull(stored);
        Assert.StartsWith(app.Paths.Root, stored);
        // The stored hash must equal the SHA-256 of the source file, written as lower-case hex.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(source))).ToLowerInvariant(), doc.Sha256);
        Assert.True(app.Documents.VerifyIntegrity(doc));
        Assert.Equal("Expiring (10 days)", app.Documents.Status(doc));
        Assert.Contains(app.Documents.Expiring(30), d => d.Id == doc.Id);
        Assert.DoesNotContain(app.Documents.Expiring(5), d => d.Id == doc.Id);

        doc.Title = "Forklift licence (renewal due)";
        // Moving the expiry to yesterday must turn the badge into "Expired" once UpdateDetails has
        // saved it.
        doc.ExpiryDate = Today.AddDays(-1);
        var edited = app.Documents.UpdateDetails(doc);
        Assert.Equal("Forklift licence (renewal due)", edited.Title);
        Assert.Equal("Expired", app.Documents.Status(edited));

        // Appending to the stored copy changes its content, so the integrity check against the
        // recorded hash must now fail.
        File.AppendAllText(stored, "tampered");
        Assert.False(app.Documents.VerifyIntegrity(edited));

        // An archived document drops out of List and Expiring, but Get still returns it with
        // IsArchived set.
        app.Documents.Archive(doc.Id, "Replaced");
        Assert.DoesNotContain(app.Documents.List(), d => d.Id == doc.Id);
        Assert.DoesNotContain(app.Documents.Expiring(30), d => d.Id == doc.Id);
        Assert.True(app.Documents.Get(doc.Id)!.IsArchived);
    }

    [Fact]
    public void Dashboard_counts_the_day_and_raises_action_items_from_the_data()
    {
        var app = TestApp.SignedIn();
        var mia = AddEmployee(app, "EMP-101", "Nguyen");
        var sam = AddEmployee(app, "EMP-102", "Lee");
        var ana = AddEmployee(app, "EMP-103", "Costa");
        // Setup: the first employee is clocked in, the second has pending leave five days ahead,
        // and the third has approved leave today.
        app.Attendance.ClockIn(mia.Id);
        app.Leave.Submit(Unpaid(app, sam.Id, Today.AddDays(5)));
        app.Leave.Approve(app.Leave.Submit(Unpaid(app, ana.Id, Today)).Id);
        var lastMonday = new DateTime(2026, 6, 1);
        // The second employee also gets a manual entry on a fixed Monday, which gives the
        // dashboard a timesheet to review.
        app.Attendance.AddManualEntry(new ManualEntryRequest(sam.Id, lastMonday, lastMonday.AddHours(8), lastMonday.AddHours(16), "Clock offline"));

        var d = app.Dashboard.Load();

        // The expected tuple is 3 employees, 1 clocked in, none on break, 1 on leave, 1 not
        // started and none clocked out.
        Assert.Equal((3, 1, 0, 1, 1, 0), (d.TotalEmployees, d.ClockedIn, d.OnBreak, d.OnLeave, d.NotStarted, d.ClockedOut));
        Assert.Equal(1, d.Actions.Single(a => a.Kind == ActionKind.PendingLeave).Count);
        Assert.Equal(1, d.Actions.Single(a => a.Kind == ActionKind.TimesheetsToReview).Count);
        Assert.Equal(1, d.Actions.Single(a => a.Kind == ActionKind.UpcomingLeave).Count);
        // Three action kinds each report a count of 1, yet ActionCount is expected to be 2, so not
        // every kind adds to the total.
        Assert.Equal(2, d.ActionCount);
        Assert.Equal(mia.Id, d.Today[0].Employee.Id);
    }

    [Fact]
    public void Audit_history_shows_what_was_done_to_a_record_and_by_whom()
    {
        var app = TestApp.SignedIn();
        var mia = AddEmployee(app, "EMP-101");
        mia.Position = "Head Barista";
        app.Employees.Save(mia);

        var history = app.Audit.ForEntity("Employee", mia.Id);
        // History comes back newest first: the edit, then the add, both attributed to the
        // signed-in user's name.
        Assert.Equal([AuditActions.EmployeeEdited, AuditActions.EmployeeAdded], history.Select(e => e.Action));
        Assert.All(history, e => Assert.Equal("David Smith", e.UserName));
        Assert.Contains("position", history[0].Description);

        var listed = app.Audit.List(new AuditFilter(Action: AuditActions.EmployeeAdded, UserName: "David Smith"));
        Assert.Equal(mia.Id, Assert.Single(listed).EntityId);
        var (actions, users) = app.Audit.Choices();
        Assert.Contains(AuditActions.EmployeeEdited, actions);
        Assert.Contains("David Smith", users);

        app.Auth.SignOut();
        // Once signed out, listing the audit log must throw BusinessRuleException.
        Assert.Throws<BusinessRuleException>(() => app.Audit.List(new AuditFilter()));
    }

    [Fact]
    public void Backups_are_made_validated_listed_and_made_automatically_once_a_day()
    {
        var clock = new FixedClock(TestApp.Now);
        var app = TestApp.SignedIn(clock);
        AddEmployee(app, "EMP-101");
        app.Settings.Set("AutoBackup", "Daily");

        // With daily automatic backups on, the first check makes a backup and an immediate second
        // check returns null.
        var auto = app.Backup.RunAutomaticIfDue();
        Assert.NotNull(auto);
        Assert.Null(app.Backup.RunAutomaticIfDue());
        clock.Advance(TimeSpan.FromHours(2));
        var manual = app.Backup.Create();

        Assert.True(app.Backup.Validate(manual).IsValid);
        Assert.True(app.Backup.Validate(auto).IsValid);
        var listed = app.Backup.List();
        Assert.Equal(2, listed.Count);
        Assert.All(listed, b => Assert.True(b.IsValid, b.Message));
        Assert.Equal(1, listed.Single(b => b.FilePath == manual).Manifest!.Counts["Employees"]);

        // A day later another automatic backup is due.
        clock.Advance(TimeSpan.FromDays(1));
        Assert.NotNull(app.Backup.RunAutomaticIfDue());
        // AutomaticBackupsKept more automatic backups are then made at the same instant. The
        // folder must hold exactly these files, so their names must differ within one second and
        // the earlier automatic backups must be gone.
        var sameSecond = Enumerable.Range(0, BackupService.AutomaticBackupsKept).Select(_ => app.Backup.Create("Automatic")).ToList();
        Assert.Equal(sameSecond.Order(), Directory.EnumerateFiles(app.Backup.Folder, "PelneNix-Auto-*.zip").Order());
    }

    [Fact]
    public void Altered_backup_fails_validation_and_restore_brings_back_earlier_data_after_a_safety_copy()
    {
        var clock = new FixedClock(TestApp.Now);
        var app = TestApp.SignedIn(clock);
        AddEmployee(app, "EMP-101");
        var backup = app.Backup.Create();
        clock.Advance(TimeSpan.FromMinutes(5));
        AddEmployee(app, "EMP-102", "Lee");

        // The copy's manifest gets its first file's recorded hash replaced, so the hash no longer
        // matches the file.
        var altered = Path.Combine(app.Paths.Temp, "altered.zip");
        File.Copy(backup, altered);
        using (var zip = ZipFile.Open(altered, ZipArchiveMode.Update))
        {
            var manifest = zip.GetEntry("manifest.json")!;
            System.Text.Json.Nodes.JsonNode json;
            using (var r = manifest.Open()) json = System.Text.Json.Nodes.JsonNode.Parse(r)!;
            json["Files"]![0]!["Sha256"] = new string('0', 64);
            // The manifest entry is deleted and re-created so the archive holds only the rewritten
            // JSON.
            manifest.Delete();
            using var w = zip.CreateEntry("manifest.json").Open();
            w.Write(Encoding.UTF8.GetBytes(json.ToJsonString()));
        }

        Assert.False(app.Backup.Validate(altered).IsValid);
        // The altered backup must be refused, and both employees must still be present afterwards.
        var refused = app.Backup.Restore(altered);
        Assert.False(refused.Success);
        Assert.Equal(2, app.Employees.List().Count);

        // The backup was taken before the second employee was added, so restoring it leaves only
        // EMP-101. A safety backup made beforehand must exist and validate.
        var restored = app.Backup.Restore(backup);

        Assert.True(restored.Success, restored.Message);
        Assert.Equal(["EMP-101"], app.Employees.List().Select(e => e.EmployeeNumber));
        Assert.True(File.Exists(restored.SafetyBackupPath));
        Assert.True(app.Backup.Validate(restored.SafetyBackupPath!).IsValid);
    }

    [Fact]
    public async Task Trial_counts_down_and_the_licence_server_refuses_activation()
    {
        var clock = new FixedClock(TestApp.Now);
        var app = TestApp.SignedIn(clock);
        Assert.Equal((LicenceState.Trial, true), (app.Licence.State, app.Licence.CanEdit));

        // After 11 days the trial is ending soon but still editable; 3 more days expire it and
        // editing stops.
        clock.Advance(TimeSpan.FromDays(11));
        Assert.Equal((LicenceState.TrialEndingSoon, true), (app.Licence.State, app.Licence.CanEdit));
        clock.Advance(TimeSpan.FromDays(3));
        Assert.Equal((LicenceState.TrialExpired, false), (app.Licence.State, app.Licence.CanEdit));

        // Binding to port 0 lets the operating system pick a free port. The listener is stopped so
        // the refusing server can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = new RefusingLicenceServer(port);
        var api = new ApiLicensingService(new HttpClient(), server.Address);

        var result = await app.Licence.ActivateAsync(api, "david@abcconstruction.com.au", "SP-PRO-AAAA-BBBB-CCCC-DDDD");

        // The server's refusal message must come back unchanged, and the state must stay expired.
        Assert.Equal((false, RefusingLicenceServer.Refusal), (result.Success, result.Message));
        Assert.Equal(LicenceState.TrialExpired, app.Licence.State);
    }

    [Fact]
    public async Task Activation_keeps_nothing_when_the_service_refuses_or_its_token_does_not_verify()
    {
        var app = TestApp.SignedIn();

        // The mock's refusal text must come back as the result message, with the trial untouched.
        var refusing = new MockLicensingService((_, _, _) => new ActivationResult(false, "That licence key has been used on 3 computers."));
        var refused = await app.Licence.ActivateAsync(refusing, "david@abcconstruction.com.au", "SP-PRO-AAAA-BBBB-CCCC-DDDD");
        Assert.Equal((false, "That licence key has been used on 3 computers."), (refused.Success, refused.Message));
        Assert.Equal(LicenceState.Trial, app.Licence.State);

        // The token is a base64 JSON payload for this machine followed by a fixed second part. It
        // is expected not to verify even though the service reported success.
        var forged = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(new LicencePayload("david@abcconstruction.com.au",
            "David Smith", "Professional", TestApp.Now, null, MachineIdentity.Id))) + ".c2lnbmF0dXJl";
        var forging = new MockLicensingService((_, _, _) => new ActivationResult(true, "Activated.", forged));
        var unverified = await app.Licence.ActivateAsync(forging, "david@abcconstruction.com.au", "SP-PRO-AAAA-BBBB-CCCC-DDDD");

        Assert.False(unverified.Success);
        // The service is called exactly once, no activation is stored, and no LicenceActivated
        // entry is audited.
        Assert.Equal(1, forging.Calls);
        Assert.Equal(LicenceState.Trial, app.Licence.State);
        Assert.DoesNotContain(app.Audit.List(new AuditFilter()), e => e.Action == AuditActions.LicenceActivated);
    }

    [Fact]
    public void Demo_data_loads_the_sample_business_staff_shifts_leave_and_documents_once()
    {
        var app = TestApp.SignedIn();
        Assert.False(app.Demo.IsLoaded);

        // Loading twice still yields 6 employees and 10 documents, so the second call adds
        // nothing.
        app.Demo.Load();
        app.Demo.Load();

        Assert.True(app.Demo.IsLoaded);
        Assert.Equal(6, app.Employees.List().Count);
        Assert.NotEmpty(app.Attendance.Records(Today.AddDays(-21), Today));
        Assert.Contains(app.Leave.Requests(), r => r.Status == LeaveStatuses.Pending);
        Assert.Contains(app.Leave.Requests(), r => r.Status == LeaveStatuses.Approved);
        var james = app.Employees.List().Single(e => e.EmployeeNumber == "EMP-003");
        // The "Moving house" request for EMP-003 asks for half that employee's standard day in
        // minutes.
        Assert.Equal(james.StandardDayMinutes / 2, app.Leave.Requests().Single(r => r.Reason == "Moving house").RequestedMinutes);
        var docs = app.Documents.List();
        Assert.Equal(10, docs.Count);
        Assert.All(docs, d => Assert.True(app.Documents.VerifyIntegrity(d)));
        // Loading demo data leaves the signed-in session's name unchanged.
        Assert.Equal("David Smith", app.Session.Name);
    }
}
