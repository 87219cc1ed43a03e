/*
 * Builds SQL against the Employees table for listing, lookups, inserts and updates, archiving,
 * photo and kiosk PIN state, number generation and a history check. Every read reuses the shared
 * Select text, so each returned Employee also carries a department name and a supervisor name.
 * List and NextNumber compose their SQL from inputs; the other methods run fixed statements with
 * named parameters.
 */
using Dapper;
using PelneNix.Core;

namespace PelneNix.Data.Repositories;

public static partial class EmployeeRepository
{
    /// <summary>
    /// LEFT JOINs keep employees that have no department or supervisor. COALESCE turns a missing
    /// name into an empty string, so callers never see NULL there.
    /// </summary>
    private const string Select = @"SELECT e.*, COALESCE(d.Name, '') AS DepartmentName,
       COALESCE(s.FirstName || ' ' || s.LastName, '') AS SupervisorName
FROM Employees e
LEFT JOIN Departments d ON d.Id = e.DepartmentId
LEFT JOIN Employees s ON s.Id = e.SupervisorEmployeeId";

    public static List<Employee> List(DbSession s, EmployeeFilter f)
    {
        // Clauses collected here are joined with AND, so every active filter narrows the result.
        var where = new List<string>();
        // ArchivedOnly wins over IncludeArchived. With neither set, only non-archived rows are
        // returned; IncludeArchived alone adds no archive clause at all.
        if (f.ArchivedOnly) where.Add("e.IsArchived = 1");
        else if (!f.IncludeArchived) where.Add("e.IsArchived = 0");
        if (f.DepartmentId.HasValue) where.Add("e.DepartmentId = @DepartmentId");
        if (!string.IsNullOrWhiteSpace(f.EmploymentType)) where.Add("e.EmploymentType = @EmploymentType");
        if (!string.IsNullOrWhiteSpace(f.Status)) where.Add("e.Status = @Status");
        // One LIKE pattern is tried across number, names, full name, position, email and
        // department. An employee with no department just fails the d.Name term.
        if (!string.IsNullOrWhiteSpace(f.Text))
            where.Add("(e.EmployeeNumber LIKE @Like OR e.FirstName LIKE @Like OR e.LastName LIKE @Like "
                      + "OR e.PreferredName LIKE @Like OR (e.FirstName || ' ' || e.LastName) LIKE @Like "
                      + "OR e.Position LIKE @Like OR e.Email LIKE @Like OR d.Name LIKE @Like)");
        // Ordering by number is case-insensitive, so "emp-002" sorts next to "EMP-002".
        var sql = Select + (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : "")
                  + " ORDER BY e.EmployeeNumber COLLATE NOCASE";
        // All parameters are always passed, even for clauses that were not added. A null Text
        // gives "%%", which is unused because its clause is only added for non-blank text.
        return s.Query<Employee>(sql, new
        {
            f.DepartmentId,
            f.EmploymentType,
            f.Status,
            Like = "%" + f.Text?.Trim() + "%"
        }).ToList();
    }

    public static Employee? Get(DbSession s, long id) =>
        s.Single<Employee>(Select + " WHERE e.Id = @id", new { id });

    /// <summary>
    /// The number is trimmed and matched case-insensitively. A null number throws at Trim.
    /// </summary>
    public static Employee? ByNumber(DbSession s, string number) =>
        s.Single<Employee>(Select + " WHERE e.EmployeeNumber = @number COLLATE NOCASE", new { number = number.Trim() });

    /// <summary>
    /// Rows whose Id equals excludeId are skipped, so an employee being edited does not match its
    /// own email.
    /// </summary>
    public static List<Employee> ByEmail(DbSession s, string email, long excludeId) =>
        s.Query<Employee>(Select + " WHERE e.Email = @email COLLATE NOCASE AND e.Id <> @excludeId",
            new { email = email.Trim(), excludeId }).ToList();

    /// <summary>
    /// dob.Date drops any time of day before the equality test. excludeId skips the record being
    /// edited, as in ByEmail.
    /// </summary>
    public static List<Employee> ByNameAndBirth(DbSession s, string first, string last, DateTime dob, long excludeId) =>
        s.Query<Employee>(Select + " WHERE e.FirstName = @first COLLATE NOCASE AND e.LastName = @last COLLATE NOCASE "
                                 + "AND e.DateOfBirth = @dob AND e.Id <> @excludeId",
            new { first = first.Trim(), last = last.Trim(), dob = dob.Date, excludeId }).ToList();

    /// <summary>
    /// IsArchived is written as 0 here rather than taken from the object. Kiosk PIN columns are not
    /// part of the insert.
    /// </summary>
    public static long Insert(DbSession s, Employee e) => s.Insert(
        @"INSERT INTO Employees(EmployeeNumber, FirstName, LastName, PreferredName, DateOfBirth, Email, Phone, Address, Suburb, State, Postcode,
    Position, DepartmentId, EmploymentType, StartDate, EndDate, SupervisorEmployeeId, DefaultHourlyRate, StandardDayMinutes, Status, PhotoPath,
    EmergencyContactName, EmergencyContactPhone, Notes, CreatedAt, UpdatedAt, IsArchived)
VALUES (@EmployeeNumber, @FirstName, @LastName, @PreferredName, @DateOfBirth, @Email, @Phone, @Address, @Suburb, @State, @Postcode,
    @Position, @DepartmentId, @EmploymentType, @StartDate, @EndDate, @SupervisorEmployeeId, @DefaultHourlyRate, @StandardDayMinutes, @Status, @PhotoPath,
    @EmergencyContactName, @EmergencyContactPhone, @Notes, @CreatedAt, @UpdatedAt, 0)", e);

    /// <summary>
    /// CreatedAt, IsArchived and the kiosk columns are left untouched. They change only through
    /// their own setters.
    /// </summary>
    public static void Update(DbSession s, Employee e) => s.Execute(
        @"UPDATE Employees SET EmployeeNumber = @EmployeeNumber, FirstName = @FirstName, LastName = @LastName, PreferredName = @PreferredName,
    DateOfBirth = @DateOfBirth, Email = @Email, Phone = @Phone, Address = @Address, Suburb = @Suburb, State = @State, Postcode = @Postcode,
    Position = @Position, DepartmentId = @DepartmentId, EmploymentType = @EmploymentType, StartDate = @StartDate, EndDate = @EndDate,
    SupervisorEmployeeId = @SupervisorEmployeeId, DefaultHourlyRate = @DefaultHourlyRate, StandardDayMinutes = @StandardDayMinutes,
    Status = @Status, PhotoPath = @PhotoPath, EmergencyContactName = @EmergencyContactName, EmergencyContactPhone = @EmergencyContactPhone,
    Notes = @Notes, UpdatedAt = @UpdatedAt
WHERE Id = @Id", e);

    public static void SetArchived(DbSession s, long id, bool archived, DateTime now) =>
        s.Execute("UPDATE Employees SET IsArchived = @archived, UpdatedAt = @now WHERE Id = @id",
            new { id, archived, now });

    public static void SetPhoto(DbSession s, long id, string? path, DateTime now) =>
        s.Execute("UPDATE Employees SET PhotoPath = @path, UpdatedAt = @now WHERE Id = @id", new { id, path, now });

    /// <summary>
    /// Setting or clearing a PIN hash also clears the failed-attempt count and any lockout.
    /// </summary>
    public static void SetKioskPin(DbSession s, long id, string? hash) =>
        s.Execute("UPDATE Employees SET KioskPinHash = @hash, KioskFailedAttempts = 0, KioskLockoutUntilUtc = NULL WHERE Id = @id",
            new { id, hash });

    public static void RecordKioskAttempt(DbSession s, long id, bool success, DateTime? lockoutUntilUtc)
    {
        // On success, the counter and lockout are cleared. On failure with no lockout, the counter
        // goes up by one. On failure with a lockout time, the counter resets to 0 and the lockout
        // is stored. Example: two failures leave a count of 2; a third call with a lockout sets it
        // to 0 and sets the lockout time.
        if (success)
            s.Execute("UPDATE Employees SET KioskFailedAttempts = 0, KioskLockoutUntilUtc = NULL WHERE Id = @id", new { id });
        else
            s.Execute("UPDATE Employees SET KioskFailedAttempts = CASE WHEN @lockout IS NULL THEN KioskFailedAttempts + 1 ELSE 0 END, KioskLockoutUntilUtc = @lockout WHERE Id = @id",
                new { id, lockout = lockoutUntilUtc });
    }

    public static string NextNumber(DbSession s, string prefix)
    {
        var numbers = s.Query<string>("SELECT EmployeeNumber FROM Employees WHERE EmployeeNumber LIKE @p", new { p = prefix + "%" });
        // The prefix is sliced off and leading dashes are trimmed before parsing. For "EMP-007"
        // and "EMP-012" this gives 7 and 12, so max is 12. Suffixes that do not parse, including
        // ones too large for int, count as 0. No matches yield 0.
        var max = numbers.Select(n => int.TryParse(n[prefix.Length..].TrimStart('-'), out var v) ? v : 0).DefaultIfEmpty(0).Max();
        // The value is padded to at least three digits. With max 12 the result is "EMP-013"; with
        // no rows it is "EMP-001"; 999 becomes "EMP-1000".
        return $"{prefix}-{max + 1:000}";
    }

    /// <summary>
    /// True when the employee has at least one attendance row or leave request.
    /// </summary>
    public static bool HasHistory(DbSession s, long id) =>
        s.Scalar<long>("SELECT (SELECT COUNT(*) FROM AttendanceRecords WHERE EmployeeId = @id) + (SELECT COUNT(*) FROM LeaveRequests WHERE EmployeeId = @id)", new { id }) > 0;
}
