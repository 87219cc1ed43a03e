using PelneNix.Core;

namespace PelneNix.Reporting;

/// <summary>Writes a report's primary table (columns, rows and footer) as CSV for spreadsheets.</summary>
public static class CsvExporter
{
    public static void Save(ReportDocument doc, string path)
    {
        // A report without a primary table cannot be exported.
        var table = doc.PrimaryTable ?? throw new InvalidOperationException("This report has no table to export.");
        // The footer is written as the last row, so totals reach the spreadsheet.
        Csv.Write(path, table.Columns, table.Footer is { } footer ? table.Rows.Append(footer) : table.Rows);
    }
}
