using System.Security.Cryptography;
using PelneNix.Core.Validation;
using PelneNix.Data;

namespace PelneNix.Services;

/// <param name="RelativePath">As stored in the database, e.g. Documents\Photos\20260612-091501-0e3f.jpg.</param>
public sealed record StoredCopy(string RelativePath, string StoredFilename, string OriginalFilename, long SizeBytes, string Sha256, string FullPath);

/// <summary>
/// Every file PelneNix holds is a copy made here, inside the app-data folder, with a generated name.
/// The original is never used again; a staff member's expired licence scan cannot point the app anywhere else.
/// </summary>
public sealed class FileStore
{
    private readonly AppPaths paths;
    private readonly AppLog log;
    private readonly IClock clock;

    public FileStore(AppPaths paths, AppLog log, IClock clock)
    {
        this.paths = paths;
        this.log = log;
        this.clock = clock;
    }

    /// <summary>
    /// Limits in bytes: 25 MB for Photo and Logo, 100 MB for every other kind. The check uses
    /// "greater than", so a file of exactly the limit is accepted.
    /// </summary>
    public const long MaxImageBytes = 25L * 1024 * 1024;
    public const long MaxDocumentBytes = 100L * 1024 * 1024;

    public static readonly IReadOnlySet<string> ImageExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { ".jpg", ".jpeg", ".png", ".bmp", ".gif" };

    public static readonly IReadOnlySet<string> DocumentExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".pdf", ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff",
        ".doc", ".docx", ".xls", ".xlsx", ".csv", ".txt", ".rtf", ".odt", ".ods", ".msg", ".eml", ".heic",
    };

    /// <summary>
    /// This list is typed out by hand and must match ImageExtensions. DocumentFilter below is built
    /// from its set, so it always matches.
    /// </summary>
    public static string ImageFilter => "Images|*.jpg;*.jpeg;*.png;*.bmp;*.gif";
    public static string DocumentFilter =>
        "Documents and images|" + string.Join(";", DocumentExtensions.Select(e => "*" + e)) + "|All files|*.*";

    /// <summary>
    /// Check a chosen source file before it is accepted. Returns an error message, or null if it is usable.
    /// The caller shows the message; nothing is stored from a file that fails this.
    /// </summary>
    public static string? CheckSource(string source, FileKind kind)
    {
        if (Rules.IsBlank(source))
        {
            return "Choose a file.";
        }

        string full;
        try
        {
            // A relative path is resolved against the current directory. A malformed name becomes
            // a message for the person instead of an exception.
            full = Path.GetFullPath(source);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return "The file name isn't valid.";
        }

        if (!File.Exists(full))
        {
            return $"The file \"{Path.GetFileName(full)}\" couldn't be found.";
        }

        var extension = Path.GetExtension(full);
        // Photo and Logo use the picture list and limit; every other kind uses the document list
        // and limit.
        var image = kind is FileKind.Photo or FileKind.Logo;
        if (!(image ? ImageExtensions.Contains(extension) : DocumentExtensions.Contains(extension)))
        {
            return image
                ? $"\"{Path.GetFileName(full)}\" isn't a supported picture (JPG, PNG, BMP or GIF)."
                : $"\"{Path.GetFileName(full)}\" isn't a supported document type (PDF, Word, Excel, pictures or text).";
        }

        try
        {
            var info = new FileInfo(full);
            if (info.Length == 0)
            {
                return $"\"{info.Name}\" is empty.";
            }

            if (info.Length > (image ? MaxImageBytes : MaxDocumentBytes))
            {
                // The sizes shown are whole megabytes rounded down. For example, a 26,500,000-byte
                // picture is refused against the 26,214,400-byte limit but reported as "25 MB".
                return $"\"{info.Name}\" is too large ({info.Length / 1024 / 1024} MB). The limit is {(image ? MaxImageBytes : MaxDocumentBytes) / 1024 / 1024} MB.";
            }

            // Opening for read proves the file is not locked by another program before we promise the person it worked.
            using (File.Open(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
            }
        }
        catch (UnauthorizedAccessException)
        {
            return $"PelneNix doesn't have permission to read \"{Path.GetFileName(full)}\".";
        }
        catch (IOException)
        {
            return $"\"{Path.GetFileName(full)}\" is open in another program. Close it and try again.";
        }

        // This runs after the lock check, so a file held open by another program is reported as
        // locked rather than damaged.
        if (image && !IsReadableImage(full))
        {
            return $"\"{Path.GetFileName(full)}\" appears to be damaged or isn't a valid picture.";
        }

        return null;
    }

    private static bool IsReadableImage(string path)
    {
        try
        {
            using var file = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Image data is validated here, so a truncated picture is refused at the check rather
            // than failing later during the resize.
            using var image = System.Drawing.Image.FromStream(file, useEmbeddedColorManagement: false, validateImageData: true);
            return image.Width > 0 && image.Height > 0;
        }
        catch (Exception ex) when (ex is ArgumentException or OutOfMemoryException or System.Runtime.InteropServices.ExternalException or IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// Copy a source file into the managed app-data folder. The returned
    /// relative path is what the database stores. Images are resized to a predictable maximum size.
    /// </summary>
    public StoredCopy Copy(string source, FileKind kind, long ownerId = 0)
    {
        // The checks run again here, so a caller that skipped CheckSource still cannot store a
        // rejected file. A failure is raised on the "File" field.
        var problem = CheckSource(source, kind);
        if (problem != null)
        {
            throw new ValidationException(new ValidationResult().Add("File", problem, "File"));
        }

        var full = Path.GetFullPath(source);
        var extension = Path.GetExtension(full).ToLowerInvariant();
        var image = kind is FileKind.Photo or FileKind.Logo;
        // SaveResized writes PNG only for a ".png" name and JPEG for anything else, so GIF and BMP
        // pictures get a ".jpg" name to match. Documents keep their extension.
        if (image && extension is ".gif" or ".bmp") extension = ".jpg"; // pictures are stored as PNG or JPEG

        var folder = kind switch
        {
            FileKind.Photo => Path.Combine("Documents", "Photos"),
            FileKind.Logo => Path.Combine("Documents", "Business"),
            FileKind.LeaveAttachment => Path.Combine("Documents", "Leave"),
            _ => Path.Combine("Documents", "Employees", ownerId.ToString(System.Globalization.CultureInfo.InvariantCulture)),
        };
        Directory.CreateDirectory(paths.Resolve(folder));

        // UTC time plus a fresh GUID. Two copies made in the same second still get different
        // names, e.g. 20260612-091501-<32 hex digits>.jpg.
        var storedName = $"{clock.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}{extension}";
        var relative = Path.Combine(folder, storedName);
        var dest = paths.Resolve(relative);

        if (image)
        {
            // Photos are at most 600 px on either side and logos at most 800.
            SaveResized(full, dest, kind == FileKind.Photo ? 600 : 800);
        }
        else
        {
            using var input = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // CreateNew throws rather than overwrite a file that already has this name.
            using var output = new FileStream(dest, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            input.CopyTo(output);
        }

        var original = Rules.SafeFileName(Path.GetFileName(full), "file");
        // Size and hash describe the stored copy, not the source. For a resized picture they
        // differ from the chosen file, and VerifyIntegrity compares against these.
        return new StoredCopy(relative, storedName, original, new FileInfo(dest).Length, Sha256Of(dest), dest);
    }

    /// <summary>
    /// Resize an image so that neither side exceeds <paramref name="max"/> and correct its orientation.
    /// Smaller images are never enlarged.
    /// </summary>
    private static void SaveResized(string source, string dest, int max)
    {
        using var file = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var image = System.Drawing.Image.FromStream(file, useEmbeddedColorManagement: false, validateImageData: false);
        // Orientation is applied before the size is measured, so the limits apply to the rotated
        // width and height.
        ApplyExifOrientation(image);

        // The scale is capped at 1 so small pictures are not enlarged. For example, a 3000×2000
        // photo with max 600 gives scale 0.2 and is stored at 600×400. Math.Max keeps a very thin
        // picture at least 1 px wide.
        var scale = Math.Min(1.0, Math.Min((double)max / image.Width, (double)max / image.Height));
        using var bitmap = new System.Drawing.Bitmap(Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale)));
        using (var g = System.Drawing.Graphics.FromImage(bitmap))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            // The white fill means transparent areas are stored as white, in PNG as well as JPEG.
            g.Clear(System.Drawing.Color.White);
            g.DrawImage(image, 0, 0, bitmap.Width, bitmap.Height);
        }

        using var output = new FileStream(dest, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        bitmap.Save(output, dest.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
            ? System.Drawing.Imaging.ImageFormat.Png
            : System.Drawing.Imaging.ImageFormat.Jpeg);
    }

    /// <summary>Apply the EXIF orientation tag so a portrait photo is stored portrait.</summary>
    private static void ApplyExifOrientation(System.Drawing.Image img)
    {
        if (!img.PropertyIdList.Contains(0x0112))
        {
            return;
        }

        var value = img.GetPropertyItem(0x0112)?.Value;
        if (value == null || value.Length == 0)
        {
            return;
        }

        // Only values 3, 6 and 8 rotate the picture; any other value leaves it as it is.
        var flip = value[0] switch
        {
            3 => System.Drawing.RotateFlipType.Rotate180FlipNone,
            6 => System.Drawing.RotateFlipType.Rotate90FlipNone,
            8 => System.Drawing.RotateFlipType.Rotate270FlipNone,
            _ => System.Drawing.RotateFlipType.RotateNoneFlipNone,
        };
        if (flip != System.Drawing.RotateFlipType.RotateNoneFlipNone)
        {
            img.RotateFlip(flip);
        }
    }

    /// <summary>
    /// Delete a stored copy. A file that is locked or not accessible is logged rather than reported.
    /// </summary>
    public void Discard(StoredCopy? copy)
    {
        if (copy is null)
        {
            return;
        }

        try
        {
            // A file that is already gone counts as discarded.
            if (File.Exists(copy.FullPath))
            {
                File.Delete(copy.FullPath);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log.Error("file.discard", ex, copy.RelativePath);
        }
    }

    /// <summary>The absolute path for a stored relative path, or null if it cannot be resolved.</summary>
    public string? FullPath(string? relative)
    {
        if (string.IsNullOrWhiteSpace(relative))
        {
            return null;
        }

        try
        {
            return paths.Resolve(relative);
        }
        catch (InvalidOperationException)
        {
            // A relative path that Resolve rejects is treated the same as no file.
            return null;
        }
    }

    public bool Exists(string? relative)
    {
        var full = FullPath(relative);
        return full is not null && File.Exists(full);
    }

    /// <summary>Recompute the SHA-256 of a stored file and compare it with the recorded value.</summary>
    public bool VerifyIntegrity(string relative, string sha256)
    {
        var full = FullPath(relative);
        // The case is ignored, so a recorded hash in upper case still matches the lower-case
        // output of Sha256Of.
        return full is not null && File.Exists(full) && string.Equals(Sha256Of(full), sha256, StringComparison.OrdinalIgnoreCase);
    }

    public static string Sha256Of(string file)
    {
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // Lower-case hex, 64 characters.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
}
