/*
 * Describes one generated report: its name, output format, filters applied, saved file path and
 * who generated it.
 */
namespace PelneNix.Core;

public sealed class ReportRun
{
    public long Id { get; set; }
    public DateTime GeneratedAt { get; set; }
    public string ReportName { get; set; } = "";
    public string Format { get; set; } = "";
    public string Filters { get; set; } = "";
    public string FilePath { get; set; } = "";
    public string GeneratedByName { get; set; } = "";
}
