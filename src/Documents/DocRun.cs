using System.Globalization;

namespace SelraRel.Documents;

/// <summary>
/// A piece of a paragraph with one formatting: text, a break, or an opaque run (a drawing, a
/// field, an object) kept as its XML and written back unchanged.
/// </summary>
public sealed class DocRun
{
    public string Text { get; set; } = "";
    public bool? Bold { get; set; }
    public bool? Italic { get; set; }
    public bool? Underline { get; set; }
    public bool? Strike { get; set; }
    /// <summary>Points.</summary>
    public double? Size { get; set; }
    /// <summary>"#RRGGBB".</summary>
    public string? Color { get; set; }
    public string? Font { get; set; }
    /// <summary>The OOXML highlight name, e.g. "yellow".</summary>
    public string? Highlight { get; set; }
    /// <summary>"sub" or "super".</summary>
    public string? VerticalAlign { get; set; }
    public string? StyleId { get; set; }

    public bool? Break { get; set; }
    /// <summary>"page", "column", or null for a line break.</summary>
    public string? BreakType { get; set; }

    /// <summary>The run's whole XML, for content the editor does not model.</summary>
    public string? Opaque { get; set; }
    /// <summary>"toc" or "char" for a field run.</summary>
    public string? Field { get; set; }
    /// <summary>The text inside an opaque run, shown in its place.</summary>
    public string? Preview { get; set; }

    /// <summary>The picture of an opaque run, as a data URI.</summary>
    public string? Image { get; set; }
    /// <summary>The key of a picture inserted in the editor, in OpenDocument.PendingImages.</summary>
    public string? NewImage { get; set; }
    /// <summary>Points.</summary>
    public double? ImageWidth { get; set; }
    public double? ImageHeight { get; set; }
    public bool? ImageResized { get; set; }
    /// <summary>Percent cut from the left, top, right and bottom.</summary>
    public double[]? ImageCrop { get; set; }
    /// <summary>Degrees, clockwise.</summary>
    public double? ImageRotation { get; set; }
    /// <summary>"inline", "square", "tight", "topBottom", "behind" or "front".</summary>
    public string? ImageWrap { get; set; }
    public bool? ImageMoved { get; set; }
    public double? ImageX { get; set; }
    public double? ImageY { get; set; }
    public bool? Behind { get; set; }

    /// <summary>
    /// The text and every property that changes layout or painting, in a fixed order. The picture
    /// itself is not in it: it follows from the opaque XML, or from the NewImage key.
    /// </summary>
    public string Signature() => string.Join("¦",
        Text, Bold, Italic, Underline, Strike, Num(Size), Color, Font, Highlight, VerticalAlign, StyleId,
        Break, BreakType, Opaque, Field, NewImage, Num(ImageWidth), Num(ImageHeight), ImageResized,
        ImageCrop is null ? null : string.Join(",", ImageCrop.Select(c => Num(c))), Num(ImageRotation),
        ImageWrap, ImageMoved, Num(ImageX), Num(ImageY), Behind);

    /// <summary>
    /// True when BuildRun would write the same run properties for both, and neither is opaque, a
    /// new picture or a break, which are never merged into their neighbour.
    /// </summary>
    public bool SameFormatting(DocRun other) =>
        !IsSpecial() && !other.IsSpecial() &&
        Bold == other.Bold && Italic == other.Italic && Underline == other.Underline && Strike == other.Strike &&
        Size == other.Size && Color == other.Color && Font == other.Font && Highlight == other.Highlight &&
        VerticalAlign == other.VerticalAlign && StyleId == other.StyleId;

    private bool IsSpecial() => !string.IsNullOrEmpty(Opaque) || !string.IsNullOrEmpty(NewImage) || Break == true;

    private static string? Num(double? value) => value?.ToString("R", CultureInfo.InvariantCulture);
}
