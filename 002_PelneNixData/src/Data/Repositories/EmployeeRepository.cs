using Dapper;
using PelneNix.Core;

namespace PelneNix.Data.Repositories;

public sealed record EmployeeFilter(string? Text = null, long? DepartmentId = null, string? EmploymentType = null,
    string? Status = null, bool IncludeArchived = false, bool ArchivedOnly = false);

public static class EmployeeRepository
{
    public static Employee? Get(DbSession s, long id) => s.Single<Employee>("SELECT * FROM Employees WHERE Id = @id", new { id });

    public static List<Employee> List(DbSession s, EmployeeFilter f)
    {
        var where = new List<string>();
        if (f.ArchivedOnly) where.Add("IsArchived = 1");
        else if (!f.IncludeArchived) where.Add("IsArchived = 0");
        if (f.DepartmentId.HasValue) where.Add("DepartmentId = @DepartmentId");
        if (!string.IsNullOrWhiteSpace(f.EmploymentType)) where.Add("EmploymentType = @EmploymentType");
        if (!string.IsNullOrWhiteSpace(f.Status)) where.Add("Status = @Status");
        if (!string.IsNullOrWhiteSpace(f.Text))
            where.Add("(SurName LIKE @Like OR OtherNames LIKE @Like OR FirstName || ' ' || LastName LIKE @Like OR EmployeeNumber LIKE @Like OR Email LIKE @Like OR ICNumber LIKE @Like OR Jawatan LIKE @Like)");

        var sql = "SELECT * FROM Employees" + (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : "") + " ORDER BY SurName, OtherNames, LastName, FirstName";
        return s.Query<Employee>(sql, new { f.DepartmentId, f.EmploymentType, f.Status, Like = "%" + f.Text?.Trim() + "%" }).ToList();
    }

    public static long Insert(DbSession s, Employee e) => s.Insert(
        """
        INSERT INTO Employees(EmployeeNumber, SurName, OtherNames, ICNumber, FirstName, LastName, Gender, DateOfBirth, Email, Phone, HomeAddress, DepartmentId,
            Jawatan, EmploymentType, EmploymentDate, Status, NextOfKinName, NextOfKinRelation, NextOfKinPhone, Notes, PhotoPath, IsArchived, ArchivedAt)
        VALUES (@EmployeeNumber, @SurName, @OtherNames, @ICNumber, @FirstName, @LastName, @Gender, @DateOfBirth, @Email, @Phone, @HomeAddress, @DepartmentId,
            @Jawatan, @EmploymentType, @EmploymentDate, @Status, @NextOfKinName, @NextOfKinRelation, @NextOfKinPhone, @Notes, @PhotoPath, @IsArchived, @ArchivedAt)
        """, e);

    public static void Update(DbSession s, Employee e) => s.Execute(
        """
        UPDATE Employees SET EmployeeNumber = @EmployeeNumber, SurName = @SurName, OtherNames = @OtherNames, ICNumber = @ICNumber, FirstName = @FirstName,
            LastName = @LastName, Gender = @Gender, DateOfBirth = @DateOfBirth, Email = @Email, Phone = @Phone, HomeAddress = @HomeAddress,
            DepartmentId = @DepartmentId, Jawatan = @Jawatan, EmploymentType = @EmploymentType, EmploymentDate = @EmploymentDate, Status = @Status,
            NextOfKinName = @NextOfKinName, NextOfKinRelation = @NextOfKinRelation, NextOfKinPhone = @NextOfKinPhone, Notes = @Notes, PhotoPath = @PhotoPath
        WHERE Id = @Id
        """, e);

    public static void SetArchived(DbSession s, long id, bool archived) => s.Execute(
        "UPDATE Employees SET IsArchived = @archived, ArchivedAt = @at WHERE Id = @id",
        new { id, archived, at = archived ? DateTime.UtcNow : (DateTime?)null });

    public static int DependentCount(DbSession s, long id) =>
        s.Scalar<int>("SELECT COUNT(*) FROM EmployeeDocuments WHERE EmployeeId = @id", new { id });
}
