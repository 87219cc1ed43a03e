namespace PelneNix.Core;

/// <summary>
/// UserId and EntityId are nullable, so an event need not name a user or a single entity.
/// </summary>
public sealed class AuditEvent
{
    public long Id { get; set; }
    public DateTime OccurredAt { get; set; }
    public long? UserId { get; set; }
    public string UserName { get; set; } = "";
    public string Action { get; set; } = "";
    public string EntityType { get; set; } = "";
    public long? EntityId { get; set; }
    public string Description { get; set; } = "";
}

/// <summary>
/// SizeBytes is a long, so files over 2 GB still fit.
/// </summary>
public sealed class BackupRecord
{
    public long Id { get; set; }
    public string FileName { get; set; } = "";
    public string FullPath { get; set; } = "";
    public string Kind { get; set; } = "";
    public long SizeBytes { get; set; }
    public string CreatedByName { get; set; } = "";
    public DateTime CreatedAt { get; set; }
}
