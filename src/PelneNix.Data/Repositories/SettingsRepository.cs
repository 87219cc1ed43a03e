/*
 * Keeps application settings, the single business profile, roles with their permissions, user
 * accounts and departments in SQLite tables through a DbSession. Settings and the business profile
 * are upserted with ON CONFLICT. EnsureSeed inserts roles and permission codes and grants defaults
 * before PermissionsFor or SetPermissions have rows to act on. User role membership is kept in
 * UserRoles by deleting and reinserting. The user Select reports one role name per user.
 */
using Dapper;
using PelneNix.Core;

namespace PelneNix.Data.Repositories;

public static class SettingsRepository
{
    /// <summary>
    /// Falls back when the query yields null, which covers both a missing key and a stored NULL
    /// value.
    /// </summary>
    public static string Get(DbSession s, string key, string fallback = "") =>
        s.Single<string>("SELECT Value FROM AppSettings WHERE Key = @key", new { key }) ?? fallback;

    public static void Set(DbSession s, string key, string value) =>
        s.Execute("INSERT INTO AppSettings(Key, Value) VALUES (@key, @value) ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value", new { key, value });

    /// <summary>
    /// ToDictionary throws if two rows share a Key, so this relies on AppSettings keys being
    /// distinct.
    /// </summary>
    public static Dictionary<string, string> All(DbSession s) =>
        s.Query<(string Key, string Value)>("SELECT Key, Value FROM AppSettings", null).ToDictionary(x => x.Key, x => x.Value);
}

public static class BusinessRepository
{
    /// <summary>
    /// The business profile is a single row fixed at Id 1, which Save also writes.
    /// </summary>
    public static PelneNix.Core.Business? Get(DbSession s) => s.Single<PelneNix.Core.Business>("SELECT * FROM Businesses WHERE Id = 1", null);

    /// <summary>
    /// CreatedAt is absent from the update list, so it keeps the value from the first insert while
    /// the other fields are replaced.
    /// </summary>
    public static void Save(DbSession s, PelneNix.Core.Business b) => s.Execute("""
        INSERT INTO Businesses(Id, Name, Abn, ContactName, Email, Phone, Address, Suburb, State, Postcode, LogoPath, CreatedAt, UpdatedAt)
        VALUES (1, @Name, @Abn, @ContactName, @Email, @Phone, @Address, @Suburb, @State, @Postcode, @LogoPath, @CreatedAt, @UpdatedAt)
        ON CONFLICT(Id) DO UPDATE SET Name = excluded.Name, Abn = excluded.Abn, ContactName = excluded.ContactName, Email = excluded.Email,
            Phone = excluded.Phone, Address = excluded.Address, Suburb = excluded.Suburb, State = excluded.State, Postcode = excluded.Postcode,
            LogoPath = excluded.LogoPath, UpdatedAt = excluded.UpdatedAt
        """, b);
}

public static class RoleRepository
{
    /// <summary>Seeds the role list and each role's default permission set. Defaults only apply
    /// when a role has no permissions stored, so Administrator's grants stay fixed while
    /// Manager/Kiosk permissions are fully editable.</summary>
    public static void EnsureSeed(DbSession s)
    {
        // INSERT OR IGNORE lets EnsureSeed run repeatedly without duplicating roles or permission
        // codes.
        foreach (var role in Roles.All)
            s.Execute("INSERT OR IGNORE INTO Roles(Name, Description, IsSystem) VALUES (@role, @d, 1)",
                new { role, d = Roles.Describe(role) });
        foreach (var p in PermissionCatalog.All)
            s.Execute("INSERT OR IGNORE INTO Permissions(Code, Title, GroupName) VALUES (@Code, @Title, @Group)",
                new { Code = p.Permission.ToString(), p.Title, Group = p.Group });

        SeedIfEmpty(s, "Administrator", PermissionCatalog.All.Select(p => p.Permission));
        SeedIfEmpty(s, "Manager", PermissionCatalog.ManagerDefaults);
        SeedIfEmpty(s, "Employee/Kiosk", PermissionCatalog.KioskDefaults);
        // Administrator's permission set is fixed even if its rows existed before.
        Grant(s, "Administrator", PermissionCatalog.All.Select(p => p.Permission));
    }

    private static void SeedIfEmpty(DbSession s, string role, IEnumerable<Permission> permissions)
    {
        // Defaults are granted only when the role has no RolePermissions rows at all. An edited
        // role that keeps at least one grant is therefore never re-seeded.
        if (s.Scalar<long>("SELECT COUNT(*) FROM RolePermissions rp JOIN Roles r ON r.Id = rp.RoleId WHERE r.Name = @role", new { role }) == 0)
            Grant(s, role, permissions);
    }

    private static void Grant(DbSession s, string role, IEnumerable<Permission> permissions)
    {
        // The cross join inserts nothing when either the role name or the permission code is
        // absent. INSERT OR IGNORE skips grants that already exist.
        foreach (var p in permissions)
            s.Execute("""
                INSERT OR IGNORE INTO RolePermissions(RoleId, PermissionId)
                SELECT r.Id, p.Id FROM Roles r, Permissions p WHERE r.Name = @role AND p.Code = @code
                """, new { role, code = p.ToString() });
    }

    /// <summary>Permissions a role holds — which decide what its users can do.</summary>
    public static HashSet<Permission> PermissionsFor(DbSession s, string role) =>
        s.Query<string>("""
            SELECT p.Code FROM RolePermissions rp JOIN Roles r ON r.Id = rp.RoleId
            JOIN Permissions p ON p.Id = rp.PermissionId WHERE r.Name = @role
            """, new { role })
            .Select(c => Enum.TryParse<Permission>(c, out var p) ? (Permission?)p : null)
            .Where(p => p.HasValue).Select(p => p!.Value).ToHashSet();

    /// <summary>Replaces a role's grants with exactly <paramref name="permissions"/>.</summary>
    public static void SetPermissions(DbSession s, string role, IEnumerable<Permission> permissions)
    {
        // Grants are deleted and re-added rather than diffed. An unknown role name matches nothing
        // in either step.
        s.Execute("DELETE FROM RolePermissions WHERE RoleId = (SELECT Id FROM Roles WHERE Name = @role)", new { role });
        Grant(s, role, permissions);
    }

    public static long Id(DbSession s, string role) =>
        s.Scalar<long>("SELECT Id FROM Roles WHERE Name = @role", new { role });
}

public static class UserRepository
{
    /// <summary>
    /// When a user has several UserRoles rows, the role with the lowest Id is reported. A user with
    /// none gets an empty Role string.
    /// </summary>
    private const string Select = """
        SELECT u.*, COALESCE((SELECT r.Name FROM UserRoles ur JOIN Roles r ON r.Id = ur.RoleId WHERE ur.UserId = u.Id ORDER BY r.Id LIMIT 1), '') AS Role
        FROM Users u
        """;

    public static List<User> List(DbSession s, bool activeOnly) =>
        s.Query<User>(Select + (activeOnly ? " WHERE u.IsActive = 1" : "") + " ORDER BY u.DisplayName", null).ToList();

    public static User? Get(DbSession s, long id) => s.Single<User>(Select + " WHERE u.Id = @id", new { id });

    /// <summary>
    /// The name is trimmed and compared with NOCASE, so " Admin" finds a stored "admin".
    /// </summary>
    public static User? ByUsername(DbSession s, string username) =>
        s.Single<User>(Select + " WHERE u.Username = @username COLLATE NOCASE", new { username = username.Trim() });

    public static long Insert(DbSession s, User u)
    {
        var id = s.Insert("""
            INSERT INTO Users(Username, DisplayName, Email, PinHash, IsActive, EmployeeId, CreatedAt)
            VALUES (@Username, @DisplayName, @Email, @PinHash, @IsActive, @EmployeeId, @CreatedAt)
            """, u);
        // The new user's row id is used to attach the role. A Role name not found in Roles leaves
        // the user with no role.
        SetRole(s, id, u.Role);
        return id;
    }

    public static void Update(DbSession s, User u)
    {
        s.Execute("UPDATE Users SET DisplayName = @DisplayName, Email = @Email, IsActive = @IsActive, EmployeeId = @EmployeeId WHERE Id = @Id", u);
        SetRole(s, u.Id, u.Role);
    }

    public static void SetRole(DbSession s, long userId, string role)
    {
        s.Execute("DELETE FROM UserRoles WHERE UserId = @userId", new { userId });
        // INSERT ... SELECT adds a row only when the role name exists, so after the delete an
        // unknown role leaves the user with no role.
        s.Execute("INSERT INTO UserRoles(UserId, RoleId) SELECT @userId, Id FROM Roles WHERE Name = @role", new { userId, role });
    }

    /// <summary>
    /// Storing a new PIN hash also clears the failure count and any lockout.
    /// </summary>
    public static void SetPin(DbSession s, long id, string hash) =>
        s.Execute("UPDATE Users SET PinHash = @hash, FailedAttempts = 0, LockoutUntilUtc = NULL WHERE Id = @id", new { id, hash });

    public static void RecordLogin(DbSession s, long id, bool success, DateTime? lockoutUntilUtc, DateTime nowUtc)
    {
        // A failure with a lockout time resets FailedAttempts to 0 and stores the lockout. A
        // failure without one adds 1 and clears LockoutUntilUtc. For example, two failures
        // followed by a third that triggers a lockout leave 0 attempts and a lockout set.
        if (success)
            s.Execute("UPDATE Users SET FailedAttempts = 0, LockoutUntilUtc = NULL, LastLoginUtc = @nowUtc WHERE Id = @id", new { id, nowUtc });
        else
            s.Execute("""
                UPDATE Users SET FailedAttempts = CASE WHEN @lockout IS NULL THEN FailedAttempts + 1 ELSE 0 END, LockoutUntilUtc = @lockout WHERE Id = @id
                """, new { id, lockout = lockoutUntilUtc });
    }

    /// <summary>
    /// This counts user-role rows, so one user holding the Administrator role twice would count
    /// twice.
    /// </summary>
    public static int CountActiveAdmins(DbSession s) =>
        (int)s.Scalar<long>("""
            SELECT COUNT(*) FROM Users u JOIN UserRoles ur ON ur.UserId = u.Id JOIN Roles r ON r.Id = ur.RoleId
            WHERE u.IsActive = 1 AND r.Name = @admin
            """, new { admin = "Administrator" });
}

public static class DepartmentRepository
{
    /// <summary>
    /// EmployeeCount leaves out archived employees. The trailing space after "d" separates the
    /// alias from the optional WHERE clause.
    /// </summary>
    public static List<Department> List(DbSession s, bool activeOnly = false) =>
        s.Query<Department>("""
            SELECT d.*, (SELECT COUNT(*) FROM Employees e WHERE e.DepartmentId = d.Id AND e.IsArchived = 0) AS EmployeeCount
            FROM Departments d 
            """ + (activeOnly ? "WHERE d.IsActive = 1" : "") + " ORDER BY d.Name", null).ToList();

    public static Department? ByName(DbSession s, string name) =>
        s.Single<Department>("SELECT * FROM Departments WHERE Name = @name COLLATE NOCASE", new { name = name.Trim() });

    /// <summary>
    /// The name is trimmed before storing, matching the trimmed lookup in ByName. New departments
    /// start active.
    /// </summary>
    public static long Insert(DbSession s, string name) =>
        s.Insert("INSERT INTO Departments(Name, IsActive) VALUES (@name, 1)", new { name = name.Trim() });

    public static void Update(DbSession s, Department d) =>
        s.Execute("UPDATE Departments SET Name = @Name, IsActive = @IsActive WHERE Id = @Id", d);
}
