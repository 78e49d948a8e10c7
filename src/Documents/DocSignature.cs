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
        // Tables key on their cells' blocks, joined with "~" within a cell, "¤" between cells and
        // "¶" between rows, so the same blocks in another grid give another key.
        if (block.Kind == "table")
        {
            var rows = block.Rows?.Select(r => string.Join("¤", r.Select(c => string.Join("~", c.Blocks.Select(Of))))) ?? Enumerable.Empty<string>();
            var inner = string.Join("¶", rows);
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
