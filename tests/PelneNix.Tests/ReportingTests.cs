/*
 * Exercises report building, saving and rendering against one shared sample business, and the
 * user-manual renderer against a small hand-built manual. Each report test builds a document
 * through ReportService, then writes or renders it and reads the output back: PDFs through PdfPig,
 * CSVs as plain lines, and previews and prints as PNG byte arrays. Saving a PDF, saving a CSV and
 * printing are each also looked for in the recent-reports log. The manual test needs no business
 * data and writes into its own new folder.
 */
using PelneNix.Core.Validation;
using PelneNix.Reporting;
using PelneNix.Services;
using UglyToad.PdfPig;

namespace PelneNix.Tests;

public class ReportingTests
{
    /// <summary>One sample business for every report test: loading it takes seconds, and the tests only read it.</summary>
    private static readonly Lazy<AppServices> Demo = new(() =>
    {
        var app = TestApp.SignedIn();
        app.Demo.Load();
        return app;
    });

    /// <summary>
    /// These are the first four bytes of the standard PNG signature, enough to tell PNG output from
    /// another image format or an empty array.
    /// </summary>
    private static readonly byte[] PngSignature = [0x89, (byte)'P', (byte)'N', (byte)'G'];

    private static bool IsPng(byte[] image) => image.AsSpan().StartsWith(PngSignature);

    /// <summary>PdfPig joins a page's text runs without the spaces between them, so compare text without spaces.</summary>
    private static string Squash(string text) => PdfRenderer.Clean(text).Replace(" ", "");

    /// <summary>
    /// Cells are joined without CSV quoting, so comparing against the saved lines holds only while
    /// the sample cells carry no commas or quotes.
    /// </summary>
    private static string Line(IEnumerable<string> cells) => string.Join(",", cells);

    [Fact]
    public void Every_report_kind_builds_from_the_catalog_and_bad_filters_are_refused()
    {
        var app = Demo.Value;
        var reports = new ReportService(app);
        var employee = app.Employees.List().First();

        // Every ReportKind value is covered, so a kind added to the enum must build, keep its
        // catalog title and produce rows from the sample data.
        foreach (var kind in Enum.GetValues<ReportKind>())
        {
            var definition = ReportCatalog.Get(kind);
            // Only kinds whose definition asks for an employee get one; every other kind is built
            // with a null EmployeeId, so it runs unfiltered.
            var doc = reports.Build(kind, new ReportFilter { EmployeeId = definition.NeedsEmployee ? employee.Id : null });

            Assert.Equal(definition.Title, doc.Title);
            Assert.True(doc.RowCount > 0, $"{kind} has no rows from the sample business.");
        }

        var upcoming = reports.Build(ReportKind.DocumentExpiry, new ReportFilter { Status = "Next 30 Days" });
        // The "Next 30 Days" status leaves exactly one expiring document in the sample data, and
        // its sixth cell holds the wording.
        Assert.Equal("Expires in 12 days", Assert.Single(upcoming.PrimaryTable!.Rows)[5]);

        // Both refusals come from validation: EmployeeDetail without an employee fails under
        // "Required", and a To date one day before From fails under "DateOrder".
        var noEmployee = Assert.Throws<ValidationException>(() => reports.Build(ReportKind.EmployeeDetail, new ReportFilter()));
        Assert.True(noEmployee.Result.Has("Required"));
        var backwards = Assert.Throws<ValidationException>(() => reports.Build(ReportKind.Attendance,
            new ReportFilter { From = TestApp.Now.Date, To = TestApp.Now.Date.AddDays(-1) }));
        Assert.True(backwards.Result.Has("DateOrder"));
    }

    [Fact]
    public void Saved_pdf_holds_every_row_across_its_pages_and_the_preview_has_a_png_per_page()
    {
        var app = Demo.Value;
        var reports = new ReportService(app);
        var doc = reports.Build(ReportKind.AuditHistory, new ReportFilter());

        // SavePdf returns the written path, and the report-log entry checked at the end must
        // record that exact path.
        var path = reports.SavePdf(doc);

        using (var pdf = PdfDocument.Open(path))
        {
            Assert.True(pdf.NumberOfPages > 1, "The audit history should run over several pages.");
            var pages = pdf.GetPages().ToList();
            // Joining the text of all pages lets each row be found on whatever page it landed.
            var text = Squash(string.Concat(pages.Select(p => p.Text)));
            Assert.All(doc.PrimaryTable!.Rows, row => Assert.Contains(Squash(string.Concat(row)), text));
            // Every page repeats the table's header and is numbered "Page n of N".
            Assert.All(pages, p => Assert.Contains(Squash(string.Concat(doc.PrimaryTable.Columns)), Squash(p.Text)));
            // Page numbers are one-based, so on a three-page report the last page must read "Page
            // 3 of 3".
            Assert.All(pages, p => Assert.Contains($"Page {p.Number} of {pages.Count}", p.Text));

            // A low dpi keeps rasterising quick, since only the image count and the format are
            // checked: one PNG for each PDF page.
            var preview = reports.PreviewPages(doc, dpi: 40);
            Assert.Equal(pdf.NumberOfPages, preview.Count);
            Assert.All(preview, page => Assert.True(IsPng(page)));
        }
        Assert.Contains(app.Reports.Recent(), r => r.ReportName == doc.Title && r.Format == "PDF" && r.FilePath == path);
    }

    [Fact]
    public void Saved_csv_holds_the_header_every_row_and_the_totals()
    {
        var app = Demo.Value;
        var reports = new ReportService(app);
        var doc = reports.Build(ReportKind.Attendance, new ReportFilter());
        var table = doc.PrimaryTable!;

        var path = reports.SaveCsv(doc);

        var lines = File.ReadAllLines(path);
        Assert.Equal(Line(table.Columns), lines[0]);
        // The range lines[1..^1] drops the header and the totals line, leaving one line per table
        // row, in order.
        Assert.Equal(table.Rows.Select(Line), lines[1..^1]);
        Assert.Equal(Line(table.Footer!), lines[^1]);
        Assert.StartsWith("Total,", lines[^1]);
        Assert.Contains(app.Reports.Recent(), r => r.ReportName == doc.Title && r.Format == "CSV" && r.FilePath == path);
    }

    [Fact]
    public void Printing_gives_png_pages_and_is_logged()
    {
        var app = Demo.Value;
        var reports = new ReportService(app);
        var doc = reports.Build(ReportKind.EmployeeList, new ReportFilter());

        // The sample employee list fits on one page, so exactly one image is expected, and the
        // print is logged under the format "Print".
        var pages = reports.PrintPages(doc);

        Assert.Single(pages);
        Assert.True(IsPng(pages[0]));
        Assert.Contains(app.Reports.Recent(), r => r.ReportName == doc.Title && r.Format == "Print");
    }

    /// <summary>
    /// Three sections in two groups: one with steps and tips, one with a problem and its answer,
    /// and one with only a step, so each kind of section content reaches the PDF.
    /// </summary>
    private static ManualDocument SmallManual() => new()
    {
        Title = "PelneNix", Tagline = "HR for small business", Version = "1.2", Publisher = "Harbourline",
        Website = "example.com", DemoNote = "Load the sample business to look around.",
        Groups = ["Getting started", "Time"],
        Sections =
        [
            new ManualSection
            {
                Id = "setup", Group = "Getting started", Title = "First-run setup", Summary = "Set the business up.",
                What = "Stores the business details.", Steps = ["Open PelneNix", "Fill in the business"], Tips = ["Keep your PIN safe"],
            },
            new ManualSection
            {
                Id = "staff", Group = "Getting started", Title = "Adding employees", Summary = "Add your staff.",
                Problems = [("A duplicate is reported", "Check the name and date of birth")],
            },
            new ManualSection { Id = "clock", Group = "Time", Title = "Time Clock", Summary = "Clock in and out.", Steps = ["Enter your PIN"] },
        ],
        QuickStart = [("Complete setup", "setup"), ("Add your staff", "staff"), ("Clock in", "clock")],
    };

    [Fact]
    public void Manual_pdf_has_cover_contents_with_page_numbers_and_a_page_per_section_and_one_png_per_page()
    {
        var manual = SmallManual();
        var path = Path.Combine(TestApp.NewFolder(), "manual.pdf");

        ManualRenderer.Save(manual, path);

        using var pdf = PdfDocument.Open(path);
        // Cover, contents, quick-start, then each section starts its own page.
        Assert.Equal(3 + manual.Sections.Count, pdf.NumberOfPages);
        string PageText(int n) => pdf.GetPage(n).Text;
        Assert.Contains("USER MANUAL", PageText(1));
        Assert.Contains("Contents", PageText(2));
        // With the cover, contents and quick-start on pages 1 to 3, the sections start on page 4
        // in the order they are declared.
        foreach (var (section, page) in new[] { ("First-run setup", 4), ("Adding employees", 5), ("Time Clock", 6) })
        {
            Assert.Contains(section + page, PageText(2));   // contents: the title, then its page number
            Assert.Contains(section, PageText(page));       // ... and the section really is on that page
        }
        // Page text is not squashed here, so a title and its page number run together, as in
        // "Quick-start guide3".
        Assert.Contains("Quick-start guide3", PageText(2));
        // The quick-start entry that points at the Id "staff" is written with that section's title
        // and page number.
        Assert.Contains("see \"Adding employees\", page 5", PageText(3));
        // Steps are numbered from 1, so the second step follows "Step 2" with no space.
        Assert.Contains("Step 2Fill in the business", PageText(4));
        Assert.Contains("Keep your PIN safe", PageText(4));
        Assert.Contains("Check the name and date of birth", PageText(5));

        // ToImages lays the manual out again from the ManualDocument itself, so the equal page
        // count shows it produces the same number of pages as the saved PDF.
        var images = ManualRenderer.ToImages(manual, dpi: 40);
        Assert.Equal(pdf.NumberOfPages, images.Count);
        Assert.All(images, image => Assert.True(IsPng(image)));
    }
}
