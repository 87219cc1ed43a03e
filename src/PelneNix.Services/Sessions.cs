using PelneNix.Core;
using PelneNix.Core.Validation;
using PelneNix.Data;
using PelneNix.Data.Repositories;

namespace PelneNix.Services;

/// <summary>The clock the whole application uses. Injected so time-dependent code can be tested.</summary>
public interface IClock
{
    DateTime Now { get; }
    DateTime UtcNow { get; }
    DateTime Today => Now.Date;
}

public sealed class SystemClock : IClock
{
    public DateTime Now => DateTime.Now;
    public DateTime UtcNow => DateTime.UtcNow;
    public DateTime Today => DateTime.Today;
}

public sealed class FixedClock : IClock
{
    public FixedClock(DateTime now) => Current = now;
    public DateTime Current { get; set; }
    public DateTime Now => Current;
    public DateTime UtcNow => Current.ToUniversalTime();
    public DateTime Today => Current.Date;
    public void Advance(TimeSpan by) => Current += by;
}

/// <summary>
/// Who is signed in, and what they may do, is decided here once for the whole application.
/// </summary>
public sealed class UserSession
{
    private int elevation;
    private HashSet<Permission> permissions = new HashSet<Permission>();

    private static readonly HashSet<Permission> LicensedEdits = new HashSet<Permission>
    {
        Permission.ManageEmployees,
        Permission.ManageDocuments,
        Permission.UseTimeClock,
        Permission.ManageAttendance,
        Permission.ManageLeave,
        Permission.ApproveLeave,
    };

    public User? User { get; private set; }
    public string Name => User?.DisplayName ?? (elevation > 0 ? "PelneNix" : "System");
    public long? UserId => User?.Id;
    public bool IsAdministrator => User?.Role == "Administrator";
    public bool IsKioskOnly => User?.Role == "Employee/Kiosk";

    /// <summary>Raised after the signed-in user or their permissions change, so screens can rebuild what they show.</summary>
    public event Action? Changed;

    /// <summary>Sign someone in. Permissions are resolved by the caller (role defaults plus account overrides).</summary>
    public void SignIn(User user, IEnumerable<Permission> granted)
    {
        User = user;
        permissions = user.Role == "Administrator"
            ? Enum.GetValues<Permission>().ToHashSet()
            : granted.ToHashSet();
        Changed?.Invoke();
    }

    public void SignOut()
    {
        User = null;
        permissions = new HashSet<Permission>();
        Changed?.Invoke();
    }

    /// <summary>Replace the signed-in account's permissions after they were changed.</summary>
    public void Refresh(IEnumerable<Permission> granted)
    {
        if (User is null)
        {
            return;
        }

        permissions = User.Role == "Administrator"
            ? Enum.GetValues<Permission>().ToHashSet()
            : granted.ToHashSet();
        Changed?.Invoke();
    }

    public bool Can(Permission p) => elevation > 0 || permissions.Contains(p);

    public void Require(Permission p)
    {
        if (!Can(p))
        {
            throw new BusinessRuleException(
                $"You don't have permission to {PermissionCatalog.Get(p).Title.ToLowerInvariant()}. Ask your PelneNix administrator if you need access.");
        }

        // A lapsed trial stops new and changed records while everything already held stays readable.
        // System work running under Elevate() is not held back.
        if (elevation == 0 && LicensedEdits.Contains(p) && EditingAllowed?.Invoke() == false)
        {
            throw new BusinessRuleException(
                "Your PelneNix trial has ended. Your records are safe and can still be viewed, reported on and backed up; enter a licence key to add or change records.");
        }
    }

    /// <summary>Whether adding or changing records is allowed right now. When unset, editing is allowed.</summary>
    public Func<bool>? EditingAllowed { get; set; }

    // System-initiated work (the daily backup, background jobs, the data migration) needs to record things the
    // current user could not otherwise do. Elevation is explicit and scoped.
    public IDisposable Elevate()
    {
        elevation++;
        return new Scope(() => elevation--);
    }

    private sealed class Scope(Action end) : IDisposable
    {
        private bool done;
        public void Dispose()
        {
            if (!done)
            {
                done = true;
                end();
            }
        }
    }
}

/// <summary>
/// Offline application logging: small, structured, easy to read, and safe to share.
/// Licence keys and values such as passwords, PINs and tokens are removed by Redact() before anything is written.
/// </summary>
public sealed class AppLog
{
    private readonly string folder;
    private readonly object gate = new();

    public AppLog(string folder)
    {
        this.folder = folder;
        Directory.CreateDirectory(folder);
    }

    /// <summary>30 days of logs.</summary>
    public const int RetentionDays = 30;

    /// <summary>A single log file cannot grow without limit; past this size nothing more is written to it that day.</summary>
    public const long MaxFileBytes = 10 * 1024 * 1024;

    public string Folder => folder;
    public string CurrentFile => Path.Combine(folder, $"pelnenix-{DateTime.Now:yyyyMMdd}.log");

    public void Info(string evt, string message = "") => Write("INFO", evt, message, null);
    public void Warn(string evt, string message = "") => Write("WARN", evt, message, null);
    public void Error(string evt, Exception ex, string message = "") => Write("ERROR", evt, message, ex);

    private void Write(string level, string evt, string message, Exception? ex)
    {
        try
        {
            var line = System.Text.Json.JsonSerializer.Serialize(new
            {
                at = DateTime.Now.ToString("O"),
                level,
                evt,
                message = Redact(message),
                error = ex is null ? null : Redact(ex.GetType().FullName + ": " + ex.Message),
                stack = ex?.StackTrace,
            });

            lock (gate)
            {
                var file = CurrentFile;
                if (File.Exists(file) && new FileInfo(file).Length > MaxFileBytes)
                {
                    return; // a tight loop would otherwise fill the disk; the oldest useful lines are already there
                }
                File.AppendAllText(file, line + Environment.NewLine);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Logging must never break the operation being logged, and there is nowhere useful to put it.
        }
    }

    /// <summary>Delete logs older than 30 days. Returns how many were removed.</summary>
    public int Prune()
    {
        var removed = 0;
        foreach (var path in Directory.EnumerateFiles(folder, "pelnenix-*.log"))
        {
            try
            {
                if (File.GetLastWriteTime(path) < DateTime.Now.AddDays(-RetentionDays))
                {
                    File.Delete(path);
                    removed++;
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }
        return removed;
    }

    private static readonly System.Text.RegularExpressions.Regex SecretPattern =
        new(@"(?i)(pin|password|secret|token|key|signature)(\s*[=:]\s*)\S+");

    private static readonly System.Text.RegularExpressions.Regex LicenceKeyPattern =
        new(@"SP-PRO(-[A-Z0-9]{4}){4}", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>Remove anything that must never reach a log file.</summary>
    public static string? Redact(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        var redacted = SecretPattern.Replace(text, m => m.Groups[1].Value + m.Groups[2].Value + "[redacted]");
        return LicenceKeyPattern.Replace(redacted, m =>
        {
            // Keep only enough to recognise which key it was.
            var value = m.Value;
            return "SP-PRO-****-****-****-" + value[^4..];
        });
    }
}

/// <summary>
/// Who did what, and when. Entries are written once and read back through the service layer like any other data.
/// Times are UTC, and descriptions pass through the same redaction as the application log.
/// </summary>
public sealed class AuditService
{
    private readonly Database db;
    private readonly UserSession session;
    private readonly IClock clock;

    public AuditService(Database db, UserSession session, IClock clock)
    {
        this.db = db;
        this.session = session;
        this.clock = clock;
    }

    /// <summary>Write through a session the caller already holds, so the record commits with the change it describes.</summary>
    public void Write(DbSession s, string action, string entityType, long? entityId, string description)
    {
        AuditRepository.Insert(s, new AuditEvent
        {
            OccurredAt = clock.UtcNow,
            UserId = session.UserId,
            UserName = session.Name,
            Action = action,
            EntityType = entityType,
            EntityId = entityId,
            // the same removal the application log uses, so a credential or a licence key cannot be recorded twice by different routes
            Description = AppLog.Redact(description),
        });
    }

    /// <summary>For the few entries that are not part of a larger transaction, where there is no session to reuse.</summary>
    public void Write(string action, string entityType, long? entityId, string description)
    {
        using var s = db.Open();
        Write(s, action, entityType, entityId, description);
    }

    /// <summary>Requires View Audit History.</summary>
    public List<AuditEvent> List(AuditFilter filter)
    {
        session.Require(Permission.ViewAudit);
        using var s = db.Open();
        return AuditRepository.List(s, filter);
    }

    /// <summary>Everything that has described one record, for the history pane on that record's screen.</summary>
    public List<AuditEvent> ForEntity(string entityType, long entityId, int limit = 500)
    {
        using var s = db.Open();
        return AuditRepository.List(s, new AuditFilter(EntityType: entityType, EntityId: entityId, Limit: limit));
    }

    /// <summary>The distinct values the filter choosers offer.</summary>
    public (List<string> Actions, List<string> Users) Choices()
    {
        using var s = db.Open();
        return (AuditRepository.Actions(s), AuditRepository.Users(s));
    }
}
