namespace PelneNix.Reporting;

/// <summary>Label/value pairs shown as a summary.</summary>
public sealed record SummaryBlock(IReadOnlyList<(string Label, string Value)> Items) : ReportBlock;

/// <summary>Page break — new page in the output.</summary>
public sealed record PageBreakBlock : ReportBlock;
