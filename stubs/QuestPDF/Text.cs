// Stand-in for QuestPDF (not served here): text runs, styles, fonts and greedy word wrapping.
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Engine;

/// <summary>A fully resolved text style. LineHeight is a factor of the font size; null = the font's own spacing.</summary>
internal sealed record Style(float Size, string Color, int Weight, bool Italic, float LetterSpacing, float? LineHeight)
{
    public static readonly Style Default = new(12, "#000000", 400, false, 0, null);

    /// <summary>
    /// Only the size, colour and line height of a TextStyle are applied here, unlike QuestPDF,
    /// whose text styles also set font family, weight, italics and letter spacing.
    /// </summary>
    public Style With(TextStyle? s) => s == null ? this
        : this with { Size = s.Size ?? Size, Color = s.Color ?? Color, LineHeight = s.Height ?? LineHeight };

    private static readonly ConcurrentDictionary<(int, bool), SKTypeface> Faces = new();

    /// <summary>
    /// Every style is drawn in DejaVu Sans, or in Skia's default typeface if that family is not
    /// found, whereas QuestPDF uses the font family chosen in the text style.
    /// </summary>
    public SKFont Font() => new(Faces.GetOrAdd((Weight, Italic), k =>
        SKTypeface.FromFamilyName("DejaVu Sans", k.Item1, (int)SKFontStyleWidth.Normal,
            k.Item2 ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright) ?? SKTypeface.Default), Size)
    { Subpixel = true };
}

/// <summary>One run of text: fixed, or computed at layout time (page numbers).</summary>
internal sealed class SpanDef
{
    public string Text = "";
    public Func<Ctx, string>? Dynamic;
    public float? Size, LetterSpacing;
    public string? Color;
    public int? Weight;
    public bool? Italic;

    public Style Resolve(Style b) => b with
    {
        Size = Size ?? b.Size, Color = Color ?? b.Color, Weight = Weight ?? b.Weight,
        Italic = Italic ?? b.Italic, LetterSpacing = LetterSpacing ?? b.LetterSpacing
    };
}

/// <summary>A paragraph of spans wrapped to the width; splits between lines (From/Count select the lines).</summary>
internal sealed partial class TextEl(List<SpanDef> spans, int from = 0, int count = -1) : Element
{
    public readonly List<SpanDef> Spans = spans;

    private sealed record Seg(string Text, float X, Style Style);
    private sealed class Line
    {
        public readonly List<(string Text, float W, Style Style, bool Space)> Tokens = new();
        public float Width, Height, Ascent, Descent;
        public void Grow(Style s, SKFont f)
        {
            var m = f.Metrics;
            Ascent = Math.Max(Ascent, -m.Ascent);
            Descent = Math.Max(Descent, m.Descent);
            Height = Math.Max(Height, s.LineHeight is { } k ? s.Size * k : f.Spacing);
        }
    }

    [GeneratedRegex(@"\n|[^\S\n]+|[^\s]+")]
    private static partial Regex Tokens();

    private static float Width(SKFont f, Style s, string text) =>
        f.MeasureText(text) + s.LetterSpacing * s.Size * text.Length;

    private List<Line> Lines(float w, Ctx ctx)
    {
        var lines = new List<Line>();
        var cur = new Line();
        var wrapped = false;
        Style? last = null;
        SKFont? lastFont = null;

        void Flush(bool wrap)
        {
            while (cur.Tokens.Count > 0 && cur.Tokens[^1].Space)
            {
                cur.Width -= cur.Tokens[^1].W;
                cur.Tokens.RemoveAt(cur.Tokens.Count - 1);
            }
            if (cur.Height == 0 && last != null) cur.Grow(last, lastFont!);
            lines.Add(cur);
            cur = new Line();
            wrapped = wrap;
        }

        void Add(string text, float width, Style s, SKFont f, bool space)
        {
            cur.Tokens.Add((text, width, s, space));
            cur.Width += width;
            cur.Grow(s, f);
        }

        var fonts = new List<SKFont>();
        try
        {
            foreach (var span in Spans)
            {
                var style = span.Resolve(ctx.Style);
                var font = style.Font();
                fonts.Add(font);
                last = style; lastFont = font;
                var text = (span.Dynamic?.Invoke(ctx) ?? span.Text).Replace("\r", "");
                if (text.Length == 0 && cur.Tokens.Count == 0) cur.Grow(style, font);
                foreach (Match m in Tokens().Matches(text))
                {
                    var token = m.Value;
                    if (token == "\n") { Flush(false); continue; }
                    var tw = Width(font, style, token);
                    if (char.IsWhiteSpace(token[0]))
                    {
                        if (cur.Tokens.Count > 0 || !wrapped) Add(token, tw, style, font, true);
                        continue;
                    }
                    if (cur.Width + tw > w + Eps && cur.Tokens.Any(t => !t.Space)) Flush(true);
                    if (tw <= w + Eps) { Add(token, tw, style, font, false); continue; }
                    // A word longer than the line: break it between characters.
                    var start = 0;
                    for (var i = 1; i <= token.Length; i++)
                    {
                        if (i < token.Length && Width(font, style, token[start..(i + 1)]) <= w - cur.Width) continue;
                        var piece = token[start..i];
                        Add(piece, Width(font, style, piece), style, font, false);
                        start = i;
                        if (i < token.Length) Flush(true);
                    }
                }
            }
            if (cur.Tokens.Count > 0 || cur.Height > 0 || lines.Count == 0) Flush(false);
        }
        finally
        {
            foreach (var f in fonts) f.Dispose();
        }

        var skip = Math.Min(from, lines.Count);
        return lines.Skip(skip).Take(count < 0 ? lines.Count : count).ToList();
    }

    public override Box Measure(float w, float h, Ctx ctx)
    {
        var lines = Lines(w, ctx);
        return new(lines.Count == 0 ? 0 : lines.Max(l => l.Width), lines.Sum(l => l.Height));
    }

    public override Piece Split(float w, float h, bool top, Ctx ctx)
    {
        var lines = Lines(w, ctx);
        float used = 0;
        var fit = 0;
        while (fit < lines.Count && (used + lines[fit].Height <= h + Eps || top && fit == 0))
            used += lines[fit++].Height;
        if (fit == lines.Count) return new(this, used, null);
        if (fit == 0) return new(null, 0, this);
        return new(new TextEl(Spans, from, fit), used, new TextEl(Spans, from + fit, count < 0 ? -1 : count - fit));
    }

    public override void Draw(SKCanvas c, SKRect r, Ctx ctx)
    {
        var y = r.Top;
        foreach (var line in Lines(r.Width, ctx))
        {
            var baseline = y + (line.Height - line.Ascent - line.Descent) / 2 + line.Ascent;
            var x = r.Left + (r.Width - line.Width) * ctx.TextAlign / 2f;
            // Consecutive tokens of one style are drawn as one string, so the PDF text reads naturally.
            foreach (var group in Group(line))
            {
                using var font = group.Style.Font();
                using var paint = Fill(group.Style.Color);
                if (group.Style.LetterSpacing == 0)
                    c.DrawText(group.Text, x, baseline, SKTextAlign.Left, font, paint);
                else
                {
                    var cx = x;
                    foreach (var ch in group.Text)
                    {
                        c.DrawText(ch.ToString(), cx, baseline, SKTextAlign.Left, font, paint);
                        cx += Width(font, group.Style, ch.ToString());
                    }
                }
                x += group.W;
            }
            y += line.Height;
        }
    }

    private static IEnumerable<(string Text, float W, Style Style)> Group(Line line)
    {
        var i = 0;
        while (i < line.Tokens.Count)
        {
            var s = line.Tokens[i].Style;
            var text = "";
            float w = 0;
            for (; i < line.Tokens.Count && ReferenceEquals(line.Tokens[i].Style, s); i++)
            {
                text += line.Tokens[i].Text;
                w += line.Tokens[i].W;
            }
            yield return (text, w, s);
        }
    }
}
