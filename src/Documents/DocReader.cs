/*
 * Converts a Word .docx package into the editor's DocDocument model: paragraphs, tables, runs,
 * page geometry, the default header and footer, and the formats of the styles the content uses.
 * Read sets the order. Theme fonts go into per-thread state first, because run font lookup reads
 * them. Body and header/footer blocks are then read recursively with hierarchical ids, styles are
 * resolved only for ids collected from those blocks, and the line-grid pass runs last because it
 * needs resolved style sizes. Drawings, fields and embedded objects are kept as opaque run XML
 * with a preview, and wrappers the model drops are recorded as labels for the notice.
 */
using System.Globalization;
using System.IO;
using Drawing = DocumentFormat.OpenXml.Drawing;
using Wordprocessing = DocumentFormat.OpenXml.Wordprocessing;
using Vml = DocumentFormat.OpenXml.Vml;
using DrawingWord = DocumentFormat.OpenXml.Drawing.Wordprocessing;

namespace SelraRel.Documents;

public static class DocReader
{
    /// <summary>
    /// Upper bound on image bytes embedded as a data URI, 8 × 1024 × 1024 = 8,388,608 bytes; larger
    /// pictures keep their opaque XML but get no Image, size or placement.
    /// </summary>
    private const long MaxInlineImage = 8 * 1024 * 1024;

    /// <summary>Rezolvarea fonturilor de tema ține de fișier; stocată pe fir,
    /// ca să nu trecem stilurile prin toate metodele care o folosesc.</summary>
    [ThreadStatic]
    private static (string? Major, string? Minor) _themeFonts;

    /// <summary>
    /// Entry point: returns the model plus an optional notice text that lists the unsupported
    /// constructs met anywhere in the body, header or footer.
    /// </summary>
    public static DocReadResult Read(string path)
    {
        // FileShare.ReadWrite lets the file be read while another process still has it open for
        // writing; opening the package with false makes it read-only, so nothing is written back.
        using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var word = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(stream, false);
        var body = word.MainDocumentPart?.Document?.Body;
        var doc = new DocDocument();
        // A package with no body yields an empty DocDocument (no blocks, no page) and a notice
        // instead of an exception.
        if (body is null) return new(doc, "Documentul nu are corp.");

        // Must come before ReadBlocks, because FontOf runs for every text run and maps theme font
        // names through this thread-static pair.
        _themeFonts = ThemeFonts(word);
        var unsupported = new HashSet<string>();
        // The main part serves both as the source of numbering and table styles and as the
        // relationship owner, so image ids in body runs resolve against it.
        doc.Blocks = ReadBlocks(body, "", unsupported, word.MainDocumentPart!, word.MainDocumentPart!);
        doc.Page = ReadPage(body);
        // The last sectPr that is a direct child of the body describes the final section; ReadPage
        // makes the same choice, so header, footer and page size agree.
        var section = body.Elements<Wordprocessing.SectionProperties>().LastOrDefault();
        doc.Header = ReadHeaderFooter(word.MainDocumentPart, section, true, unsupported);
        doc.Footer = ReadHeaderFooter(word.MainDocumentPart, section, false, unsupported);
        // Taken after the header and footer, so the list names what the notice names.
        doc.Unsupported = unsupported.ToList();
        // Runs once every block list exists, because it resolves only the style ids collected from
        // the body, header and footer.
        ReadStyles(word, doc);
        // Runs last: grid line heights depend on doc.Styles and doc.Defaults, which ReadStyles
        // fills.
        ApplyGrid(doc);

        // The labels come from a HashSet, so each appears once even if it is met many times,
        // joined with commas in set order.
        string? notice = unsupported.Count > 0
            ? $"Documentul contine {string.Join(", ", unsupported)}. Textul lor se vede si se poate edita; daca editezi paragraful, continutul ramane, dar invelisul de control se pierde."
            : null;
        return new DocReadResult(doc, notice);
    }

    /// <summary>
    /// A blank document with one paragraph holding one empty run, so the editor always has a caret
    /// position; its id p0 follows the same scheme ReadBlocks uses.
    /// </summary>
    public static DocDocument Empty() => new()
    {
        Blocks = [new() { Id = "p0", Kind = "p", Style = "Normal", Runs = [new() { Text = "" }] }],
        Page = new DocPage()
    };

    /// <summary>Dimensiunile paginii și ale marginilor, pentru ruler și UI.</summary>
    private static DocPage ReadPage(Wordprocessing.Body body)
    {
        // Without a final sectPr every DocPage default is kept as is.
        var page = new DocPage();
        var section = body.Elements<Wordprocessing.SectionProperties>().LastOrDefault();
        if (section is null) return page;

        if (section.GetFirstChild<Wordprocessing.PageSize>() is { } size)
        {
            // Sizes are twips; an A4 width of 11906 gives 11906 / 1440 × 2.54 ≈ 21.0 cm.
            if (size.Width?.Value is { } w) page.Width = Cm(w);
            if (size.Height?.Value is { } h) page.Height = Cm(h);
            // A missing orient attribute counts as portrait, even when the width exceeds the
            // height.
            page.Orientation = size.Orient?.Value == Wordprocessing.PageOrientationValues.Landscape ? "landscape" : "portrait";
        }
        if (section.GetFirstChild<Wordprocessing.DocGrid>() is { } grid)
        {
            // The grid type keeps its OOXML name ("lines", "linesAndChars", …); ApplyGrid acts
            // only on the two line types.
            page.Grid = EnumName(grid.Type?.Value) ?? "default";
            // Line pitch is in twips and becomes points: 360 → 18 pt; zero or missing leaves
            // LinePitch unset.
            if (grid.LinePitch?.Value is > 0 and var pitch) page.LinePitch = Math.Round(pitch / 20.0, 2);
        }
        // Valorile lipsa sunt implicite Word, nu zero.
        if (section.GetFirstChild<Wordprocessing.PageMargin>() is { } margin)
        {
            // Top and bottom margins are signed integers, so negative values are clamped to zero
            // before the unsigned conversion; a missing side falls back to 1440 twips = 2.54 cm.
            page.Top = Cm((uint)Math.Max(0, margin.Top?.Value ?? 1440));
            page.Bottom = Cm((uint)Math.Max(0, margin.Bottom?.Value ?? 1440));
            // Left and right are already unsigned, so they only need the 1440-twip default.
            page.Left = Cm(margin.Left?.Value ?? 1440u);
            page.Right = Cm(margin.Right?.Value ?? 1440u);
        }
        return page;
    }

    /// <summary>
    /// Antetul sau subsolul implicit al secțiunii.
    /// Nu aruncă — antetul nu trebuie să sacrifice documentul.
    /// </summary>
    private static List<DocBlock>? ReadHeaderFooter(
        DocumentFormat.OpenXml.Packaging.MainDocumentPart? part,
        Wordprocessing.SectionProperties? section,
        bool header,
        HashSet<string> unsupported)
    {
        // Header and footer are optional; any failure below returns null so the body still loads.
        if (part is null || section is null) return null;
        try
        {
            // Only the reference typed Default is used; a reference with a missing type attribute
            // does not match and gives no header.
            var id = header
                ? section.Elements<Wordprocessing.HeaderReference>()
                    .FirstOrDefault(r => r.Type?.Value == Wordprocessing.HeaderFooterValues.Default)?.Id?.Value
                : section.Elements<Wordprocessing.FooterReference>()
                    .FirstOrDefault(r => r.Type?.Value == Wordprocessing.HeaderFooterValues.Default)?.Id?.Value;
            if (id is null) return null;
            // Doar varianta „default" – primele pagini si cele pare nu sunt modelate.
            var target = part.GetPartById(id);
            // The relationship may point to a part of an unexpected type, in which case there is
            // nothing to read.
            var element = target is DocumentFormat.OpenXml.Packaging.HeaderPart h ? h.Header
                        : target is DocumentFormat.OpenXml.Packaging.FooterPart f ? f.Footer
                        : (DocumentFormat.OpenXml.OpenXmlCompositeElement?)null;
            // The header or footer part becomes the owner, so images inside it resolve against its
            // own relationships rather than the main part's.
            return element is null ? null : ReadBlocks(element, "", unsupported, part, target);
        }
        catch { return null; }
    }

    /// <summary>
    /// Twips to centimetres, rounded to two decimals: 1440 → 2.54, 720 → 1.27.
    /// </summary>
    private static double Cm(uint twips) => Math.Round(twips / 1440.0 * 2.54, 2);

    /// <summary>
    /// Reads the block-level children of a body, cell or content control into a flat list; ids
    /// encode the path, so top-level blocks are p0, p1 … and nested ones append ".index" to their
    /// parent's id.
    /// </summary>
    private static List<DocBlock> ReadBlocks(
        DocumentFormat.OpenXml.OpenXmlCompositeElement parent,
        string prefix,
        HashSet<string> unsupported,
        DocumentFormat.OpenXml.Packaging.MainDocumentPart part,
        DocumentFormat.OpenXml.Packaging.OpenXmlPart owner)
    {
        var blocks = new List<DocBlock>();
        // The index advances for every child element, including skipped ones such as sectPr or
        // bookmarks, so ids keep their position among all children: paragraph, bookmark, table →
        // p0, p2.
        var index = -1;
        foreach (var child in parent.ChildElements)
        {
            index++;
            var id = prefix.Length == 0 ? $"p{index}" : $"{prefix}.{index}";
            switch (child)
            {
                case Wordprocessing.Paragraph paragraph:
                    blocks.Add(ReadParagraph(paragraph, id, unsupported, part, owner));
                    break;
                case Wordprocessing.Table table:
                    blocks.Add(ReadTable(table, id, unsupported, part, owner));
                    break;
                // Section properties carry page data read separately by ReadPage, so they produce
                // no block.
                case Wordprocessing.SectionProperties:
                    break;
                // A block content control's children are spliced into this list under its id as
                // prefix (p3.0, p3.1 …); the control itself leaves no block.
                case Wordprocessing.SdtBlock sdt:
                    if (sdt.SdtContentBlock is { } sdtContent)
                        blocks.AddRange(ReadBlocks(sdtContent, id, unsupported, part, owner));
                    break;
            }
        }
        return blocks;
    }

    // ───── paragrafe ─────

    private static DocBlock ReadParagraph(Wordprocessing.Paragraph paragraph, string id, HashSet<string> unsupported, DocumentFormat.OpenXml.Packaging.MainDocumentPart part, DocumentFormat.OpenXml.Packaging.OpenXmlPart owner)
    {
        // Direct paragraph formatting only; style-derived values live in doc.Styles and are not
        // copied onto the block.
        var properties = paragraph.ParagraphProperties;
        var block = new DocBlock { Id = id, Kind = "p", Style = properties?.ParagraphStyleId?.Val?.Value, Align = Align(properties?.Justification?.Val?.Value), Runs = [] };

        ListLevelInfo? list = null;
        // List membership comes from numPr; a missing ilvl means level 0, and ListLevelOf supplies
        // kind, format, start, level text and the level's own indentation.
        if (properties?.NumberingProperties is { } numbering)
        {
            var wanted = numbering.NumberingLevelReference?.Val?.Value ?? 0;
            block.ListLevel = wanted;
            block.ListId = numbering.NumberingId?.Val?.Value;
            list = ListLevelOf(numbering, wanted, part);
            block.ListKind = list.Kind;
            block.ListFormat = list.Format;
            block.ListStart = list.Start;
            block.ListText = list.Text;
        }
        // firstLine wins over hanging; a hanging indent becomes a negative FirstLine, so 360 twips
        // hanging gives -0.64 cm.
        if (properties?.Indentation is { } indent)
        {
            block.Indent = TwipsToCm(indent.Left?.Value);
            block.IndentRight = TwipsToCm(indent.Right?.Value);
            if (TwipsToCm(indent.FirstLine?.Value) is { } first) block.FirstLine = first;
            else if (TwipsToCm(indent.Hanging?.Value) is { } hanging) block.FirstLine = -hanging;
        }
        // Direct indentation wins; the list level's indentation fills only values the paragraph
        // left null.
        block.Indent ??= list?.Indent;
        block.FirstLine ??= list?.FirstLine;
        if (properties?.SpacingBetweenLines is { } spacing)
        {
            ReadSpacing(spacing, block);
            if (spacing.BeforeAutoSpacing?.Value == true) block.SpaceBeforeAuto = true;
            if (spacing.AfterAutoSpacing?.Value == true) block.SpaceAfterAuto = true;
        }
        if (properties?.Tabs is { } tabs) block.Tabs = ReadTabs(tabs);
        // Toggle returns null when the element is absent, so only an explicit or implied true sets
        // the flag.
        if (Toggle(properties?.PageBreakBefore) is true) block.PageBreakBefore = true;
        // Paragraful care nu se aliniaza la grila de linii a paginii.
        if (Toggle(properties?.SnapToGrid) is false) block.NoSnapToGrid = true;

        foreach (var child in paragraph.ChildElements)
        {
            switch (child)
            {
                case Wordprocessing.Run run:
                    ReadRun(run, block.Runs!, owner);
                    break;
                // A hyperlink contributes only its runs; the link target is not kept on the model.
                case Wordprocessing.Hyperlink link:
                    foreach (var inner in link.Elements<Wordprocessing.Run>()) ReadRun(inner, block.Runs!, owner);
                    break;
                case Wordprocessing.SdtRun sdt:
                    // Controalele de continut sunt transparente pentru text; invelisul lor nu se pastreaza.
                    if (sdt.SdtContentRun is not { } sdtContent) break;
                    // The label is added even when the control holds no runs, which triggers the
                    // notice in Read.
                    unsupported.Add("controale de continut");
                    foreach (var inner in sdtContent.Elements<Wordprocessing.Run>()) ReadRun(inner, block.Runs!, owner);
                    foreach (var link in sdtContent.Elements<Wordprocessing.Hyperlink>())
                        foreach (var inner in link.Elements<Wordprocessing.Run>()) ReadRun(inner, block.Runs!, owner);
                    break;
                // Equations add a label but produce no runs, so their content does not appear in
                // the paragraph text.
                case DocumentFormat.OpenXml.Math.Paragraph or DocumentFormat.OpenXml.Math.OfficeMath:
                    unsupported.Add("formule matematice");
                    break;
            }
        }

        // An empty paragraph still gets one empty run, so every paragraph block has at least one
        // run to edit.
        if (block.Runs!.Count == 0) block.Runs.Add(new DocRun { Text = "" });
        return block;
    }

    // ───── tabele ─────

    private static DocBlock ReadTable(Wordprocessing.Table table, string id, HashSet<string> unsupported, DocumentFormat.OpenXml.Packaging.MainDocumentPart part, DocumentFormat.OpenXml.Packaging.OpenXmlPart owner)
    {
        // Geometry is read first because each cell's CellPadding falls back per side to the
        // table's padding.
        var block = new DocBlock { Id = id, Kind = "table", Rows = [], Table = ReadTableGeometry(table, part, out var borders) };
        // Rows are materialized so MergeHeight can look ahead and the last row can be detected by
        // count.
        var rows = TableRows(table).ToList();
        var rowIndex = -1;
        foreach (var row in rows)
        {
            rowIndex++;
            var cells = new List<DocCell>();
            var cellIndex = -1;
            var rowHeight = RowHeight(row);
            var rowCells = TableCells(row).ToList();
            foreach (var cell in rowCells)
            {
                cellIndex++;
                var properties = cell.TableCellProperties;
                var vMerge = properties?.VerticalMerge;
                // A vMerge element without val counts as "continue", because only an explicit
                // restart value is treated as the start of a merge.
                var merge = vMerge == null ? null : vMerge.Val?.Value == Wordprocessing.MergedCellValues.Restart ? "restart" : "continue";
                cells.Add(new()
                {
                    // Id-ul celulei, stabil la fel ca la paragrafe.
                    Blocks = ReadBlocks(cell, $"{id}.{rowIndex}.{cellIndex}", unsupported, part, owner),
                    // A percentage width goes to WidthPercent, and an automatic one is no width at all.
                    Width = properties?.TableCellWidth?.Type?.Value == Wordprocessing.TableWidthUnitValues.Pct
                            || properties?.TableCellWidth?.Type?.Value == Wordprocessing.TableWidthUnitValues.Auto
                        ? null : TwipsToCm(properties?.TableCellWidth?.Width?.Value),
                    WidthPercent = PercentWidth(properties?.TableCellWidth?.Type?.Value, properties?.TableCellWidth?.Width?.Value),
                    Span = properties?.GridSpan?.Val?.Value is > 1 and var span ? span : null,
                    VerticalMerge = merge,
                    RowSpan = merge == "restart" ? MergeHeight(rows, rowIndex, cellIndex) : null,
                    VerticalAlign = VerticalAlignOf(properties),
                    Fill = FillOf(properties),
                    RowHeight = rowHeight,
                    Borders = CellBorders(properties, borders, rowIndex == 0, rowIndex == rows.Count - 1,
                        cellIndex == 0, cellIndex == rowCells.Count - 1),
                    CellPadding = properties?.TableCellMargin is { } cellMargin ? CellMargins(cellMargin, block.Table?.CellPadding) : null
                });
            }
            block.Rows.Add(cells);
        }
        return block;
    }

    /// <summary>
    /// Geometria tabelului — indentarea, lățimea și coloanele grilei.
    /// </summary>
    private static DocTable ReadTableGeometry(Wordprocessing.Table table, DocumentFormat.OpenXml.Packaging.MainDocumentPart part, out Wordprocessing.TableBorders? borders)
    {
        // Reads the table's width, indent, grid columns and default cell padding, and exposes the
        // effective borders through the out parameter for ReadTable's per-cell borders.
        var properties = table.GetFirstChild<Wordprocessing.TableProperties>();
        // Stilul de tabel poate purta bordurile și marginile celulelor, când
        // tabelul nu le are direct.
        var style = TableStyleOf(properties, part);

        // Direct table borders win as a whole; the style's borders are used only when the table
        // has no tblBorders at all.
        borders = properties?.TableBorders ?? style?.StyleTableProperties?.TableBorders;
        var defaultPadding = properties?.TableCellMarginDefault ?? style?.StyleTableProperties?.TableCellMarginDefault;

        var geometry = new DocTable
        {
            Indent = TwipsToCm(properties?.TableIndentation?.Width?.Value.ToString()),
            Width = properties?.TableWidth?.Type?.Value == Wordprocessing.TableWidthUnitValues.Dxa
                ? TwipsToCm(properties.TableWidth.Width?.Value) : null,
            // Tabelele „flexibile"
            WidthPercent = PercentWidth(properties?.TableWidth?.Type?.Value, properties?.TableWidth?.Width?.Value),
            CellPadding = CellMargins(defaultPadding)
        };
        var grid = table.GetFirstChild<Wordprocessing.TableGrid>();
        // Grid column widths are converted to cm and entries that fail to parse are dropped; an
        // empty result leaves Columns unset.
        var columns = grid?.Elements<Wordprocessing.GridColumn>().Select(c => TwipsToCm(c.Width?.Value)).Where(w => w is not null).Select(w => (double)w!).ToList();
        if (columns is { Count: > 0 }) geometry.Columns = columns;
        return geometry;
    }

    /// <summary>
    /// Percentage widths come either as "50%" or as fiftieths of a percent: 2500 / 50 = 50, 5000 /
    /// 50 = 100; other unit types return null.
    /// </summary>
    private static double? PercentWidth(Wordprocessing.TableWidthUnitValues? type, string? value)
    {
        if (type != Wordprocessing.TableWidthUnitValues.Pct || string.IsNullOrEmpty(value)) return null;
        if (value.EndsWith('%'))
            return double.TryParse(value[..^1], NumberStyles.Any, CultureInfo.InvariantCulture, out var plain) ? Math.Round(plain, 2) : null;
        // Cincizecimi de procent: 5000 = 100% — altfel tabelul ar fi indoit.
        return double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var fifths) ? Math.Round(fifths / 50.0, 2) : null;
    }

    private static Wordprocessing.Style? TableStyleOf(Wordprocessing.TableProperties? properties, DocumentFormat.OpenXml.Packaging.MainDocumentPart? part)
    {
        // Looks the style up by styleId in the main styles part; returns null for a missing id, a
        // missing styles part or an unknown id.
        if (properties?.TableStyle?.Val?.Value is not { Length: > 0 } id) return null;
        if (part?.StyleDefinitionsPart?.Styles is not { } styles) return null;
        return styles.Elements<Wordprocessing.Style>().FirstOrDefault(s => s.StyleId?.Value == id);
    }

    /// <summary>Marginile celulei în puncte, top/right/bottom/left.</summary>
    private static List<double>? CellMargins(DocumentFormat.OpenXml.OpenXmlElement? margins, List<double>? fallbacks = null)
    {
        // Each side is the first child whose local name matches, read from its "w" attribute in
        // twips and converted to points: 108 → 5.4 pt.
        double Val(string[] names, int index, double fallback)
        {
            var child = margins?.ChildElements.FirstOrDefault(e => names.Contains(e.LocalName));
            var raw = child?.GetAttributes().FirstOrDefault(a => a.LocalName == "w").Value;
            if (int.TryParse(raw, out var twips)) return Math.Round(twips / 20.0, 1);
            // Când celula nu îl spune, marginea e a tabelului — sau a stilului.
            return fallbacks is { Count: 4 } ? fallbacks[index] : fallback;
        }
        // Always returns four values, top, right, bottom and left; without a usable value a side
        // takes the fallback list when it has exactly four entries, otherwise 0 for top/bottom and
        // 5.4 pt for left/right; "end"/"start" count as right/left.
        return [Val(["top"], 0, 0), Val(["right", "end"], 1, 5.4), Val(["bottom"], 2, 0), Val(["left", "start"], 3, 5.4)];
    }

    /// <summary>Înăltimea cerută a rândului (atExact sau atLeast).</summary>
    private static double? RowHeight(Wordprocessing.TableRow row)
        => row.TableRowProperties?.GetFirstChild<Wordprocessing.TableRowHeight>()?.Val?.Value is { } height
            ? Cm(height) : null;

    /// <summary>
    /// Counts how many rows a restart cell covers: itself plus each following row whose cell at the
    /// same position continues the merge. Restart at row 0, continue in rows 1 and 2, nothing in
    /// row 3 → 3.
    /// </summary>
    private static int MergeHeight(List<Wordprocessing.TableRow> rows, int rowIndex, int cellIndex)
    {
        var span = 1;
        for (var next = rowIndex + 1; next < rows.Count; next++)
        {
            var cells = TableCells(rows[next]).ToList();
            // A shorter row ends the merge, so a missing cell never causes an index error.
            if (cellIndex >= cells.Count) break;
            var vMerge = cells[cellIndex].TableCellProperties?.VerticalMerge;
            if (vMerge == null || vMerge.Val?.Value == Wordprocessing.MergedCellValues.Restart) break;
            span++;
        }
        return span;
    }

    /// <summary>
    /// Maps OOXML cell alignment to CSS-like words: center → "middle", bottom → "bottom", anything
    /// else present → "top"; absent → null.
    /// </summary>
    private static string? VerticalAlignOf(Wordprocessing.TableCellProperties? properties) => properties?.TableCellVerticalAlignment?.Val?.Value is { } value
        ? value == Wordprocessing.TableVerticalAlignmentValues.Center ? "middle" : value == Wordprocessing.TableVerticalAlignmentValues.Bottom ? "bottom" : "top"
        : null;

    private static string? FillOf(Wordprocessing.TableCellProperties? properties)
    {
        var value = properties?.Shading?.Fill?.Value;
        // Only six-character fills become colours, so "FFFF00" → "#FFFF00", while "auto" or other
        // lengths give no fill.
        return value is null or "auto" or { Length: not 6 } ? null : "#" + value;
    }

    /// <summary>
    /// Picks each side's border from the cell's own tcBorders, else from the table: outer edges for
    /// cells on the boundary, inside borders otherwise.
    /// </summary>
    private static List<string>? CellBorders(Wordprocessing.TableCellProperties? properties, Wordprocessing.TableBorders? table, bool firstRow, bool lastRow, bool firstCol, bool lastCol)
    {
        string? Pick(Wordprocessing.BorderType? border, Wordprocessing.BorderType? fallback) => Css(border ?? fallback);
        var top = Pick(properties?.TableCellBorders?.TopBorder, firstRow ? table?.TopBorder : table?.InsideHorizontalBorder);
        var right = Pick(properties?.TableCellBorders?.RightBorder, lastCol ? table?.RightBorder : table?.InsideVerticalBorder);
        var bottom = Pick(properties?.TableCellBorders?.BottomBorder, lastRow ? table?.BottomBorder : table?.InsideHorizontalBorder);
        var left = Pick(properties?.TableCellBorders?.LeftBorder, firstCol ? table?.LeftBorder : table?.InsideVerticalBorder);
        // Null when no side has any border information, so borderless cells carry no list;
        // otherwise missing sides are spelled "none".
        if (top is null && right is null && bottom is null && left is null) return null;
        return [top ?? "none", right ?? "none", bottom ?? "none", left ?? "none"];
    }

    /// <summary>Bordura ca valoare CSS.</summary>
    private static string? Css(Wordprocessing.BorderType? border)
    {
        if (border is null) return null;
        var style = border.Val?.Value;
        if (style is null || style == Wordprocessing.BorderValues.None || style == Wordprocessing.BorderValues.Nil) return "none";
        // Size is in eighths of a point with a 0.5 pt minimum: sz 4 → 0.5 pt, sz 12 → 1.5 pt,
        // missing → 0.5 pt.
        var size = border.Size?.Value is { } eighths ? Math.Max(0.5, eighths / 8.0) : 0.5;
        var color = border.Color?.Value is { Length: 6 } rgb && rgb != "auto" ? "#" + rgb : "#000";
        // Dashed styles map to "dashed", dotted to "dotted", double to "double"; every other OOXML
        // style becomes "solid".
        var kind = style == Wordprocessing.BorderValues.Dashed || style == Wordprocessing.BorderValues.DashSmallGap ? "dashed"
            : style == Wordprocessing.BorderValues.Dotted ? "dotted"
            : style == Wordprocessing.BorderValues.Double ? "double"
            : "solid";
        // Invariant culture keeps the decimal point, e.g. "1.5pt solid #FF0000", whatever the
        // thread culture.
        return $"{size.ToString(CultureInfo.InvariantCulture)}pt {kind} {color}";
    }

    /// <summary>Rândurile unui tabel, inclusiv cele din controale de conținut.</summary>
    internal static IEnumerable<Wordprocessing.TableRow> TableRows(Wordprocessing.Table table)
    {
        foreach (var child in table.ChildElements)
        {
            if (child is Wordprocessing.TableRow row)
            {
                yield return row;
                continue;
            }
            // Word poate pune un rând într-un control de conținut.
            if (child is Wordprocessing.SdtRow sdtRow && sdtRow.SdtContentRow is { } content)
                foreach (var inner in content.Elements<Wordprocessing.TableRow>()) yield return inner;
        }
    }

    /// <summary>Celulele unui rând, prin controalele de conținut.</summary>
    internal static IEnumerable<Wordprocessing.TableCell> TableCells(Wordprocessing.TableRow row)
    {
        foreach (var child in row.ChildElements)
        {
            if (child is Wordprocessing.TableCell cell)
            {
                yield return cell;
                continue;
            }
            if (child is Wordprocessing.SdtCell sdtCell && sdtCell.SdtContentCell is { } content)
                foreach (var inner in content.Elements<Wordprocessing.TableCell>()) yield return inner;
        }
    }

    // ───── execuții ─────

    private static void ReadRun(Wordprocessing.Run run, List<DocRun> into, DocumentFormat.OpenXml.Packaging.OpenXmlPart part)
    {
        // Desenele, câmpurile și obiectele se păstrează ca XML opac.
        if (run.Descendants<Wordprocessing.Drawing>().Any()
            || run.Elements<Wordprocessing.FieldChar>().Any()
            || run.Elements<Wordprocessing.FieldCode>().Any()
            || run.Elements<Wordprocessing.Picture>().Any()
            || run.Elements<Wordprocessing.EmbeddedObject>().Any())
        {
            // Opaque keeps the run's full XML, with empty Text.
            var opaque = new DocRun { Text = "", Opaque = run.OuterXml };
            // Câmpurile (cuprins, numerotare) se marchează ca atare.
            if ((run.Elements<Wordprocessing.FieldChar>().Any() || run.Elements<Wordprocessing.FieldCode>().Any())
                && !run.Descendants<Wordprocessing.Drawing>().Any())
                opaque.Field = run.Elements<Wordprocessing.FieldCode>()
                    .Any(f => f.Text.TrimStart().StartsWith("TOC", StringComparison.Ordinal)) ? "toc" : "char";
            // Preview holds any readable text inside the opaque run.
            opaque.Preview = TextInside(run);
            FillImage(run, part, opaque);
            into.Add(opaque);
            return;
        }
        // One RunProperties object formats every text child, so the DocRuns produced from one run
        // share formatting.
        var properties = run.RunProperties;
        var color = properties?.Color?.Val?.Value;
        foreach (var child in run.ChildElements)
        {
            switch (child)
            {
                // Each w:t becomes its own DocRun; a run with two text elements yields two runs.
                case Wordprocessing.Text text:
                    into.Add(new DocRun
                    {
                        Text = text.Text,
                        Bold = Toggle(properties?.Bold),
                        Italic = Toggle(properties?.Italic),
                        Underline = properties?.Underline is { } underline && underline.Val?.Value != Wordprocessing.UnderlineValues.None ? true : null,
                        Strike = Toggle(properties?.Strike),
                        Size = properties?.FontSize?.Val?.Value is { } size && double.TryParse(size, out var points) ? points / 2 : null,
                        Color = color is null or "auto" ? null : "#" + color.TrimStart('#'),
                        Font = FontOf(properties?.RunFonts),
                        Highlight = HighlightOf(properties),
                        VerticalAlign = VerticalOf(properties),
                        StyleId = properties?.RunStyle?.Val?.Value
                    });
                    break;
                case Wordprocessing.Break br:
                    // Page and column breaks keep their type; text-wrapping and untyped breaks
                    // have BreakType null.
                    into.Add(new DocRun { Text = "", Break = true, BreakType = br.Type?.Value == Wordprocessing.BreakValues.Page ? "page" : br.Type?.Value == Wordprocessing.BreakValues.Column ? "column" : null });
                    break;
                // Tabs become a literal tab character; other run children not matched here, such
                // as symbols, add nothing.
                case Wordprocessing.TabChar:
                    into.Add(new DocRun { Text = "\t" });
                    break;
            }
        }
    }

    /// <summary>Textul unei execuții opace, pentru lista blocurilor.</summary>
    private static string? TextInside(Wordprocessing.Run run)
    {
        // Collects every non-blank text descendant; null when there is none, so the preview stays
        // empty rather than "".
        var texts = run.Descendants<Wordprocessing.Text>().Select(t => t.Text).Where(t => !string.IsNullOrWhiteSpace(t)).ToList();
        if (texts.Count == 0) return null;
        var joined = string.Join(" ", texts).Trim();
        // Previews are capped at 400 characters plus an ellipsis.
        return joined.Length > 400 ? joined[..400] + "…" : joined;
    }

    /// <summary>
    /// Poza din desen sau din obiectul VML, ca data URI pentru editor,
    /// cu dimensiunea, decuparea, rotația și aranjarea ei.
    /// </summary>
    private static void FillImage(Wordprocessing.Run run, DocumentFormat.OpenXml.Packaging.OpenXmlPart? part, DocRun into)
    {
        if (part is null) return;
        try
        {
            // The first DrawingML blip is preferred; the VML imagedata id covers legacy pictures.
            var relation = run.Descendants<Drawing.Blip>().FirstOrDefault()?.Embed?.Value
                ?? run.Descendants<Vml.ImageData>().FirstOrDefault()?.RelationshipId?.Value;
            if (relation is null) return;
            // The id is resolved against the owning part, so header and footer images come from
            // their own relationships.
            if (part.GetPartById(relation) is not DocumentFormat.OpenXml.Packaging.ImagePart image) return;
            using var stream = image.GetStream();
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            // The whole stream is copied before the size check, so an oversized image is still
            // read into memory once before being skipped.
            if (memory.Length > MaxInlineImage) return;
            into.Image = "data:" + image.ContentType + ";base64," + Convert.ToBase64String(memory.ToArray());

            var extent = run.Descendants<DrawingWord.Extent>().FirstOrDefault();
            // Extents are EMU, 12700 per point: 914400 EMU → 72 pt.
            if (extent?.Cx is not null) into.ImageWidth = Math.Round(extent.Cx.Value / 12700.0, 1);
            if (extent?.Cy is not null) into.ImageHeight = Math.Round(extent.Cy.Value / 12700.0, 1);
            // Decuparea: dimensiunile devin ale imaginii întregi, iar editorul o taie la fel.
            var crop = run.Descendants<Drawing.SourceRectangle>().FirstOrDefault();
            if (crop is not null)
            {
                // Crop values are thousandths of a percent: 25000 → 25 %.
                double unit(double? value) => (value ?? 0) / 1000.0;
                var l = unit(crop.Left?.Value);
                var t = unit(crop.Top?.Value);
                var r = unit(crop.Right?.Value);
                var b = unit(crop.Bottom?.Value);
                if (l > 0 || t > 0 || r > 0 || b > 0)
                {
                    into.ImageCrop = [l, t, r, b];
                    // The displayed size becomes the full image's size: 72 pt wide with 25 %
                    // cropped left and right leaves 50 % visible, so the width becomes 72 / 0.5 =
                    // 144 pt. The Max(1, …) keeps at least 1 % visible, which avoids dividing by
                    // zero.
                    var openW = Math.Max(1, 100 - l - r) / 100.0;
                    var openH = Math.Max(1, 100 - t - b) / 100.0;
                    if (into.ImageWidth is { } cw) into.ImageWidth = Math.Round(cw / openW, 1);
                    if (into.ImageHeight is { } ch) into.ImageHeight = Math.Round(ch / openH, 1);
                }
            }
            // Rotation is in 60000ths of a degree: 5400000 → 90°; zero is left unset.
            if (run.Descendants<Drawing.Transform2D>().FirstOrDefault()?.Rotation is { } rotation && rotation.Value != 0)
                into.ImageRotation = Math.Round(rotation.Value / 60000.0, 1);
            // Tipul de aranjare al imaginii.
            if (run.Descendants<DrawingWord.Inline>().FirstOrDefault() is not null)
                into.ImageWrap = "inline";
            // An anchor overrides the inline mode; position offsets are EMU converted to points.
            if (run.Descendants<DrawingWord.Anchor>().FirstOrDefault() is { } anchor)
            {
                // Poziția imaginii ancorate, în puncte.
                var horizontal = anchor.HorizontalPosition;
                var vertical = anchor.VerticalPosition;
                if (long.TryParse(horizontal?.PositionOffset?.Text, out var offsetX))
                    into.ImageX = Math.Round(offsetX / 12700.0, 1);
                if (long.TryParse(vertical?.PositionOffset?.Text, out var offsetY))
                    into.ImageY = Math.Round(offsetY / 12700.0, 1);
                if (anchor.BehindDoc?.Value == true) into.Behind = true;
                // wrapThrough is reported as "tight"; with no wrap element the picture is "behind"
                // or "front" according to behindDoc.
                into.ImageWrap = anchor.GetFirstChild<DrawingWord.WrapSquare>() is not null ? "square"
                    : anchor.GetFirstChild<DrawingWord.WrapTight>() is not null ? "tight"
                    : anchor.GetFirstChild<DrawingWord.WrapThrough>() is not null ? "tight"
                    : anchor.GetFirstChild<DrawingWord.WrapTopBottom>() is not null ? "topBottom"
                    : anchor.BehindDoc?.Value == true ? "behind" : "front";
                // Anchored images always get coordinates, 0 when only alignment was given, so the
                // editor can position them.
                into.ImageX ??= 0;
                into.ImageY ??= 0;
            }
        }
        catch
        {
            // Poza e podoabă — dacă relația lipsește, textul apare oricum.
        }
    }

    /// <summary>Opririle de tabulator, sortate după poziție.</summary>
    private static List<DocTabStop>? ReadTabs(Wordprocessing.Tabs tabs)
    {
        var stops = new List<DocTabStop>();
        foreach (var tab in tabs.Elements<Wordprocessing.TabStop>())
        {
            if (tab.Val?.Value is var val && val == Wordprocessing.TabStopValues.Clear) continue;
            if (tab.Position?.Value is not { } position) continue;
            // Positions keep three decimals: 1440 twips → 2.54 cm; end maps to "right", and bar or
            // a missing value to "left".
            stops.Add(new() { Position = Math.Round(position / 1440.0 * 2.54, 3), Kind = val == Wordprocessing.TabStopValues.Center ? "center" : val == Wordprocessing.TabStopValues.Right || val == Wordprocessing.TabStopValues.End ? "right" : val == Wordprocessing.TabStopValues.Decimal ? "decimal" : "left" });
        }
        stops.Sort((a, b) => a.Position.CompareTo(b.Position));
        return stops.Count > 0 ? stops : null;
    }

    // ───── unități ─────

    /// <summary>Twips (1/1440 inch) în centimetri.</summary>
    private static double? TwipsToCm(string? twips)
        => twips is not null && int.TryParse(twips, out var value) ? Math.Round(value / 1440.0 * 2.54, 2) : null;

    /// <summary>Spațierea dintre rânduri — spațiu punctual sau număr de rânduri.</summary>
    private static void ReadSpacing(Wordprocessing.SpacingBetweenLines spacing, Action<double?> before, Action<double?> after, Action<double?> multiple, Action<string> rule, Action<double?> points)
    {
        if (spacing.Before?.Value is { } spaceBefore && int.TryParse(spaceBefore, out var b)) before(Math.Round(b / 20.0, 1));
        if (spacing.After?.Value is { } spaceAfter && int.TryParse(spaceAfter, out var a)) after(Math.Round(a / 20.0, 1));
        // atLeast e minimul, exact e înălțimea exactă — scoase separat, ar fi citite ca rânduri multiple.
        if (spacing.Line?.Value is not { } line || !int.TryParse(line, out var value)) return;
        var spacingRule = spacing.LineRule?.Value;
        // Exact and atLeast carry a height in twentieths of a point, 240 → 12 pt, with the sign
        // dropped; any other rule is a multiple of 240: 360 → 1.5 lines.
        if (spacingRule == Wordprocessing.LineSpacingRuleValues.Exact || spacingRule == Wordprocessing.LineSpacingRuleValues.AtLeast)
        {
            rule(spacingRule == Wordprocessing.LineSpacingRuleValues.Exact ? "exact" : "atLeast");
            points(Math.Round(Math.Abs(value) / 20.0, 1));
        }
        else
        {
            rule("auto");
            multiple(Math.Round(value / 240.0, 2));
        }
    }

    /// <summary>
    /// Adapts the shared parser to a paragraph block.
    /// </summary>
    private static void ReadSpacing(Wordprocessing.SpacingBetweenLines spacing, DocBlock block)
        => ReadSpacing(spacing, v => block.SpaceBefore = v, v => block.SpaceAfter = v, v => block.LineSpacing = v, v => block.LineRule = v, v => block.LinePoints = v);

    /// <summary>
    /// Adapts the shared parser to a style format, so docDefaults and styles use the same units as
    /// paragraphs.
    /// </summary>
    private static void ReadSpacing(Wordprocessing.SpacingBetweenLines spacing, DocStyleFormat format)
        => ReadSpacing(spacing, v => format.SpaceBefore = v, v => format.SpaceAfter = v, v => format.LineSpacing = v, v => format.LineRule = v, v => format.LinePoints = v);

    /// <summary>Din înălțimea rândului și dimensiunile fonturilor, plafonul de atLeast.</summary>
    private static void ApplyGrid(DocDocument doc)
    {
        // Applies only with a positive pitch and a grid of type "lines" or "linesAndChars"; other
        // grids leave GridLine unset.
        if (doc.Page?.LinePitch is not { } pitch || pitch <= 0) return;
        if (doc.Page.Grid is not ("lines" or "linesAndChars")) return;
        // Walks body blocks, including those inside table cells; header and footer blocks are not
        // visited.
        foreach (var block in Flatten(doc.Blocks))
        {
            // Only paragraphs that follow the grid and have no direct line spacing get a GridLine;
            // style line spacing is not checked here.
            if (block.Kind != "p" || block.NoSnapToGrid || block.LineRule is not null || block.LineSpacing is not null) continue;
            var font = FontSizeOf(block, doc) ?? 11;
            // Rândul ocupă atâtea linii ale grilei câte cere textul.
            var rows = Math.Max(1, (int)Math.Ceiling((font * 1.3 - 0.05) / pitch));
            block.GridLine = Math.Round(rows * pitch, 2);
        }
    }

    /// <summary>
    /// Depth-first order: a block, then the blocks of each of its cells, row by row.
    /// </summary>
    private static IEnumerable<DocBlock> Flatten(IEnumerable<DocBlock> blocks)
    {
        foreach (var block in blocks)
        {
            yield return block;
            foreach (var row in block.Rows ?? []) foreach (var cell in row) foreach (var inner in Flatten(cell.Blocks)) yield return inner;
        }
    }

    /// <summary>Dimensiunea dominantă a rândului — a execuției și a stilului.</summary>
    private static double? FontSizeOf(DocBlock block, DocDocument doc)
    {
        // Takes the largest run size, using direct size first and the run's character style
        // otherwise; falls back to the paragraph style, then the document defaults.
        double? best = null;
        foreach (var run in block.Runs ?? [])
        {
            var size = run.Size ?? (run.StyleId is { } id ? StyleSize(doc, id) : null);
            if (size is not { } v) continue;
            if (best is null || v > best) best = v;
        }
        if (best is null && block.Style is { } style) best = StyleSize(doc, style);
        return best ?? doc.Defaults?.Size;
    }

    /// <summary>
    /// Styles are resolved including inheritance from defaults, so this returns inherited sizes
    /// too; null for ids that were never resolved.
    /// </summary>
    private static double? StyleSize(DocDocument doc, string id)
        => doc.Styles is { } all && all.TryGetValue(id, out var format) ? format.Size : null;

    // ───── stiluri ─────

    /// <summary>
    /// Stilurile, ca formate adunate pe lanțul basedOn — sursa singură pentru
    /// editorul de stiluri (meniurile și descris) și pentru redarea din listă.
    /// </summary>
    private static void ReadStyles(DocumentFormat.OpenXml.Packaging.WordprocessingDocument word, DocDocument doc)
    {
        try
        {
            var styles = word.MainDocumentPart?.StyleDefinitionsPart?.Styles;
            var defaults = new DocStyleFormat { DefaultTab = DefaultTabOf(word) };
            // Refreshes the thread-static theme fonts, because style run properties also resolve
            // theme font names.
            _themeFonts = ThemeFonts(word);
            if (styles?.DocDefaults is { } docDefaults)
            {
                ApplyParagraphProperties(defaults, docDefaults.ParagraphPropertiesDefault?.ParagraphPropertiesBaseStyle);
                ApplyRunProperties(defaults, docDefaults.RunPropertiesDefault?.RunPropertiesBaseStyle);
            }

            var byId = new Dictionary<string, Wordprocessing.Style>(StringComparer.Ordinal);
            foreach (var style in styles?.Elements<Wordprocessing.Style>() ?? [])
            {
                var id = style.StyleId?.Value;
                // A later style with the same id replaces an earlier one; styles without an id are
                // ignored.
                if (id is { Length: > 0 }) byId[id] = style;
            }

            // Stilul de paragraf implicit intră în valorile implicite ale documentului.
            if (byId.Values.FirstOrDefault(s => s.Type?.Value == Wordprocessing.StyleValues.Paragraph && (s.Default?.Value ?? false)) is { } normal)
                Apply(defaults, normal);
            // Apply copied the default style's name; the defaults themselves stay unnamed.
            defaults.Name = null;
            doc.Defaults = defaults;

            var ids = new HashSet<string>(StringComparer.Ordinal);
            CollectStyles(doc.Blocks, ids);
            CollectStyles(doc.Header, ids);
            CollectStyles(doc.Footer, ids);
            // With no referenced ids doc.Styles stays null, while doc.Defaults is already set.
            if (ids.Count == 0) return;
            var formats = new Dictionary<string, DocStyleFormat>(StringComparer.Ordinal);
            // Each id resolves with a fresh cycle set; basedOn ancestors are cached too, so
            // doc.Styles can hold more ids than were collected.
            foreach (var id in ids) Resolve(id, byId, defaults, formats, []);
            // Fără stiluri rezolvate, câmpul rămâne gol.
            doc.Styles = formats.Count > 0 ? formats : null;
        }
        catch { }
    }

    /// <summary>Fontul execuției; numele de temă se rezolvă din schema de fonturi.</summary>
    private static string? FontOf(Wordprocessing.RunFonts? fonts)
    {
        // Only the ascii slots are read; a concrete name wins over a theme reference.
        if (fonts is null) return null;
        // Numele concret are prioritate; cel de temă cere schema temei.
        if (fonts.Ascii?.Value is { Length: > 0 } direct) return direct;
        var symbolic = fonts.AsciiTheme?.Value;
        // Any major theme slot maps to the theme's major Latin typeface, every other theme value
        // to the minor one; both are null until ThemeFonts has run on this thread.
        return symbolic is null ? null : symbolic == Wordprocessing.ThemeFontValues.MajorHighAnsi || symbolic == Wordprocessing.ThemeFontValues.MajorAscii || symbolic == Wordprocessing.ThemeFontValues.MajorBidi || symbolic == Wordprocessing.ThemeFontValues.MajorEastAsia ? _themeFonts.Major : _themeFonts.Minor;
    }

    private static (string? Major, string? Minor) ThemeFonts(DocumentFormat.OpenXml.Packaging.WordprocessingDocument word)
    {
        try
        {
            // Only the Latin typefaces of the theme font scheme are used; any failure gives (null,
            // null).
            var scheme = word.MainDocumentPart?.ThemePart?.Theme?.ThemeElements?.FontScheme;
            return (scheme?.MajorFont?.LatinFont?.Typeface?.Value, scheme?.MinorFont?.LatinFont?.Typeface?.Value);
        }
        catch { return (null, null); }
    }

    /// <summary>Pasul de tabulare implicit, în cm, din setările documentului.</summary>
    private static double? DefaultTabOf(DocumentFormat.OpenXml.Packaging.WordprocessingDocument word)
    {
        // defaultTabStop in twips: 720 → 1.27 cm; zero or missing gives null.
        var twips = word.MainDocumentPart?.DocumentSettingsPart?.Settings?.GetFirstChild<Wordprocessing.DefaultTabStop>()?.Val?.Value;
        return twips is > 0 ? Math.Round(twips.Value / 1440.0 * 2.54, 2) : null;
    }

    /// <summary>
    /// Adds paragraph and character style ids from the blocks and, recursively, from table cells.
    /// </summary>
    private static void CollectStyles(IEnumerable<DocBlock>? blocks, HashSet<string> into)
    {
        foreach (var block in blocks ?? [])
        {
            // Stilurile de paragraf și de caracter folosite în document.
            if (block.Style is { Length: > 0 } style) into.Add(style);
            foreach (var run in block.Runs ?? []) if (run.StyleId is { Length: > 0 } charStyle) into.Add(charStyle);
            foreach (var row in block.Rows ?? []) foreach (var cell in row) CollectStyles(cell.Blocks, into);
        }
    }

    /// <summary>Formatul unui stil: părintele, apoi ce re-definește el.</summary>
    private static DocStyleFormat Resolve(string id, Dictionary<string, Wordprocessing.Style> byId, DocStyleFormat defaults, Dictionary<string, DocStyleFormat> cache, HashSet<string> seen)
    {
        // Memoized: a resolved id is returned directly, so shared parents are computed once.
        if (cache.TryGetValue(id, out var done)) return done;
        // An unknown id, or one already on the current basedOn chain (a cycle), resolves to the
        // defaults themselves; that result is not cached.
        if (!byId.TryGetValue(id, out var style) || !seen.Add(id)) return defaults;
        var basedOn = style.BasedOn?.Val?.Value;
        // Cloning keeps the parent's cached format unchanged while the child applies its own
        // overrides: Heading1 based on Normal starts from Normal's resolved copy.
        var format = (basedOn is { Length: > 0 } ? Resolve(basedOn, byId, defaults, cache, seen) : defaults).Clone();
        Apply(format, style);
        cache[id] = format;
        return format;
    }

    private static void Apply(DocStyleFormat format, Wordprocessing.Style style)
    {
        // The name is replaced even when the style has none, so a nameless style ends with Name
        // null.
        format.Name = style.StyleName?.Val?.Value;
        ApplyParagraphProperties(format, style.StyleParagraphProperties);
        ApplyRunProperties(format, style.StyleRunProperties);
    }

    private static void ApplyParagraphProperties(DocStyleFormat format, DocumentFormat.OpenXml.OpenXmlElement? properties)
    {
        if (properties is null) return;
        // Justification values that Align does not map leave the inherited alignment.
        if (properties.GetFirstChild<Wordprocessing.Justification>()?.Val?.Value is { } justification
            && Align(justification) is { } align) format.Align = align;
        if (properties.GetFirstChild<Wordprocessing.Indentation>() is { } indent)
        {
            // Missing sides keep the inherited indent; firstLine wins over hanging, which becomes
            // negative.
            format.Indent = TwipsToCm(indent.Left?.Value) ?? format.Indent;
            format.IndentRight = TwipsToCm(indent.Right?.Value) ?? format.IndentRight;
            if (TwipsToCm(indent.FirstLine?.Value) is { } first) format.FirstLine = first;
            else if (TwipsToCm(indent.Hanging?.Value) is { } hanging) format.FirstLine = -hanging;
        }
        if (properties.GetFirstChild<Wordprocessing.SpacingBetweenLines>() is { } spacing)
        {
            ReadSpacing(spacing, format);
            if (spacing.BeforeAutoSpacing?.Value == true) format.SpaceBeforeAuto = true;
            if (spacing.AfterAutoSpacing?.Value == true) format.SpaceAfterAuto = true;
        }
    }

    private static void ApplyRunProperties(DocStyleFormat format, DocumentFormat.OpenXml.OpenXmlElement? properties)
    {
        if (properties is null) return;
        // A null or empty font keeps the inherited font.
        if (FontOf(properties.GetFirstChild<Wordprocessing.RunFonts>()) is { Length: > 0 } font) format.Font = font;
        if (properties.GetFirstChild<Wordprocessing.FontSize>()?.Val?.Value is { } halfPoints && double.TryParse(halfPoints, out var half)) format.Size = half / 2;
        // Bold, italic and strike present without val count as true, so <w:b/> turns bold on and
        // <w:b w:val="0"/> turns it off.
        if (properties.GetFirstChild<Wordprocessing.Bold>() is { } bold) format.Bold = bold.Val?.Value ?? true;
        if (properties.GetFirstChild<Wordprocessing.Italic>() is { } italic) format.Italic = italic.Val?.Value ?? true;
        if (properties.GetFirstChild<Wordprocessing.Strike>() is { } strike) format.Strike = strike.Val?.Value ?? true;
        // Underline present with any value but none is true; an explicit none sets false, unlike
        // ReadRun, which only records true.
        if (properties.GetFirstChild<Wordprocessing.Underline>() is { } underline) format.Underline = underline.Val?.Value != Wordprocessing.UnderlineValues.None;
        if (properties.GetFirstChild<Wordprocessing.Color>()?.Val?.Value is { Length: > 0 } color && color != "auto") format.Color = "#" + color.TrimStart('#');
    }

    /// <summary>
    /// One list level's appearance: kind "bullet" or "number", the OOXML format name, start value,
    /// level text and the level's indentation in cm.
    /// </summary>
    internal sealed record ListLevelInfo(string Kind, string? Format, int? Start, string? Text, double? Indent, double? FirstLine);

    /// <summary>Tipul și formatul unui nivel — abstract, cu suprascrierea instanței.</summary>
    internal static ListLevelInfo ListLevelOf(Wordprocessing.NumberingProperties numbering, int wanted, DocumentFormat.OpenXml.Packaging.MainDocumentPart? part)
    {
        try
        {
            var definition = part?.NumberingDefinitionsPart?.Numbering;
            var numberId = numbering.NumberingId?.Val?.Value;
            // Without a numbering part or numId the paragraph is treated as a bullet with nothing
            // else known; the catch below gives the same result.
            if (definition is null || numberId is null) return new ListLevelInfo("bullet", null, null, null, null, null);
            // Instanța trimite la abstractNum; suprascrierea nivelului din instanță are prioritate.
            var instance = definition.Elements<Wordprocessing.NumberingInstance>().FirstOrDefault(n => n.NumberID?.Value == numberId);
            var abstractId = instance?.AbstractNumId?.Val?.Value;
            var abstractNum = definition.Elements<Wordprocessing.AbstractNum>().FirstOrDefault(a => a.AbstractNumberId?.Value == abstractId);
            var level = abstractNum?.Elements<Wordprocessing.Level>().FirstOrDefault(l => l.LevelIndex?.Value == wanted);
            var over = instance?.Elements<Wordprocessing.LevelOverride>().FirstOrDefault(o => o.LevelIndex?.Value == wanted);
            if (over?.Level is { } changed) level = changed;
            var format = level?.NumberingFormat?.Val?.Value;
            // Anything not explicitly bullet, including a missing format, counts as a numbered
            // list.
            var kind = format == Wordprocessing.NumberFormatValues.Bullet ? "bullet" : "number";
            var start = over?.StartOverrideNumberingValue?.Val?.Value ?? level?.StartNumberingValue?.Val?.Value;
            // Indentarea nivelului, pentru paragrafele care nu o au direct.
            double? indent = null, first = null;
            // Indentation comes from the level's own paragraph properties; ReadParagraph uses it
            // only where direct indentation is missing.
            var nested = level?.PreviousParagraphProperties?.Indentation;
            if (nested is not null)
            {
                indent = TwipsToCm(nested.Left?.Value);
                if (TwipsToCm(nested.FirstLine?.Value) is { } directFirst) first = directFirst;
                else if (TwipsToCm(nested.Hanging?.Value) is { } hanging) first = -hanging;
            }
            return new ListLevelInfo(kind, EnumName(format), start, level?.LevelText?.Val?.Value, indent, first);
        }
        catch { return new ListLevelInfo("bullet", null, null, null, null, null); }
    }

    /// <summary>Culoarea de marcaj, ca nume OOXML.</summary>
    private static string? HighlightOf(Wordprocessing.RunProperties? properties)
    {
        // None and a missing highlight give null; other values keep their OOXML colour name, e.g.
        // "yellow".
        var value = properties?.Highlight?.Val?.Value;
        return value is null || value == Wordprocessing.HighlightColorValues.None ? null : EnumName(value);
    }

    /// <summary>Valoarea unei enumerări ca text OOXML.</summary>
    private static string? EnumName(object? value)
        => value is DocumentFormat.OpenXml.IEnumValue enumValue && enumValue.IsValid ? enumValue.Value : null;

    /// <summary>Indicele și exponentul.</summary>
    private static string? VerticalOf(Wordprocessing.RunProperties? properties) => properties?.VerticalTextAlignment?.Val?.Value is { } value
        ? value == Wordprocessing.VerticalPositionValues.Subscript ? "sub" : value == Wordprocessing.VerticalPositionValues.Superscript ? "super" : null : null;

    /// <summary>Proprietățile on/off fără valoare sunt activate.</summary>
    private static bool? Toggle(Wordprocessing.OnOffType? property) => property is null ? null : property.Val?.Value ?? true;

    /// <summary>
    /// Maps justification to CSS-like alignment, with "both" → "justify"; other values such as
    /// distribute give null so the inherited alignment stays.
    /// </summary>
    private static string? Align(Wordprocessing.JustificationValues? value) => value switch
    {
        var v when v == Wordprocessing.JustificationValues.Center => "center",
        var v when v == Wordprocessing.JustificationValues.Right => "right",
        var v when v == Wordprocessing.JustificationValues.Both => "justify",
        var v when v == Wordprocessing.JustificationValues.Left => "left",
        _ => null
    };
}
