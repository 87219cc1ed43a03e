namespace PelneNix.Services;

/// <summary>The manifest.json inside a backup zip: what made it, and every file it holds with its checksum.</summary>
public sealed class BackupManifest
{
    /// <summary>
    /// Validate and List accept a zip only when this text matches exactly.
    /// </summary>
    public string Format { get; set; } = "PelneNix.Backup";
    /// <summary>
    /// Validate refuses any manifest whose FormatVersion is above 1.
    /// </summary>
    public int FormatVersion { get; set; } = 1;
    public string AppVersion { get; set; } = Core.AppBrand.Version;
    public int SchemaVersion { get; set; }
    public DateTime CreatedUtc { get; set; }
    public string CreatedBy { get; set; } = "";
    public string Kind { get; set; } = "";
    public string BusinessName { get; set; } = "";
    public Dictionary<string, long> Counts { get; set; } = new();
    public List<BackupFileEntry> Files { get; set; } = new();
}

/// <summary>
/// Path is relative to the app root and uses forward slashes. Size is the byte count before
/// compression.
/// </summary>
public sealed record BackupFileEntry(string Path, long Size, string Sha256);
