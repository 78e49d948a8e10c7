/*
 * Converts cell styles read through ClosedXML (xlsx) or NPOI HSSF (legacy xls) into the shared
 * Univer style shape and deduplicates them into the workbook's style registry. Both From overloads
 * build a UniverStyle that records only values that differ from the defaults (Calibri, 11 pt,
 * black text, white or no fill), then pass it to Intern. Intern hands out one id per distinct
 * style key, so identical formatting across many cells shares one registry entry. One StyleTable
 * should be used per workbook load, because the key-to-id map lives in the instance.
 */
using ClosedXML.Excel;
using NPOI.SS.UserModel;
using NPOI.HSSF.UserModel;

namespace SelraRel.Documents;

/// <summary>
/// Interns CellStyles into a workbook's style registry, converting back from the source library
/// (ClosedXML / NPOI HSSF) to the canonical Univer style shape. Formatting on every cell
/// then round-trips by reference (cellData.S = styleId); an unstyled cell stays null.
/// </summary>
public sealed class StyleTable
{
    private readonly UniverWorkbook _workbook;
    /// <summary>
    /// Only styles interned through this instance are in the map, and its Count drives id
    /// numbering.
    /// </summary>
    private readonly Dictionary<string, string> _byKey;   // style key → registry id
    public StyleTable(UniverWorkbook workbook) { _workbook = workbook; _byKey = new(); }

    /// <summary>
    /// Ids are numbered in first-seen order: the first distinct style becomes "st1" and the second
    /// "st2", and seeing the first style again returns "st1" without adding a new entry.
    /// </summary>
    private string? Intern(UniverStyle style)
    {
        // A style left with no properties, such as a plain default cell, yields null.
        if (style.IsEmpty()) return null;                       // null = "no style"; round-trips as absent
        var key = style.Key();
        if (_byKey.TryGetValue(key, out var id)) return id;
        id = "st" + (_byKey.Count + 1);
        _byKey[key] = id; _workbook.Styles[id] = style;
        return id;
    }

    // ---- from ClosedXML ----
    public string? From(IXLStyle s, IXLWorkbook? wb)
    {
        var st = new UniverStyle();
        var f = s.Font;
        // Default values are left out on purpose, so an unformatted cell produces an empty style
        // and therefore no registry entry.
        if (!string.IsNullOrEmpty(f.FontName) && f.FontName != "Calibri") st.Ff = f.FontName;
        // The 0.01 tolerance treats sizes such as 11.001 as the default 11.
        if (Math.Abs(f.FontSize - 11) > 0.01) st.Fs = f.FontSize;
        if (f.Bold) st.Bl = 1;
        if (f.Italic) st.It = 1;
        if (f.Underline != XLFontUnderlineValues.None) st.Ul = new() { S = 1 };
        if (f.Strikethrough) st.St = new() { S = 1 };
        if (SheetReader.TryHex(f.FontColor) is { } fc && fc != "#000000") st.Cl = new() { Rgb = fc };
        // The fill colour is read only when a pattern is set, so a colour left on an unfilled cell
        // is ignored.
        if (s.Fill.PatternType != XLFillPatternValues.None)
            if (SheetReader.TryHex(s.Fill.BackgroundColor) is { } bg && bg != "#FFFFFF") st.Bg = new() { Rgb = bg };
        // CenterContinuous is folded into plain centre (2); General and other alignments give
        // null, which SheetWriter leaves unchanged.
        st.Ht = s.Alignment.Horizontal switch
        {
            XLAlignmentHorizontalValues.Left => 1, XLAlignmentHorizontalValues.Center or XLAlignmentHorizontalValues.CenterContinuous => 2,
            XLAlignmentHorizontalValues.Right => 3, XLAlignmentHorizontalValues.Justify => 4, _ => null };
        st.Vt = s.Alignment.Vertical switch
        {
            XLAlignmentVerticalValues.Top => 1, XLAlignmentVerticalValues.Center => 2,
            XLAlignmentVerticalValues.Bottom => 3, _ => null };
        if (s.Alignment.WrapText) st.Tb = 3;
        // A number format is stored only when Resolve returns a pattern.
        if (NumberFormats.Resolve(s.NumberFormat.NumberFormatId, s.NumberFormat.Format) is { } np)
            st.N = new() { Pattern = np };
        var bd = new UniverBorders
        {
            T = Border(s.Border.TopBorder, s.Border.TopBorderColor), B = Border(s.Border.BottomBorder, s.Border.BottomBorderColor),
            L = Border(s.Border.LeftBorder, s.Border.LeftBorderColor), R = Border(s.Border.RightBorder, s.Border.RightBorderColor),
        };
        if (bd.T != null || bd.B != null || bd.L != null || bd.R != null) st.Bd = bd;
        return Intern(st);
    }

    /// <summary>
    /// These are the border codes that SheetWriter.BorderStyle maps back; Thin and any unlisted
    /// style become 1. A missing or unconvertible colour is stored as black.
    /// </summary>
    private static UniverBorderLine? Border(XLBorderStyleValues b, XLColor? color)
        => b == XLBorderStyleValues.None ? null : new UniverBorderLine
        {
            S = b switch
            { XLBorderStyleValues.Hair => 2, XLBorderStyleValues.Dotted => 3, XLBorderStyleValues.Dashed => 4,
              XLBorderStyleValues.DashDot => 5, XLBorderStyleValues.DashDotDot => 6, XLBorderStyleValues.Double => 7,
              XLBorderStyleValues.Medium => 8, XLBorderStyleValues.MediumDashed => 9, XLBorderStyleValues.MediumDashDot => 10,
              XLBorderStyleValues.MediumDashDotDot => 11, XLBorderStyleValues.SlantDashDot => 12, XLBorderStyleValues.Thick => 13, _ => 1 },
            Cl = new UniverColor { Rgb = SheetReader.TryHex(color) ?? "#000000" },
        };

    // ---- from NPOI (legacy .xls). Same canonical Univer shape (Fs in points, colors as
    //      "#RRGGBB", the same alignment codes), so .xls opens with its real styles. ----
    public string? From(ICellStyle s, HSSFWorkbook book)
    {
        var st = new UniverStyle();
        var f = s.GetFont(book);
        // This mirrors the ClosedXML overload, so xlsx and xls files with the same formatting
        // produce the same style keys.
        if (!string.IsNullOrEmpty(f.FontName) && f.FontName != "Calibri") st.Ff = f.FontName;
        if (Math.Abs(f.FontHeightInPoints - 11) > 0.01) st.Fs = f.FontHeightInPoints;
        if (f.IsBold) st.Bl = 1;
        if (f.IsItalic) st.It = 1;
        if (f.Underline != FontUnderlineType.None) st.Ul = new() { S = 1 };
        if (f.IsStrikeout) st.St = new() { S = 1 };
        // The font colour is read through the HSSF palette, which needs the workbook, and only
        // when the font really is an HSSFFont.
        if (f is HSSFFont hf && Hex(hf.GetHSSFColor(book)) is { } fc && fc != "#000000") st.Cl = new() { Rgb = fc };
        // The fill colour is taken from the fill's foreground colour whenever any fill pattern is
        // set.
        if (s.FillPattern != FillPattern.NoFill && Hex(s.FillForegroundColorColor) is { } bg && bg != "#FFFFFF") st.Bg = new() { Rgb = bg };
        st.Ht = s.Alignment switch
        {
            HorizontalAlignment.Left => 1, HorizontalAlignment.Center or HorizontalAlignment.CenterSelection => 2,
            HorizontalAlignment.Right => 3, HorizontalAlignment.Justify => 4, _ => null };
        st.Vt = s.VerticalAlignment switch
        {
            VerticalAlignment.Top => 1, VerticalAlignment.Center => 2,
            VerticalAlignment.Bottom => 3, _ => null };
        if (s.WrapText) st.Tb = 3;
        if (NumberFormats.Resolve(s.DataFormat, s.GetDataFormatString()) is { } np)
            st.N = new() { Pattern = np };
        var bd = new UniverBorders
        {
            T = Border(s.BorderTop), B = Border(s.BorderBottom), L = Border(s.BorderLeft), R = Border(s.BorderRight),
        };
        if (bd.T != null || bd.B != null || bd.L != null || bd.R != null) st.Bd = bd;
        return Intern(st);
    }

    /// <summary>
    /// NPOI border colours are not read, so Cl stays null and SheetWriter draws these borders in
    /// black.
    /// </summary>
    private static UniverBorderLine? Border(BorderStyle b)
        => b == BorderStyle.None ? null : new UniverBorderLine
        {
            S = b switch
            { BorderStyle.Hair => 2, BorderStyle.Dotted => 3, BorderStyle.Dashed => 4,
              BorderStyle.DashDot => 5, BorderStyle.DashDotDot => 6, BorderStyle.Double => 7,
              BorderStyle.Medium => 8, BorderStyle.MediumDashed => 9, BorderStyle.MediumDashDot => 10,
              BorderStyle.MediumDashDotDot => 11, BorderStyle.SlantedDashDot => 12, BorderStyle.Thick => 13, _ => 1 },
        };

    /// <summary>
    /// The first three RGB bytes become "#RRGGBB", so 255, 0, 0 gives "#FF0000". A missing or short
    /// array, or a throwing colour lookup, gives null, and the caller then leaves the colour out.
    /// </summary>
    private static string? Hex(IColor? color)
    {
        try
        {
            var rgb = color?.RGB;
            return rgb is { Length: >= 3 } ? $"#{rgb[0]:X2}{rgb[1]:X2}{rgb[2]:X2}" : null;
        }
        catch { return null; }
    }
}
