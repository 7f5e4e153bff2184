using System.Collections.Generic;
using System.Text;

namespace Zalnolin.Terminal.Core.History;

/// <summary>
/// Spreadsheet export that reads as the table looks.
/// Csv.Write builds the whole file; Csv.Cell defuses spreadsheet formulas and escapes commas, quotes and line breaks.
/// </summary>
public static class Csv
{
    /// <summary>
    /// The header is written through the same cell escaping as the data, and every line, including
    /// the last, ends with CRLF.
    /// </summary>
    public static string Write(IReadOnlyList<string> header, IEnumerable<IReadOnlyList<string>> rows)
    {
        var sb = new StringBuilder();
        Line(sb, header);
        foreach (var r in rows) Line(sb, r);
        return sb.ToString();
    }

    private static void Line(StringBuilder sb, IReadOnlyList<string> cells)
    {
        for (var i = 0; i < cells.Count; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append(Cell(cells[i]));
        }

        sb.Append("\r\n");
    }

    // RFC 4180: a field containing a comma, quote or line break is wrapped in quotes, with embedded quotes doubled.
    // A field a spreadsheet could read as a formula (starting with '=', '+', '@', a tab or a carriage return, or a
    // '-' not followed by a digit) gets a leading apostrophe, so it shows as text and nothing runs when the file is
    // opened. A negative amount keeps its sign and stays a number.
    public static string Cell(string s)
    {
        var formula = s.Length > 0 && (s[0] is '\t' or '\r' or '+' or '=' or '@'
            || (s.Length > 1 && s[0] == '-' && !char.IsDigit(s[1])));
        if (formula) s = "'" + s;
        // The apostrophe is added before quoting, so a formula cell that also holds a comma comes
        // out as "'=a,b" with the apostrophe inside the quotes.
        if (s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0) return s;
        return "\"" + s.Replace("\"", "\"\"") + "\"";
    }
}
