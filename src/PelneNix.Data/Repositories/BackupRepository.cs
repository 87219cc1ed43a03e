/*
 * Stores and lists backup and report-run records, and keeps a one-row licence cache that Get and
 * Save both address by the fixed key Id 1.
 */
using Dapper;
using PelneNix.Core;

namespace PelneNix.Data.Repositories;

public static class BackupRepository
{
    public static void Insert(DbSession s, BackupRecord b) => s.Execute(
        "INSERT INTO Backups(FileName, FullPath, Kind, SizeBytes, CreatedByName, CreatedAt) VALUES (@FileName, @FullPath, @Kind, @SizeBytes, @CreatedByName, @CreatedAt)", b);

    /// <summary>
    /// Newest first, with Id breaking ties between equal timestamps, and at most limit rows (200 by
    /// default).
    /// </summary>
    public static List<BackupRecord> List(DbSession s, int limit = 200) => s.Query<BackupRecord>("SELECT * FROM Backups ORDER BY CreatedAt DESC, Id DESC LIMIT @limit", new { limit }).ToList();
}

public static class ReportRunRepository
{
    public static void Insert(DbSession s, ReportRun r) => s.Execute(
        "INSERT INTO Reports(ReportName, Format, Filters, FilePath, GeneratedByName, GeneratedAt) VALUES (@ReportName, @Format, @Filters, @FilePath, @GeneratedByName, @GeneratedAt)", r);

    /// <summary>
    /// Same newest-first order as backups, capped at 20 rows by default.
    /// </summary>
    public static List<ReportRun> Recent(DbSession s, int limit = 20) => s.Query<ReportRun>("SELECT * FROM Reports ORDER BY GeneratedAt DESC, Id DESC LIMIT @limit", new { limit }).ToList();
}

/// <summary>
/// String members default to empty, so a fresh instance needs no null checks on them.
/// </summary>
public sealed class LicenceCacheRow
{
    public string Token { get; set; } = "";
    public string Email { get; set; } = "";
    public string KeyMasked { get; set; } = "";
    public DateTime? ActivatedAt { get; set; }
    public DateTime? LastVerifiedAt { get; set; }
}

public static class LicenceRepository
{
    /// <summary>
    /// When no row with Id 1 exists, an empty row with blank strings and null dates is returned
    /// instead of null.
    /// </summary>
    public static LicenceCacheRow Get(DbSession s) => s.Single<LicenceCacheRow>("SELECT * FROM LicenceCache WHERE Id = 1") ?? new LicenceCacheRow();

    /// <summary>
    /// Upserts row 1: the first call inserts, and later calls overwrite every column from r, so
    /// fields left empty in r are stored empty.
    /// </summary>
    public static void Save(DbSession s, LicenceCacheRow r) => s.Execute(
        """
        INSERT INTO LicenceCache(Id, Token, Email, KeyMasked, ActivatedAt, LastVerifiedAt) VALUES (1, @Token, @Email, @KeyMasked, @ActivatedAt, @LastVerifiedAt)
        ON CONFLICT(Id) DO UPDATE SET Token = excluded.Token, Email = excluded.Email, KeyMasked = excluded.KeyMasked,
            ActivatedAt = excluded.ActivatedAt, LastVerifiedAt = excluded.LastVerifiedAt
        """, r);
}
