// Stand-in for QuestPDF (not served here): global settings the callers assign.
using QuestPDF.Infrastructure;

namespace QuestPDF;

/// <summary>
/// License defaults to Community here, whereas in QuestPDF it starts unset.
/// </summary>
public static class Settings
{
    /// <summary>Recorded only; the stand-in has no licensing.</summary>
    public static LicenseType License { get; set; } = LicenseType.Community;

    /// <summary>Recorded only; missing glyphs are drawn with whatever the font provides.</summary>
    public static bool ThrowOnMissingTextGlyphs { get; set; } = true;
}
