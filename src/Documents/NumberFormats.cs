namespace SelraRel.Documents;

/// <summary>
/// Number formats as the pattern Univer shows. A file gives either its own format code or only the
/// id of one of Excel's built-in formats, which carry no code in the file.
/// </summary>
public static class NumberFormats
{
    private static readonly Dictionary<int, string> BuiltIn = new()
    {
        [1] = "0", [2] = "0.00", [3] = "#,##0", [4] = "#,##0.00",
        [9] = "0%", [10] = "0.00%", [11] = "0.00E+00", [12] = "# ?/?", [13] = "# ??/??",
        // 14 is the short date of the system's locale; here that is the Romanian one.
        [14] = "dd.mm.yyyy", [15] = "d-mmm-yy", [16] = "d-mmm", [17] = "mmm-yy",
        [18] = "h:mm AM/PM", [19] = "h:mm:ss AM/PM", [20] = "h:mm", [21] = "h:mm:ss", [22] = "dd.mm.yyyy h:mm",
        [37] = "#,##0 ;(#,##0)", [38] = "#,##0 ;[Red](#,##0)", [39] = "#,##0.00;(#,##0.00)", [40] = "#,##0.00;[Red](#,##0.00)",
        [45] = "mm:ss", [46] = "[h]:mm:ss", [47] = "mm:ss.0", [48] = "##0.0E+0", [49] = "@",
    };

    /// <summary>The format's own code wins over its id; General, or an unknown id, gives null.</summary>
    public static string? Resolve(int id, string? format)
    {
        if (!string.IsNullOrWhiteSpace(format))
            return format.Equals("General", StringComparison.OrdinalIgnoreCase) ? null : format;
        return BuiltIn.GetValueOrDefault(id);
    }
}
