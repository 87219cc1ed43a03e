// Stand-in for QuestPDF (not served here): the infrastructure types the callers name.
namespace QuestPDF.Infrastructure;

/// <summary>A slot in the layout tree that one element can be placed into.</summary>
public interface IContainer { }

/// <summary>A document that can be generated as PDF or page images.</summary>
public interface IDocument { }

public enum LicenseType { Community, Professional }

public enum ImageFormat { Png }

public sealed class ImageGenerationSettings
{
    public ImageFormat ImageFormat { get; set; } = ImageFormat.Png;
    public int RasterDpi { get; set; } = 144;
}

public sealed class DocumentMetadata
{
    public string Title { get; set; } = "";
    public string Author { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Creator { get; set; } = "";
    public string Producer { get; set; } = "";
    public DateTimeOffset CreationDate { get; set; } = DateTimeOffset.Now;
    public DateTimeOffset ModifiedDate { get; set; } = DateTimeOffset.Now;
}

/// <summary>Page size in points (1/72 inch).</summary>
public sealed class PageSize
{
    internal PageSize(float width, float height) { Width = width; Height = height; }
    internal float Width { get; }
    internal float Height { get; }

    /// <summary>The same size with the longer side horizontal.</summary>
    public PageSize Landscape() => new(Math.Max(Width, Height), Math.Min(Width, Height));
}

/// <summary>A text style; each call returns a new style with one property set.</summary>
public sealed class TextStyle
{
    internal float? Size { get; init; }
    internal string? Color { get; init; }
    internal float? Height { get; init; }

    public TextStyle FontSize(float value) => new() { Size = value, Color = Color, Height = Height };
    public TextStyle FontColor(string color) => new() { Size = Size, Color = color, Height = Height };
    public TextStyle LineHeight(float factor) => new() { Size = Size, Color = Color, Height = factor };
}
