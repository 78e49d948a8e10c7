using System.Globalization;
using System.IO;
using System.Text;
using ClosedXML.Excel;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;

namespace SelraRel.Documents;

/// <summary>
/// Reads a spreadsheet file (.xlsx/.xlsm through ClosedXML, .xls through NPOI HSSF, .csv/.tsv)
/// into a UniverWorkbook, inverting SheetWriter: zero-based keys, heights and widths in pixels,
/// formulas with their '=', styles interned through StyleTable.
/// </summary>
public static class SheetReader
{
    public static UniverWorkbook Read(string path)
    {
        var wb = new UniverWorkbook { Id = UniverWorkbook.NewId(), Name = Path.GetFileNameWithoutExtension(path) };
        switch (Path.GetExtension(path).ToLowerInvariant())
        {
            case ".xls": ReadXls(path, wb); break;
            case ".csv": ReadDelimited(path, wb, null); break;
            case ".tsv": ReadDelimited(path, wb, '\t'); break;
            default: ReadXlsx(path, wb); break;
        }
        return wb;
    }

    /// <summary>"#RRGGBB" for a colour that carries its own RGB; a theme colour, or none, gives null.</summary>
    public static string? TryHex(XLColor? color)
    {
        if (color is null || !color.HasValue || color.ColorType == XLColorType.Theme) return null;
        try
        {
            var c = color.Color;
            return $"#{c.R:X2}{c.G:X2}{c.B:X2}";
        }
        catch { return null; }
    }

    private static UniverSheet AddSheet(UniverWorkbook wb, string name, bool hidden)
    {
        var sheet = new UniverSheet { Id = "sheet" + (wb.SheetOrder.Count + 1), Name = name, Hidden = hidden ? 1 : 0 };
        wb.SheetOrder.Add(sheet.Id);
        wb.Sheets[sheet.Id] = sheet;
        return sheet;
    }

    private static void Put(UniverSheet sheet, int row, int column, UniverCell cell)
    {
        if (cell.V is null && cell.F is null && cell.S is null) return;
        var key = row.ToString(CultureInfo.InvariantCulture);
        if (!sheet.CellData.TryGetValue(key, out var cells)) sheet.CellData[key] = cells = new();
        cells[column.ToString(CultureInfo.InvariantCulture)] = cell;
        // The grid is at least Univer's default size and always holds every cell.
        sheet.RowCount = Math.Max(sheet.RowCount, row + 1);
        sheet.ColumnCount = Math.Max(sheet.ColumnCount, column + 1);
    }

    private static void SetFreeze(UniverSheet sheet, int rows, int columns)
    {
        sheet.Freeze = new UniverFreeze
        {
            YSplit = rows, XSplit = columns,
            StartRow = rows > 0 ? rows : -1, StartColumn = columns > 0 ? columns : -1,
        };
    }

    // ---- XLSX (ClosedXML) ----

    private static void ReadXlsx(string path, UniverWorkbook wb)
    {
        using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var book = new XLWorkbook(stream);
        var styles = new StyleTable(wb);
        foreach (var ws in book.Worksheets.OrderBy(w => w.Position))
        {
            var sheet = AddSheet(wb, ws.Name, ws.Visibility != XLWorksheetVisibility.Visible);
            foreach (var c in ws.CellsUsed(XLCellsUsedOptions.All))
            {
                var cell = new UniverCell { S = styles.From(c.Style, book) };
                // A formula keeps its cached result as the value, so nothing is recalculated here.
                if (c.HasFormula) cell.F = "=" + c.FormulaA1;
                SetValue(cell, c.HasFormula ? c.CachedValue : c.Value);
                Put(sheet, c.Address.RowNumber - 1, c.Address.ColumnNumber - 1, cell);
            }
            foreach (var m in ws.MergedRanges)
                sheet.MergeData.Add(new UniverRange
                {
                    StartRow = m.RangeAddress.FirstAddress.RowNumber - 1, StartColumn = m.RangeAddress.FirstAddress.ColumnNumber - 1,
                    EndRow = m.RangeAddress.LastAddress.RowNumber - 1, EndColumn = m.RangeAddress.LastAddress.ColumnNumber - 1,
                });
            // Points to pixels at 96 DPI, the inverse of SheetWriter: 15 pt gives 20 px.
            // Rows() holds the rows with cells and those with settings of their own.
            foreach (var row in ws.Rows())
            {
                var custom = Math.Abs(row.Height - ws.RowHeight) > 0.01;
                if (row.IsHidden || custom)
                    sheet.RowData[(row.RowNumber() - 1).ToString(CultureInfo.InvariantCulture)] =
                        new UniverRow { Hd = row.IsHidden ? 1 : 0, H = custom ? Math.Round(row.Height * 96.0 / 72.0, 2) : null };
            }
            // Character units to pixels, the inverse of SheetWriter: 10 gives 10 × 7 + 5 = 75 px.
            foreach (var col in ws.Columns())
            {
                var custom = Math.Abs(col.Width - ws.ColumnWidth) > 0.01;
                if (col.IsHidden || custom)
                    sheet.ColumnData[(col.ColumnNumber() - 1).ToString(CultureInfo.InvariantCulture)] =
                        new UniverColumn { Hd = col.IsHidden ? 1 : 0, W = custom ? Math.Round(col.Width * 7 + 5, 2) : null };
            }
            SetFreeze(sheet, ws.SheetView.SplitRow, ws.SheetView.SplitColumn);
        }
    }

    private static void SetValue(UniverCell cell, XLCellValue value)
    {
        switch (value.Type)
        {
            case XLDataType.Number: cell.V = value.GetNumber(); cell.T = CellValueType.Number; break;
            // Dates and times are kept as the serial number; the cell's format shows them as dates.
            case XLDataType.DateTime: cell.V = value.GetDateTime().ToOADate(); cell.T = CellValueType.Number; break;
            case XLDataType.TimeSpan: cell.V = value.GetTimeSpan().TotalDays; cell.T = CellValueType.Number; break;
            case XLDataType.Boolean: cell.V = value.GetBoolean(); cell.T = CellValueType.Boolean; break;
            case XLDataType.Text: cell.V = value.GetText(); cell.T = CellValueType.String; break;
            case XLDataType.Error: cell.V = value.ToString(CultureInfo.InvariantCulture); cell.T = CellValueType.String; break;
        }
    }

    // ---- XLS (NPOI HSSF) ----

    private static void ReadXls(string path, UniverWorkbook wb)
    {
        using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var book = new HSSFWorkbook(stream);
        var styles = new StyleTable(wb);
        for (int i = 0; i < book.NumberOfSheets; i++)
        {
            var ws = book.GetSheetAt(i);
            var sheet = AddSheet(wb, ws.SheetName, book.IsSheetHidden(i) || book.IsSheetVeryHidden(i));
            int maxColumn = -1;
            for (int r = ws.FirstRowNum; r <= ws.LastRowNum; r++)
            {
                var row = ws.GetRow(r);
                if (row is null) continue;
                var custom = Math.Abs(row.HeightInPoints - ws.DefaultRowHeightInPoints) > 0.01;
                if (row.ZeroHeight || custom)
                    sheet.RowData[r.ToString(CultureInfo.InvariantCulture)] =
                        new UniverRow { Hd = row.ZeroHeight ? 1 : 0, H = custom ? Math.Round(row.HeightInPoints * 96.0 / 72.0, 2) : null };
                foreach (var c in row.Cells)
                {
                    var cell = new UniverCell { S = styles.From(c.CellStyle, book) };
                    var type = c.CellType;
                    if (type == CellType.Formula)
                    {
                        cell.F = "=" + c.CellFormula;
                        type = c.CachedFormulaResultType;
                    }
                    switch (type)
                    {
                        case CellType.Numeric: cell.V = c.NumericCellValue; cell.T = CellValueType.Number; break;
                        case CellType.String: cell.V = c.StringCellValue; cell.T = CellValueType.String; break;
                        case CellType.Boolean: cell.V = c.BooleanCellValue; cell.T = CellValueType.Boolean; break;
                        case CellType.Error: cell.V = FormulaError.ForInt(c.ErrorCellValue).String; cell.T = CellValueType.String; break;
                    }
                    Put(sheet, r, c.ColumnIndex, cell);
                    maxColumn = Math.Max(maxColumn, c.ColumnIndex);
                }
            }
            // Widths are in 1/256 of a character; only those that differ from the sheet's default count.
            for (int c = 0; c <= maxColumn; c++)
            {
                var width = ws.GetColumnWidth(c) / 256.0;
                var custom = Math.Abs(width - ws.DefaultColumnWidth) > 0.01;
                if (ws.IsColumnHidden(c) || custom)
                    sheet.ColumnData[c.ToString(CultureInfo.InvariantCulture)] =
                        new UniverColumn { Hd = ws.IsColumnHidden(c) ? 1 : 0, W = custom ? Math.Round(width * 7 + 5, 2) : null };
            }
            for (int m = 0; m < ws.NumMergedRegions; m++)
            {
                var region = ws.GetMergedRegion(m);
                sheet.MergeData.Add(new UniverRange
                {
                    StartRow = region.FirstRow, StartColumn = region.FirstColumn, EndRow = region.LastRow, EndColumn = region.LastColumn,
                });
            }
            if (ws.PaneInformation is { } pane && pane.IsFreezePane())
                SetFreeze(sheet, pane.HorizontalSplitPosition, pane.VerticalSplitPosition);
        }
    }

    // ---- CSV / TSV ----

    /// <summary>
    /// A .tsv is split on tabs. A .csv on the semicolon SheetWriter writes, or on the comma where
    /// the first line holds more commas than semicolons. A field that reads as an invariant number
    /// becomes a number; every other field stays text.
    /// </summary>
    private static void ReadDelimited(string path, UniverWorkbook wb, char? delimiter)
    {
        // The reader drops a UTF-8 byte order mark when there is one.
        string text;
        using (var reader = new StreamReader(path, new UTF8Encoding(false), detectEncodingFromByteOrderMarks: true))
            text = reader.ReadToEnd();
        if (delimiter is null)
        {
            var firstLine = text.Split('\n')[0];
            delimiter = firstLine.Count(ch => ch == ',') > firstLine.Count(ch => ch == ';') ? ',' : ';';
        }
        var sheet = AddSheet(wb, wb.Name.Length > 0 ? wb.Name : "Foaie1", false);
        int row = 0, column = 0, i = 0;
        var field = new StringBuilder();
        void Flush()
        {
            var value = field.ToString();
            field.Clear();
            if (value.Length > 0)
                Put(sheet, row, column, double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && double.IsFinite(number)
                    ? new UniverCell { V = number, T = CellValueType.Number }
                    : new UniverCell { V = value, T = CellValueType.String });
        }
        while (i < text.Length)
        {
            var ch = text[i++];
            if (ch == '"' && field.Length == 0)
            {
                // A quoted field runs to the next lone quote; doubled quotes stand for one.
                while (i < text.Length)
                {
                    var q = text[i++];
                    if (q != '"') field.Append(q);
                    else if (i < text.Length && text[i] == '"') { field.Append('"'); i++; }
                    else break;
                }
            }
            else if (ch == delimiter) { Flush(); column++; }
            else if (ch == '\r' || ch == '\n')
            {
                if (ch == '\r' && i < text.Length && text[i] == '\n') i++;
                Flush(); row++; column = 0;
            }
            else field.Append(ch);
        }
        Flush();
    }
}
