/*
 * Manages document types and employee documents. Every document read goes through Select, which
 * joins each document to its employee and type to add the employee's full name, the type name and
 * the category. List narrows this with optional filters joined by AND, and documents are archived
 * by flag rather than deleted.
 */
using Dapper;
using PelneNix.Core;

namespace PelneNix.Data.Repositories;

public sealed record DocumentFilter(long? EmployeeId = null, long? DocumentTypeId = null, string? Category = null,
    DateTime? ExpiringBefore = null, bool IncludeArchived = false, string? Text = null);

public static class DocumentRepository
{
    /// <summary>
    /// Inner joins, so a document whose employee or type row is missing is not returned;
    /// EmployeeName is first and last name joined by one space.
    /// </summary>
    private const string Select = """
        SELECT d.*, e.FirstName || ' ' || e.LastName AS EmployeeName, t.Name AS DocumentTypeName, t.Category
        FROM EmployeeDocuments d JOIN Employees e ON e.Id = d.EmployeeId JOIN DocumentTypes t ON t.Id = d.DocumentTypeId
        """;

    public static List<DocumentType> Types(DbSession s, bool activeOnly = false) => s.Query<DocumentType>(
        "SELECT * FROM DocumentTypes" + (activeOnly ? " WHERE IsActive = 1" : "") + " ORDER BY SortOrder, Name").ToList();

    public static DocumentType? Type(DbSession s, long id) => s.Single<DocumentType>("SELECT * FROM DocumentTypes WHERE Id = @id", new { id });

    public static long InsertType(DbSession s, DocumentType t) => s.Insert(
        "INSERT INTO DocumentTypes(Name, Category, IsActive, SortOrder) VALUES (@Name, @Category, @IsActive, @SortOrder)", t);

    /// <summary>
    /// INSERT OR IGNORE: when the row would break a uniqueness constraint, nothing is inserted and
    /// no error is raised, so repeated calls are harmless; new types start active.
    /// </summary>
    public static void EnsureType(DbSession s, string name, string category, int order) => s.Execute(
        "INSERT OR IGNORE INTO DocumentTypes(Name, Category, IsActive, SortOrder) VALUES (@name, @category, 1, @order)",
        new { name, category, order });

    public static EmployeeDocument? Get(DbSession s, long id) => s.Single<EmployeeDocument>(Select + " WHERE d.Id = @id", new { id });

    public static List<EmployeeDocument> List(DbSession s, DocumentFilter f)
    {
        var where = new List<string>();
        // Unless archived items are requested, archived documents and all documents of archived
        // employees are hidden.
        if (!f.IncludeArchived) where.Add("d.IsArchived = 0 AND e.IsArchived = 0");
        if (f.EmployeeId.HasValue) where.Add("d.EmployeeId = @EmployeeId");
        if (f.DocumentTypeId.HasValue) where.Add("d.DocumentTypeId = @DocumentTypeId");
        if (!string.IsNullOrWhiteSpace(f.Category)) where.Add("t.Category = @Category");
        // Inclusive cutoff; documents with no expiry date never match.
        if (f.ExpiringBefore.HasValue) where.Add("d.ExpiryDate IS NOT NULL AND d.ExpiryDate <= @ExpiringBefore");
        if (!string.IsNullOrWhiteSpace(f.Text)) where.Add("(d.Title LIKE @Like OR d.OriginalFilename LIKE @Like OR d.DocumentNumber LIKE @Like OR (e.FirstName || ' ' || e.LastName) LIKE @Like OR t.Name LIKE @Like)");
        // The CASE key moves documents without an expiry date after all dated ones; dated ones run
        // soonest first, then by title.
        var sql = Select + (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : "")
            + " ORDER BY CASE WHEN d.ExpiryDate IS NULL THEN 1 ELSE 0 END, d.ExpiryDate, d.Title";
        return s.Query<EmployeeDocument>(sql, new
        {
            f.EmployeeId, f.DocumentTypeId, f.Category, ExpiringBefore = f.ExpiringBefore?.Date,
            Like = "%" + f.Text?.Trim() + "%"
        }).ToList();
    }

    /// <summary>
    /// New documents always start unarchived, whatever d.IsArchived holds.
    /// </summary>
    public static long Insert(DbSession s, EmployeeDocument d) => s.Insert(
        """
        INSERT INTO EmployeeDocuments(EmployeeId, DocumentTypeId, Title, DocumentNumber, OriginalFilename, StoredFilename, RelativePath, SizeBytes, Sha256,
            IssueDate, ExpiryDate, Notes, AddedByName, CreatedAt, IsArchived)
        VALUES (@EmployeeId, @DocumentTypeId, @Title, @DocumentNumber, @OriginalFilename, @StoredFilename, @RelativePath, @SizeBytes, @Sha256,
            @IssueDate, @ExpiryDate, @Notes, @AddedByName, @CreatedAt, 0)
        """, d);

    /// <summary>
    /// Only descriptive fields change; the employee, stored file fields, hash and size stay as
    /// first inserted.
    /// </summary>
    public static void UpdateDetails(DbSession s, EmployeeDocument d) => s.Execute(
        """
        UPDATE EmployeeDocuments SET DocumentTypeId = @DocumentTypeId, Title = @Title, DocumentNumber = @DocumentNumber, IssueDate = @IssueDate,
            ExpiryDate = @ExpiryDate, Notes = @Notes
        WHERE Id = @Id
        """, d);

    public static void Archive(DbSession s, long id) => s.Execute("UPDATE EmployeeDocuments SET IsArchived = 1 WHERE Id = @id", new { id });
}
