/*
 * Archives or restores an employee and counts the employee's documents.
 */
using Dapper;
using PelneNix.Core;

namespace PelneNix.Data.Repositories;

public sealed record EmployeeFilter(string? Text = null, long? DepartmentId = null, string? EmploymentType = null,
    string? Status = null, bool IncludeArchived = false, bool ArchivedOnly = false);

public static partial class EmployeeRepository
{
    /// <summary>
    /// Archiving stamps ArchivedAt with the current UTC time; restoring clears it to null.
    /// </summary>
    public static void SetArchived(DbSession s, long id, bool archived) => s.Execute(
        "UPDATE Employees SET IsArchived = @archived, ArchivedAt = @at WHERE Id = @id",
        new { id, archived, at = archived ? DateTime.UtcNow : (DateTime?)null });

    /// <summary>
    /// Archived documents are counted too, since no IsArchived condition applies.
    /// </summary>
    public static int DependentCount(DbSession s, long id) =>
        s.Scalar<int>("SELECT COUNT(*) FROM EmployeeDocuments WHERE EmployeeId = @id", new { id });
}
