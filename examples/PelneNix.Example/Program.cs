// Starts PelneNix on a data folder the way its desktop window did: first-run setup with the sample business when
// needed, sign-in as that administrator, the demo data, then the dashboard, a timesheet report and a backup.
using PelneNix.Data;
using PelneNix.Reporting;
using PelneNix.Services;

var folder = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "PelneNix-Example");
var app = new AppServices(new AppPaths(folder));
app.Initialise();

if (!app.Setup.IsComplete) app.Setup.Complete(DemoDataService.SampleSetup());
app.Auth.SignIn(DemoDataService.AdminUsername, DemoDataService.AdminPin);
app.Demo.Load();
Console.WriteLine($"Data folder: {app.Paths.Root} (licence: {app.Licence.State})");

var dashboard = app.Dashboard.Load();
Console.WriteLine($"Employees {dashboard.TotalEmployees}, clocked in {dashboard.ClockedIn}, on break {dashboard.OnBreak}, " +
                  $"on leave {dashboard.OnLeave}, not started {dashboard.NotStarted}, clocked out {dashboard.ClockedOut}");
foreach (var item in dashboard.Actions)
    Console.WriteLine($"  {(item.Urgent ? "!" : "-")} {item.Title}: {item.Detail}");

var reports = new ReportService(app);
var timesheet = reports.Build(ReportKind.Timesheet, new ReportFilter());
Console.WriteLine("Timesheet report (PDF): " + reports.SavePdf(timesheet));
Console.WriteLine("Timesheet report (CSV): " + reports.SaveCsv(timesheet));
Console.WriteLine("Backup: " + app.Backup.Create());
