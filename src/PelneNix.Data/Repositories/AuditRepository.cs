/*
 * Reads and writes audit events; the list query's WHERE clause is built from whichever AuditFilter
 * fields are set, joined with AND, so an empty filter returns the newest events up to Limit.
 */
using Dapper;
using PelneNix.Core;

namespace PelneNix.Data.Repositories;

public sealed record AuditFilter(DateTime? FromUtc = null, DateTime? ToUtc = null, string? EntityType = null,
    long? EntityId = null, string? Action = null, string? UserName = null, string? Text = null, int Limit = 5_000);

public static class AuditRepository
{
    public static void Insert(DbSession s, AuditEvent e) => s.Execute(
        """
        INSERT INTO AuditEvents(OccurredAt, UserId, UserName, Action, EntityType, EntityId, Description)
        VALUES (@OccurredAt, @UserId, @UserName, @Action, @EntityType, @EntityId, @Description)
        """, e);

    public static List<AuditEvent> List(DbSession s, AuditFilter f)
    {
        var where = new List<string>();
        // From is inclusive and To exclusive, so a From at one midnight and a To at the next
        // select exactly that day.
        if (f.FromUtc.HasValue) where.Add("OccurredAt >= @FromUtc");
        if (f.ToUtc.HasValue) where.Add("OccurredAt < @ToUtc");
        if (!string.IsNullOrWhiteSpace(f.EntityType)) where.Add("EntityType = @EntityType");
        if (f.EntityId.HasValue) where.Add("EntityId = @EntityId");
        if (!string.IsNullOrWhiteSpace(f.Action)) where.Add("Action = @Action");
        if (!string.IsNullOrWhiteSpace(f.UserName)) where.Add("UserName = @UserName");
        // Text matches as a substring in any of three columns, and percent or underscore inside it
        // still act as LIKE wildcards.
        if (!string.IsNullOrWhiteSpace(f.Text)) where.Add("(Description LIKE @Like OR Action LIKE @Like OR UserName LIKE @Like)");
        var sql = "SELECT * FROM AuditEvents" + (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : "") + " ORDER BY OccurredAt DESC, Id DESC LIMIT @Limit";
        // Like is always sent, as "%%" when Text is null, but it is only read when the Text clause
        // was added.
        return s.Query<AuditEvent>(sql, new { f.FromUtc, f.ToUtc, f.EntityType, f.EntityId, f.Action, f.UserName, Like = "%" + f.Text + "%", f.Limit }).ToList();
    }

    public static List<string> Actions(DbSession s) => s.Query<string>("SELECT DISTINCT Action FROM AuditEvents ORDER BY Action").ToList();

    /// <summary>
    /// Blank user names are left out of the list.
    /// </summary>
    public static List<string> Users(DbSession s) => s.Query<string>("SELECT DISTINCT UserName FROM AuditEvents WHERE UserName <> '' ORDER BY UserName").ToList();
}
