// Stand-in for QuestPDF (not served here): the fluent builder API the callers use.
using QuestPDF.Engine;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Fluent;

public sealed class PageDescriptor
{
    internal PageSize PageSize = PageSizes.A4;
    internal float Left, Top, Right, Bottom;
    internal string Color = "#FFFFFF";
    internal TextStyle? Style;
    internal Slot? HeaderSlot, ContentSlot, FooterSlot;

    internal PageDescriptor() { }

    public void Size(PageSize size) => PageSize = size;
    public void Margin(float value) => Left = Top = Right = Bottom = value;
    public void MarginHorizontal(float value) => Left = Right = value;
    public void MarginVertical(float value) => Top = Bottom = value;
    public void PageColor(string color) => Color = color;
    public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Style = style(Style ?? new TextStyle());
    public IContainer Header() => HeaderSlot ??= new Slot();
    public IContainer Content() => ContentSlot ??= new Slot();
    public IContainer Footer() => FooterSlot ??= new Slot();
}

public sealed class DocumentContainer
{
    private readonly Document document;
    internal DocumentContainer(Document document) => this.document = document;

    /// <summary>Adds a page sequence: its content flows over as many pages as it needs.</summary>
    public void Page(Action<PageDescriptor> build)
    {
        var page = new PageDescriptor();
        build(page);
        document.Pages.Add(page);
    }
}

public sealed class ColumnDescriptor
{
    internal readonly ColumnEl Column = new(new List<Slot>());
    internal ColumnDescriptor() { }
    public void Spacing(float value) => Column.Spacing = value;
    public IContainer Item() { var s = new Slot(); Column.Items.Add(s); return s; }
}

public sealed class RowDescriptor
{
    internal readonly RowEl Row = new();
    internal RowDescriptor() { }
    public IContainer ConstantItem(float size) { var s = new Slot(); Row.Items.Add((s, size, true)); return s; }
    public IContainer RelativeItem(float size = 1) { var s = new Slot(); Row.Items.Add((s, size, false)); return s; }
}

public sealed class TableDescriptor
{
    internal readonly TableEl Table = new(new(), new(), new());
    internal TableDescriptor() { }
    public void ColumnsDefinition(Action<TableColumnsDescriptor> define) => define(new TableColumnsDescriptor(Table));
    public void Header(Action<TableHeaderDescriptor> build) => build(new TableHeaderDescriptor(Table));
    public IContainer Cell() { var s = new Slot(); Table.Cells.Add(s); return s; }
}

public sealed class TableColumnsDescriptor
{
    private readonly TableEl table;
    internal TableColumnsDescriptor(TableEl table) => this.table = table;
    public void ConstantColumn(float width) => table.Columns.Add((width, true));
    public void RelativeColumn(float size = 1) => table.Columns.Add((size, false));
}

public sealed class TableHeaderDescriptor
{
    private readonly TableEl table;
    internal TableHeaderDescriptor(TableEl table) => this.table = table;
    public IContainer Cell() { var s = new Slot(); table.Header.Add(s); return s; }
}

public sealed class TextDescriptor
{
    internal readonly List<SpanDef> Spans = new();
    internal TextDescriptor() { }
    private TextSpanDescriptor Add(SpanDef span) { Spans.Add(span); return new TextSpanDescriptor(span); }

    public TextSpanDescriptor Span(string? text) => Add(new SpanDef { Text = text ?? "" });
    public TextSpanDescriptor CurrentPageNumber() => Add(new SpanDef { Dynamic = c => c.Page.ToString() });
    public TextSpanDescriptor TotalPages() => Add(new SpanDef { Dynamic = c => c.TotalPages.ToString() });
    public TextSpanDescriptor BeginPageNumberOfSection(string section) =>
        Add(new SpanDef { Dynamic = c => c.Known.TryGetValue(section, out var p) ? p.ToString() : "?" });
}

public sealed class TextSpanDescriptor
{
    private readonly SpanDef span;
    internal TextSpanDescriptor(SpanDef span) => this.span = span;
    public TextSpanDescriptor FontSize(float size) { span.Size = size; return this; }
    public TextSpanDescriptor FontColor(string color) { span.Color = color; return this; }
    public TextSpanDescriptor Bold() { span.Weight = 700; return this; }
    public TextSpanDescriptor SemiBold() { span.Weight = 600; return this; }
    public TextSpanDescriptor Italic() { span.Italic = true; return this; }
    /// <summary>Extra space after each character, as a fraction of the font size.</summary>
    public TextSpanDescriptor LetterSpacing(float value) { span.LetterSpacing = value; return this; }
}

public sealed class ImageDescriptor
{
    private readonly ImageEl image;
    internal ImageDescriptor(ImageEl image) => this.image = image;
    public ImageDescriptor FitArea() { image.Area = true; return this; }
    public ImageDescriptor FitWidth() { image.Area = false; return this; }
}

public sealed class LineDescriptor
{
    private readonly LineEl line;
    internal LineDescriptor(LineEl line) => this.line = line;
    public LineDescriptor LineColor(string color) { line.Color = color; return this; }
}

public static class ContainerExtensions
{
    private static Slot S(IContainer c) => c as Slot ?? throw new ArgumentException("Not a container of this library.", nameof(c));
    /// <summary>
    /// Put overwrites any child the slot already holds, so a second content call on the same
    /// container replaces the first. Real QuestPDF throws a DocumentComposeException when a second
    /// child is assigned to a single-child container.
    /// </summary>
    private static T Put<T>(IContainer c, T e) where T : Element { S(c).Child = e; return e; }
    private static IContainer Wrap(IContainer c, Wrapper w) => Put(c, w).Slot;

    public static void Column(this IContainer c, Action<ColumnDescriptor> build)
    { var d = new ColumnDescriptor(); build(d); Put(c, d.Column); }

    public static void Row(this IContainer c, Action<RowDescriptor> build)
    { var d = new RowDescriptor(); build(d); Put(c, d.Row); }

    public static void Table(this IContainer c, Action<TableDescriptor> build)
    { var d = new TableDescriptor(); build(d); Put(c, d.Table); }

    public static TextSpanDescriptor Text(this IContainer c, string? text)
    { var d = new TextDescriptor(); var span = d.Span(text); Put(c, new TextEl(d.Spans)); return span; }

    public static void Text(this IContainer c, Action<TextDescriptor> build)
    { var d = new TextDescriptor(); build(d); Put(c, new TextEl(d.Spans)); }

    /// <summary>
    /// Empty data, or bytes that Skia cannot decode, leave a null image that measures zero and
    /// draws nothing. Real QuestPDF throws a DocumentComposeException when it cannot decode the
    /// image.
    /// </summary>
    public static ImageDescriptor Image(this IContainer c, byte[] data) =>
        new(Put(c, new ImageEl(data is { Length: > 0 } ? SKImage.FromEncodedData(data) : null)));

    public static ImageDescriptor Image(this IContainer c, string path) => c.Image(File.ReadAllBytes(path));

    public static LineDescriptor LineHorizontal(this IContainer c, float thickness) => new(Put(c, new LineEl(thickness)));

    public static void Element(this IContainer c, Action<IContainer> build) => build(c);
    public static void PageBreak(this IContainer c) => Put(c, new PageBreakEl());
    public static IContainer Section(this IContainer c, string name) => Wrap(c, new SectionEl(name));
    public static IContainer SectionLink(this IContainer c, string name) => Wrap(c, new LinkEl(name));

    public static IContainer Padding(this IContainer c, float v) => Wrap(c, new PaddingEl(v, v, v, v));
    public static IContainer PaddingTop(this IContainer c, float v) => Wrap(c, new PaddingEl(0, v, 0, 0));
    public static IContainer PaddingBottom(this IContainer c, float v) => Wrap(c, new PaddingEl(0, 0, 0, v));
    public static IContainer PaddingLeft(this IContainer c, float v) => Wrap(c, new PaddingEl(v, 0, 0, 0));
    public static IContainer PaddingRight(this IContainer c, float v) => Wrap(c, new PaddingEl(0, 0, v, 0));
    public static IContainer PaddingHorizontal(this IContainer c, float v) => Wrap(c, new PaddingEl(v, 0, v, 0));
    public static IContainer PaddingVertical(this IContainer c, float v) => Wrap(c, new PaddingEl(0, v, 0, v));

    public static IContainer Width(this IContainer c, float v) => Wrap(c, new WidthEl(v));
    public static IContainer Height(this IContainer c, float v) => Wrap(c, new HeightEl(v));

    // Consecutive Align calls (e.g. AlignRight().AlignMiddle()) set both axes of one element.
    private static IContainer Align(IContainer c, int h, int v)
    {
        var a = S(c).Owner as AlignEl;
        if (a == null || a.Slot != c || a.Slot.Child != null) { a = new AlignEl(); Wrap(c, a); }
        if (h >= 0) a.H = h;
        if (v >= 0) a.V = v;
        return a.Slot;
    }
    public static IContainer AlignLeft(this IContainer c) => Align(c, 0, -1);
    public static IContainer AlignCenter(this IContainer c) => Align(c, 1, -1);
    public static IContainer AlignRight(this IContainer c) => Align(c, 2, -1);
    public static IContainer AlignMiddle(this IContainer c) => Align(c, -1, 1);

    public static IContainer Border(this IContainer c, float v) => Wrap(c, new BorderEl(v, v, v, v));
    public static IContainer BorderTop(this IContainer c, float v) => Wrap(c, new BorderEl(0, v, 0, 0));
    public static IContainer BorderBottom(this IContainer c, float v) => Wrap(c, new BorderEl(0, 0, 0, v));

    /// <summary>Colours the border set by the Border call just before.</summary>
    public static IContainer BorderColor(this IContainer c, string color)
    {
        if (S(c).Owner is BorderEl b) b.Color = color;
        return c;
    }

    public static IContainer Background(this IContainer c, string color) => Wrap(c, new BackgroundEl(color));
}
