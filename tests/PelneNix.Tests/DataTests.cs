/*
 * Exercises the data layer against a fresh database file kept in a per-test temporary folder. One
 * test checks that migration reaches the latest schema and that running it again applies nothing.
 * The other test commits an employee, an attendance record and a partial-day leave request, then
 * abandons a second session without committing. It then reads everything back to confirm that
 * dates, times of day, money and the dropped insert all behave as stored.
 */
using PelneNix.Core;
using PelneNix.Data;
using PelneNix.Data.Repositories;

namespace PelneNix.Tests;

public class DataTests
{
    /// <summary>
    /// Each call gets its own folder, named by a new GUID under the system temp path, so no two
    /// tests share a database file.
    /// </summary>
    private static (AppPaths Paths, Database Db) NewDatabase()
    {
        var paths = new AppPaths(Path.Combine(Path.GetTempPath(), "pelnenix-tests", Guid.NewGuid().ToString("N")));
        paths.EnsureCreated();
        return (paths, new Database(paths));
    }

    [Fact]
    public void New_database_reaches_latest_schema_and_second_migrate_applies_nothing()
    {
        var (paths, db) = NewDatabase();

        // The first Migrate on an empty database must report at least one applied step; the second
        // call must return 0.
        Assert.True(db.Migrate() > 0);
        // Inspect reads the file by path, separately from the Database instance; its message is
        // shown only when ok is false.
        var (ok, version, message) = Database.Inspect(paths.DatabaseFile);
        Assert.True(ok, message);
        Assert.Equal(Migrations.LatestVersion, version);
        Assert.Equal(0, db.Migrate());
    }

    [Fact]
    public void Repositories_round_trip_dates_times_and_money_and_uncommitted_work_is_dropped()
    {
        var (_, db) = NewDatabase();
        db.Migrate();
        var dob = new DateTime(1990, 5, 17);
        var start = new DateTime(2024, 7, 1);
        // The clock-in carries seconds and 250 milliseconds, so the later equality check fails if
        // storage drops anything below the second.
        var clockIn = new DateTime(2025, 3, 10, 8, 59, 41, 250);
        var day = new DateTime(2025, 3, 12);
        var now = new DateTime(2025, 3, 1, 10, 15, 30);
        long employeeId, leaveId;

        using (var s = db.Begin())
        {
            // The returned ids are kept outside the session so the read session can fetch the same
            // rows.
            employeeId = EmployeeRepository.Insert(s, new Employee
            {
                EmployeeNumber = "EMP-001", FirstName = "Mia", LastName = "Nguyen", Position = "Barista",
                EmploymentType = EmploymentTypes.All[0], StartDate = start, Status = "Active",
                DateOfBirth = dob, DefaultHourlyRate = 38.50m, CreatedAt = now, UpdatedAt = now,
            });
            AttendanceRepository.Insert(s, new AttendanceRecord
            {
                EmployeeId = employeeId, BusinessDate = clockIn.Date, ClockIn = clockIn, OriginalClockIn = clockIn,
                CreatedAt = now, UpdatedAt = now,
            });
            var typeId = LeaveRepository.InsertType(s, new LeaveType { Name = "Annual Leave", CreatedAt = now });
            leaveId = LeaveRepository.Insert(s, new LeaveRequest
            {
                EmployeeId = employeeId, LeaveTypeId = typeId, StartDate = day, EndDate = day, IsPartialDay = true,
                StartTime = new TimeSpan(9, 0, 0), EndTime = new TimeSpan(12, 30, 0), RequestedMinutes = 210,
                Status = "Pending", CreatedAt = now, UpdatedAt = now,
            });
            s.Commit();
        }

        // This session is disposed without Commit, so its insert must vanish; the lookup of its
        // employee number at the end expects null.
        using (var s = db.Begin())
        {
            EmployeeRepository.Insert(s, new Employee
            {
                EmployeeNumber = "EMP-002", FirstName = "Tom", LastName = "Lee", Position = "Cook",
                EmploymentType = EmploymentTypes.All[0], StartDate = start, Status = "Active", CreatedAt = now, UpdatedAt = now,
            });
        }

        using (var s = db.Open())
        {
            var e = EmployeeRepository.Get(s, employeeId)!;
            Assert.Equal(dob, e.DateOfBirth);
            Assert.Equal(start, e.StartDate);
            Assert.Equal(38.50m, e.DefaultHourlyRate);
            // The test passes the names in different letter case and the birth date shifted by
            // 15.5 hours, and expects exactly one match: the first employee.
            Assert.Equal(employeeId, Assert.Single(EmployeeRepository.ByNameAndBirth(s, "mia", "NGUYEN", dob.AddHours(15.5), 0)).Id);

            // A range whose start and end are the same day must still include a record on that
            // day.
            Assert.Equal(clockIn, Assert.Single(AttendanceRepository.ForRange(s, clockIn.Date, clockIn.Date)).ClockIn);

            var leave = LeaveRepository.Get(s, leaveId)!;
            Assert.Equal(new TimeSpan(9, 0, 0), leave.StartTime);
            Assert.Equal(new TimeSpan(12, 30, 0), leave.EndTime);

            Assert.Null(EmployeeRepository.ByNumber(s, "EMP-002"));
        }
    }
}
