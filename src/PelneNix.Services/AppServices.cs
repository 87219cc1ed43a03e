/*
 * Builds every application service once and wires them all to one shared set of paths, clock, log,
 * database and user session. Any constructor argument left null falls back to a default:
 * `AppPaths`, `SystemClock`, or whatever `LicenceManager` does with a null key or machine-id
 * source. Construction only creates folders and objects. `Initialise` must be called afterwards to
 * migrate the schema, seed first-run data and prune logs.
 */
using PelneNix.Core;
using PelneNix.Data;

namespace PelneNix.Services
{
    /// <summary>The application service container.</summary>
    public sealed class AppServices
    {
        public AppPaths Paths { get; }
        public IClock Clock { get; }
        public AppLog Log { get; }
        public Database Db { get; }
        public UserSession Session { get; }

        public SettingsService Settings { get; }
        public AuditService Audit { get; }
        public FileStore Files { get; }
        public LicenceManager Licence { get; }
        public AuthService Auth { get; }
        public EmployeeService Employees { get; }
        public LeaveService Leave { get; }
        public AttendanceService Attendance { get; }
        public TimesheetService Timesheets { get; }
        public DocumentService Documents { get; }
        public SetupService Setup { get; }
        public DashboardService Dashboard { get; }
        public SearchService Search { get; }
        public ReportLogService Reports { get; }
        public BackupService Backup { get; }
        public UpdateService Updates { get; }
        public DemoDataService Demo { get; }

        public AppServices(AppPaths? paths = null, IClock? clock = null, Func<string>? licencePublicKey = null, Func<string>? machineId = null)
        {
            Paths = paths ?? new AppPaths();
            // Folders are created before the log, database and file store are built on top of
            // them.
            Paths.EnsureCreated();
            Clock = clock ?? new SystemClock();
            Log = new AppLog(Paths.Logs);
            Db = new Database(Paths);
            Session = new UserSession();
            Settings = new SettingsService(Db);
            Audit = new AuditService(Db, Session, Clock);
            Files = new FileStore(Paths, Log, Clock);
            Licence = new LicenceManager(Db, Settings, Audit, Paths, Clock, Log, licencePublicKey, machineId);
            // The delegate reads `Licence.CanEdit` on every call rather than once, and it can only
            // be assigned after `Licence` exists.
            Session.EditingAllowed = () => Licence.CanEdit;
            Auth = new AuthService(Db, Session, Audit, Settings, Clock);
            Employees = new EmployeeService(Db, Session, Audit, Files, Settings, Clock, Log);
            Leave = new LeaveService(Db, Session, Audit, Settings, Files, Clock);
            Attendance = new AttendanceService(Db, Session, Audit, Settings, Clock);
            // `Timesheets` takes `Leave`, so the assignment order follows these dependencies.
            // Moving a service above one it receives would pass it a null.
            Timesheets = new TimesheetService(Db, Session, Audit, Settings, Leave, Clock);
            Documents = new DocumentService(Db, Session, Audit, Files, Settings, Clock);
            Setup = new SetupService(Db, Session, Audit, Auth, Leave, Settings, Files, Licence, Clock);
            // `Dashboard` composes `Attendance`, `Timesheets`, `Leave` and `Documents`, so it must
            // come after all four.
            Dashboard = new DashboardService(Db, Attendance, Timesheets, Leave, Documents, Settings, Clock);
            Search = new SearchService(Db, Session);
            Reports = new ReportLogService(Db, Session, Audit, Clock);
            Backup = new BackupService(Db, Paths, Settings, Audit, Session, Log, Clock);
            Updates = new UpdateService(Log);
            // `Demo` receives the whole container. Being last, it sees every other property
            // already assigned.
            Demo = new DemoDataService(this);
        }

        /// <summary>Open the database, bring the schema to current, seed first-run data, and prune old logs.</summary>
        public void Initialise()
        {
            Log.Info("app.start", $"PelneNix {AppBrand.Version} starting. Data: {Paths.Root}");
            // `Migrate` returns how many migrations ran. Zero means the schema was already
            // current, so nothing is logged.
            int applied = Db.Migrate();
            if (applied > 0) Log.Info("db.migrated", $"{applied} migration(s) applied. Schema {Migrations.LatestVersion}.");
            // Seeding runs after migration so it works against the current schema.
            Setup.EnsureSeed();
            Log.Prune();
        }
    }
}
