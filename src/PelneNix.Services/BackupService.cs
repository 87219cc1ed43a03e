using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using PelneNix.Core;
using PelneNix.Data;
using PelneNix.Data.Repositories;

namespace PelneNix.Services;

/// <summary>What pulling a backup apart produced — plus whether anything was found to be wrong.</summary>
public sealed record RestoreResult(bool Success, string Message, string? SafetyBackupPath);

/// <summary>
/// Backups of the app's data:
/// <list type="bullet">
///   <item><description><b>Create</b> — a consistent online copy of the database (never a raw file copy of a WAL-mode database)
///   bundled with the documents and a checksum manifest, in one .zip.</description></item>
///   <item><description><b>Validate</b> — proven complete: the zip opens, the manifest is there, every file's presence and checksum
///   are verified, and the database copy passes SQLite's integrity check.</description></item>
///   <item><description><b>Restore</b> — a safety backup first, extract to a staging folder, validate it, and only then swap data
///   into place. If anything fails part-way, the previous data is put back exactly where it was.</description></item>
/// </list>
/// A backup is SQLite + files as a set. Restoring the database without the documents gives back records whose 'document on
/// file' flags point at nothing — so the two always travel together.
/// </summary>
public sealed class BackupService
{
    private readonly Database db;
    private readonly AppPaths paths;
    private readonly SettingsService settings;
    private readonly AuditService audit;
    private readonly UserSession session;
    private readonly AppLog log;
    private readonly IClock clock;

    private const string DbEntry = "Data/pelnenix.db";
    private const string ManifestEntry = "manifest.json";

    public BackupService(Database db, AppPaths paths, SettingsService settings, AuditService audit,
                         UserSession session, AppLog log, IClock clock)
    {
        this.db = db; this.paths = paths; this.settings = settings;
        this.audit = audit; this.session = session; this.log = log; this.clock = clock;
    }

    /// <summary>The folder backups are stored in — the user's chosen folder, else the app's own.</summary>
    public string Folder =>
        settings.BackupFolder is { Length: > 0 } f && Path.IsPathRooted(f) ? f : paths.Backups;

    /// <summary>Create a complete, validated backup.</summary>
    /// <param name="kind">Manual, Automatic, or the pre-restore safety copy.</param>
    public string Create(string kind = "Manual", string? destinationFolder = null)
    {
        // Only manual backups check the permission; Automatic and Safety copies run for whoever is
        // signed in.
        if (kind == "Manual") session.Require(Permission.ManageBackups);

        // A safety copy goes to the app's own folder unless a destination is given, whatever
        // folder the user has chosen.
        string folder = destinationFolder ?? (kind == "Safety" ? paths.Backups : Folder);
        Directory.CreateDirectory(folder);

        string prefix = kind == "Automatic" ? "PelneNix-Auto" : kind == "Safety" ? "PelneNix-BeforeRestore" : "PelneNix-Backup";
        string file = Path.Combine(folder, $"{prefix}-{clock.Now:yyyyMMdd-HHmmss}.zip");
        // A second backup within the same second gets -2, then -3, which still matches the
        // PelneNix-Auto-*.zip pattern used when pruning.
        int n = 2;
        while (File.Exists(file)) file = Path.Combine(folder, $"{prefix}-{clock.Now:yyyyMMdd-HHmmss}-{n++}.zip");

        // Build in the temp folder, then move into place — so nobody ever sees a half-made backup.
        string staging = Path.Combine(paths.Temp, "backup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        // The zip is written beside its final name, so the Move below stays in one folder.
        string partial = file + ".partial";

        try
        {
            string dbCopy = Path.Combine(staging, "pelnenix.db");
            db.BackupTo(dbCopy);                                   // CONSISTENT WHILE IN USE

            var manifest = new BackupManifest { CreatedUtc = clock.UtcNow, CreatedBy = session.Name, Kind = kind };
            // The schema version comes from the copy itself, not the live database.
            var (ok, schema, msg) = Database.Inspect(dbCopy);
            if (!ok) throw new IOException("The database copy failed its integrity check: " + msg);
            manifest.SchemaVersion = schema;

            using (var s = db.Open())
            {
                manifest.BusinessName = BusinessRepository.Get(s)?.Name ?? "";
                foreach (var t in new[] { "Employees", "AttendanceRecords", "Timesheets", "LeaveRequests", "LeaveLedgerEntries", "EmployeeDocuments", "Users", "AuditEvents" })
                    manifest.Counts[t] = s.Scalar<long>("SELECT COUNT(*) FROM " + t);
            }

            using (var zip = ZipFile.Open(partial, ZipArchiveMode.Create))
            {
                Add(zip, dbCopy, DbEntry, manifest);
                foreach (string folderName in paths.ManagedFolders)
                {
                    string src = Path.Combine(paths.Root, folderName);
                    if (!Directory.Exists(src)) continue;
                    foreach (string f in Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories))
                        Add(zip, f, Path.GetRelativePath(paths.Root, f).Replace('\\', '/'), manifest);
                }

                // And the reassurance, written last so it can say what it contains.
                using var entry = zip.CreateEntry(ManifestEntry, CompressionLevel.Optimal).Open();
                JsonSerializer.Serialize(entry, manifest, Json);
            }

            // The move happens only after the using block above has closed the zip and finished
            // writing it.
            File.Move(partial, file);

            // The file is only good if it reads back. Don't leave a backup behind that can't be restored.
            var check = Validate(file);
            if (!check.IsValid) throw new IOException("The new backup failed verification: " + check.Message);

            // This is only reached after verification, so a failed backup leaves an automatic
            // backup still due. "O" keeps the value round-trippable.
            settings.Set("LastBackupUtc", clock.UtcNow.ToString("O"));
            using (var s = db.Open())
                BackupRepository.Insert(s, new BackupRecord
                {
                    FileName = Path.GetFileName(file), FullPath = file, Kind = kind,
                    SizeBytes = new FileInfo(file).Length, CreatedByName = session.Name, CreatedAt = clock.UtcNow,
                });

            audit.Write("Backup Created", "Backup", null, $"{kind} backup created: {Path.GetFileName(file)} ({manifest.Files.Count} files).");
            log.Info("backup.created", Path.GetFileName(file));

            // Old automatic backups are pruned only after a new one has been verified.
            if (kind == "Automatic") PruneAutomatic(folder);
            return file;
        }
        catch (Exception x)
        {
            log.Error("backup.failed", x);
            TryDelete(partial);
            // The final file is also removed if verification failed after the move.
            TryDelete(file);
            throw;
        }
        finally
        {
            TryDeleteDirectory(staging);
        }
    }

    private static void Add(ZipArchive zip, string file, string entryName, BackupManifest manifest)
    {
        var entry = zip.CreateEntry(entryName, CompressionLevel.Optimal);
        // ReadWrite sharing lets a document be read while another program has it open.
        using (var src = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (var dest = entry.Open())
            src.CopyTo(dest);

        // Size and checksum come from re-reading the source file after it was copied into the zip.
        manifest.Files.Add(new BackupFileEntry(entryName, new FileInfo(file).Length, FileStore.Sha256Of(file)));
    }

    private void PruneAutomatic(string folder)
    {
        foreach (string old in Directory.EnumerateFiles(folder, "PelneNix-Auto-*.zip")
                                        .OrderByDescending(File.GetLastWriteTimeUtc).Skip(AutomaticBackupsKept))
            TryDelete(old);
    }

    /// <summary>True when an automatic backup is due and the chosen frequency allows it.</summary>
    public bool AutomaticBackupDue()
    {
        string f = settings.AutoBackup;
        // Any other setting value turns automatic backups off.
        if (f is not ("Daily" or "Weekly")) return false;
        var last = settings.LastBackupUtc;
        // If no backup has ever been made, one is due at once.
        if (last is null) return true;
        // For example, a Daily backup last made Monday 09:00 UTC is due from Tuesday 09:00 UTC.
        return clock.UtcNow - last.Value >= TimeSpan.FromDays(f == "Daily" ? 1 : 7);
    }

    public const int AutomaticBackupsKept = 10;

    /// <summary>
    /// Make an automatic backup if one is due. Called once at startup, quietly — an automatic backup failing
    /// must never stop someone working.
    /// </summary>
    public string? RunAutomaticIfDue()
    {
        if (!settings.SetupComplete || !AutomaticBackupDue()) return null;
        try { return Create("Automatic"); }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException or InvalidDataException)
        { log.Error("backup.auto", x); return null; }
    }

    /// <summary>Backups in a folder, newest first, each examined for whether it can actually be restored from.</summary>
    public List<BackupInfo> List(string? folder = null)
    {
        folder ??= Folder;
        if (!Directory.Exists(folder)) return new();
        // Every zip in the folder is listed, and only its manifest is read. Checksums are checked
        // by Validate.
        return Directory.EnumerateFiles(folder, "*.zip")
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .Select(ReadManifestOnly).ToList();
    }

    private static BackupInfo ReadManifestOnly(string file)
    {
        try
        {
            using var zip = ZipFile.OpenRead(file);
            var entry = zip.GetEntry(ManifestEntry);
            // Each zip gets an entry here, even a failed one, so a damaged file still shows in the
            // list.
            if (entry is null) return new BackupInfo(false, "Not an PelneNix backup (no manifest).", file, null);

            using var s = entry.Open();
            var m = JsonSerializer.Deserialize<BackupManifest>(s);
            return m?.Format == "PelneNix.Backup" ? new BackupInfo(true, "OK", file, m)
                                                    : new BackupInfo(false, "Not an PelneNix backup.", file, null);
        }
        catch (Exception x) when (x is InvalidDataException or IOException or JsonException or UnauthorizedAccessException)
        {
            return new BackupInfo(false, "The file couldn't be read as a backup.", file, null);
        }
    }

    /// <summary>
    /// Proven, not assumed: the zip opens, the manifest is there, every file it promises is present, and each one's
    /// checksum matches. Nothing is extracted over live data and nothing is accepted on the basis of a filename.
    /// </summary>
    public BackupInfo Validate(string file)
    {
        if (!File.Exists(file))
            return new BackupInfo(false, "The backup file couldn't be found.", file, null);

        string staging = Path.Combine(paths.Temp, "verify-" + Guid.NewGuid().ToString("N"));
        try
        {
            using var zip = ZipFile.OpenRead(file);

            var manifestEntry = zip.GetEntry(ManifestEntry);
            if (manifestEntry is null)
                return new BackupInfo(false, "This file isn't an PelneNix backup (the manifest is missing).", file, null);

            BackupManifest? manifest;
            using (var s = manifestEntry.Open()) manifest = JsonSerializer.Deserialize<BackupManifest>(s);
            if (manifest is null || manifest.Format != "PelneNix.Backup")
                return new BackupInfo(false, "This file isn't an PelneNix backup.", file, null);

            if (manifest.FormatVersion > 1)
                return new BackupInfo(false, "This backup was made by a newer version of PelneNix. Please update PelneNix first.", file, manifest);
            // An older schema is accepted, because Restore migrates it after the swap.
            if (manifest.SchemaVersion > Migrations.LatestVersion)
                return new BackupInfo(false, "This backup's data is from a newer version of PelneNix. Please update PelneNix first.", file, manifest);

            if (!manifest.Files.Any(f => f.Path == DbEntry))
                return new BackupInfo(false, "The backup doesn't contain a database.", file, manifest);

            // Every file the manifest promises must be present, with the right size and checksum.
            var entries = manifest.Files.ToDictionary(f => f.Path, StringComparer.Ordinal);
            // This first pass rejects any entry the manifest doesn't list. The second pass below
            // rejects any listed file that is absent or differs. Directory entries, which end in
            // '/', are skipped.
            foreach (var e in zip.Entries.Where(e => e.FullName != ManifestEntry && !e.FullName.EndsWith('/')))
            {
                if (!IsSafeEntry(e.FullName))
                    return new BackupInfo(false, "The backup contains an unsafe file path and was rejected.", file, manifest);
                if (!entries.ContainsKey(e.FullName))
                    return new BackupInfo(false, "The backup contains an unexpected file (" + e.FullName + ").", file, manifest);
            }

            Directory.CreateDirectory(staging);
            foreach (var promised in manifest.Files)
            {
                if (!IsSafeEntry(promised.Path))
                    return new BackupInfo(false, "The backup contains an unsafe file path and was rejected.", file, manifest);

                var e = zip.GetEntry(promised.Path);
                if (e is null)
                    return new BackupInfo(false, "The backup is incomplete: " + promised.Path + " is missing.", file, manifest);

                using (var s = e.Open())
                using (var sha = SHA256.Create())
                {
                    // Inspect needs a file on disk, so only the database entry is extracted, and
                    // its checksum is taken from that copy.
                    if (promised.Path == DbEntry)
                    {
                        // Put the database element on disk to prove it is intact, then inspect it.
                        string target = Path.Combine(staging, "pelnenix.db");
                        using (var w = File.Create(target)) s.CopyTo(w);
                        if (!string.Equals(FileStore.Sha256Of(target), promised.Sha256, StringComparison.OrdinalIgnoreCase))
                            return new BackupInfo(false, "The backup's database is damaged (checksum mismatch).", file, manifest);

                        var (ok, _, msg) = Database.Inspect(target);
                        if (!ok) return new BackupInfo(false, "The backup's database is damaged: " + msg, file, manifest);
                    }
                    else
                    {
                        var hash = sha.ComputeHash(s);
                        // The stored checksum is compared ignoring case. Size is compared with the
                        // entry's uncompressed length.
                        if (!string.Equals(Convert.ToHexString(hash).ToLowerInvariant(), promised.Sha256, StringComparison.OrdinalIgnoreCase)
                            || e.Length != promised.Size)
                            return new BackupInfo(false, "The backup is damaged: " + promised.Path + " doesn't match its checksum.", file, manifest);
                    }
                }
            }

            return new BackupInfo(true, "The backup is complete and valid.", file, manifest);
        }
        catch (Exception x) when (x is InvalidDataException or IOException or JsonException or UnauthorizedAccessException)
        {
            log.Error("backup.validate", x);
            return new BackupInfo(false, "The file is damaged or isn't a valid PelneNix backup.", file, null);
        }
        finally
        {
            TryDeleteDirectory(staging);
        }
    }

    /// <summary>
    /// Only the database entry or names under Documents/ pass. Any "..", colon, or rooted or
    /// leading-slash name is refused.
    /// </summary>
    private static bool IsSafeEntry(string name) =>
        !string.IsNullOrWhiteSpace(name) && !name.Contains("..") && !Path.IsPathRooted(name) &&
        !name.Contains(':') && !name.StartsWith('/') && !name.StartsWith('\\') &&
        (name == DbEntry || name.StartsWith("Documents/"));

    // ---- Restore ---------------------------------------------------------

    /// <summary>
    /// Replace current data with a backup. The whole thing happens around a safety backup taken first, and the
    /// swap is a handful of fast renames — rolled back in full if anything throws part-way.
    /// </summary>
    public RestoreResult Restore(string file)
    {
        session.Require(Permission.RestoreBackups);

        var check = Validate(file);
        if (!check.IsValid) return new RestoreResult(false, check.Message, null);

        // Never restore without first being able to undo it.
        string? safety = null;
        // With no current database there is nothing to undo, so no safety copy is made and safety
        // stays null.
        if (File.Exists(paths.DatabaseFile))
        {
            try { safety = Create("Safety"); }
            catch (Exception x) when (x is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                log.Error("restore.safety", x);
                // The safety copy is taken before any file is touched, so failing here leaves the
                // live data unchanged.
                return new RestoreResult(false, "PelneNix couldn't make a safety copy of your current data, so nothing was restored. Your data has not been changed.", null);
            }
        }

        string token = Guid.NewGuid().ToString("N");
        string staging = Path.Combine(paths.Temp, "restore-" + token);
        string rollbackDir = Path.Combine(paths.Temp, "rollback-" + token);
        var moved = new List<(string Original, string Set)>();

        try
        {
            Directory.CreateDirectory(staging);
            // Extraction follows a successful Validate, so every entry name has already passed
            // IsSafeEntry.
            ZipFile.ExtractToDirectory(file, staging);
            File.Delete(Path.Combine(staging, ManifestEntry));   // the rest of the app knows nothing about manifests

            // Nothing may hold the database open while it's being swapped.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();

            Directory.CreateDirectory(Path.Combine(rollbackDir, "Data"));

            // The main file, -wal and -shm move as one set. A leftover WAL beside a different
            // database file would be replayed into it by SQLite.
            foreach (string suffix in new[] { "", "-wal", "-shm" })
                MoveIfExists(paths.DatabaseFile + suffix, Path.Combine(rollbackDir, "Data", "pelnenix.db" + suffix), moved);
            foreach (string folderName in paths.ManagedFolders)
                MoveIfExists(Path.Combine(paths.Root, folderName), Path.Combine(rollbackDir, folderName), moved);

            // Put the backup in place.
            Directory.CreateDirectory(paths.Data);
            File.Move(Path.Combine(staging, "Data", "pelnenix.db"), paths.DatabaseFile);
            foreach (string folderName in paths.ManagedFolders)
            {
                string from = Path.Combine(staging, folderName);
                // A managed folder missing from the backup is created empty, so the app finds
                // every folder it expects.
                if (Directory.Exists(from)) Directory.Move(from, Path.Combine(paths.Root, folderName));
                else Directory.CreateDirectory(Path.Combine(paths.Root, folderName));
            }

            // Bring the restored database to this version of the app, then confirm it opens cleanly.
            db.Migrate();
            var after = Database.Inspect(paths.DatabaseFile);
            if (!after.Ok) throw new InvalidDataException(after.Message);

            audit.Write("Restore Performed", "Backup", null,
                $"Data restored from {Path.GetFileName(file)} (made {check.Manifest!.CreatedUtc.ToLocalTime():dd MMM yyyy h:mm tt}). " +
                $"Safety backup: {Path.GetFileName(safety ?? "none")}.");
            log.Info("restore.completed", Path.GetFileName(file));
            // The previous data is dropped only after the restored set has migrated and passed
            // inspection.
            TryDeleteDirectory(rollbackDir);
            return new RestoreResult(true, "Your data has been restored.", safety);
        }
        catch (Exception x)
        {
            log.Error("restore.failed", x);
            // Nothing in the restored set was recorded in moved, so rolling back only returns the
            // earlier data. The rollback folder is kept on this path, holding anything not yet
            // moved back.
            bool rolledBack = RollBack(moved);
            return new RestoreResult(false, rolledBack
                    ? "The restore couldn't be completed. Your previous data has been put back exactly as it was."
                    : "The restore couldn't be completed and PelneNix couldn't automatically put your previous data back. " +
                      "A safety backup was saved as " + Path.GetFileName(safety ?? "") + " — please contact support before making changes.",
                safety);
        }
        finally
        {
            TryDeleteDirectory(staging);
        }
    }

    private static void MoveIfExists(string from, string to, List<(string, string)> moved)
    {
        // Only items that actually existed are recorded, so rollback never moves back something
        // that was never taken.
        if (File.Exists(from)) { File.Move(from, to); moved.Add((from, to)); return; }
        if (Directory.Exists(from)) { Directory.Move(from, to); moved.Add((from, to)); }
    }

    private bool RollBack(List<(string Original, string Set)> moved)
    {
        try
        {
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            // Moves are undone newest first, so each item goes back in the reverse of the order it
            // was taken out.
            foreach (var (original, set) in moved.AsEnumerable().Reverse())
            {
                // Whatever sits at the original path now, such as the restored database, is
                // removed first, because Move won't overwrite.
                if (File.Exists(original)) File.Delete(original);
                else if (Directory.Exists(original)) Directory.Delete(original, true);

                if (File.Exists(set)) File.Move(set, original);
                else if (Directory.Exists(set)) Directory.Move(set, original);
            }
            // True only when every recorded move was undone without an exception.
            return true;
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
            log.Error("restore.rollback", x);
            return false;
        }
    }

    private static void TryDelete(string file) { try { if (File.Exists(file)) File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    private static void TryDeleteDirectory(string dir) { try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } }

    /// <summary>
    /// This is used only for writing; reading uses the default options, with the same property
    /// names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
}
