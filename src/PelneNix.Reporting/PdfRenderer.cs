/*
 * Turns a report model into a QuestPDF document and exports it as a PDF file, a byte array or one
 * PNG per page, and all three go through Create, so they share one layout. Create defines a single
 * page template whose header and footer QuestPDF repeats on every page, while the content column
 * walks the report's blocks in order and hands each to a layout chosen by its type. Tables get
 * alternating row shading, optional tone-coloured status pills and a bold totals row. All report
 * text passes through Clean before drawing, and every image is re-encoded by Downscale, which
 * returns a small grey placeholder when a file cannot be read.
 */
using QuestPDF;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using PelneNix.Core;

using Colors = QuestPDF.Helpers.Colors;

namespace PelneNix.Reporting;

/// <summary>
/// Renders a <see cref="ReportDocument"/> to PDF with QuestPDF. Every export goes through this single
/// renderer — the identical model also renders the on-screen preview, so the two cannot drift. A4
/// portrait or landscape, branded header, footer carrying the business identity plus page numbers, and
/// a real repeating table header. Continuation pages carry the header again because it is rebuilt per page.
/// </summary>
public static class PdfRenderer
{
    private const string Navy = "#073B67";
    private const string Blue = "#087CF0";
    private const string Text = "#172033";
    private const string Muted = "#64748B";
    private const string Border = "#DDE7F0";
    private const string Soft = "#F4F8FC";

    static PdfRenderer()
    {
        Settings.License = LicenseType.Professional;
        // With this off, a glyph missing from the font is rendered as nothing instead of throwing,
        // which is why Clean swaps the common symbols for plain characters first.
        Settings.ThrowOnMissingTextGlyphs = false;
    }

    /// <summary>The branded logo, used when a report has no logo of its own.</summary>
    public static string? ProductLogoPath { get; set; }

    /// <summary>
    /// QuestPDF renders glyphs the bundled font may not contain as nothing, which clips text. These look
    /// like status marks but are dropped without warning, so normalise them to plain characters.
    /// </summary>
    public static string Clean(string? text) => (text ?? "")
        .Replace("→", "->").Replace("✓", "").Replace("✕", "x").Replace("⚠", "!")
        .Replace("•", "·").Replace("—", "-").Replace("–", "-").Replace("›", ">").Replace("\r", "");

    /// <summary>Writes the report. The file is complete or absent — never partially overwritten.</summary>
    public static void Save(ReportDocument report, string path)
    {
        // GetFullPath makes sure a bare file name such as "out.pdf" still yields a directory, and
        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Rendering into a sibling file in the same folder leaves any existing report at path
        // untouched until the move replaces it.
        var temporary = path + ".partial";
        Create(report).GeneratePdf(temporary);
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>The finished document as bytes, for emailing or attaching.</summary>
    public static byte[] ToBytes(ReportDocument report) => Create(report).GeneratePdf();

    /// <summary>One rendered bitmap per page, for the in-app preview.</summary>
    public static IReadOnlyList<byte[]> ToImages(ReportDocument report, int dpi = 110) =>
        Create(report).GenerateImages(new ImageGenerationSettings
        {
            ImageFormat = ImageFormat.Png,
            RasterDpi = dpi
        }).ToList();

    /// <summary>
    /// Builds the document description only; nothing is laid out until a caller generates a PDF or
    /// images from it. Both metadata dates take the report's Generated time.
    /// </summary>
    private static IDocument Create(ReportDocument r) => Document.Create(container =>
    {
        container.Page(page =>
        {
            // Margins and sizes are in points, so 28 is just under 1 cm on each side of the A4
            // sheet.
            page.Size(r.Landscape ? PageSizes.A4.Landscape() : PageSizes.A4);
            page.Margin(28);
            page.PageColor(Colors.White);
            page.DefaultTextStyle(t => t.FontSize(9).FontColor(Text));

            page.Header().Element(h => Header(h, r));
            page.Content().PaddingVertical(10).Column(col =>
            {
                col.Spacing(10);
                // Each block gets its own column item so that the 10-point spacing falls between
                // blocks.
                foreach (var block in r.Blocks) col.Item().Element(e => Block(e, block));
                // An empty report still produces a page, carrying a muted notice under the header.
                if (r.Blocks.Count == 0)
                    col.Item().Text("No data.").FontColor(Muted);
            });
            page.Footer().Element(f => Footer(f));
        });
    })
    .WithMetadata(new DocumentMetadata
    {
        Title = Clean(r.Title),
        Author = Clean(r.Business.Name),
        Creator = "PelneNix Professional " + AppBrand.Version,
        Producer = "Harbourline Technologies",
        Subject = Clean(r.Title),
        CreationDate = r.Generated,
        ModifiedDate = r.Generated
    });

    private static void Header(IContainer c, ReportDocument r) => c.Column(col =>
    {
        col.Item().Row(row =>
        {
            // A report's own logo takes precedence over the product logo, and a path whose file is
            // missing draws no image.
            var logo = r.LogoPath ?? ProductLogoPath;
            if (logo != null && File.Exists(logo))
                row.ConstantItem(46).Height(46).AlignMiddle()
                    .Image(Downscale(logo, 300)).FitArea();
            // Adds a 10-point gap between the logo and the business text, or a zero-width item
            // when no logo path is set.
            row.ConstantItem(logo == null ? 0 : 10);
            row.RelativeItem().AlignMiddle().Column(b =>
            {
                // A blank business name falls back to the fixed product name.
                b.Item().Text(Clean(string.IsNullOrWhiteSpace(r.Business.Name)
                    ? "PelneNix Professional" : r.Business.Name))
                    .FontSize(13).SemiBold().FontColor(Navy);
                // Empty parts are dropped before joining, so Abn "123", Phone "" and Email "x"
                // give "ABN 123  ·  x". When all three are empty, the line is omitted.
                var identity = string.Join("  ·  ", new[]
                {
                    r.Business.Abn.Length > 0 ? "ABN " + r.Business.Abn : "",
                    r.Business.Phone, r.Business.Email
                }.Where(s => s.Length > 0));
                if (identity.Length > 0)
                    b.Item().Text(Clean(identity)).FontSize(8).FontColor(Muted);
                // Address parts are joined with single spaces, with empty ones skipped, and the
                // line only appears when at least one part is present.
                var address = string.Join(" ", new[]
                {
                    r.Business.Address, r.Business.Suburb, r.Business.State, r.Business.Postcode
                }.Where(s => s.Length > 0));
                if (address.Length > 0)
                    b.Item().Text(Clean(address)).FontSize(8).FontColor(Muted);
            });
            row.RelativeItem().AlignRight().AlignMiddle().Column(t =>
            {
                t.Item().AlignRight().Text(Clean(r.Title)).FontSize(17).Bold().FontColor(Navy);
                if (r.DateRange.Length > 0)
                    t.Item().AlignRight().Text(Clean(r.DateRange)).FontSize(9).SemiBold().FontColor(Blue);
                // Prints a 12-hour time with AM/PM, for example "Generated 05 Mar 2024 2:07 PM".
                t.Item().AlignRight()
                    .Text($"Generated {r.Generated:dd MMM yyyy h:mm tt}").FontSize(8).FontColor(Muted);
                if (r.GeneratedBy.Length > 0)
                    t.Item().AlignRight().Text("by " + Clean(r.GeneratedBy)).FontSize(8).FontColor(Muted);
            });
        });

        if (r.Filters.Count > 0)
            col.Item().PaddingTop(6).Text(t =>
            {
                // The flag puts the separator only between filter pairs, never before the first.
                var first = true;
                foreach (var (label, value) in r.Filters)
                {
                    if (!first) t.Span("   |   ").FontColor(Border);
                    t.Span(Clean(label) + ": ").FontSize(8).FontColor(Muted);
                    t.Span(Clean(value)).FontSize(8).SemiBold();
                    first = false;
                }
            });

        // A blue rule closes the header, and it is repeated along with the header on every page.
        col.Item().PaddingTop(6).LineHorizontal(2).LineColor(Blue);
    });

    private static void Footer(IContainer c) => c.Column(col =>
    {
        col.Item().LineHorizontal(0.5f).LineColor(Border);
        col.Item().PaddingTop(4).Row(row =>
        {
            row.RelativeItem().Text(t =>
            {
                t.Span("Generated using PelneNix Professional").FontSize(7).FontColor(Muted);
                t.Span("  ·  A product of Harbourline Technologies").FontSize(7).FontColor(Muted);
            });
            // A fixed 90-point cell keeps the page counter right-aligned whatever the length of
            // the left text. QuestPDF fills in both numbers during layout.
            row.ConstantItem(90).AlignRight().Text(t =>
            {
                t.Span("Page ").FontSize(7).FontColor(Muted);
                t.CurrentPageNumber().FontSize(7).FontColor(Muted);
                t.Span(" of ").FontSize(7).FontColor(Muted);
                t.TotalPages().FontSize(7).FontColor(Muted);
            });
        });
    });

    private static void Block(IContainer c, ReportBlock block)
    {
        // A block type matched by no case leaves its container empty, so it takes no space.
        switch (block)
        {
            case HeadingBlock h:
                c.PaddingTop(4).Text(Clean(h.Text)).FontSize(12).SemiBold().FontColor(Navy);
                break;
            case ParagraphBlock p:
                c.Text(Clean(p.Text)).FontColor(p.Muted ? Muted : Text);
                break;
            case SummaryBlock s:
                // Each summary item gets an equal share of the row width, with its value drawn
                // large above its label.
                c.Row(row =>
                {
                    foreach (var (label, value) in s.Items)
                        row.RelativeItem().Padding(3).Border(0.5f).BorderColor(Border).Background(Soft)
                            .Padding(8).Column(k =>
                            {
                                k.Item().Text(Clean(value)).FontSize(14).Bold().FontColor(Navy);
                                k.Item().Text(Clean(label)).FontSize(8).FontColor(Muted);
                            });
                });
                break;
            case FactsBlock f:
                c.Row(row =>
                {
                    // The image and its 14-point gap only appear when the file exists, and the
                    // facts table then takes the remaining width.
                    if (f.ImagePath != null && File.Exists(f.ImagePath))
                    {
                        row.ConstantItem(170).Height(128).Border(0.5f).BorderColor(Border)
                            .Image(Downscale(f.ImagePath, 700)).FitArea();
                        row.ConstantItem(14);
                    }
                    // Four columns hold two label and value pairs per row, filled left to right.
                    // With three facts, the second row holds the third fact and two empty cells.
                    row.RelativeItem().Table(t =>
                    {
                        t.ColumnsDefinition(cd =>
                        {
                            cd.ConstantColumn(100);
                            cd.RelativeColumn();
                            cd.ConstantColumn(100);
                            cd.RelativeColumn();
                        });
                        foreach (var (label, value) in f.Facts)
                        {
                            t.Cell().PaddingVertical(2).Text(Clean(label)).FontColor(Muted);
                            t.Cell().PaddingVertical(2).PaddingRight(6).Text(Clean(value)).SemiBold();
                        }
                    });
                });
                break;
            case TableBlock tb:
                Table(c, tb);
                break;
            case PageBreakBlock:
                c.PageBreak();
                break;
        }
    }

    private static void Table(IContainer c, TableBlock tb)
    {
        c.Table(t =>
        {
            t.ColumnsDefinition(cd =>
            {
                // Widths are relative weights, and any missing ones default to 1. Three columns
                // with Widths [2] split the table 2:1:1.
                for (var i = 0; i < tb.Columns.Count; i++)
                    cd.RelativeColumn(tb.Widths != null && i < tb.Widths.Count ? tb.Widths[i] : 1);
            });
            // A table header repeats at the top of every page the table continues onto.
            t.Header(h =>
            {
                foreach (var col in tb.Columns)
                    h.Cell().Background(Navy).PaddingVertical(5).PaddingHorizontal(4)
                        .Text(Clean(col)).FontSize(8).SemiBold().FontColor(Colors.White);
            });

            // Rows alternate, starting with white and then the soft tint.
            var shade = false;
            foreach (var row in tb.Rows)
            {
                var background = shade ? Soft : "#FFFFFF";
                for (var i = 0; i < tb.Columns.Count; i++)
                {
                    // Short rows are padded with empty cells so the following rows stay aligned,
                    // and values beyond the column count are ignored.
                    var value = i < row.Count ? Clean(row[i]) : "";
                    var cell = t.Cell().Background(background).BorderBottom(0.5f).BorderColor(Border)
                        .PaddingVertical(4).PaddingHorizontal(4);

                    // A pill is drawn only in the status column, only when a tone function exists
                    // and only for non-empty values. It sits on top of the row shading.
                    if (tb.StatusColumn == i && tb.ToneOf != null && value.Length > 0)
                    {
                        var (foreground, pill) = Colours(tb.ToneOf(value));
                        cell.AlignLeft().Background(pill).PaddingHorizontal(4).PaddingVertical(1)
                            .Text(value).FontSize(8).SemiBold().FontColor(foreground);
                    }
                    else
                        cell.Text(value).FontSize(8);
                }
                // Flips the shading after each data row.
                shade = !shade;
            }

            // Footer cells continue the table's cell sequence after the last row, one per given
            // value, with a navy rule above them.
            if (tb.Footer != null)
                foreach (var cell in tb.Footer)
                    t.Cell().BorderTop(1).BorderColor(Navy).PaddingVertical(4).PaddingHorizontal(4)
                        .Text(Clean(cell)).FontSize(8).Bold().FontColor(Navy);
        });
    }

    /// <summary>
    /// Any tone not listed gets body-coloured text on a light grey pill.
    /// </summary>
    private static (string foreground, string pill) Colours(Tone tone) => tone switch
    {
        Tone.Good => ("#15803D", "#DCFCE7"),
        Tone.Warning => ("#B45309", "#FEF3C7"),
        Tone.Bad => ("#B91C1C", "#FEE2E2"),
        Tone.Info => ("#1D4ED8", "#DBEAFE"),
        _ => (Text, "#F1F5F9")
    };

    /// <summary>
    /// Images are embedded at their full pixel size, so a large upload becomes a multi-megabyte PDF
    /// image despite being drawn small. Re-encode to a modest size.
    ///
    /// Called from inside the document delegate, where an exception is fatal to the whole render — so a
    /// corrupt, truncated or unreadable file degrades to a small neutral block instead of killing the export.
    /// </summary>
    private static byte[] Downscale(string path, int max)
    {
        try
        {
            // Sharing read and write access lets the file be opened while another process still
            // has it open for writing.
            using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var image = System.Drawing.Image.FromStream(
                source, useEmbeddedColorManagement: false, validateImageData: false);

            // The scale fits the longer side within max and never enlarges. A 1400×700 image at
            // max 700 gives 0.5, so it becomes 700×350, while a 200×100 image at max 300 stays at
            // scale 1.
            var scale = Math.Min(1.0, Math.Min((double)max / image.Width, (double)max / image.Height));
            using var resized = new System.Drawing.Bitmap(
                Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale)));
            using (var g = System.Drawing.Graphics.FromImage(resized))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                // Filling with white first flattens any transparency, so transparent areas come
                // out white instead of black once saved as JPEG.
                g.Clear(System.Drawing.Color.White);
                g.DrawImage(image, 0, 0, resized.Width, resized.Height);
            }

            using var output = new MemoryStream();
            // PNG sources are kept as PNG. Every other extension is written as JPEG.
            if (Path.GetExtension(path).Equals(".png", StringComparison.OrdinalIgnoreCase))
                resized.Save(output, System.Drawing.Imaging.ImageFormat.Png);
            else
                resized.Save(output, System.Drawing.Imaging.ImageFormat.Jpeg);
            return output.ToArray();
        }
        catch (Exception ex) when (ex is ArgumentException or OutOfMemoryException or IOException
            or System.Runtime.InteropServices.ExternalException)
        {
            // The fallback is a tiny grey 4×3 image, which FitArea stretches to fill the logo or
            // picture slot.
            using var bitmap = new System.Drawing.Bitmap(4, 3);
            using (var g = System.Drawing.Graphics.FromImage(bitmap))
                g.Clear(System.Drawing.Color.Gainsboro);
            using var output = new MemoryStream();
            bitmap.Save(output, System.Drawing.Imaging.ImageFormat.Png);
            return output.ToArray();
        }
    }
}
