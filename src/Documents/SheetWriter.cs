/*
 * Saves an in-memory workbook either as an .xlsx built with ClosedXML or as delimited text,
 * choosing the format from the path's extension. The .xlsx path walks each sheet and copies cell
 * values, formulas, resolved styles, merges, hidden rows and columns, row and column sizes and
 * freeze panes. The delimited path keeps only the cached values of one sheet and joins them with
 * ';' or a tab. Both paths write to "path.tmp" first and then move it over the target, so the
 * target is replaced only after a successful write.
 */
using System.Buffers;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using ClosedXML.Excel;

namespace SelraRel.Documents;

/// <summary>
/// Persists a UniverWorkbook into a file in the requested format (.xlsx/.csv/.tsv),
/// inverting SheetReader. Every save goes through a temporary file that replaces the
/// target only once it has been written completely.
/// </summary>
public static class SheetWriter
{
    /// Writes the workbook in the format implied by the path's extension. CSV/TSV keep
    /// only the first sheet's values; formatting is dropped.
    public static void Write(string path, UniverWorkbook wb)
    {
        // The extension is compared in lower case, so ".CSV" and ".Csv" also take the delimited
        // path; anything that is not csv or tsv, including no extension, is written as xlsx.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext is ".csv" or ".tsv")
            WriteDelimited(path, wb, ext == ".tsv" ? '\t' : ';');
        else
            WriteXlsx(path, wb);
    }

    /// Save-As target for a source sheet: there is no legacy binary .xls output, and the workbook
    /// is rebuilt without the macros of an .xlsm, so those two get a new .xlsx name. Every other
    /// format keeps its own extension.
    public static string TargetPath(string sourcePath) =>
        Path.GetExtension(sourcePath).ToLowerInvariant() is ".xls" or ".xlsm"
            ? Path.ChangeExtension(sourcePath, ".xlsx")
            : sourcePath;

    // ---- XLSX (ClosedXML) ----

    private static void WriteXlsx(string path, UniverWorkbook wb)
    {
        using var book = new XLWorkbook();
        // SheetOrder fixes the tab order when it has entries; otherwise the dictionary's key order
        // is used.
        foreach (var tabId in wb.SheetOrder.Count > 0 ? wb.SheetOrder : wb.Sheets.Keys.ToList())
        {
            // An id listed in SheetOrder but absent from Sheets is skipped rather than producing
            // an empty tab.
            if (!wb.Sheets.TryGetValue(tabId, out var sheet)) continue;
            var ws = book.Worksheets.Add(SafeSheetName(sheet.Name, book));
            if (sheet.Hidden != 0) ws.Hide();

            foreach (var (rk, row) in sheet.CellData)
            {
                // Row and column keys are zero-based indices stored as strings; non-numeric keys
                // are ignored, and each index gets +1 because ClosedXML addresses cells from 1.
                if (!int.TryParse(rk, out var r)) continue;
                foreach (var (ck, cell) in row)
                {
                    // A null cell entry leaves the target cell untouched.
                    if (cell == null || !int.TryParse(ck, out var c)) continue;
                    WriteCell(ws.Cell(r + 1, c + 1), cell, wb);
                }
            }
            foreach (var m in sheet.MergeData)
                ws.Range(m.StartRow + 1, m.StartColumn + 1, m.EndRow + 1, m.EndColumn + 1).Merge();
            foreach (var (rk, row) in sheet.RowData)
            {
                if (!int.TryParse(rk, out var r)) continue;
                // A hidden row keeps its default height. Otherwise the height is converted from
                // 96-dpi pixels to points, so H = 20 becomes 15 pt; zero or missing heights are
                // left at the default.
                if (row.Hd == 1) ws.Row(r + 1).Hide();
                else if (row.H is double hp and > 0) ws.Row(r + 1).Height = hp * 72.0 / 96.0;
            }
            foreach (var (ck, col) in sheet.ColumnData)
            {
                if (!int.TryParse(ck, out var c)) continue;
                // The width W appears to be pixels: (W - 5) / 7 gives character units, so W = 75
                // becomes 10. The 0.5 floor keeps very narrow values such as W = 5, which computes
                // to 0, from collapsing the column.
                if (col.Hd == 1) ws.Column(c + 1).Hide();
                else if (col.W is double w and > 0) ws.Column(c + 1).Width = Math.Max(0.5, (w - 5) / 7.0);
            }
            // YSplit and XSplit are counts of frozen rows and columns; zero means nothing is
            // frozen in that direction.
            if (sheet.Freeze.YSplit > 0) ws.SheetView.FreezeRows(sheet.Freeze.YSplit);
            if (sheet.Freeze.XSplit > 0) ws.SheetView.FreezeColumns(sheet.Freeze.XSplit);
        }
        // A fallback sheet is added when every entry was skipped, so a workbook with no usable
        // sheets still yields a file that has one.
        if (!book.Worksheets.Any()) book.Worksheets.Add("Foaie1");

        var tmp = path + ".tmp";
        // The stream is closed by the using block before the move, because the temporary file
        // cannot be renamed while it is still open.
        using (var fs = File.Create(tmp)) book.SaveAs(fs);
        File.Move(tmp, path, overwrite: true);
    }

    private static void WriteCell(IXLCell target, UniverCell cell, UniverWorkbook wb)
    {
        // A non-empty formula takes precedence, and V is then not written at all.
        if (!string.IsNullOrEmpty(cell.F))
        {
            // Stored with leading '=' (Format Painter / serializer convention); ClosedXML takes bare.
            target.FormulaA1 = cell.F.TrimStart('=');
        }
        else
        {
            // A number is written as a number unless T is String or ForceString, in which case it
            // falls through to the string branch. A string is read as a boolean only when T is Boolean.
            switch (Scalar(cell.V))
            {
                // For example, a JSON number 42 with T = String skips this case and the string
                // case, reaches default, and is stored as the text "42" using the current
                // culture's formatting.
                case double d when cell.T is not (CellValueType.String or CellValueType.ForceString): target.Value = d; break;
                case bool b: target.Value = b; break;
                // Only "1", "true" and "TRUE" become true; any other string, such as "True" or
                // "yes", is written as false.
                case string s when cell.T == CellValueType.Boolean: target.Value = s is "1" or "true" or "TRUE"; break;
                case null: break;
                default: target.SetValue(Scalar(cell.V)!.ToString()!); break;
            }
        }
        // The style is applied after the value whether or not a value was written, so an empty but
        // formatted cell keeps its formatting.
        var style = ResolveStyle(cell.S, wb);
        if (style != null) ApplyStyle(target.Style, style);
    }

    /// <summary>
    /// S may hold an inline style object, a registry id as a string, or raw JSON that is either an
    /// id or an inline style; an unknown id, or any other shape, gives null and the cell stays
    /// unstyled.
    /// </summary>
    private static UniverStyle? ResolveStyle(object? s, UniverWorkbook wb) => s switch
    {
        UniverStyle us => us,
        string key => wb.Styles.GetValueOrDefault(key),
        JsonElement je when je.ValueKind == JsonValueKind.String => wb.Styles.GetValueOrDefault(je.GetString() ?? ""),
        JsonElement je when je.ValueKind == JsonValueKind.Object => JsonSerializer.Deserialize<UniverStyle>(je, UniverJson.Options),
        _ => null,
    };

    /// <summary>
    /// This only sets properties; a 0 or null flag leaves ClosedXML's default in place rather than
    /// clearing it. An unlisted Ht or Vt code keeps the current alignment.
    /// </summary>
    private static void ApplyStyle(IXLStyle target, UniverStyle s)
    {
        if (s.Ff != null) target.Font.FontName = s.Ff;
        if (s.Fs is > 0) target.Font.FontSize = s.Fs.Value;
        if (s.Bl == 1) target.Font.Bold = true;
        if (s.It == 1) target.Font.Italic = true;
        if (s.Ul?.S == 1) target.Font.Underline = XLFontUnderlineValues.Single;
        if (s.St?.S == 1) target.Font.Strikethrough = true;
        if (Color(s.Cl) is { } fc) target.Font.FontColor = fc;
        if (Color(s.Bg) is { } bg) { target.Fill.PatternType = XLFillPatternValues.Solid; target.Fill.BackgroundColor = bg; }
        target.Alignment.Horizontal = s.Ht switch { 1 => XLAlignmentHorizontalValues.Left, 2 => XLAlignmentHorizontalValues.Center, 3 => XLAlignmentHorizontalValues.Right, 4 => XLAlignmentHorizontalValues.Justify, _ => target.Alignment.Horizontal };
        target.Alignment.Vertical = s.Vt switch { 1 => XLAlignmentVerticalValues.Top, 2 => XLAlignmentVerticalValues.Center, 3 => XLAlignmentVerticalValues.Bottom, _ => target.Alignment.Vertical };
        // Tb code 3 is the only text-wrap value recognised; the reader in StyleTable emits it for
        // wrapped cells.
        if (s.Tb == 3) target.Alignment.WrapText = true;
        if (!string.IsNullOrEmpty(s.N?.Pattern)) target.NumberFormat.Format = s.N.Pattern;
        if (s.Bd is { } b)
        {
            // A side that has a border but no usable colour falls back to black.
            if (b.T != null) { target.Border.TopBorder = BorderStyle(b.T.S); target.Border.TopBorderColor = Color(b.T.Cl) ?? XLColor.Black; }
            if (b.B != null) { target.Border.BottomBorder = BorderStyle(b.B.S); target.Border.BottomBorderColor = Color(b.B.Cl) ?? XLColor.Black; }
            if (b.L != null) { target.Border.LeftBorder = BorderStyle(b.L.S); target.Border.LeftBorderColor = Color(b.L.Cl) ?? XLColor.Black; }
            if (b.R != null) { target.Border.RightBorder = BorderStyle(b.R.S); target.Border.RightBorderColor = Color(b.R.Cl) ?? XLColor.Black; }
        }
    }

    /// <summary>
    /// This inverts StyleTable.Border: code 1, and any unknown code, becomes Thin, and 0 becomes
    /// None.
    /// </summary>
    private static XLBorderStyleValues BorderStyle(int s) => s switch
    {
        2 => XLBorderStyleValues.Hair, 3 => XLBorderStyleValues.Dotted, 4 => XLBorderStyleValues.Dashed,
        5 => XLBorderStyleValues.DashDot, 6 => XLBorderStyleValues.DashDotDot, 7 => XLBorderStyleValues.Double,
        8 => XLBorderStyleValues.Medium, 9 => XLBorderStyleValues.MediumDashed, 10 => XLBorderStyleValues.MediumDashDot,
        11 => XLBorderStyleValues.MediumDashDotDot, 12 => XLBorderStyleValues.SlantDashDot, 13 => XLBorderStyleValues.Thick,
        0 => XLBorderStyleValues.None,
        _ => XLBorderStyleValues.Thin,
    };

    private static XLColor? Color(UniverColor? c)
    {
        var rgb = c?.Rgb;
        if (string.IsNullOrWhiteSpace(rgb)) return null;
        // A bare hex such as "FF0000" gets a '#' prefix. If parsing throws, null is returned and
        // the caller skips that colour instead of failing the save.
        try { return XLColor.FromHtml(rgb!.StartsWith('#') ? rgb : "#" + rgb); }
        catch { return null; }
    }

    // ---- CSV / TSV (first sheet; formatting dropped — nothing to fake) ----

    private static void WriteDelimited(string path, UniverWorkbook wb, char delimiter)
    {
        // This uses the first id in SheetOrder, or the first key in Sheets. If that id has no
        // sheet, the output is an empty file that holds only the BOM.
        var tabId = wb.SheetOrder.FirstOrDefault() ?? wb.Sheets.Keys.FirstOrDefault();
        var sheet = tabId == null ? null : wb.Sheets.GetValueOrDefault(tabId);
        var sb = new StringBuilder();
        if (sheet != null)
        {
            // The highest numeric row key sets the row count, and it is -1 when there are none, so
            // the loop does not run. Missing rows in between become empty lines.
            int maxR = sheet.CellData.Keys.Select(k => int.TryParse(k, out int n) ? n : -1).Where(n => n >= 0).DefaultIfEmpty(-1).Max();
            for (int r = 0; r <= maxR; r++)
            {
                var row = sheet.CellData.GetValueOrDefault(r.ToString());
                // Each row is only as wide as its own highest column key, so lines can differ in
                // field count; for cells at columns 0 and 2 the line is "a;;c".
                int maxC = row?.Keys.Select(k => int.TryParse(k, out int n) ? n : -1).DefaultIfEmpty(-1).Max() ?? -1;
                for (int c = 0; c <= maxC; c++)
                {
                    if (c > 0) sb.Append(delimiter);
                    // Missing cells in a row are written as empty fields.
                    sb.Append(Quote(Text(row?.GetValueOrDefault(c.ToString())), delimiter));
                }
                sb.Append("\r\n");
            }
        }
        // Written with a UTF-8 BOM.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// Only the cached V is exported; formulas are not written. For example, 2.5 becomes "2.5", 1/3
    /// becomes "0.3333333333" (at most 10 decimals, always with '.'), and true becomes "1".
    /// </summary>
    private static string Text(UniverCell? cell)
    {
        if (cell == null) return "";
        return Scalar(cell.V) switch
        {
            double d => d.ToString("0.##########", CultureInfo.InvariantCulture),
            bool b => b ? "1" : "0",
            null => "",
            _ => Scalar(cell.V)!.ToString() ?? "",
        };
    }

    /// <summary>
    /// A field is quoted only when it contains the delimiter, a quote or a line break, and inner
    /// quotes are doubled: a"b becomes "a""b". With ';' as the delimiter, "1,5" is left unquoted.
    /// </summary>
    private static string Quote(string value, char delimiter)
        => value.IndexOfAny(new[] { delimiter, '"', '\n', '\r' }) < 0
            ? value
            : "\"" + value.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Cell values deserialized from JSON arrive as JsonElement and are unwrapped to double, string
    /// or bool here; JSON null, arrays and objects become null. Any other object is returned
    /// unchanged.
    /// </summary>
    private static object? Scalar(object? v) => v is JsonElement je ? je.ValueKind switch
    {
        JsonValueKind.Number => je.GetDouble(),
        JsonValueKind.String => je.GetString(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null,
    } : v;

    /// <summary>
    /// This strips the characters Excel forbids in sheet names, truncates to the 31-character
    /// limit, and falls back to a default when nothing is left. Names that clash without regard to
    /// case get suffixes, so a second "Data" becomes "Data_2" and a third "Data_3", with the base
    /// cut to 28 characters to leave room for the suffix.
    /// </summary>
    private static string SafeSheetName(string name, XLWorkbook book)
    {
        string clean = new((name.Length > 0 ? name : "Foaie")
            .Where(ch => !"[]:*?/\\".Contains(ch)).ToArray());
        if (clean.Length > 31) clean = clean.Substring(0, 31);
        if (clean.Length == 0) clean = "Foaie";
        var candidate = clean;
        int i = 2;
        while (book.Worksheets.Any(w => w.Name.Equals(candidate, StringComparison.OrdinalIgnoreCase)))
            candidate = $"{clean.Substring(0, Math.Min(clean.Length, 28))}_{i++}";
        return candidate;
    }
}
