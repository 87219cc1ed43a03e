namespace PelneNix.Reporting;

/// <summary>
/// One report: what it is called, what it shows, and which filters it uses.
/// A filter the report does not use is switched off and greyed — the report
/// cannot be asked a question it has no column for.
/// </summary>
public sealed record ReportDefinition(
    ReportKind Kind,
    string Title,
    string Description,
    string Group,
    bool NeedsEmployee,
    bool UsesEmployee,
    bool UsesDepartment,
    bool UsesDateRange,
    bool UsesLeaveType,
    IReadOnlyList<string> Statuses,
    bool Landscape);

/// <summary>The filter a report runs with. Any part of it may be absent.</summary>
public sealed class ReportFilter
{
    /// <summary>
    /// Null means this part of the filter is absent.
    /// </summary>
    public long? EmployeeId { get; set; }

    public long? DepartmentId { get; set; }

    public long? LeaveTypeId { get; set; }

    public string? Status { get; set; }

    /// <summary>
    /// From and To are independent: either may be set without the other, leaving that end of the
    /// range open.
    /// </summary>
    public DateTime? From { get; set; }

    public DateTime? To { get; set; }
}
