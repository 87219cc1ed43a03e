/*
 * Leave types, leave requests, balance ledger entries and request status history, as plain data. A
 * LeaveRequest refers to a LeaveType by LeaveTypeId and carries the type's name and colour
 * alongside. Ledger entries hold signed minute changes per employee and type, with RunningBalance
 * filled only when a balance is viewed. LeaveType derives its accrual rule and employment list
 * from stored fields, and LeaveRequest derives its day count, date test and date text from
 * StartDate and EndDate.
 */
namespace PelneNix.Core;

public sealed class LeaveType
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string ShortName { get; set; } = "";
    public string Colour { get; set; } = "#087CF0";
    public bool IsActive { get; set; } = true;
    public bool IsBalanceTracked { get; set; }
    public bool AttachmentAllowed { get; set; } = true;
    public bool AllowNegativeBalance { get; set; }
    /// <summary>
    /// Null, zero or negative means no accrual rule; HasAccrualRule also needs IsBalanceTracked, so
    /// a rate of 0.05 on an untracked type still reads as no rule.
    /// </summary>
    public decimal? AccrualPerHourWorked { get; set; }
    /// <summary>
    /// Comma-separated; AccrualTypes splits it, trimming and dropping blanks, so " Full-time,
    /// ,Part-time " gives two entries and an empty string gives none.
    /// </summary>
    public string AccrualEmploymentTypes { get; set; } = "";
    public string Notes { get; set; } = "";
    public int DisplayOrder { get; set; } = 100;
    public DateTime CreatedAt { get; set; }

    /// <summary>True when worked hours generate leave for this type.</summary>
    public bool HasAccrualRule =>
        IsBalanceTracked && AccrualPerHourWorked is > 0;

    /// <summary>
    /// Employment classifications this type applies to, read from the comma-separated list.
    /// </summary>
    public IReadOnlyList<string> AccrualTypes =>
        AccrualEmploymentTypes.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    public override string ToString() => Name;
}

public sealed class LeaveRequest
{
    public long Id { get; set; }
    public long EmployeeId { get; set; }
    public long LeaveTypeId { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public bool IsPartialDay { get; set; }
    public TimeSpan? StartTime { get; set; }
    public TimeSpan? EndTime { get; set; }
    public int RequestedMinutes { get; set; }
    public string Status { get; set; } = "Pending";
    public string Reason { get; set; } = "";
    public string AttachmentPath { get; set; } = "";
    public string AttachmentName { get; set; } = "";
    public DateTime? SubmittedAt { get; set; }
    public long? ReviewedByUserId { get; set; }
    public DateTime? ReviewedAt { get; set; }
    public string ReviewedByName { get; set; } = "";
    public string ReviewNote { get; set; } = "";
    public string CreatedByName { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }

    public string EmployeeName { get; set; } = "";
    public string EmployeeNumber { get; set; } = "";
    public string DepartmentName { get; set; } = "";
    public string LeaveTypeName { get; set; } = "";
    public string LeaveTypeColour { get; set; } = "#087CF0";

    /// <summary>
    /// Counts whole dates with both ends included and times ignored: 3 March to 5 March gives 3, a
    /// single day gives 1 even when partial, and an EndDate one day before StartDate gives 0.
    /// </summary>
    public int Days => (int)((EndDate.Date - StartDate.Date).TotalDays) + 1;

    /// <summary>
    /// Inclusive at both ends and compared by date only, so any time on the end date still counts
    /// as covered.
    /// </summary>
    public bool Covers(DateTime date) => date.Date >= StartDate.Date && date.Date <= EndDate.Date;

    /// <summary>
    /// One date when start and end fall on the same day, otherwise the two dates joined by an en
    /// dash.
    /// </summary>
    public string DateText =>
        StartDate.Date == EndDate.Date
            ? Formats.Date(StartDate)
            : $"{Formats.Date(StartDate)} – {Formats.Date(EndDate)}";
}

public sealed class LeaveLedgerEntry
{
    public long Id { get; set; }
    public long EmployeeId { get; set; }
    public long LeaveTypeId { get; set; }

    /// <summary>
    /// Accrual, Leave Taken, Adjustment, Opening Balance, Payout or Reversal.
    /// </summary>
    public string TransactionType { get; set; } = "Adjustment";

    public DateTime TransactionDate { get; set; }

    /// <summary>Change in the balance, in minutes. Can be negative.</summary>
    public int Minutes { get; set; }

    public string ReferenceType { get; set; } = "";
    public long? ReferenceId { get; set; }
    public string Reason { get; set; } = "";
    public long? CreatedByUserId { get; set; }
    public DateTime CreatedAt { get; set; }

    public string CreatedByName { get; set; } = "";
    public string LeaveTypeName { get; set; } = "";

    /// <summary>Balance after this entry. Not stored, computed when viewing a balance.</summary>
    public int RunningBalance { get; set; }
}

/// <summary>
/// Each row records one status change of a request, from FromStatus to ToStatus, with who made it
/// and when.
/// </summary>
public sealed class LeaveRequestHistory
{
    public long Id { get; set; }
    public long LeaveRequestId { get; set; }
    public string FromStatus { get; set; } = "";
    public string ToStatus { get; set; } = "";
    public string Note { get; set; } = "";
    public long? UserId { get; set; }
    public string UserName { get; set; } = "";
    public DateTime OccurredAt { get; set; }
}
