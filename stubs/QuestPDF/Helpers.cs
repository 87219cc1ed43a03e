// Stand-in for QuestPDF (not served here): colour and page size helpers the callers use.
using QuestPDF.Infrastructure;

namespace QuestPDF.Helpers;

/// <summary>Colours as hex strings ("#RRGGBB" or "#AARRGGBB").</summary>
public static class Colors
{
    public static readonly string White = "#FFFFFF";
}

public static class PageSizes
{
    /// <summary>ISO A4 portrait, 595.28 x 841.89 points.</summary>
    public static PageSize A4 => new(595.28f, 841.89f);
}
