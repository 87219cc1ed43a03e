namespace PelneNix.Core;

public sealed class Department
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public bool IsActive { get; set; } = true;

    /// <summary>Active employees assigned to it. Filled by the repository query.</summary>
    public int EmployeeCount { get; set; }

    /// <summary>
    /// Returns Name, so lists and combo boxes show the department name.
    /// </summary>
    public override string ToString() => Name;
}
