// Stand-in for QuestPDF (not served here): the document, its page loop, and PDF / PNG output via SkiaSharp.
using QuestPDF.Engine;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Fluent;

public sealed class Document : IDocument
{
    internal readonly List<PageDescriptor> Pages = new();
    internal DocumentMetadata Metadata = new();

    private Document() { }

    public static Document Create(Action<DocumentContainer> build)
    {
        var document = new Document();
        build(new DocumentContainer(document));
        return document;
    }

    public Document WithMetadata(DocumentMetadata metadata)
    {
        Metadata = metadata;
        return this;
    }

    internal sealed record Page(SKPicture Picture, float Width, float Height);

    /// <summary>
    /// Lays out and records every page. Page totals and section pages are only known afterwards, so it
    /// repeats with the previous pass's numbers until they stop changing.
    /// </summary>
    internal List<Page> Render()
    {
        var total = 0;
        var known = new Dictionary<string, int>();
        for (var pass = 0; ; pass++)
        {
            var ctx = new Ctx { TotalPages = total, Known = known };
            var pages = RenderOnce(ctx);
            var stable = ctx.Page == total && ctx.Sections.Count == known.Count
                && ctx.Sections.All(s => known.TryGetValue(s.Key, out var p) && p == s.Value);
            if (stable || pass == 4) return pages;
            foreach (var p in pages) p.Picture.Dispose();
            total = ctx.Page;
            known = ctx.Sections;
        }
    }

    private List<Page> RenderOnce(Ctx ctx)
    {
        var pages = new List<Page>();
        foreach (var def in Pages)
        {
            ctx.Style = Style.Default.With(def.Style);
            float pw = def.PageSize.Width, ph = def.PageSize.Height, w = Math.Max(0, pw - def.Left - def.Right);
            Element? remaining = def.ContentSlot?.Content ?? Empty.Instance;
            while (remaining != null)
            {
                // Real QuestPDF throws a DocumentLayoutException when content can never fit on a
                // page. This stub throws InvalidOperationException only after 100,000 pages in one
                // pass, and otherwise drops content that cannot be placed.
                if (++ctx.Page > 100_000) throw new InvalidOperationException("Layout does not terminate.");
                var header = def.HeaderSlot?.Content ?? Empty.Instance;
                var footer = def.FooterSlot?.Content ?? Empty.Instance;
                var hh = header.Measure(w, float.PositiveInfinity, ctx).H;
                var fh = footer.Measure(w, float.PositiveInfinity, ctx).H;
                var top = def.Top + hh;
                var available = Math.Max(0, ph - def.Bottom - fh - top);
                var piece = remaining.Split(w, available, true, ctx);

                using var recorder = new SKPictureRecorder();
                var canvas = recorder.BeginRecording(SKRect.Create(pw, ph));
                using (var paint = new SKPaint { Color = Element.Parse(def.Color) })
                    canvas.DrawRect(SKRect.Create(pw, ph), paint);
                header.Draw(canvas, SKRect.Create(def.Left, def.Top, w, hh), ctx);
                if (piece.Head != null)
                {
                    canvas.Save();
                    canvas.ClipRect(SKRect.Create(def.Left, top, w, available));
                    piece.Head.Draw(canvas, SKRect.Create(def.Left, top, w, piece.Height), ctx);
                    canvas.Restore();
                }
                footer.Draw(canvas, SKRect.Create(def.Left, ph - def.Bottom - fh, w, fh), ctx);
                pages.Add(new Page(recorder.EndRecording(), pw, ph));

                // Content that cannot be placed even on an empty page is dropped rather than looping.
                remaining = piece.Head == null && ReferenceEquals(piece.Tail, remaining) ? null : piece.Tail;
            }
        }
        return pages;
    }

    internal void WritePdf(Stream stream)
    {
        var pages = Render();
        var m = Metadata;
        var meta = new SKDocumentPdfMetadata
        {
            Title = m.Title, Author = m.Author, Subject = m.Subject, Creator = m.Creator, Producer = m.Producer,
            Creation = m.CreationDate.LocalDateTime, Modified = m.ModifiedDate.LocalDateTime,
            RasterDpi = 7200 // fine page-size rounding (A4 stays 595.28 x 841.89); nothing here is rasterised
        };
        using (var pdf = SKDocument.CreatePdf(stream, meta))
        {
            foreach (var page in pages)
            {
                var canvas = pdf.BeginPage(page.Width, page.Height);
                canvas.DrawPicture(page.Picture);
                pdf.EndPage();
            }
            pdf.Close();
        }
        foreach (var page in pages) page.Picture.Dispose();
    }

    internal List<byte[]> WriteImages(ImageGenerationSettings settings)
    {
        var pages = Render();
        var scale = settings.RasterDpi / 72f;
        var images = new List<byte[]>();
        foreach (var page in pages)
        {
            var info = new SKImageInfo(Math.Max(1, (int)Math.Ceiling(page.Width * scale)),
                Math.Max(1, (int)Math.Ceiling(page.Height * scale)));
            using var surface = SKSurface.Create(info);
            surface.Canvas.Clear(SKColors.White);
            surface.Canvas.Scale(scale);
            surface.Canvas.DrawPicture(page.Picture);
            using var image = surface.Snapshot();
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            images.Add(data.ToArray());
            page.Picture.Dispose();
        }
        return images;
    }
}

public static class DocumentExtensions
{
    /// <summary>
    /// Only documents built by Document.Create get through; any other IDocument gives an
    /// ArgumentException. Real QuestPDF instead generates a user class that implements IDocument by
    /// calling its Compose method.
    /// </summary>
    private static Document D(IDocument d) => d as Document ?? throw new ArgumentException("Not a document of this library.", nameof(d));

    public static void GeneratePdf(this IDocument document, string path)
    {
        using var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        D(document).WritePdf(file);
    }

    public static byte[] GeneratePdf(this IDocument document)
    {
        using var memory = new MemoryStream();
        D(document).WritePdf(memory);
        return memory.ToArray();
    }

    /// <summary>One PNG per page at settings.RasterDpi, on a white background.</summary>
    public static IEnumerable<byte[]> GenerateImages(this IDocument document, ImageGenerationSettings settings) =>
        D(document).WriteImages(settings);
}
