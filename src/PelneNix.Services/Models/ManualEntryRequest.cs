namespace PelneNix.Services;

/// <summary>
/// Represents a manual time entry request from UI to service layer.
/// Supports an optional break period.
/// </summary>
public sealed record ManualEntryRequest(
    long EmployeeId,
    DateTime Date,
    DateTime ClockIn,
    DateTime ClockOut,
    string Reason,
    string Notes = "",
    DateTime? BreakStart = null,
    DateTime? BreakEnd = null,
    bool BreakPaid = false
);
