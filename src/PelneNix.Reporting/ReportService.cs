/*
 * Connects report building to the PDF and CSV writers, the preview and printing: a document is
 * built once, then saved, previewed or printed. Successful saves and prints are recorded in
 * app.Reports with a description made from the date range and filters. Writer failures are logged
 * and rethrown as BusinessRuleException with a user-facing message.
 */
using System.IO;
using PelneNix.Core.Validation;
using PelneNix.Services;

namespace PelneNix.Reporting;

/// <summary>Builds a report and turns it into files or a preview.</summary>
public sealed class ReportService
{
    private readonly AppServices app;
    private readonly ReportBuilder builder;

    public ReportService(AppServices app)
    {
        this.app = app;
        builder = new ReportBuilder(app);
    }

    public ReportDocument Build(ReportKind kind, ReportFilter filter) => builder.Build(kind, filter);

    /// <summary>
    /// SafeFileName runs first, then spaces become hyphens and a yyyyMMdd-HHmmss stamp from
    /// app.Clock is added, so "Leave Balance" gives "Leave-Balance-&lt;stamp&gt;.pdf" if
    /// SafeFileName leaves it unchanged.
    /// </summary>
    public string DefaultFileName(ReportDocument doc, string extension) =>
        $"{Rules.SafeFileName(doc.Title, "file").Replace(' ', '-')}-{app.Clock.Now:yyyyMMdd-HHmmss}{extension}";

    /// <summary>
    /// Only an empty DateRange is dropped, since each filter text contains ": "; with no date range
    /// and one filter Status/Active the result is "Status: Active".
    /// </summary>
    private static string Describe(ReportDocument doc) => string.Join("; ",
        doc.Filters.Select(f => f.Label + ": " + f.Value).Prepend(doc.DateRange).Where(x => x.Length > 0));

    /// <summary>Saves the report as a PDF. Returns the written path.</summary>
    public string SavePdf(ReportDocument doc, string? path = null)
    {
        path ??= Path.Combine(app.Paths.Reports, DefaultFileName(doc, ".pdf"));
        try { PdfRenderer.Save(doc, path); }
        catch (Exception ex) when (ex is not ValidationException)
        {
            app.Log.Error("report.pdf", ex, doc.Title);
            throw new BusinessRuleException("We couldn't create the PDF. If a file with that name is open in another program, close it and try again.");
        }
        // Recorded only after a successful write, so a failed export leaves no history entry.
        app.Reports.Record(doc.Title, "PDF", Describe(doc), path);
        return path;
    }

    /// <summary>Saves the report's data as CSV for spreadsheets. Returns the written path.</summary>
    public string SaveCsv(ReportDocument doc, string? path = null)
    {
        path ??= Path.Combine(app.Paths.Exports, DefaultFileName(doc, ".csv"));
        try { CsvExporter.Save(doc, path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            app.Log.Error("report.csv", ex, doc.Title);
            throw new BusinessRuleException("We couldn't save the CSV file. If it's open in Excel, close it and try again.");
        }
        app.Reports.Record(doc.Title, "CSV", Describe(doc), path);
        return path;
    }

    /// <summary>Page images for the in-app preview.</summary>
    public IReadOnlyList<byte[]> PreviewPages(ReportDocument doc, int dpi = 110)
    {
        try { return PdfRenderer.ToImages(doc, dpi); }
        catch (Exception ex) { app.Log.Error("report.preview", ex, doc.Title);
            throw new BusinessRuleException("We couldn't prepare the preview for this report."); }
    }

    /// <summary>Page images at higher resolution, for printing.</summary>
    public IReadOnlyList<byte[]> PrintPages(ReportDocument doc)
    {
        // Uses PreviewPages at 200 dpi, so a rendering failure shows the preview message and
        // nothing is recorded; the path is empty because no file is written.
        var pages = PreviewPages(doc, 200);
        app.Reports.Record(doc.Title, "Print", Describe(doc), "");
        return pages;
    }
}
