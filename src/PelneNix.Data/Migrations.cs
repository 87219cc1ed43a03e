/*
 * Brings a SQLite database up to the schema this build knows and records each step it takes.
 * Migrations.All lists versioned SQL scripts. CurrentVersion reads the highest version stored in
 * the SchemaVersions table, creating that table on first use. Apply runs every newer script in
 * ascending version order, each inside its own transaction together with the row that records it.
 * A database already past LatestVersion is rejected before anything runs, and the caller's
 * connection carries every statement.
 */
using Microsoft.Data.Sqlite;
using Dapper;

namespace PelneNix.Data;

/// <summary>Versioned schema. Versions are applied in order and recorded, so an older build refuses to open newer data.</summary>
public static class Migrations
{
    /// <summary>
    /// One schema step. Version orders the steps and becomes the SchemaVersions key, Description is
    /// stored beside it, and Sql may hold many statements that run as one command.
    /// </summary>
    public sealed record Migration(int Version, string Description, string Sql);

    /// <summary>
    /// Ordered list of every schema step. Apply sorts by Version itself, so list order is not
    /// relied on. Each Version must be distinct, because it is the SchemaVersions primary key and a
    /// repeat would fail on insert and roll back. A step's SQL runs only while the stored version
    /// is below it, so editing an applied step never reaches existing databases; changes go in a
    /// new, higher Version. Version 1 creates the whole schema, including single-row tables held to
    /// Id = 1 by CHECK and triggers that abort deletes and updates on ledger and audit rows.
    /// </summary>
    public static readonly IReadOnlyList<Migration> All = new List<Migration>
    {
        new(1, "Initial PelneNix schema", """
            CREATE TABLE AppSettings (Key TEXT PRIMARY KEY, Value TEXT NOT NULL DEFAULT '');

            CREATE TABLE Businesses (
                Id INTEGER PRIMARY KEY CHECK (Id = 1),
                Name TEXT NOT NULL, Abn TEXT NOT NULL DEFAULT '', ContactName TEXT NOT NULL, Email TEXT NOT NULL,
                Phone TEXT NOT NULL DEFAULT '', Address TEXT NOT NULL DEFAULT '', Suburb TEXT NOT NULL DEFAULT '',
                State TEXT NOT NULL DEFAULT '', Postcode TEXT NOT NULL DEFAULT '', LogoPath TEXT NOT NULL DEFAULT '',
                CreatedAt TEXT NOT NULL, UpdatedAt TEXT NOT NULL);

            CREATE TABLE Roles (
                Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT NOT NULL UNIQUE, Description TEXT NOT NULL DEFAULT '',
                IsSystem INTEGER NOT NULL DEFAULT 1);

            CREATE TABLE Permissions (
                Id INTEGER PRIMARY KEY AUTOINCREMENT, Code TEXT NOT NULL UNIQUE, Title TEXT NOT NULL, GroupName TEXT NOT NULL DEFAULT '');

            CREATE TABLE RolePermissions (
                RoleId INTEGER NOT NULL REFERENCES Roles(Id), PermissionId INTEGER NOT NULL REFERENCES Permissions(Id),
                PRIMARY KEY (RoleId, PermissionId));

            CREATE TABLE Departments (
                Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT NOT NULL COLLATE NOCASE UNIQUE, IsActive INTEGER NOT NULL DEFAULT 1);

            CREATE TABLE Employees (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                EmployeeNumber TEXT NOT NULL COLLATE NOCASE,
                FirstName TEXT NOT NULL, LastName TEXT NOT NULL, PreferredName TEXT NOT NULL DEFAULT '',
                DateOfBirth TEXT NULL, Email TEXT NOT NULL DEFAULT '', Phone TEXT NOT NULL DEFAULT '',
                Address TEXT NOT NULL DEFAULT '', Suburb TEXT NOT NULL DEFAULT '', State TEXT NOT NULL DEFAULT '', Postcode TEXT NOT NULL DEFAULT '',
                Position TEXT NOT NULL, DepartmentId INTEGER NULL REFERENCES Departments(Id),
                EmploymentType TEXT NOT NULL, StartDate TEXT NOT NULL, EndDate TEXT NULL,
                SupervisorEmployeeId INTEGER NULL REFERENCES Employees(Id),
                DefaultHourlyRate TEXT NULL, StandardDayMinutes INTEGER NOT NULL DEFAULT 456 CHECK (StandardDayMinutes BETWEEN 0 AND 1440),
                Status TEXT NOT NULL, PhotoPath TEXT NOT NULL DEFAULT '',
                EmergencyContactName TEXT NOT NULL DEFAULT '', EmergencyContactPhone TEXT NOT NULL DEFAULT '', Notes TEXT NOT NULL DEFAULT '',
                KioskPinHash TEXT NOT NULL DEFAULT '', KioskFailedAttempts INTEGER NOT NULL DEFAULT 0, KioskLockoutUntilUtc TEXT NULL,
                CreatedAt TEXT NOT NULL, UpdatedAt TEXT NOT NULL, IsArchived INTEGER NOT NULL DEFAULT 0);
            CREATE UNIQUE INDEX UX_Employees_Number ON Employees(EmployeeNumber COLLATE NOCASE);
            CREATE INDEX IX_Employees_Name ON Employees(LastName, FirstName);
            CREATE INDEX IX_Employees_Department ON Employees(DepartmentId);
            CREATE INDEX IX_Employees_Email ON Employees(Email);

            CREATE TABLE Users (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Username TEXT NOT NULL COLLATE NOCASE UNIQUE, DisplayName TEXT NOT NULL, Email TEXT NOT NULL DEFAULT '',
                PinHash TEXT NOT NULL, IsActive INTEGER NOT NULL DEFAULT 1, FailedAttempts INTEGER NOT NULL DEFAULT 0,
                LockoutUntilUtc TEXT NULL, LastLoginUtc TEXT NULL, EmployeeId INTEGER NULL REFERENCES Employees(Id), CreatedAt TEXT NOT NULL);

            CREATE TABLE UserRoles (
                UserId INTEGER NOT NULL REFERENCES Users(Id), RoleId INTEGER NOT NULL REFERENCES Roles(Id),
                PRIMARY KEY (UserId, RoleId));

            CREATE TABLE DocumentTypes (
                Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT NOT NULL COLLATE NOCASE UNIQUE, Category TEXT NOT NULL,
                IsActive INTEGER NOT NULL DEFAULT 1, SortOrder INTEGER NOT NULL DEFAULT 100);

            CREATE TABLE EmployeeDocuments (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                EmployeeId INTEGER NOT NULL REFERENCES Employees(Id), DocumentTypeId INTEGER NOT NULL REFERENCES DocumentTypes(Id),
                Title TEXT NOT NULL, DocumentNumber TEXT NOT NULL DEFAULT '', OriginalFilename TEXT NOT NULL, StoredFilename TEXT NOT NULL,
                RelativePath TEXT NOT NULL UNIQUE, SizeBytes INTEGER NOT NULL DEFAULT 0, Sha256 TEXT NOT NULL DEFAULT '',
                IssueDate TEXT NULL, ExpiryDate TEXT NULL, Notes TEXT NOT NULL DEFAULT '', AddedByName TEXT NOT NULL DEFAULT '',
                CreatedAt TEXT NOT NULL, IsArchived INTEGER NOT NULL DEFAULT 0,
                CHECK (ExpiryDate IS NULL OR IssueDate IS NULL OR ExpiryDate >= IssueDate));
            CREATE INDEX IX_EmployeeDocuments_Employee ON EmployeeDocuments(EmployeeId);
            CREATE INDEX IX_EmployeeDocuments_Expiry ON EmployeeDocuments(ExpiryDate) WHERE IsArchived = 0;

            CREATE TABLE AttendanceRecords (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                EmployeeId INTEGER NOT NULL REFERENCES Employees(Id), BusinessDate TEXT NOT NULL,
                ClockIn TEXT NOT NULL, ClockOut TEXT NULL, OriginalClockIn TEXT NOT NULL, OriginalClockOut TEXT NULL,
                Status TEXT NOT NULL, Source TEXT NOT NULL, ManualReason TEXT NOT NULL DEFAULT '', Notes TEXT NOT NULL DEFAULT '',
                CreatedByUserId INTEGER NULL REFERENCES Users(Id), CreatedByName TEXT NOT NULL DEFAULT '',
                CreatedAt TEXT NOT NULL, UpdatedAt TEXT NOT NULL,
                CHECK (ClockOut IS NULL OR ClockOut >= ClockIn));
            CREATE INDEX IX_Attendance_EmployeeDate ON AttendanceRecords(EmployeeId, BusinessDate);
            CREATE INDEX IX_Attendance_Date ON AttendanceRecords(BusinessDate);
            -- One open shift per employee: a second clock-in is impossible even if two screens race. A shift whose clock-out was
            -- forgotten is moved to 'Missing Clock-Out' (still without a clock-out time) so the employee can start the next shift.
            CREATE UNIQUE INDEX UX_Attendance_OpenShift ON AttendanceRecords(EmployeeId) WHERE Status = 'Open';

            CREATE TABLE BreakRecords (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                AttendanceId INTEGER NOT NULL REFERENCES AttendanceRecords(Id),
                StartTime TEXT NOT NULL, EndTime TEXT NULL, OriginalStartTime TEXT NOT NULL, OriginalEndTime TEXT NULL,
                BreakType TEXT NOT NULL, IsPaid INTEGER NOT NULL DEFAULT 0, Notes TEXT NOT NULL DEFAULT '', CreatedAt TEXT NOT NULL,
                CHECK (EndTime IS NULL OR EndTime >= StartTime));
            CREATE INDEX IX_Breaks_Attendance ON BreakRecords(AttendanceId);
            CREATE UNIQUE INDEX UX_Breaks_OpenBreak ON BreakRecords(AttendanceId) WHERE EndTime IS NULL;

            CREATE TABLE AttendanceCorrections (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                AttendanceId INTEGER NOT NULL REFERENCES AttendanceRecords(Id), BreakId INTEGER NULL REFERENCES BreakRecords(Id),
                FieldName TEXT NOT NULL, OriginalValue TEXT NULL, CorrectedValue TEXT NULL, CorrectedEnd TEXT NULL, BreakPaid INTEGER NOT NULL DEFAULT 0, Reason TEXT NOT NULL,
                Status TEXT NOT NULL, RequestedByUserId INTEGER NULL REFERENCES Users(Id), RequestedByName TEXT NOT NULL DEFAULT '', RequestedAt TEXT NOT NULL,
                CorrectedByUserId INTEGER NULL REFERENCES Users(Id), CorrectedByName TEXT NOT NULL DEFAULT '', CorrectedAt TEXT NULL,
                ReviewNote TEXT NOT NULL DEFAULT '');
            CREATE INDEX IX_Corrections_Attendance ON AttendanceCorrections(AttendanceId);
            CREATE INDEX IX_Corrections_Status ON AttendanceCorrections(Status);

            CREATE TABLE Timesheets (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                EmployeeId INTEGER NOT NULL REFERENCES Employees(Id), WeekStart TEXT NOT NULL, WeekEnd TEXT NOT NULL,
                Status TEXT NOT NULL, TotalWorkedMinutes INTEGER NOT NULL DEFAULT 0, TotalLeaveMinutes INTEGER NOT NULL DEFAULT 0,
                ApprovedByUserId INTEGER NULL REFERENCES Users(Id), ApprovedByName TEXT NOT NULL DEFAULT '', ApprovedAt TEXT NULL,
                ApprovalNote TEXT NOT NULL DEFAULT '', IsReturned INTEGER NOT NULL DEFAULT 0, CreatedAt TEXT NOT NULL, UpdatedAt TEXT NOT NULL);
            CREATE UNIQUE INDEX UX_Timesheets_EmployeeWeek ON Timesheets(EmployeeId, WeekStart);

            CREATE TABLE TimesheetEntries (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                TimesheetId INTEGER NOT NULL REFERENCES Timesheets(Id), WorkDate TEXT NOT NULL, AttendanceId INTEGER NULL REFERENCES AttendanceRecords(Id),
                ClockIn TEXT NULL, ClockOut TEXT NULL, BreakMinutes INTEGER NOT NULL DEFAULT 0, WorkedMinutes INTEGER NOT NULL DEFAULT 0,
                LeaveMinutes INTEGER NOT NULL DEFAULT 0, LeaveType TEXT NOT NULL DEFAULT '', Notes TEXT NOT NULL DEFAULT '');
            CREATE INDEX IX_TimesheetEntries_Timesheet ON TimesheetEntries(TimesheetId);

            CREATE TABLE TimesheetApprovals (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                TimesheetId INTEGER NOT NULL REFERENCES Timesheets(Id), Action TEXT NOT NULL, Note TEXT NOT NULL DEFAULT '',
                UserId INTEGER NULL REFERENCES Users(Id), UserName TEXT NOT NULL DEFAULT '', OccurredAt TEXT NOT NULL);
            CREATE INDEX IX_TimesheetApprovals_Timesheet ON TimesheetApprovals(TimesheetId);

            CREATE TABLE LeaveTypes (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Name TEXT NOT NULL COLLATE NOCASE UNIQUE, ShortName TEXT NOT NULL DEFAULT '', Colour TEXT NOT NULL DEFAULT '#087CF0',
                IsActive INTEGER NOT NULL DEFAULT 1, IsBalanceTracked INTEGER NOT NULL DEFAULT 0, AttachmentAllowed INTEGER NOT NULL DEFAULT 1,
                AllowNegativeBalance INTEGER NOT NULL DEFAULT 0, AccrualPerHourWorked TEXT NULL, AccrualEmploymentTypes TEXT NOT NULL DEFAULT '',
                Notes TEXT NOT NULL DEFAULT '', DisplayOrder INTEGER NOT NULL DEFAULT 100, CreatedAt TEXT NOT NULL);

            CREATE TABLE LeaveRequests (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                EmployeeId INTEGER NOT NULL REFERENCES Employees(Id), LeaveTypeId INTEGER NOT NULL REFERENCES LeaveTypes(Id),
                StartDate TEXT NOT NULL, EndDate TEXT NOT NULL, IsPartialDay INTEGER NOT NULL DEFAULT 0, StartTime TEXT NULL, EndTime TEXT NULL,
                RequestedMinutes INTEGER NOT NULL CHECK (RequestedMinutes > 0), Status TEXT NOT NULL, Reason TEXT NOT NULL DEFAULT '',
                AttachmentPath TEXT NOT NULL DEFAULT '', AttachmentName TEXT NOT NULL DEFAULT '', SubmittedAt TEXT NULL,
                ReviewedByUserId INTEGER NULL REFERENCES Users(Id), ReviewedByName TEXT NOT NULL DEFAULT '', ReviewedAt TEXT NULL,
                ReviewNote TEXT NOT NULL DEFAULT '', CreatedByName TEXT NOT NULL DEFAULT '', CreatedAt TEXT NOT NULL, UpdatedAt TEXT NOT NULL,
                CHECK (EndDate >= StartDate));
            CREATE INDEX IX_LeaveRequests_Employee ON LeaveRequests(EmployeeId, StartDate);
            CREATE INDEX IX_LeaveRequests_Dates ON LeaveRequests(StartDate, EndDate);
            CREATE INDEX IX_LeaveRequests_Status ON LeaveRequests(Status);
            CREATE TRIGGER TR_LeaveRequests_NoDelete BEFORE DELETE ON LeaveRequests BEGIN SELECT RAISE(ABORT, 'Leave requests are kept for the record and cannot be deleted.'); END;

            CREATE TABLE LeaveRequestHistory (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                LeaveRequestId INTEGER NOT NULL REFERENCES LeaveRequests(Id), FromStatus TEXT NOT NULL DEFAULT '', ToStatus TEXT NOT NULL,
                Note TEXT NOT NULL DEFAULT '', UserId INTEGER NULL REFERENCES Users(Id), UserName TEXT NOT NULL DEFAULT '', OccurredAt TEXT NOT NULL);
            CREATE INDEX IX_LeaveRequestHistory_Request ON LeaveRequestHistory(LeaveRequestId);

            CREATE TABLE LeaveLedgerEntries (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                EmployeeId INTEGER NOT NULL REFERENCES Employees(Id), LeaveTypeId INTEGER NOT NULL REFERENCES LeaveTypes(Id),
                TransactionDate TEXT NOT NULL, TransactionType TEXT NOT NULL, Minutes INTEGER NOT NULL,
                ReferenceType TEXT NOT NULL DEFAULT '', ReferenceId INTEGER NULL, Reason TEXT NOT NULL DEFAULT '',
                CreatedByUserId INTEGER NULL REFERENCES Users(Id), CreatedByName TEXT NOT NULL DEFAULT '', CreatedAt TEXT NOT NULL);
            CREATE INDEX IX_Ledger_EmployeeType ON LeaveLedgerEntries(EmployeeId, LeaveTypeId, TransactionDate);
            -- The ledger is append-only: mistakes are fixed with a reversal or adjustment, never by editing history.
            CREATE TRIGGER TR_Ledger_NoDelete BEFORE DELETE ON LeaveLedgerEntries BEGIN SELECT RAISE(ABORT, 'Leave ledger entries cannot be deleted.'); END;
            CREATE TRIGGER TR_Ledger_NoUpdate BEFORE UPDATE ON LeaveLedgerEntries BEGIN SELECT RAISE(ABORT, 'Leave ledger entries cannot be changed.'); END;

            CREATE TABLE AuditEvents (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                OccurredAt TEXT NOT NULL, UserId INTEGER NULL, UserName TEXT NOT NULL DEFAULT '', Action TEXT NOT NULL,
                EntityType TEXT NOT NULL DEFAULT '', EntityId INTEGER NULL, Description TEXT NOT NULL DEFAULT '');
            CREATE INDEX IX_AuditEvents_Time ON AuditEvents(OccurredAt);
            CREATE INDEX IX_AuditEvents_Entity ON AuditEvents(EntityType, EntityId);
            CREATE TRIGGER TR_AuditEvents_NoDelete BEFORE DELETE ON AuditEvents BEGIN SELECT RAISE(ABORT, 'Audit history cannot be deleted.'); END;
            CREATE TRIGGER TR_AuditEvents_NoUpdate BEFORE UPDATE ON AuditEvents BEGIN SELECT RAISE(ABORT, 'Audit history cannot be changed.'); END;

            CREATE TABLE Reports (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                ReportName TEXT NOT NULL, Format TEXT NOT NULL, Filters TEXT NOT NULL DEFAULT '', FilePath TEXT NOT NULL DEFAULT '',
                GeneratedByName TEXT NOT NULL DEFAULT '', GeneratedAt TEXT NOT NULL);

            CREATE TABLE Backups (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                FileName TEXT NOT NULL, FullPath TEXT NOT NULL, Kind TEXT NOT NULL, SizeBytes INTEGER NOT NULL DEFAULT 0,
                CreatedByName TEXT NOT NULL DEFAULT '', CreatedAt TEXT NOT NULL);

            CREATE TABLE LicenceCache (
                Id INTEGER PRIMARY KEY CHECK (Id = 1),
                Token TEXT NOT NULL DEFAULT '', Email TEXT NOT NULL DEFAULT '', KeyMasked TEXT NOT NULL DEFAULT '',
                ActivatedAt TEXT NULL, LastVerifiedAt TEXT NULL);
            """),
    };

    /// <summary>
    /// Highest Version in All, used by Apply to reject newer data. Max needs at least one entry;
    /// with only version 1 listed this is 1.
    /// </summary>
    public static int LatestVersion => All.Max(m => m.Version);

    /// <summary>
    /// Returns the highest recorded version, or 0 for a database that has never been migrated. It
    /// creates the bookkeeping table as a side effect, so it is not read-only on a blank file.
    /// </summary>
    public static int CurrentVersion(SqliteConnection c)
    {
        // IF NOT EXISTS lets this run on a blank file and do nothing afterwards, so the MAX query
        // below always has a table to read.
        c.Execute("CREATE TABLE IF NOT EXISTS SchemaVersions (Version INTEGER PRIMARY KEY, Description TEXT NOT NULL, AppliedAt TEXT NOT NULL);");
        // MAX over an empty table yields NULL, which is read as a null long? and becomes 0. SQLite
        // integers come back as 64-bit values, hence long? and the cast to int.
        return (int)(c.ExecuteScalar<long?>("SELECT MAX(Version) FROM SchemaVersions") ?? 0);
    }

    /// <summary>
    /// Returns how many steps it ran: 1 on a fresh database, and 0 once the database is at version
    /// 1. If a step fails, steps committed before it stay, the failing one is rolled back, and the
    /// exception propagates. The next call then resumes from the last committed version.
    /// </summary>
    public static int Apply(SqliteConnection c)
    {
        var current = CurrentVersion(c);
        // Example: a file recording version 2 opened by this build, whose LatestVersion is 1,
        // stops here before any SQL runs, so the newer layout is left untouched.
        if (current > LatestVersion)
            throw new InvalidOperationException($"This data was created by a newer version of PelneNix (schema {current}). Please install the latest version.");
        var applied = 0;
        // Takes only versions above current, in ascending order. With current 0 and only version 1
        // listed, just version 1 runs; with current 1, the loop body never runs.
        foreach (var m in All.Where(m => m.Version > current).OrderBy(m => m.Version))
        {
            // One transaction per step lets a step's tables and its SchemaVersions row commit
            // together. SQLite rolls back DDL as well, so a half-created schema is never recorded
            // as applied. Disposing without Commit, as when Execute throws, rolls the step back.
            // BeginTransaction requires the connection to be open.
            using var tx = c.BeginTransaction();
            // The transaction must be passed to each Execute, because Microsoft.Data.Sqlite
            // rejects a command on a connection with a pending transaction unless the command is
            // enlisted in it.
            c.Execute(m.Sql, transaction: tx);
            // Recording the version inside the same transaction is what lets CurrentVersion trust
            // SchemaVersions. AppliedAt is stamped from DateTime.UtcNow through Database.Format.
            c.Execute("INSERT INTO SchemaVersions(Version, Description, AppliedAt) VALUES (@Version, @Description, @At)",
                      new { m.Version, m.Description, At = Database.Format(DateTime.UtcNow) }, tx);
            // Commits only after both the script and its version row succeed; the using then
            // disposes the finished transaction before the next step begins.
            tx.Commit();
            applied++;
        }
        // The count covers only this call, so a caller can tell whether the schema actually
        // changed (non-zero) or was already current (zero).
        return applied;
    }
}
