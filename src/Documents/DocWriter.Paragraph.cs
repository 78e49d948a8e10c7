using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace SelraRel.Documents;

// Indentarea și spațierea paragrafului, scrise înapoi cum le citește DocReader.
public static partial class DocWriter
{
    /// <summary>
    /// Writes w:ind from the model in twips: a negative FirstLine is a hanging indent. A value the
    /// model leaves null is removed, so the style's applies; with none left the element goes.
    /// </summary>
    private static void ApplyIndent(ParagraphProperties props, DocBlock block)
    {
        if (block.Indent is null && block.IndentRight is null && block.FirstLine is null)
        {
            props.Indentation?.Remove();
            return;
        }
        var indent = props.Indentation ??= new Indentation();
        indent.Left = OptionalValue(TwipsText(block.Indent));
        indent.Right = OptionalValue(TwipsText(block.IndentRight));
        indent.FirstLine = OptionalValue(block.FirstLine is >= 0 ? TwipsText(block.FirstLine) : null);
        indent.Hanging = OptionalValue(block.FirstLine is < 0 ? TwipsText(-block.FirstLine) : null);
    }

    /// <summary>
    /// Writes w:spacing from the model: points before and after to twips (×20), an exact or
    /// minimum line height in points to twips, a multiple of lines to 240ths, and the
    /// auto-spacing flags. A value the model leaves null is removed.
    /// </summary>
    private static void ApplySpacing(ParagraphProperties props, DocBlock block)
    {
        if (block.SpaceBefore is null && block.SpaceAfter is null && block.LineRule is null &&
            block.SpaceBeforeAuto != true && block.SpaceAfterAuto != true)
        {
            props.SpacingBetweenLines?.Remove();
            return;
        }
        var spacing = props.SpacingBetweenLines ??= new SpacingBetweenLines();
        spacing.Before = OptionalValue(Points(block.SpaceBefore));
        spacing.After = OptionalValue(Points(block.SpaceAfter));
        spacing.BeforeAutoSpacing = block.SpaceBeforeAuto == true ? true : null;
        spacing.AfterAutoSpacing = block.SpaceAfterAuto == true ? true : null;
        switch (block.LineRule)
        {
            case "exact" or "atLeast" when block.LinePoints is { } points:
                spacing.Line = Points(points);
                spacing.LineRule = block.LineRule == "exact" ? LineSpacingRuleValues.Exact : LineSpacingRuleValues.AtLeast;
                break;
            case "auto" when block.LineSpacing is { } lines:
                spacing.Line = ((int)Math.Round(lines * 240)).ToString();
                spacing.LineRule = LineSpacingRuleValues.Auto;
                break;
            default:
                spacing.Line = null;
                spacing.LineRule = null;
                break;
        }
    }

    /// <summary>
    /// A null text leaves the attribute out. A null string converted to StringValue would write
    /// the attribute with an empty value.
    /// </summary>
    private static StringValue? OptionalValue(string? text) => text is null ? null : new StringValue(text);

    /// <summary>Points to twips as text: 6 pt gives "120".</summary>
    private static string? Points(double? points) => points.HasValue ? ((int)Math.Round(points.Value * 20)).ToString() : null;
}
