namespace SelraRel.Documents;

/// <summary>
/// A Word document as the editor sees it: the body blocks, the default header and footer of the
/// last section, the page and the resolved styles. Serialised with <see cref="UniverJson.Options"/>.
/// </summary>
public sealed class DocDocument
{
    public List<DocBlock> Blocks { get; set; } = [];

    /// <summary>Null leaves the file's header untouched on save.</summary>
    public List<DocBlock>? Header { get; set; }
    public List<DocBlock>? Footer { get; set; }

    public DocPage? Page { get; set; }

    /// <summary>What the reader met and the editor cannot keep, in Romanian, for the notice.</summary>
    public List<string>? Unsupported { get; set; }

    /// <summary>The document defaults with the default paragraph style applied.</summary>
    public DocStyleFormat? Defaults { get; set; }

    /// <summary>The styles in use, by style id, resolved along their basedOn chain.</summary>
    public Dictionary<string, DocStyleFormat>? Styles { get; set; }
}

/// <summary>
/// Page size and margins in centimetres. A new page is A4 portrait with Word's 2.54 cm margins.
/// </summary>
public sealed class DocPage
{
    public double Width { get; set; } = 21;
    public double Height { get; set; } = 29.7;
    public string Orientation { get; set; } = "portrait";
    public double Top { get; set; } = 2.54;
    public double Bottom { get; set; } = 2.54;
    public double Left { get; set; } = 2.54;
    public double Right { get; set; } = 2.54;

    /// <summary>The docGrid type ("default", "lines", "linesAndChars", "snapToChars").</summary>
    public string? Grid { get; set; }

    /// <summary>The grid's line pitch in points.</summary>
    public double? LinePitch { get; set; }
}

/// <summary>
/// A style's paragraph and run formatting; null means the style does not set it.
/// </summary>
public sealed class DocStyleFormat
{
    public string? Name { get; set; }

    /// <summary>Only on the document defaults: the default tab stop in cm.</summary>
    public double? DefaultTab { get; set; }

    public string? Align { get; set; }
    public double? Indent { get; set; }
    public double? IndentRight { get; set; }
    public double? FirstLine { get; set; }
    public double? SpaceBefore { get; set; }
    public double? SpaceAfter { get; set; }
    public bool? SpaceBeforeAuto { get; set; }
    public bool? SpaceAfterAuto { get; set; }
    public double? LineSpacing { get; set; }
    public string? LineRule { get; set; }
    public double? LinePoints { get; set; }

    public string? Font { get; set; }
    public double? Size { get; set; }
    public bool? Bold { get; set; }
    public bool? Italic { get; set; }
    public bool? Underline { get; set; }
    public bool? Strike { get; set; }
    public string? Color { get; set; }

    /// <summary>Every member is a value, so a shallow copy is a full one.</summary>
    public DocStyleFormat Clone() => (DocStyleFormat)MemberwiseClone();
}
