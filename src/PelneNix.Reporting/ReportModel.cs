namespace PelneNix.Reporting;

/// <summary>
/// A report, described as blocks rather than as a PDF. The same model is what
/// produces the CSV and the Excel, so a report can never say one thing on
/// screen and another in a spreadsheet — and the report is a value that can be
/// asserted on without decoding a file.
/// </summary>
public abstract record ReportBlock;

/// <summary>A heading above a group of rows.</summary>
public sealed record HeadingBlock(string Text) : ReportBlock;

/// <summary>A single line of prose — "End of report", a note, an empty-state message.</summary>
public sealed record ParagraphBlock(string Text, bool Muted = false) : ReportBlock;

/// <summary>Labelled details, as a profile — an employee record, a summary.</summary>
public sealed record FactsBlock(
    IReadOnlyList<(string Label, string Value)> Facts,
    string? ImagePath = null) : ReportBlock;

/// <summary>
/// A table. Every cell arrives as the text the person reads; the optional
/// tone function colours a status cell.
/// </summary>
public sealed record TableBlock(
    IReadOnlyList<string> Columns,
    IReadOnlyList<IReadOnlyList<string>> Rows,
    IReadOnlyList<float>? Widths = null,
    int? StatusColumn = null,
    Func<string, Tone>? ToneOf = null,
    IReadOnlyList<string>? Footer = null) : ReportBlock;
