/*
 * Holds the result of checking a backup file, with an optional manifest that supplies a one-line
 * summary for display.
 */
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using PelneNix.Data;

namespace PelneNix.Services;

public sealed record BackupInfo(bool IsValid, string Message, string FilePath, BackupManifest? Manifest)
{
    /// <summary>
    /// Without a manifest the summary is just Message; a missing "Employees" count shows as the
    /// type's default, and the creation time is shown in local time.
    /// </summary>
    public string Summary => Manifest is null
        ? Message
        : $"{Manifest.BusinessName} · {Manifest.CreatedUtc.ToLocalTime():dd MMM yyyy h:mm tt} · {Manifest.Counts.GetValueOrDefault("Employees")} employees · {Manifest.Files.Count} files · PelneNix {Manifest.AppVersion}";
}
