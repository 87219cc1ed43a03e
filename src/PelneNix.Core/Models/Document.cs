namespace PelneNix.Core;

public sealed class DocumentType
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// A type given no explicit order sorts at 100.
    /// </summary>
    public int SortOrder { get; set; } = 100;

    /// <summary>
    /// Returning Name lets a list or combo box bound to these objects show the type by name.
    /// </summary>
    public override string ToString() => Name;
}

public sealed class EmployeeDocument
{
    public long Id { get; set; }
    public long EmployeeId { get; set; }
    public long DocumentTypeId { get; set; }
    public string Title { get; set; } = "";
    public string DocumentNumber { get; set; } = "";
    public string OriginalFilename { get; set; } = "";
    public string StoredFilename { get; set; } = "";
    public string RelativePath { get; set; } = "";
    public long SizeBytes { get; set; }
    /// <summary>
    /// Holds the file's SHA-256 hash as text.
    /// </summary>
    public string Sha256 { get; set; } = "";
    public DateTime? IssueDate { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public string Notes { get; set; } = "";
    public string AddedByName { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public bool IsArchived { get; set; }

    /// <summary>
    /// Names for display beside EmployeeId and DocumentTypeId.
    /// </summary>
    public string EmployeeName { get; set; } = "";
    public string DocumentTypeName { get; set; } = "";
}
