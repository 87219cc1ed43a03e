namespace PelneNix.Reporting;

/// <summary>The user manual's content, which <see cref="ManualRenderer"/> lays out.</summary>
public sealed class ManualDocument
{
    public string Title { get; init; } = "";
    public string Tagline { get; init; } = "";
    public string Version { get; init; } = "";
    public string Publisher { get; init; } = "";
    public string Website { get; init; } = "";
    public string? LogoPath { get; init; }
    /// <summary>
    /// An empty string is the default for every text field.
    /// </summary>
    public string DemoNote { get; init; } = "";

    /// <summary>Chapter names, in order; each section belongs to one.</summary>
    public IReadOnlyList<string> Groups { get; init; } = [];
    /// <summary>
    /// Sections are kept in the order given.
    /// </summary>
    public IReadOnlyList<ManualSection> Sections { get; init; } = [];

    /// <summary>First steps in order, each naming the section that explains it.</summary>
    public IReadOnlyList<(string Step, string SectionId)> QuickStart { get; init; } = [];
}

/// <summary>One task explained: what it does, when, the steps, tips and fixes for common problems.</summary>
public sealed class ManualSection
{
    /// <summary>
    /// QuickStart entries refer to a section by this value in SectionId.
    /// </summary>
    public string Id { get; init; } = "";
    /// <summary>
    /// Holds one of the names in Groups.
    /// </summary>
    public string Group { get; init; } = "";
    public string Title { get; init; } = "";
    public string Summary { get; init; } = "";
    public string What { get; init; } = "";
    public string When { get; init; } = "";
    public string Before { get; init; } = "";
    public IReadOnlyList<string> Steps { get; init; } = [];
    /// <summary>
    /// Null when the section has no picture.
    /// </summary>
    public string? ImagePath { get; init; }
    public string Caption { get; init; } = "";
    public IReadOnlyList<string> Tips { get; init; } = [];
    public IReadOnlyList<(string Problem, string Fix)> Problems { get; init; } = [];
}
