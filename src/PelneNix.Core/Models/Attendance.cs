/*
 * Plain data holders for a day's attendance: an AttendanceRecord owns its BreakRecord rows, which
 * point back through AttendanceId, and AttendanceCorrection rows point at a record and, for
 * breaks, at one break. Each clock and break time sits beside an Original copy, so the current
 * value can differ from the first one captured. No member here checks or changes values; IsOpen
 * and IsManual are read from ClockOut and Source.
 */
namespace PelneNix.Core;

public sealed class AttendanceRecord
{
    public long Id { get; set; }
    public long EmployeeId { get; set; }
    public DateTime BusinessDate { get; set; }
    public DateTime ClockIn { get; set; }
    public DateTime? ClockOut { get; set; }
    /// <summary>
    /// The Original pair is separate from ClockIn and ClockOut, and nothing in this class keeps the
    /// two pairs in step.
    /// </summary>
    public DateTime OriginalClockIn { get; set; }
    public DateTime? OriginalClockOut { get; set; }
    public string Status { get; set; } = "Open";
    public string Source { get; set; } = "Time Clock";
    public string ManualReason { get; set; } = "";
    public string Notes { get; set; } = "";
    public long? CreatedByUserId { get; set; }
    public int CorrectionCount { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }

    /// <summary>
    /// Name and number fields carry display text alongside the ids and default to empty rather than
    /// null.
    /// </summary>
    public string CreatedByName { get; set; } = "";
    public string EmployeeName { get; set; } = "";
    public string EmployeeNumber { get; set; } = "";

    public List<BreakRecord> Breaks { get; set; } = new();

    /// <summary>
    /// A record counts as open only while ClockOut is null; any value there closes it, even one
    /// equal to ClockIn.
    /// </summary>
    public bool IsOpen => ClockOut is null;
    /// <summary>
    /// Exact, case-sensitive comparison, so the default Source of Time Clock makes a new record
    /// non-manual.
    /// </summary>
    public bool IsManual => Source == "Manual Entry";
}

public sealed class BreakRecord
{
    public long Id { get; set; }
    public long AttendanceId { get; set; }
    public string BreakType { get; set; } = "Meal break";
    public DateTime StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    /// <summary>
    /// Same pattern as the record: the Original times sit beside the editable ones.
    /// </summary>
    public DateTime OriginalStartTime { get; set; }
    public DateTime? OriginalEndTime { get; set; }
    public bool IsPaid { get; set; }
    public string Notes { get; set; } = "";
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// One change made to a record. The row holds what it was before,
/// so nothing is lost and anything can be put back.
/// </summary>
public sealed class AttendanceCorrection
{
    public long Id { get; set; }
    public long AttendanceId { get; set; }

    /// <summary>Set for a break correction; null for a correction of the day itself.</summary>
    public long? BreakId { get; set; }

    /// <summary>
    /// ClockIn, ClockOut, BreakStart or BreakEnd.
    /// </summary>
    public string FieldName { get; set; } = "";

    public DateTime? OriginalValue { get; set; }
    public DateTime? CorrectedValue { get; set; }
    public DateTime? CorrectedEnd { get; set; }
    public bool BreakPaid { get; set; }
    public string Reason { get; set; } = "";

    public long? RequestedByUserId { get; set; }
    public DateTime RequestedAt { get; set; }
    public long? CorrectedByUserId { get; set; }
    public DateTime? CorrectedAt { get; set; }

    /// <summary>Requested, Approved or Rejected.</summary>
    public string Status { get; set; } = "Approved";
    public string RequestedByName { get; set; } = "";
    public string CorrectedByName { get; set; } = "";
    public string ReviewNote { get; set; } = "";

    /// <summary>
    /// Employee and day are carried on the correction alongside AttendanceId, so a row can be
    /// listed without loading the record.
    /// </summary>
    public long EmployeeId { get; set; }
    public DateTime BusinessDate { get; set; }
    public string EmployeeName { get; set; } = "";
}
