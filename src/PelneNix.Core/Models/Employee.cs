namespace PelneNix.Core;

public sealed class Employee
{
    public long Id { get; set; }
    public string EmployeeNumber { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string PreferredName { get; set; } = "";
    public DateTime? DateOfBirth { get; set; }
    public string Email { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Address { get; set; } = "";
    public string Suburb { get; set; } = "";
    public string State { get; set; } = "";
    public string Postcode { get; set; } = "";
    public string Position { get; set; } = "";
    public long? DepartmentId { get; set; }
    public string EmploymentType { get; set; } = "";
    public DateTime StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public long? SupervisorEmployeeId { get; set; }
    public decimal? DefaultHourlyRate { get; set; }
    /// <summary>
    /// 456 minutes is 7 hours 36 minutes; Validators.Employee accepts 0 to 1440.
    /// </summary>
    public int StandardDayMinutes { get; set; } = 456;
    /// <summary>
    /// Must be one of EmployeeStatuses.All to validate; "Employment Ended" also requires an
    /// EndDate.
    /// </summary>
    public string Status { get; set; } = "Active";
    public string PhotoPath { get; set; } = "";
    public string EmergencyContactName { get; set; } = "";
    public string EmergencyContactPhone { get; set; } = "";
    public string Notes { get; set; } = "";
    /// <summary>
    /// Only a hash is kept. An empty string means no PIN is set, which is what HasKioskPin tests.
    /// </summary>
    public string KioskPinHash { get; set; } = "";
    public int KioskFailedAttempts { get; set; }
    /// <summary>
    /// Named as UTC, so compare it with UTC time and not local time.
    /// </summary>
    public DateTime? KioskLockoutUntilUtc { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public bool IsArchived { get; set; }

    /// <summary>
    /// Display names for DepartmentId and SupervisorEmployeeId.
    /// </summary>
    public string DepartmentName { get; set; } = "";
    public string SupervisorName { get; set; } = "";

    /// <summary>
    /// Trim drops the joining space when either name is blank.
    /// </summary>
    public string FullName => $"{FirstName} {LastName}".Trim();

    /// <summary>The name the employee goes by: the preferred name when one is given.</summary>
    public string DisplayName => $"{(string.IsNullOrWhiteSpace(PreferredName) ? FirstName : PreferredName)} {LastName}".Trim();

    public bool HasKioskPin => !string.IsNullOrEmpty(KioskPinHash);

    /// <summary>
    /// Uses FullName, not DisplayName, so the preferred name never shows through ToString.
    /// </summary>
    public override string ToString() => FullName;
}
