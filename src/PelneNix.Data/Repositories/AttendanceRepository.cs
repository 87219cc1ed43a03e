/*
 * Reads and writes attendance records, their breaks and correction requests through a DbSession
 * using parameterised SQL. Every record query starts from the shared Select projection, which
 * joins the employee and counts approved corrections. List queries then pass through WithBreaks,
 * which fetches all breaks for the returned records in one query. Single-record lookups call
 * Breaks per record instead. Overlapping returns records without breaks. Clock-out, break-end and
 * correction writes keep the first recorded time in the Original columns while the live columns
 * change.
 */
using Dapper;
using PelneNix.Core;

namespace PelneNix.Data.Repositories;

public static class AttendanceRepository
{
    /// <summary>
    /// Builds EmployeeName with SQLite's || concatenation. CorrectionCount counts only corrections
    /// whose Status is 'Approved', so pending or rejected requests leave it at 0.
    /// </summary>
    private const string Select = """
        SELECT a.*, e.FirstName || ' ' || e.LastName AS EmployeeName, e.EmployeeNumber,
               (SELECT COUNT(*) FROM AttendanceCorrections c WHERE c.AttendanceId = a.Id AND c.Status = 'Approved') AS CorrectionCount
        FROM AttendanceRecords a JOIN Employees e ON e.Id = a.EmployeeId
        """;

    /// <summary>
    /// Adds the parent record's employee and business date to each correction, which lets
    /// Corrections filter by date range and employee without a second query.
    /// </summary>
    private const string CorrectionSelect = """
        SELECT c.*, a.EmployeeId, a.BusinessDate, e.FirstName || ' ' || e.LastName AS EmployeeName
        FROM AttendanceCorrections c JOIN AttendanceRecords a ON a.Id = c.AttendanceId JOIN Employees e ON e.Id = a.EmployeeId
        """;

    public static AttendanceRecord? Get(DbSession s, long id)
    {
        var r = s.Single<AttendanceRecord>(Select + " WHERE a.Id = @id", new { id });
        if (r is not null) r.Breaks = Breaks(s, r.Id);
        return r;
    }

    public static AttendanceRecord? Open(DbSession s, long employeeId)
    {
        var r = s.Single<AttendanceRecord>(Select + " WHERE a.EmployeeId = @employeeId AND a.Status = 'Open'", new { employeeId });
        if (r is not null) r.Breaks = Breaks(s, r.Id);
        return r;
    }

    /// <summary>
    /// Both bounds are cut to midnight with .Date and compared inclusively on BusinessDate, so a
    /// range of 3 to 5 March at any times covers three business days.
    /// </summary>
    public static List<AttendanceRecord> ForEmployee(DbSession s, long employeeId, DateTime from, DateTime to) =>
        WithBreaks(s, s.Query<AttendanceRecord>(Select +
            " WHERE a.EmployeeId = @employeeId AND a.BusinessDate >= @from AND a.BusinessDate <= @to ORDER BY a.ClockIn",
            new { employeeId, from = from.Date, to = to.Date }).ToList());

    public static List<AttendanceRecord> ForRange(DbSession s, DateTime from, DateTime to, long? employeeId = null, long? departmentId = null) =>
        WithBreaks(s, s.Query<AttendanceRecord>(Select + """
             WHERE a.BusinessDate >= @from AND a.BusinessDate <= @to
               AND (@employeeId IS NULL OR a.EmployeeId = @employeeId)
               AND (@departmentId IS NULL OR e.DepartmentId = @departmentId)
             ORDER BY a.BusinessDate, e.LastName, e.FirstName, a.ClockIn
            """, new { from = from.Date, to = to.Date, employeeId, departmentId }).ToList());

    /// <summary>Records without a clock-out that are flagged as missing one, or that started before <paramref name="openBefore"/>.</summary>
    public static List<AttendanceRecord> WithoutClockOut(DbSession s, DateTime? openBefore = null) => WithBreaks(s,
        s.Query<AttendanceRecord>(Select + """
             WHERE a.ClockOut IS NULL AND (a.Status = 'Missing Clock-Out' OR (@openBefore IS NOT NULL AND a.ClockIn < @openBefore))
             ORDER BY a.ClockIn
            """, new { openBefore }).ToList());

    /// <summary>Flags every still-Open record older than <paramref name="cutoff"/> as a missing clock-out.</summary>
    public static int FlagMissingClockOuts(DbSession s, DateTime cutoff, DateTime now) =>
        s.Execute("""
            UPDATE AttendanceRecords SET Status = 'Missing Clock-Out', UpdatedAt = @now
            WHERE Status = 'Open' AND ClockOut IS NULL AND ClockIn < @cutoff
            """, new { cutoff, now });

    /// <summary>
    /// Uses half-open interval overlap, so a shift that ends exactly when the given start begins
    /// does not count. A record with no clock-out is treated as ending at its clock-in. For
    /// example, a record with clock-in 09:00 and no clock-out matches a 08:00–10:00 window.
    /// excludeId drops the record being edited from its own check.
    /// </summary>
    public static List<AttendanceRecord> Overlapping(DbSession s, long employeeId, DateTime start, DateTime end, long excludeId) =>
        s.Query<AttendanceRecord>(Select + """
             WHERE a.EmployeeId = @employeeId AND a.Id <> @excludeId
              AND a.ClockIn < @end AND COALESCE(a.ClockOut, a.ClockIn) > @start
            """, new { employeeId, start, end, excludeId }).ToList();

    private static List<AttendanceRecord> WithBreaks(DbSession s, List<AttendanceRecord> list)
    {
        if (list.Count == 0) return list;
        var ids = list.Select(a => a.Id).ToArray();
        var breaks = s.Query<BreakRecord>("SELECT * FROM BreakRecords WHERE AttendanceId IN @ids ORDER BY StartTime", new { ids })
            .ToLookup(b => b.AttendanceId);
        foreach (var a in list) a.Breaks = [.. breaks[a.Id]];
        return list;
    }

    public static List<BreakRecord> Breaks(DbSession s, long attendanceId) =>
        s.Query<BreakRecord>("SELECT * FROM BreakRecords WHERE AttendanceId = @attendanceId ORDER BY StartTime",
            new { attendanceId }).ToList();

    public static long Insert(DbSession s, AttendanceRecord a) => s.Insert("""
        INSERT INTO AttendanceRecords(EmployeeId, BusinessDate, ClockIn, ClockOut, OriginalClockIn, OriginalClockOut, Status, Source, ManualReason, Notes,
            CreatedByUserId, CreatedByName, CreatedAt, UpdatedAt)
        VALUES (@EmployeeId, @BusinessDate, @ClockIn, @ClockOut, @OriginalClockIn, @OriginalClockOut, @Status, @Source, @ManualReason, @Notes,
            @CreatedByUserId, @CreatedByName, @CreatedAt, @UpdatedAt)
        """, a);

    /// <summary>
    /// COALESCE keeps the first clock-out ever written in OriginalClockOut, so a later call only
    /// moves ClockOut. Status becomes 'Complete' whatever it was before.
    /// </summary>
    public static void SetClockOut(DbSession s, long id, DateTime clockOut, DateTime now) =>
        s.Execute("""
            UPDATE AttendanceRecords SET ClockOut = @clockOut, OriginalClockOut = COALESCE(OriginalClockOut, @clockOut), Status = 'Complete', UpdatedAt = @now
            WHERE Id = @id
            """, new { id, clockOut, now });

    public static void ApplyCorrection(DbSession s, long id, string field, DateTime value, DateTime now)
    {
        // Only the two mapped column names can reach the interpolated SQL. Any other label throws
        // before the database is touched.
        var column = field switch { "Clock In" => "ClockIn", "Clock Out" => "ClockOut",
            _ => throw new ArgumentException("Unknown field.") };
        // Corrected values replace the live columns; OriginalClockIn/Out keep what was recorded.
        s.Execute($"UPDATE AttendanceRecords SET {column} = @value, Status = CASE WHEN @column = 'ClockOut' OR ClockOut IS NOT NULL THEN 'Complete' ELSE Status END, UpdatedAt = @now WHERE Id = @id",
            new { id, value, now, column });
    }

    public static void ApplyBreakCorrection(DbSession s, long breakId, string field, DateTime value)
    {
        // Like ApplyCorrection, this maps a display label to one of two fixed columns, so only
        // those names are interpolated. The Original break columns are not changed here.
        var column = field switch { "Break Start" => "StartTime", "Break End" => "EndTime",
            _ => throw new ArgumentException("Unknown field.") };
        s.Execute($"UPDATE BreakRecords SET {column} = @value WHERE Id = @breakId", new { breakId, value });
    }

    public static void SetNotes(DbSession s, long id, string notes, DateTime now) =>
        s.Execute("UPDATE AttendanceRecords SET Notes = @notes, UpdatedAt = @now WHERE Id = @id", new { id, notes, now });

    public static long InsertBreak(DbSession s, BreakRecord b) => s.Insert("""
        INSERT INTO BreakRecords(AttendanceId, StartTime, EndTime, OriginalStartTime, OriginalEndTime, BreakType, IsPaid, Notes, CreatedAt)
        VALUES (@AttendanceId, @StartTime, @EndTime, @OriginalStartTime, @OriginalEndTime, @BreakType, @IsPaid, @Notes, @CreatedAt)
        """, b);

    /// <summary>
    /// As with SetClockOut, OriginalEndTime keeps the first end time written. Repeated calls change
    /// only EndTime.
    /// </summary>
    public static void EndBreak(DbSession s, long breakId, DateTime end) =>
        s.Execute("UPDATE BreakRecords SET EndTime = @end, OriginalEndTime = COALESCE(OriginalEndTime, @end) WHERE Id = @breakId", new { breakId, end });

    public static BreakRecord? GetBreak(DbSession s, long id) =>
        s.Single<BreakRecord>("SELECT * FROM BreakRecords WHERE Id = @id", new { id });

    public static long InsertCorrection(DbSession s, AttendanceCorrection c) => s.Insert("""
        INSERT INTO AttendanceCorrections(AttendanceId, BreakId, FieldName, OriginalValue, CorrectedValue, CorrectedEnd, BreakPaid, Reason, Status, RequestedByUserId, RequestedByName,
            RequestedAt, CorrectedByUserId, CorrectedByName, CorrectedAt, ReviewNote)
        VALUES (@AttendanceId, @BreakId, @FieldName, @OriginalValue, @CorrectedValue, @CorrectedEnd, @BreakPaid, @Reason, @Status, @RequestedByUserId, @RequestedByName,
            @RequestedAt, @CorrectedByUserId, @CorrectedByName, @CorrectedAt, @ReviewNote)
        """, c);

    public static AttendanceCorrection? GetCorrection(DbSession s, long id) =>
        s.Single<AttendanceCorrection>(CorrectionSelect + " WHERE c.Id = @id", new { id });

    /// <summary>
    /// A null originalValue leaves the stored OriginalValue in place, so a review can record
    /// decision fields without overwriting it.
    /// </summary>
    public static void ReviewCorrection(DbSession s, long id, string status, long? userId, string? userName, DateTime at, string note, DateTime? originalValue) =>
        s.Execute("""
            UPDATE AttendanceCorrections SET Status = @status, CorrectedByUserId = @userId, CorrectedByName = @userName, CorrectedAt = @at, ReviewNote = @note,
                OriginalValue = COALESCE(@originalValue, OriginalValue)
            WHERE Id = @id
            """, new { id, status, userId, userName, at, note, originalValue });

    /// <summary>
    /// Each null filter turns its clause into a match-all. Results are newest request first, and Id
    /// DESC breaks ties between requests with the same timestamp.
    /// </summary>
    public static List<AttendanceCorrection> Corrections(DbSession s, long? attendanceId = null, string? status = null,
        DateTime? from = null, DateTime? to = null, long? employeeId = null) => s.Query<AttendanceCorrection>(CorrectionSelect + """
         WHERE (@attendanceId IS NULL OR c.AttendanceId = @attendanceId)
           AND (@status IS NULL OR c.Status = @status)
           AND (@from IS NULL OR a.BusinessDate >= @from)
           AND (@to IS NULL OR a.BusinessDate <= @to)
           AND (@employeeId IS NULL OR a.EmployeeId = @employeeId)
         ORDER BY c.RequestedAt DESC, c.Id DESC
        """, new { attendanceId, status, from = from?.Date, to = to?.Date, employeeId }).ToList();

    public static int PendingCorrections(DbSession s) =>
        (int)s.Scalar<long>("SELECT COUNT(*) FROM AttendanceCorrections WHERE Status = 'Pending'", null);
}
