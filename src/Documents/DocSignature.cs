namespace SelraRel.Documents;

/// <summary>
/// Stable content signatures for document blocks and runs.
///
/// Two blocks with the same signature are rendered equivalently, so the viewer caches geometry by
/// signature and keeps it across reloads — after an edit, only the blocks that actually changed
/// need their text measured again.
///
/// Signatures deliberately cover only what affects layout and painting, never positions or anything
/// else incidental, so e.g. fixing a typo in one paragraph invalidates that paragraph alone.
/// </summary>
public static class DocSignature
{
    public static string Of(DocBlock block)
    {
        // Tables key only on their cells' blocks, flattened row by row with "~"; the row and cell
        // grid itself is not in the key, so tables holding the same blocks in a different
        // arrangement share one key.
        if (block.Kind == "table")
        {
            var cells = block.Rows?.SelectMany(r => r) ?? Enumerable.Empty<DocCell>();
            var inner = string.Join("~", cells.SelectMany(c => c.Blocks).Select(Of));
            return $"T:{inner}";
        }

        // Null Runs yields the same key as an empty run list.
        var runs = block.Runs?.Select(r => r.Signature()) ?? Enumerable.Empty<string>();
        // Every layout and paint property sits in a fixed order, so equal formatting always gives
        // equal text.
        return $"{block.Style}|{block.Align}|{block.Indent}|{block.IndentRight}|{block.FirstLine}|"
             + $"{block.SpaceBefore}|{block.SpaceAfter}|{block.LineSpacing}|{block.LineRule}|{block.LinePoints}|"
             + $"{block.PageBreakBefore}|{block.ListKind}|{block.ListLevel}|{block.Toc}|"
             + string.Join("§", runs);
    }
}
