namespace SelraRel.Documents;

/// <summary>
/// A paragraph ("p") or a table ("table"). The id is the block's position in its container as
/// DocReader numbered it (p3, p3.1.0.2); a block the editor adds has an empty id.
/// Lengths are in centimetres, spacing in points.
/// </summary>
public sealed class DocBlock
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "p";
    public string? Style { get; set; }
    public string? Align { get; set; }

    public List<DocRun>? Runs { get; set; }

    public double? Indent { get; set; }
    public double? IndentRight { get; set; }
    /// <summary>Negative for a hanging indent.</summary>
    public double? FirstLine { get; set; }

    public double? SpaceBefore { get; set; }
    public double? SpaceAfter { get; set; }
    public bool? SpaceBeforeAuto { get; set; }
    public bool? SpaceAfterAuto { get; set; }
    /// <summary>Lines, for the "auto" rule.</summary>
    public double? LineSpacing { get; set; }
    /// <summary>"auto", "exact" or "atLeast".</summary>
    public string? LineRule { get; set; }
    /// <summary>Points, for the "exact" and "atLeast" rules.</summary>
    public double? LinePoints { get; set; }
    /// <summary>The line height in points given by the page's line grid.</summary>
    public double? GridLine { get; set; }
    public bool NoSnapToGrid { get; set; }

    public List<DocTabStop>? Tabs { get; set; }
    public bool? PageBreakBefore { get; set; }
    public bool? Toc { get; set; }

    /// <summary>"bullet" or "number"; null for no list.</summary>
    public string? ListKind { get; set; }
    public int? ListLevel { get; set; }
    public int? ListId { get; set; }
    public string? ListFormat { get; set; }
    public int? ListStart { get; set; }
    public string? ListText { get; set; }

    /// <summary>For a table: its rows of cells, and its geometry.</summary>
    public List<List<DocCell>>? Rows { get; set; }
    public DocTable? Table { get; set; }
}

public sealed class DocCell
{
    public List<DocBlock> Blocks { get; set; } = [];
    public double? Width { get; set; }
    public double? WidthPercent { get; set; }
    public int? Span { get; set; }
    /// <summary>"restart" or "continue".</summary>
    public string? VerticalMerge { get; set; }
    public int? RowSpan { get; set; }
    public string? VerticalAlign { get; set; }
    public string? Fill { get; set; }
    public double? RowHeight { get; set; }
    /// <summary>CSS borders, top, right, bottom, left.</summary>
    public List<string>? Borders { get; set; }
    /// <summary>Points, top, right, bottom, left.</summary>
    public List<double>? CellPadding { get; set; }
}

public sealed class DocTable
{
    public double? Indent { get; set; }
    public double? Width { get; set; }
    public double? WidthPercent { get; set; }
    public List<double>? Columns { get; set; }
    public List<double>? CellPadding { get; set; }
}

public sealed class DocTabStop
{
    public double Position { get; set; }
    /// <summary>"left", "center", "right" or "decimal".</summary>
    public string Kind { get; set; } = "left";
}
