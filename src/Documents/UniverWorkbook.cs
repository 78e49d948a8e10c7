using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelraRel.Documents;

/// <summary>Serialiser settings for every payload sent to the page: camelCase, nulls left out.</summary>
public static class UniverJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}

/// <summary>
/// Univer's workbook snapshot: what its createWorkbook takes and its save() gives back.
/// </summary>
public sealed class UniverWorkbook
{
    /// <summary>A fresh id for a workbook made here rather than in Univer.</summary>
    public static string NewId() => "wb-" + Guid.NewGuid().ToString("N")[..8];

    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public List<string> SheetOrder { get; set; } = [];
    public Dictionary<string, UniverSheet> Sheets { get; set; } = new();
    /// <summary>Style registry: cells refer to an entry by its id.</summary>
    public Dictionary<string, UniverStyle> Styles { get; set; } = new();
}

public sealed class UniverSheet
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>1 when hidden.</summary>
    public int Hidden { get; set; }
    public int RowCount { get; set; } = 1000;
    public int ColumnCount { get; set; } = 26;
    /// <summary>Zero-based row key, then zero-based column key.</summary>
    public Dictionary<string, Dictionary<string, UniverCell?>> CellData { get; set; } = new();
    public Dictionary<string, UniverRow> RowData { get; set; } = new();
    public Dictionary<string, UniverColumn> ColumnData { get; set; } = new();
    public List<UniverRange> MergeData { get; set; } = [];
    public UniverFreeze Freeze { get; set; } = new();
}

public sealed class UniverCell
{
    /// <summary>A number, a string or a boolean (a JsonElement when it came from the page).</summary>
    public object? V { get; set; }
    /// <summary>A <see cref="CellValueType"/> code.</summary>
    public int? T { get; set; }
    /// <summary>A style id, or an inline style.</summary>
    public object? S { get; set; }
    /// <summary>The formula with its leading '='.</summary>
    public string? F { get; set; }
}

public sealed class UniverRow
{
    /// <summary>Height in pixels.</summary>
    public double? H { get; set; }
    public int Hd { get; set; }
}

public sealed class UniverColumn
{
    /// <summary>Width in pixels.</summary>
    public double? W { get; set; }
    public int Hd { get; set; }
}

public sealed class UniverRange
{
    public int StartRow { get; set; }
    public int StartColumn { get; set; }
    public int EndRow { get; set; }
    public int EndColumn { get; set; }
}

/// <summary>Frozen rows (ySplit) and columns (xSplit); start is -1 when nothing is frozen.</summary>
public sealed class UniverFreeze
{
    public int XSplit { get; set; }
    public int YSplit { get; set; }
    public int StartRow { get; set; } = -1;
    public int StartColumn { get; set; } = -1;
}

/// <summary>
/// Univer's cell style. ff font, fs size in points, bl/it bold and italic (1), ul/st underline and
/// strike, cl text colour, bg fill, ht horizontal (1 left, 2 centre, 3 right, 4 justify), vt
/// vertical (1 top, 2 middle, 3 bottom), tb wrap (3), n number format, bd borders.
/// </summary>
public sealed class UniverStyle
{
    public string? Ff { get; set; }
    public double? Fs { get; set; }
    public int? Bl { get; set; }
    public int? It { get; set; }
    public UniverTextDecoration? Ul { get; set; }
    public UniverTextDecoration? St { get; set; }
    public UniverColor? Cl { get; set; }
    public UniverColor? Bg { get; set; }
    public int? Ht { get; set; }
    public int? Vt { get; set; }
    public int? Tb { get; set; }
    public UniverNumberFormat? N { get; set; }
    public UniverBorders? Bd { get; set; }

    public bool IsEmpty() => Key() == "{}";

    /// <summary>The style as JSON: equal formatting gives an equal key.</summary>
    public string Key() => JsonSerializer.Serialize(this, UniverJson.Options);
}

public sealed class UniverTextDecoration
{
    /// <summary>1 when on.</summary>
    public int S { get; set; }
}

public sealed class UniverColor
{
    /// <summary>"#RRGGBB".</summary>
    public string? Rgb { get; set; }
}

public sealed class UniverNumberFormat
{
    public string? Pattern { get; set; }
}

public sealed class UniverBorders
{
    public UniverBorderLine? T { get; set; }
    public UniverBorderLine? B { get; set; }
    public UniverBorderLine? L { get; set; }
    public UniverBorderLine? R { get; set; }
}

public sealed class UniverBorderLine
{
    /// <summary>The line style code of SheetWriter.BorderStyle.</summary>
    public int S { get; set; }
    public UniverColor? Cl { get; set; }
}
