// Stand-in for QuestPDF (not served here): the layout tree. Every element can measure itself,
// split itself at a page's remaining height (head placed here, tail carried on), and draw itself.
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Engine;

/// <summary>A slot holding at most one element; what the fluent calls hand back as IContainer.</summary>
internal sealed class Slot : IContainer
{
    public Element? Child;
    public Element? Owner;
    public Element Content => Child ?? Empty.Instance;
    public static Slot Of(Element e) => new() { Child = e };
}

internal readonly record struct Box(float W, float H);

/// <summary>Result of splitting: Head fits here (Height tall), Tail goes on; either may be null.</summary>
internal readonly record struct Piece(Element? Head, float Height, Element? Tail);

/// <summary>State of one layout-and-draw pass.</summary>
internal sealed class Ctx
{
    public int Page;
    public int TotalPages;                              // from the previous pass
    public Dictionary<string, int> Known = new();       // section start pages from the previous pass
    public Dictionary<string, int> Sections = new();    // section start pages seen in this pass
    public Style Style = Style.Default;                 // the page's default text style
    public int TextAlign;                               // 0 left, 1 centre, 2 right: set by horizontal Align
}

internal abstract class Element
{
    public const float Eps = 0.01f;
    public abstract Box Measure(float w, float h, Ctx ctx);

    /// <summary>Atomic by default: all or nothing; at the top of a page it is placed anyway.</summary>
    public virtual Piece Split(float w, float h, bool top, Ctx ctx)
    {
        var s = Measure(w, h, ctx);
        if (s.H <= h + Eps) return new(this, s.H, null);
        return top ? new(this, h, null) : new(null, 0, this);
    }

    public abstract void Draw(SKCanvas c, SKRect r, Ctx ctx);

    public static SKColor Parse(string? hex) => SKColor.TryParse(hex ?? "", out var c) ? c : SKColors.Black;
    protected static SKPaint Fill(string? hex) => new() { Color = Parse(hex), IsAntialias = true, Style = SKPaintStyle.Fill };
}

internal sealed class Empty : Element
{
    public static readonly Empty Instance = new();
    public override Box Measure(float w, float h, Ctx ctx) => new(0, 0);
    public override void Draw(SKCanvas c, SKRect r, Ctx ctx) { }
}

internal sealed class PageBreakEl : Element
{
    public override Box Measure(float w, float h, Ctx ctx) => new(0, 0);
    public override void Draw(SKCanvas c, SKRect r, Ctx ctx) { }
}

/// <summary>An element with one child slot and optional insets; splits by splitting its child.</summary>
internal abstract class Wrapper : Element
{
    public readonly Slot Slot;
    protected Wrapper() => Slot = new Slot { Owner = this };
    public Element Child => Slot.Content;
    protected virtual (float L, float T, float R, float B) Insets => default;

    /// <summary>A copy wrapping another child, or null when this wrapper is atomic.</summary>
    protected virtual Wrapper? With(Element child) => null;

    protected Wrapper Around(Element child) { var w = With(child)!; w.Slot.Child = child; return w; }

    public override Box Measure(float w, float h, Ctx ctx)
    {
        var (l, t, r, b) = Insets;
        var s = Child.Measure(Math.Max(0, w - l - r), h - t - b, ctx);
        return new(s.W + l + r, s.H + t + b);
    }

    public override Piece Split(float w, float h, bool top, Ctx ctx)
    {
        if (With(Empty.Instance) == null) return base.Split(w, h, top, ctx);
        var (l, t, r, b) = Insets;
        var p = Child.Split(Math.Max(0, w - l - r), h - t - b, top, ctx);
        if (p.Head == null) return new(null, 0, p.Tail == null ? null : ReferenceEquals(p.Tail, Child) ? this : Around(p.Tail));
        var head = ReferenceEquals(p.Head, Child) ? this : Around(p.Head);
        return new(head, p.Height + t + b, p.Tail == null ? null : Around(p.Tail));
    }

    public override void Draw(SKCanvas c, SKRect r, Ctx ctx)
    {
        var (l, t, rr, b) = Insets;
        Child.Draw(c, new SKRect(r.Left + l, r.Top + t, Math.Max(r.Left + l, r.Right - rr), Math.Max(r.Top + t, r.Bottom - b)), ctx);
    }
}

internal sealed class PaddingEl(float l, float t, float r, float b) : Wrapper
{
    protected override (float L, float T, float R, float B) Insets => (l, t, r, b);
    protected override Wrapper? With(Element child) => new PaddingEl(l, t, r, b);
}

internal sealed class BackgroundEl(string color) : Wrapper
{
    protected override Wrapper? With(Element child) => new BackgroundEl(color);
    public override void Draw(SKCanvas c, SKRect r, Ctx ctx)
    {
        using var p = Fill(color);
        c.DrawRect(r, p);
        base.Draw(c, r, ctx);
    }
}

internal sealed class BorderEl(float l, float t, float r, float b) : Wrapper
{
    public string Color = "#000000";
    protected override Wrapper? With(Element child) => new BorderEl(l, t, r, b) { Color = Color };
    public override void Draw(SKCanvas c, SKRect rect, Ctx ctx)
    {
        base.Draw(c, rect, ctx);
        using var p = Fill(Color);
        // Each edge is a filled band centred on the edge of the element's box.
        if (t > 0) c.DrawRect(SKRect.Create(rect.Left - l / 2, rect.Top - t / 2, rect.Width + (l + r) / 2, t), p);
        if (b > 0) c.DrawRect(SKRect.Create(rect.Left - l / 2, rect.Bottom - b / 2, rect.Width + (l + r) / 2, b), p);
        if (l > 0) c.DrawRect(SKRect.Create(rect.Left - l / 2, rect.Top - t / 2, l, rect.Height + (t + b) / 2), p);
        if (r > 0) c.DrawRect(SKRect.Create(rect.Right - r / 2, rect.Top - t / 2, r, rect.Height + (t + b) / 2), p);
    }
}

/// <summary>Marks where a named section starts; its first drawn page is its page number.</summary>
internal sealed class SectionEl(string name) : Wrapper
{
    protected override Wrapper? With(Element child) => new SectionEl(name);
    public override void Draw(SKCanvas c, SKRect r, Ctx ctx)
    {
        if (ctx.Sections.TryAdd(name, ctx.Page))
            c.DrawNamedDestinationAnnotation(new SKPoint(r.Left, r.Top), name);
        base.Draw(c, r, ctx);
    }
}

/// <summary>Makes its area a PDF link to a named section.</summary>
internal sealed class LinkEl(string name) : Wrapper
{
    protected override Wrapper? With(Element child) => new LinkEl(name);
    public override void Draw(SKCanvas c, SKRect r, Ctx ctx)
    {
        base.Draw(c, r, ctx);
        c.DrawLinkDestinationAnnotation(r, name);
    }
}

/// <summary>Fixed width (at most the space available), left-aligned.</summary>
internal sealed class WidthEl(float width) : Wrapper
{
    public override Box Measure(float w, float h, Ctx ctx)
    {
        var ww = Math.Min(width, w);
        return new(ww, Child.Measure(ww, h, ctx).H);
    }
    public override void Draw(SKCanvas c, SKRect r, Ctx ctx) =>
        Child.Draw(c, new SKRect(r.Left, r.Top, r.Left + Math.Min(width, r.Width), r.Bottom), ctx);
}

/// <summary>Fixed height; the child gets exactly that height.</summary>
internal sealed class HeightEl(float height) : Wrapper
{
    public override Box Measure(float w, float h, Ctx ctx) => new(Child.Measure(w, height, ctx).W, height);
    public override void Draw(SKCanvas c, SKRect r, Ctx ctx) =>
        Child.Draw(c, new SKRect(r.Left, r.Top, r.Right, r.Top + height), ctx);
}

/// <summary>Places the child at its own size inside the box. H: 0 left, 1 centre, 2 right; V: 1 middle; -1 = stretch.</summary>
internal sealed class AlignEl : Wrapper
{
    public int H = -1, V = -1;
    public override void Draw(SKCanvas c, SKRect r, Ctx ctx)
    {
        var s = Child.Measure(r.Width, r.Height, ctx);
        float w = H < 0 ? r.Width : Math.Min(s.W, r.Width), h = V < 0 ? r.Height : Math.Min(s.H, r.Height);
        var x = r.Left + (H < 0 ? 0 : (r.Width - w) * H / 2f);
        var y = r.Top + (V < 0 ? 0 : (r.Height - h) * V / 2f);
        var align = ctx.TextAlign;
        if (H >= 0) ctx.TextAlign = H;   // lines of wrapped text follow the alignment too
        Child.Draw(c, SKRect.Create(x, y, w, h), ctx);
        ctx.TextAlign = align;
    }
}

internal sealed class LineEl(float thickness) : Element
{
    public string Color = "#000000";
    public override Box Measure(float w, float h, Ctx ctx) => new(w, thickness);
    public override void Draw(SKCanvas c, SKRect r, Ctx ctx)
    {
        using var p = Fill(Color);
        c.DrawRect(SKRect.Create(r.Left, r.Top, r.Width, thickness), p);
    }
}

/// <summary>A raster image scaled to the width (FitWidth) or into the box (FitArea), centred when drawn.</summary>
internal sealed class ImageEl(SKImage? image) : Element
{
    public bool Area;
    public override Box Measure(float w, float h, Ctx ctx)
    {
        if (image == null || image.Width == 0 || image.Height == 0) return new(0, 0);
        var s = w / image.Width;
        if (Area && !float.IsInfinity(h)) s = Math.Min(s, Math.Max(0, h) / image.Height);
        return new(image.Width * s, image.Height * s);
    }
    public override void Draw(SKCanvas c, SKRect r, Ctx ctx)
    {
        if (image == null || image.Width == 0 || image.Height == 0) return;
        var s = Math.Min(r.Width / image.Width, r.Height / image.Height);
        float w = image.Width * s, h = image.Height * s;
        var dest = SKRect.Create(r.Left + (r.Width - w) / 2, r.Top + (r.Height - h) / 2, w, h);
        c.DrawImage(image, dest, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
    }
}

/// <summary>Items stacked vertically with spacing; splits between items (and inside the item that overflows).</summary>
internal sealed class ColumnEl(List<Slot> items, float spacing = 0) : Element
{
    public float Spacing = spacing;
    public readonly List<Slot> Items = items;
    private IEnumerable<Element> Parts => Items.Select(s => s.Content).Where(e => e is not PageBreakEl);

    public override Box Measure(float w, float h, Ctx ctx)
    {
        float width = 0, height = 0; var n = 0;
        foreach (var e in Parts)
        {
            var s = e.Measure(w, float.PositiveInfinity, ctx);
            width = Math.Max(width, s.W); height += s.H; n++;
        }
        return new(width, height + Spacing * Math.Max(0, n - 1));
    }

    public override Piece Split(float w, float h, bool top, Ctx ctx)
    {
        var placed = new List<Slot>();
        float used = 0;
        for (var i = 0; i < Items.Count; i++)
        {
            var item = Items[i].Content;
            Slot[] Rest(int from) => Items.Skip(from).ToArray();
            if (item is PageBreakEl)
            {
                if (placed.Count == 0 && top) continue;   // already at the top of a page
                var after = Rest(i + 1);
                var tail = after.Length == 0 ? null : new ColumnEl([.. after], Spacing);
                return placed.Count == 0 ? new(null, 0, tail) : new(new ColumnEl(placed, Spacing), used, tail);
            }
            var gap = placed.Count > 0 ? Spacing : 0;
            var p = item.Split(w, h - used - gap, top && placed.Count == 0, ctx);
            if (p.Head != null) { placed.Add(Slot.Of(p.Head)); used += gap + p.Height; }
            if (p.Tail != null)
            {
                var tail = new ColumnEl([Slot.Of(p.Tail), .. Rest(i + 1)], Spacing);
                return placed.Count == 0 ? new(null, 0, i == 0 ? this : tail) : new(new ColumnEl(placed, Spacing), used, tail);
            }
        }
        return new(placed.Count == Items.Count ? this : new ColumnEl(placed, Spacing), used, null);
    }

    public override void Draw(SKCanvas c, SKRect r, Ctx ctx)
    {
        var y = r.Top;
        foreach (var e in Parts)
        {
            var s = e.Measure(r.Width, float.PositiveInfinity, ctx);
            e.Draw(c, new SKRect(r.Left, y, r.Right, y + s.H), ctx);
            y += s.H + Spacing;
        }
    }
}

/// <summary>Shares out a width between constant and relative tracks (used by rows and tables).</summary>
internal static class Tracks
{
    public static float[] Widths(List<(float Size, bool Constant)> tracks, float w)
    {
        var fixedSum = tracks.Where(t => t.Constant).Sum(t => t.Size);
        var relSum = tracks.Where(t => !t.Constant).Sum(t => t.Size);
        var rest = Math.Max(0, w - fixedSum);
        return tracks.Select(t => t.Constant ? t.Size : relSum > 0 ? rest * t.Size / relSum : 0).ToArray();
    }
}

/// <summary>Items side by side, all as tall as the tallest. Never split.</summary>
internal sealed class RowEl : Element
{
    public readonly List<(Slot Slot, float Size, bool Constant)> Items = new();
    private float[] Widths(float w) => Tracks.Widths(Items.Select(i => (i.Size, i.Constant)).ToList(), w);

    public override Box Measure(float w, float h, Ctx ctx)
    {
        var widths = Widths(w);
        float height = 0;
        for (var i = 0; i < Items.Count; i++)
            height = Math.Max(height, Items[i].Slot.Content.Measure(widths[i], h, ctx).H);
        return new(w, height);
    }

    public override void Draw(SKCanvas c, SKRect r, Ctx ctx)
    {
        var widths = Widths(r.Width);
        var x = r.Left;
        for (var i = 0; i < Items.Count; i++)
        {
            Items[i].Slot.Content.Draw(c, new SKRect(x, r.Top, x + widths[i], r.Bottom), ctx);
            x += widths[i];
        }
    }
}

/// <summary>A grid filled row by row; splits between rows and repeats its header on every part.</summary>
internal sealed class TableEl(List<(float Size, bool Constant)> columns, List<Slot> header, List<Slot> cells) : Element
{
    public readonly List<(float Size, bool Constant)> Columns = columns;
    public readonly List<Slot> Header = header, Cells = cells;
    private int N => Math.Max(1, Columns.Count);
    private int RowCount => (Cells.Count + N - 1) / N;

    private static float RowHeight(IEnumerable<Slot> row, float[] widths, Ctx ctx) =>
        row.Select((s, i) => s.Content.Measure(widths[i], float.PositiveInfinity, ctx).H).DefaultIfEmpty(0).Max();

    private IEnumerable<IEnumerable<Slot>> Rows(List<Slot> cells) =>
        Enumerable.Range(0, (cells.Count + N - 1) / N).Select(i => cells.GetRange(i * N, Math.Min(N, cells.Count - i * N)));

    public override Box Measure(float w, float h, Ctx ctx)
    {
        if (Columns.Count == 0) return new(0, 0);
        var widths = Tracks.Widths(Columns, w);
        return new(w, Rows(Header).Concat(Rows(Cells)).Sum(r => RowHeight(r, widths, ctx)));
    }

    public override Piece Split(float w, float h, bool top, Ctx ctx)
    {
        if (Columns.Count == 0) return new(this, 0, null);
        var widths = Tracks.Widths(Columns, w);
        var used = Rows(Header).Sum(r => RowHeight(r, widths, ctx));
        var fit = 0;
        foreach (var row in Rows(Cells))
        {
            var rh = RowHeight(row, widths, ctx);
            if (used + rh > h + Eps && !(top && fit == 0)) break;
            used += rh; fit++;
        }
        if (RowCount == 0) return used <= h + Eps || top ? new(this, used, null) : new(null, 0, this);
        if (fit == 0) return new(null, 0, this);
        if (fit == RowCount) return new(this, used, null);
        return new(new TableEl(Columns, Header, Cells.GetRange(0, fit * N)), used,
            new TableEl(Columns, Header, Cells.GetRange(fit * N, Cells.Count - fit * N)));
    }

    public override void Draw(SKCanvas c, SKRect r, Ctx ctx)
    {
        if (Columns.Count == 0) return;
        var widths = Tracks.Widths(Columns, r.Width);
        var y = r.Top;
        foreach (var row in Rows(Header).Concat(Rows(Cells)))
        {
            var list = row.ToList();
            var rh = RowHeight(list, widths, ctx);
            var x = r.Left;
            for (var i = 0; i < list.Count; i++)
            {
                list[i].Content.Draw(c, new SKRect(x, y, x + widths[i], y + rh), ctx);
                x += widths[i];
            }
            y += rh;
        }
    }
}
