/*
 * Builds the user manual as a QuestPDF document from a ManualDocument, then either writes it to
 * one PDF file or rasterises each page to PNG. Create lays out the pages in a fixed order: cover,
 * contents, quick-start, then one run of pages per group that has sections. The contents and
 * quick-start pages reach other pages only through section names: "quick-start", "group-" plus a
 * slug, and each section's Id. The chapter and section builders register those same names, so the
 * two sides must stay in step. User text passes through C before it is drawn.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace PelneNix.Reporting;

/// <summary>
/// Turns a <see cref="ManualDocument"/> into the bundled user manual: a navy banner cover,
/// a slim header/footer frame, an internally linked table of contents and grouped
/// sections. Built on QuestPDF — no external engine, no network.
/// </summary>
public static class ManualRenderer
{
    /// <summary>
    /// Runs once, before the class is first used, so both settings are in place before Save or
    /// ToImages builds a document. These are process-wide QuestPDF settings, so they also apply to
    /// any other document the process generates.
    /// </summary>
    static ManualRenderer()
    {
        QuestPDF.Settings.License = LicenseType.Community;
        // User content must never break the manual. Names, addresses and free text can
        // carry glyphs the bundled fonts don't cover. QuestPDF would treat that as fatal
        // and throw, which would lose the whole manual.
        QuestPDF.Settings.ThrowOnMissingTextGlyphs = false;
    }

    /// <summary>Scrub a string for the manual with the shared PDF cleaner.</summary>
    private static string C(string s) => PdfRenderer.Clean(s);

    /// <summary>
    /// Hex colours shared by the page builders; the lighter cover tints are written inline where
    /// they are used.
    /// </summary>
    private const string Navy = "#073B67";
    private const string Blue = "#087CF0";
    private const string Text = "#172033";
    private const string Muted = "#64748B";
    private const string Border = "#DDE7F0";
    private const string Soft = "#F4F8FC";
    private const string TipBack = "#EAF4FF";

    public static void Save(ManualDocument m, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Rendering goes to a sibling file first and is moved over path only after GeneratePdf
        // returns. An exception during rendering therefore leaves any existing manual at path as
        // it was. For example, "out/manual.pdf" is first written as "out/manual.pdf.partial".
        var tmp = path + ".partial";
        Create(m).GeneratePdf(tmp);
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>Each page as a PNG.</summary>
    public static IReadOnlyList<byte[]> ToImages(ManualDocument m, int dpi = 70) =>
        Create(m).GenerateImages(new ImageGenerationSettings
        {
            ImageFormat = ImageFormat.Png,
            RasterDpi = dpi,
        }).ToList();

    /// <summary>
    /// Document metadata identifies the manual, so it says what it is rather than
    /// naming QuestPDF (Document.Create's default).
    /// </summary>
    private static IDocument Create(ManualDocument m) =>
        Document.Create(doc =>
        {
            // Each doc.Page call describes a run of pages that share one setup, so content longer
            // than a page continues under the same frame.
            doc.Page(page => Cover(page, m));      // cover
            doc.Page(page => Contents(page, m));   // contents
            doc.Page(page => QuickStart(page, m)); // quick-start

            // Guide chapters, one run of pages per group.
            foreach (var group in m.Groups)
            {
                // Sections match a group by exact string equality and keep their order in
                // m.Sections. A group with no sections gets no chapter, and Contents applies the
                // same filter, so it never links to a chapter that was not drawn.
                var sections = m.Sections.Where(s => s.Group == group).ToList();
                if (sections.Count == 0) continue;
                doc.Page(page =>
                {
                    Frame(page, m);
                    page.Content().PaddingVertical(12).Column(col =>
                    {
                        // Registers the chapter anchor that Contents links to. The name must be
                        // built with the same "group-" prefix and Slug call used there.
                        col.Item().Section("group-" + Slug(group)).Background(Navy).Padding(16).Column(h =>
                        {
                            h.Item().Text("CHAPTER").FontSize(8).LetterSpacing(0.15f).FontColor("#9FC9F5");
                            h.Item().Text(C(group)).FontSize(22).SemiBold().FontColor(Colors.White);
                        });
                        for (var i = 0; i < sections.Count; i++)
                        {
                            var s = sections[i];
                            // The first section shares its page with the chapter banner and each
                            // later one starts a new page, so a group of three sections takes at
                            // least three pages.
                            if (i > 0) col.Item().PageBreak();
                            col.Item().PaddingTop(14).Element(e => Section(e, s));
                        }
                    });
                });
            }
        })
        .WithMetadata(new DocumentMetadata
        {
            Title = C(m.Title),
            Author = C(m.Publisher),
            Creator = C(m.Title),
            Producer = C(m.Publisher),
            Subject = "User manual",
            CreationDate = DateTimeOffset.Now,
            ModifiedDate = DateTimeOffset.Now,
        });

    /// <summary>Lower-cased, hyphen-safe identifier for a chapter group, used as its section id.</summary>
    private static string Slug(string s) =>
        new(s.ToLowerInvariant().Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray());

    /// <summary>
    /// A contents entry that links to a section and right-aligns its page number, so
    /// every line reads <c>Title ……… 12</c>.
    /// </summary>
    private static void ContentsLine(IContainer c, string title, string section, bool bold) =>
        c.SectionLink(section).Row(row =>
        {
            // The title takes the remaining width. Group lines are drawn at 11 pt in semibold navy
            // and section lines at 10 pt in the default colour.
            var text = row.RelativeItem().Text(C(title))
                .FontSize(bold ? 11 : 10f);
            if (bold) text.SemiBold().FontColor(Navy);

            // The 40-point column shows the first page of the named section, which QuestPDF
            // resolves once layout is known. The link wraps the whole row, number included.
            row.ConstantItem(40).AlignRight().Text(t => t.BeginPageNumberOfSection(section).FontColor(Muted).FontSize(10));
        });

    private static void Cover(PageDescriptor page, ManualDocument m)
    {
        // A zero margin with a navy page colour lets the banner fill the sheet. Cover never calls
        // Frame, so the cover has no header or footer.
        page.Size(PageSizes.A4);
        page.Margin(0);
        page.PageColor(Navy);

        page.Content().Padding(56).Column(col =>
        {
            // The publisher's logo, when there is one.
            if (m.LogoPath is not null && File.Exists(m.LogoPath))
                col.Item().Width(90).Height(90).Image(m.LogoPath).FitArea();

            col.Item().PaddingTop(150).Text("USER MANUAL")
                .FontSize(12).LetterSpacing(0.2f).FontColor("#9FC9F5");
            col.Item().PaddingTop(8).Text(C(m.Title))
                .FontSize(38).Bold().FontColor(Colors.White);
            col.Item().PaddingTop(6).Text(C(m.Tagline))
                .FontSize(16).FontColor("#D6E8FB");

            col.Item().PaddingTop(28).Width(80).LineHorizontal(3).LineColor(Blue);

            col.Item().PaddingTop(28).Text("Employees · Time Clock · Timesheets · Leave · Documents · Reports · Backup")
                .FontSize(11).FontColor("#D6E8FB");

            // The month and year come from the clock when the page is composed and use the current
            // culture's month names.
            col.Item().PaddingTop(200).Text($"Version {C(m.Version)}  ·  {DateTime.Now:MMMM yyyy}")
                .FontSize(10).FontColor("#9FC9F5");
            col.Item().Text(C(m.Publisher) + "  ·  " + C(m.Website))
                .FontSize(10).FontColor("#9FC9F5");
        });
    }

    /// <summary>
    /// Shared setup for every page except the cover: A4, 46 by 34 point margins, the default body
    /// style, and a header and footer. The footer's page number counts pages across the whole
    /// document, which is the same numbering the contents lines show.
    /// </summary>
    private static void Frame(PageDescriptor page, ManualDocument m)
    {
        page.Size(PageSizes.A4);
        page.MarginHorizontal(46);
        page.MarginVertical(34);
        page.PageColor(Colors.White);
        page.DefaultTextStyle(t => t.FontSize(10).FontColor(Text).LineHeight(1.35f));

        page.Header().Row(row =>
        {
            row.RelativeItem().Text(C(m.Title) + " - User Manual").FontSize(8).FontColor(Muted);
            row.RelativeItem().AlignRight().Text(C(m.Publisher)).FontSize(8).FontColor(Muted);
        });

        page.Footer().Row(row =>
        {
            row.RelativeItem().Text("Version " + C(m.Version)).FontSize(8).FontColor(Muted);
            row.RelativeItem().AlignRight().Text(t =>
            {
                t.Span("Page ").FontSize(8).FontColor(Muted);
                t.CurrentPageNumber().FontSize(8).FontColor(Muted);
            });
        });
    }

    /// <summary>
    /// Lists the quick-start entry first. Each non-empty group then gets a bold chapter line with
    /// its sections indented 14 points below, in the same order Create draws them.
    /// </summary>
    private static void Contents(PageDescriptor page, ManualDocument m)
    {
        Frame(page, m);

        page.Content().PaddingVertical(12).Column(col =>
        {
            col.Spacing(6);
            col.Item().Text("Contents").FontSize(22).SemiBold().FontColor(Navy);
            col.Item().PaddingBottom(6).LineHorizontal(1).LineColor(Border);

            col.Item().Element(e => ContentsLine(e, "Quick-start guide", "quick-start", bold: true));
            foreach (var group in m.Groups)
            {
                var sections = m.Sections.Where(s => s.Group == group).ToList();
                if (sections.Count == 0) continue;
                col.Item().PaddingTop(6).Element(e => ContentsLine(e, group, "group-" + Slug(group), bold: true));
                foreach (var s in sections)
                    col.Item().PaddingLeft(14).Element(e => ContentsLine(e, s.Title, s.Id, bold: false));
            }
        });
    }

    /// <summary>The numbered first-run route, each step pointing at the chapter that explains it.</summary>
    private static void QuickStart(PageDescriptor page, ManualDocument m)
    {
        Frame(page, m);

        page.Content().PaddingVertical(12).Column(col =>
        {
            col.Spacing(8);
            // Registers the "quick-start" anchor that the first contents line points to.
            col.Item().Section("quick-start").Text("Quick-start guide").FontSize(22).SemiBold().FontColor(Navy);
            col.Item().Text(
                "Follow these steps in order the first time you use PelneNix. Each step names the chapter that explains it in detail.")
              .FontColor(Muted);

            col.Item().PaddingTop(4).Column(list =>
            {
                list.Spacing(5);
                for (var i = 0; i < m.QuickStart.Count; i++)
                {
                    // Each entry pairs step text with a section Id, which is looked up among all
                    // sections. When no section matches, the step is shown alone, without a title
                    // or page reference.
                    var (step, id) = m.QuickStart[i];
                    var target = m.Sections.FirstOrDefault(s => s.Id == id);
                    list.Item().Row(row =>
                    {
                        row.ConstantItem(26).Height(20).Background(Blue)
                           .AlignCenter().AlignMiddle()
                           .Text((i + 1).ToString()).FontColor(Colors.White).FontSize(9).SemiBold();
                        row.ConstantItem(10);
                        row.RelativeItem().AlignMiddle().Text(t =>
                        {
                            t.Span(C(step)).FontSize(10.5f).SemiBold();
                            if (target is not null)
                                t.Span("   see \"" + C(target.Title) + "\", page ")
                                    .FontColor(Muted).FontSize(9);
                            if (target is not null)
                                t.BeginPageNumberOfSection(id).FontColor(Muted).FontSize(9);
                        });
                    });
                }
            });

            col.Item().PaddingTop(10).Background(TipBack).Padding(12).Column(c =>
            {
                c.Item().Text("Try it with sample data").SemiBold().FontColor(Navy);
                c.Item().PaddingTop(3).Text(C(m.DemoNote)).FontSize(9.5f);
            });
        });
    }

    private static void Section(IContainer c, ManualSection s)
    {
        // Registers s.Id as the anchor that contents lines and quick-start page references resolve
        // against.
        c.Section(s.Id).Column(col =>
        {
            col.Spacing(8);
            col.Item().Text(C(s.Title)).FontSize(18).SemiBold().FontColor(Navy);
            col.Item().Text(C(s.Summary)).Italic().FontColor(Muted);

            // Labelled draws nothing for blank text, so any of these three fields may be left
            // empty.
            col.Item().Element(e => Labelled(e, "What it does", s.What));
            col.Item().Element(e => Labelled(e, "When to use it", s.When));
            col.Item().Element(e => Labelled(e, "Before you start", s.Before));

            if (s.Steps.Count > 0)
            {
                col.Item().PaddingTop(4).Text("Step by step").SemiBold().FontColor(Navy).FontSize(11);
                col.Item().Column(steps =>
                {
                    steps.Spacing(4);
                    for (var i = 0; i < s.Steps.Count; i++)
                    {
                        // Steps are numbered from one, so the first entry of s.Steps is labelled
                        // "Step 1".
                        var n = i + 1;
                        var step = s.Steps[i];
                        steps.Item().Row(row =>
                        {
                            row.ConstantItem(42).Text($"Step {n}").SemiBold().FontColor(Blue).FontSize(9);
                            row.RelativeItem().Text(C(step));
                        });
                    }
                });
            }

            // The screenshot and its caption appear only when the file exists at render time; a
            // missing file drops both instead of failing the render. FitWidth scales the image to
            // the column width.
            if (s.ImagePath is not null && File.Exists(s.ImagePath))
            {
                col.Item().PaddingTop(4)
                   .Border(1).BorderColor(Border).Padding(4)
                   .Image(s.ImagePath).FitWidth();
                col.Item().AlignCenter().Text(C(s.Caption)).FontSize(8.5f).Italic().FontColor(Muted);
            }

            // Drawn only for a non-empty list; each tip becomes its own bulleted line at 9.5 pt.
            if (s.Tips.Count > 0)
            {
                col.Item().Background(TipBack).Padding(10).Column(t =>
                {
                    t.Item().Text("Tips").SemiBold().FontColor(Navy);
                    foreach (var tip in s.Tips)
                        t.Item().PaddingTop(2).Text("·  " + C(tip)).FontSize(9.5f);
                });
            }

            // Each problem becomes a bordered row with its description in semibold above its fix,
            // under a shaded heading.
            if (s.Problems.Count > 0)
            {
                col.Item().Border(1).BorderColor(Border).Column(p =>
                {
                    p.Item().Background(Soft).Padding(8).Text("If something isn't right").SemiBold().FontColor(Navy);
                    foreach (var pr in s.Problems)
                        p.Item().BorderTop(1).BorderColor(Border).Padding(8).Column(x =>
                        {
                            x.Item().Text(C(pr.Problem)).SemiBold().FontSize(9.5f);
                            x.Item().Text(C(pr.Fix)).FontSize(9.5f);
                        });
                });
            }
        });
    }

    private static void Labelled(IContainer c, string label, string text)
    {
        // Null, empty or whitespace text adds nothing to the container, which leaves the caller's
        // column item empty.
        if (string.IsNullOrWhiteSpace(text)) return;
        c.Text(t =>
        {
            // The label is a run by itself so it can take the accent colour without the
            // whole paragraph following it.
            t.Span(label + ". ").SemiBold().FontColor(Navy);
            t.Span(C(text));
        });
    }
}
