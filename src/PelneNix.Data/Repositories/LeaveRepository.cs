/*
 * Handles leave data: leave types, leave requests with employee, department and type display
 * columns, request status history, and a ledger of signed minute entries. Balances are never
 * stored. Ledger sums the entries in memory to give a running balance per type. Balance and
 * Balances sum them in SQL for one pair or for every active employee against every balance-tracked
 * type. LeaveFilter drives List, and BalanceRow carries one employee and type balance.
 */
using Dapper;
using PelneNix.Core;

namespace PelneNix.Data.Repositories;

/// <summary>
/// Every member defaults to null, which means no restriction on that field.
/// </summary>
public sealed record LeaveFilter(
    long? EmployeeId = null, long? LeaveTypeId = null, string? Status = null,
    DateTime? From = null, DateTime? To = null, long? DepartmentId = null, string? Text = null);

/// <summary>
/// One employee and leave-type pair with its ledger total in Minutes; a pair with no ledger entries
/// has a total of 0.
/// </summary>
public sealed class BalanceRow
{
    public long EmployeeId { get; set; }
    public string EmployeeNumber { get; set; } = "";
    public string EmployeeName { get; set; } = "";
    public long LeaveTypeId { get; set; }
    public string LeaveTypeName { get; set; } = "";
    public int Minutes { get; set; }
}

public static class LeaveRepository
{
    /// <summary>
    /// Inner JOINs drop requests whose employee or leave type row is missing. A missing department
    /// only yields an empty DepartmentName.
    /// </summary>
    private const string Select = @"SELECT r.*, e.FirstName || ' ' || e.LastName AS EmployeeName, e.EmployeeNumber, COALESCE(d.Name, '') AS DepartmentName,
       t.Name AS LeaveTypeName, t.Colour AS LeaveTypeColour
FROM LeaveRequests r
JOIN Employees e ON e.Id = r.EmployeeId
LEFT JOIN Departments d ON d.Id = e.DepartmentId
JOIN LeaveTypes t ON t.Id = r.LeaveTypeId";

    /// <summary>
    /// Inactive types are included unless activeOnly is set. Ordering is by DisplayOrder, with ties
    /// broken by name.
    /// </summary>
    public static List<LeaveType> Types(DbSession s, bool activeOnly = false) => s.Query<LeaveType>(
        "SELECT * FROM LeaveTypes" + (activeOnly ? " WHERE IsActive = 1" : "") + " ORDER BY DisplayOrder, Name").ToList();

    public static LeaveType? Type(DbSession s, long id) => s.Single<LeaveType>("SELECT * FROM LeaveTypes WHERE Id = @id", new { id });

    /// <summary>
    /// The name is trimmed and compared case-insensitively. A null name throws at Trim.
    /// </summary>
    public static LeaveType? TypeByName(DbSession s, string name) =>
        s.Single<LeaveType>("SELECT * FROM LeaveTypes WHERE Name = @name COLLATE NOCASE", new { name = name.Trim() });

    public static long InsertType(DbSession s, LeaveType t) => s.Insert(
        @"INSERT INTO LeaveTypes(Name, ShortName, Colour, IsActive, IsBalanceTracked, AttachmentAllowed, AllowNegativeBalance, AccrualPerHourWorked,
    AccrualEmploymentTypes, Notes, DisplayOrder, CreatedAt)
VALUES (@Name, @ShortName, @Colour, @IsActive, @IsBalanceTracked, @AttachmentAllowed, @AllowNegativeBalance, @AccrualPerHourWorked,
    @AccrualEmploymentTypes, @Notes, @DisplayOrder, @CreatedAt)", t);

    public static void UpdateType(DbSession s, LeaveType t) => s.Execute(
        @"UPDATE LeaveTypes SET Name = @Name, ShortName = @ShortName, Colour = @Colour, IsActive = @IsActive, IsBalanceTracked = @IsBalanceTracked,
    AttachmentAllowed = @AttachmentAllowed, AllowNegativeBalance = @AllowNegativeBalance, AccrualPerHourWorked = @AccrualPerHourWorked,
    AccrualEmploymentTypes = @AccrualEmploymentTypes, Notes = @Notes, DisplayOrder = @DisplayOrder
WHERE Id = @Id", t);

    public static LeaveRequest? Get(DbSession s, long id) => s.Single<LeaveRequest>(Select + " WHERE r.Id = @id", new { id });

    public static List<LeaveRequest> List(DbSession s, LeaveFilter f)
    {
        // Clauses are ANDed together in the same way as the employee list.
        var where = new List<string>();
        if (f.EmployeeId.HasValue) where.Add("r.EmployeeId = @EmployeeId");
        if (f.LeaveTypeId.HasValue) where.Add("r.LeaveTypeId = @LeaveTypeId");
        if (!string.IsNullOrWhiteSpace(f.Status)) where.Add("r.Status = @Status");
        // From and To select requests that overlap the range, with both ends inclusive. With From
        // on the 10th and To on the 12th, a request from the 8th to the 10th is included.
        if (f.From.HasValue) where.Add("r.EndDate >= @From");
        if (f.To.HasValue) where.Add("r.StartDate <= @To");
        if (f.DepartmentId.HasValue) where.Add("e.DepartmentId = @DepartmentId");
        // Text is matched against employee names, the leave type name and the reason.
        if (!string.IsNullOrWhiteSpace(f.Text))
            where.Add("(e.FirstName LIKE @Like OR e.LastName LIKE @Like OR (e.FirstName || ' ' || e.LastName) LIKE @Like "
                      + "OR t.Name LIKE @Like OR r.Reason LIKE @Like)");
        // Newest start date comes first, and Id breaks ties so the order is stable.
        var sql = Select + (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : "") + " ORDER BY r.StartDate DESC, r.Id DESC";
        // Bounds are passed as dates without a time part. A null Text gives an unused "%%"
        // pattern.
        return s.Query<LeaveRequest>(sql, new
        {
            f.EmployeeId,
            f.LeaveTypeId,
            f.Status,
            From = f.From?.Date,
            To = f.To?.Date,
            f.DepartmentId,
            Like = "%" + f.Text?.Trim() + "%"
        }).ToList();
    }

    /// <summary>
    /// Only Pending and Approved requests count. Bounds are inclusive, so a request ending on the
    /// 3rd overlaps a new one starting on the 3rd. excludeId keeps a request being edited from
    /// matching itself.
    /// </summary>
    public static List<LeaveRequest> Overlapping(DbSession s, long employeeId, DateTime start, DateTime end, long excludeId) =>
        s.Query<LeaveRequest>(Select + @" WHERE r.EmployeeId = @employeeId AND r.Id <> @excludeId AND r.Status IN ('Pending', 'Approved')
   AND r.StartDate <= @end AND r.EndDate >= @start",
            new { employeeId, start = start.Date, end = end.Date, excludeId }).ToList();

    /// <summary>
    /// Reviewer fields are not part of the insert; they are written later by Update.
    /// </summary>
    public static long Insert(DbSession s, LeaveRequest r) => s.Insert(
        @"INSERT INTO LeaveRequests(EmployeeId, LeaveTypeId, StartDate, EndDate, IsPartialDay, StartTime, EndTime, RequestedMinutes, Status, Reason,
    AttachmentPath, AttachmentName, SubmittedAt, CreatedByName, CreatedAt, UpdatedAt)
VALUES (@EmployeeId, @LeaveTypeId, @StartDate, @EndDate, @IsPartialDay, @StartTime, @EndTime, @RequestedMinutes, @Status, @Reason,
    @AttachmentPath, @AttachmentName, @SubmittedAt, @CreatedByName, @CreatedAt, @UpdatedAt)", r);

    /// <summary>
    /// Every editable column is rewritten from the object, including the reviewer fields. CreatedAt
    /// and CreatedByName are left as inserted.
    /// </summary>
    public static void Update(DbSession s, LeaveRequest r) => s.Execute(
        @"UPDATE LeaveRequests SET EmployeeId = @EmployeeId, LeaveTypeId = @LeaveTypeId, StartDate = @StartDate, EndDate = @EndDate, IsPartialDay = @IsPartialDay,
    StartTime = @StartTime, EndTime = @EndTime, RequestedMinutes = @RequestedMinutes, Status = @Status, Reason = @Reason,
    AttachmentPath = @AttachmentPath, AttachmentName = @AttachmentName, SubmittedAt = @SubmittedAt, ReviewedByUserId = @ReviewedByUserId,
    ReviewedByName = @ReviewedByName, ReviewedAt = @ReviewedAt, ReviewNote = @ReviewNote, UpdatedAt = @UpdatedAt
WHERE Id = @Id", r);

    /// <summary>
    /// History rows are only appended here. History reads them back ordered by time, then Id.
    /// </summary>
    public static void AddHistory(DbSession s, LeaveRequestHistory h) => s.Execute(
        @"INSERT INTO LeaveRequestHistory(LeaveRequestId, FromStatus, ToStatus, Note, UserId, UserName, OccurredAt)
VALUES (@LeaveRequestId, @FromStatus, @ToStatus, @Note, @UserId, @UserName, @OccurredAt)", h);

    public static List<LeaveRequestHistory> History(DbSession s, long requestId) =>
        s.Query<LeaveRequestHistory>("SELECT * FROM LeaveRequestHistory WHERE LeaveRequestId = @requestId ORDER BY OccurredAt, Id", new { requestId }).ToList();

    /// <summary>
    /// Requests of archived employees are excluded. The COUNT result is narrowed to int.
    /// </summary>
    public static int PendingCount(DbSession s) => (int)s.Scalar<long>(
        "SELECT COUNT(*) FROM LeaveRequests r JOIN Employees e ON e.Id = r.EmployeeId WHERE r.Status = 'Pending' AND e.IsArchived = 0");

    // ---- ledger ----
    public static long InsertLedger(DbSession s, LeaveLedgerEntry e) => s.Insert(
        @"INSERT INTO LeaveLedgerEntries(EmployeeId, LeaveTypeId, TransactionDate, TransactionType, Minutes, ReferenceType, ReferenceId, Reason,
    CreatedByUserId, CreatedByName, CreatedAt)
VALUES (@EmployeeId, @LeaveTypeId, @TransactionDate, @TransactionType, @Minutes, @ReferenceType, @ReferenceId, @Reason,
    @CreatedByUserId, @CreatedByName, @CreatedAt)", e);

    public static List<LeaveLedgerEntry> Ledger(DbSession s, long employeeId, long? leaveTypeId = null)
    {
        // Sorting by type, then date, then Id puts each type's entries in the order the running
        // total needs. LeaveTypeName is joined only in this read.
        var rows = s.Query<LeaveLedgerEntry>(
            @"SELECT l.*, t.Name AS LeaveTypeName FROM LeaveLedgerEntries l JOIN LeaveTypes t ON t.Id = l.LeaveTypeId
WHERE l.EmployeeId = @employeeId AND (@leaveTypeId IS NULL OR l.LeaveTypeId = @leaveTypeId)
ORDER BY l.LeaveTypeId, l.TransactionDate, l.Id", new { employeeId, leaveTypeId }).ToList();
        // running balance per leave type, in chronological order
        foreach (var grp in rows.GroupBy(l => l.LeaveTypeId))
        {
            // The total restarts at 0 for each leave type.
            var running = 0;
            foreach (var l in grp)
            {
                // Entries of +480, -240 and +120 give running balances of 480, 240 and 360.
                running += l.Minutes;
                l.RunningBalance = running;
            }
        }
        return rows;
    }

    /// <summary>
    /// With no entries for the pair, COALESCE gives 0. The sum is narrowed to int.
    /// </summary>
    public static int Balance(DbSession s, long employeeId, long leaveTypeId) => (int)s.Scalar<long>(
        "SELECT COALESCE(SUM(Minutes), 0) FROM LeaveLedgerEntries WHERE EmployeeId = @employeeId AND LeaveTypeId = @leaveTypeId",
        new { employeeId, leaveTypeId });

    /// <summary>Ledger entries linked to one reference record.</summary>
    public static List<LeaveLedgerEntry> ByReference(DbSession s, string referenceType, long referenceId) =>
        s.Query<LeaveLedgerEntry>("SELECT * FROM LeaveLedgerEntries WHERE ReferenceType = @referenceType AND ReferenceId = @referenceId ORDER BY Id",
            new { referenceType, referenceId }).ToList();

    /// <summary>Current balances: every active employee × every balance-tracked leave type.</summary>
    public static List<BalanceRow> Balances(DbSession s, long? employeeId = null) => s.Query<BalanceRow>(
        @"SELECT e.Id AS EmployeeId, e.EmployeeNumber, e.FirstName || ' ' || e.LastName AS EmployeeName, t.Id AS LeaveTypeId, t.Name AS LeaveTypeName,
       COALESCE((SELECT SUM(l.Minutes) FROM LeaveLedgerEntries l WHERE l.EmployeeId = e.Id AND l.LeaveTypeId = t.Id), 0) AS Minutes
FROM Employees e CROSS JOIN LeaveTypes t
WHERE e.IsArchived = 0 AND t.IsBalanceTracked = 1 AND (@employeeId IS NULL OR e.Id = @employeeId)
ORDER BY e.LastName, e.FirstName, t.DisplayOrder", new { employeeId }).ToList();
}
