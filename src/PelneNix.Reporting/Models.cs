/*
 * Holds a finished report: title, header details, applied filters and an ordered list of blocks
 * that renderers and exporters read. PrimaryTable and RowCount are recomputed from Blocks on every
 * read.
 */
namespace PelneNix.Reporting;

/// <summary>A finished report, ready to preview, export, or print.</summary>
public sealed class ReportDocument
{
    public required string Title { get; init; }
    public Core.Business Business { get; init; } = new();
    public DateTime Generated { get; init; } = DateTime.Now;
    public string GeneratedBy { get; init; } = "";
    public string DateRange { get; init; } = "";
    public string? LogoPath { get; init; }
    public bool Landscape { get; init; }
    public List<(string Label, string Value)> Filters { get; } = new();
    public List<ReportBlock> Blocks { get; } = new();

    /// <summary>First table block of the report.</summary>
    public TableBlock? PrimaryTable => Blocks.OfType<TableBlock>().FirstOrDefault();
    /// <summary>
    /// Counts rows across every table block, not just the primary one; tables of 3 and 5 rows give
    /// 8.
    /// </summary>
    public int RowCount => Blocks.OfType<TableBlock>().Sum(t => t.Rows.Count);
}
