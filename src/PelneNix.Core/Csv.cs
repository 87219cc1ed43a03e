namespace PelneNix.Core;

public static class Csv
{
    /// <summary>Escapes a value for CSV: quotes it when it contains a comma, quote or line break.</summary>
    public static string Escape(string? value)
    {
        // A null value is written as an empty field.
        var s = value ?? "";
        // Spreadsheet formula injection: Excel treats a cell starting with '='/'+'/'-'/'@' as a formula
        // when the CSV is opened, so a crafted value (e.g. a name set to "=cmd|' /C calc'!A1") becomes
        // an executable formula on open. Prefix a single quote to force the literal string instead.
        if ((s.Length > 0 && s[0] is '=' or '+' or '@' or '\t' or '\r') || (s.Length > 1 && s[0] == '-' && !char.IsDigit(s[1])))
            s = "'" + s;
        // Values with no comma, quote or line break are written bare, including one just given a
        // leading quote above.
        if (s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0) return s;
        // Embedded quotes are doubled, so a"b is written as "a""b".
        return "\"" + s.Replace("\"", "\"\"") + "\"";
    }

    public static string Line(IEnumerable<string?> values) => string.Join(",", values.Select(Escape));

    public static void Write(string path, IReadOnlyList<string> header, IEnumerable<IReadOnlyList<string?>> rows)
    {
        // GetFullPath gives a bare file name a directory to create, so writing beside the working
        // folder works too.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(Line(header));
        foreach (var r in rows) sb.AppendLine(Line(r));
        // UTF-8 with a byte-order mark, so Excel reads names with accents correctly.
        var tmp = path + ".partial";
        // Writing goes to a side file first, so a failure part-way leaves any existing file at
        // path untouched.
        File.WriteAllText(tmp, sb.ToString(), new System.Text.UTF8Encoding(true));
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>Reads rows into fields, honouring quoted values.</summary>
    public static List<List<string>> Parse(string text)
    {
        // Quote-aware single-pass scanner: a newline inside a quoted field is data, not a row
        // terminator — a line-oriented parser corrupted such fields and every row after them (a name
        // with a line break is legal once the exporter quotes it).
        var rows = new List<List<string>>();
        var cur = new List<string>();
        var sb = new System.Text.StringBuilder();
        var quoted = false;
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            if (quoted)
            {
                if (ch == '"')
                {
                    // Inside quotes, a doubled quote is one literal quote; a single quote ends the
                    // quoted part.
                    if (i + 1 < text.Length && text[i + 1] == '"') { sb.Append('"'); i++; }
                    else quoted = false;
                }
                else sb.Append(ch);
                continue;
            }
            switch (ch)
            {
                // A carriage return outside quotes is dropped, so CRLF and LF files parse alike;
                // inside quotes it is kept.
                case '\r': break;
                // A quote opens a quoted field only as the first character of a field; anywhere
                // else it is literal.
                case '"': if (sb.Length == 0) quoted = true; else sb.Append(ch); break;
                case ',': cur.Add(sb.ToString()); sb.Clear(); break;
                case '\n':
                    cur.Add(sb.ToString()); sb.Clear();
                    // A line holding only "," still yields two empty fields and is kept.
                    if (cur.Count > 1 || cur[0].Length > 0) rows.Add(cur);   // skip blank lines
                    cur = new List<string>();
                    break;
                default: sb.Append(ch); break;
            }
        }
        // The last row may lack a trailing newline; a trailing comma alone still adds a final
        // empty field.
        if (sb.Length > 0 || cur.Count > 0)
        {
            cur.Add(sb.ToString());
            if (cur.Count > 1 || cur[0].Length > 0) rows.Add(cur);
        }
        // A UTF-8 byte-order mark sticks to the first cell, which broke the header match ("\uFEFFPIN").
        if (rows.Count > 0 && rows[0].Count > 0) rows[0][0] = rows[0][0].TrimStart('\uFEFF');
        return rows;
    }
}
