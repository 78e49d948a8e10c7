using System.IO;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentDrawing = DocumentFormat.OpenXml.Drawing;
using DrawingPictures = DocumentFormat.OpenXml.Drawing.Pictures;
using DrawingWordprocessing = DocumentFormat.OpenXml.Drawing.Wordprocessing;

namespace SelraRel.Documents;

// Aplică diferența dintre documentul editat și cel original la fișierul Word.
//
// Strategia: se pornește de la fișierul original (ca să se păstreze stilurile,
// tema și tot ce nu suportă editorul). Textul fiecărui bloc se înlocuiește cu
// cel editat; paragrafele noi se inserează pe poziție, iar cele șterse se scot.
// Restul – figurile, câmpurile, elementele fără reprezentare în document – se
// păstrează neatinse.
public static partial class DocWriter
{
    /// <summary>Ultimul id de desen dat în salvarea în curs. Desenele noi primesc id înainte să
    /// fie atașate, așa că numărarea celor din document le-ar da tuturor același id; se ține pe
    /// fir, ca fonturile temei din DocReader.</summary>
    [ThreadStatic]
    private static uint _lastDrawingId;

    // "images": imaginile noi inserate în editor, după cheia din execuția care le cere.
    public static void Write(string path, DocDocument edited, DocDocument? original, string sourcePath,
        IReadOnlyDictionary<string, PendingImage>? images = null)
    {
        // File.Copy below does not overwrite, so a temporary file left by an earlier failed save
        // has to go first.
        var tmp = path + ".tmp";
        if (File.Exists(tmp)) File.Delete(tmp);

        // Întâi se scrie într-un fișier temporar, apoi se mută peste cel final.
        if (sourcePath != null && File.Exists(sourcePath)) File.Copy(sourcePath, tmp);
        else CreateEmpty(tmp);

        // Every change goes to the copy. The target path is replaced only after this block
        // disposes the package, so a failure partway leaves the target file untouched.
        using (var word = WordprocessingDocument.Open(tmp, true))
        {
            var body = word.MainDocumentPart?.Document?.Body ??
                       throw new InvalidOperationException("Documentul nu are corp.");
            // New drawings are numbered on from the count of those already in the main document.
            _lastDrawingId = (uint)body.Descendants<DrawingWordprocessing.DocProperties>().Count();

            // Original blocks by id, including the ones nested in table cells. A block whose
            // signature matches its original entry is left as it is in the file.
            var originalById = new Dictionary<string, DocBlock>();
            if (original != null) Index(original.Blocks, originalById);

            Apply(body, edited.Blocks, originalById, word, images);

            // Marginile paginii.
            if (edited.Page != null) ApplyPage(body, edited.Page, original?.Page);

            ApplyHeaderFooter(word, body, edited.Header, original?.Header, true, images);
            ApplyHeaderFooter(word, body, edited.Footer, original?.Footer, false, images);

            // Cuprinsul se completează de Word la deschidere, dacă setările cer actualizarea câmpurilor.
            if (HasToc(edited)) EnsureUpdateFields(word);

            // Header, footer and settings parts save themselves; only the main document part is
            // saved here, before disposal flushes the package.
            word.MainDocumentPart!.Document!.Save();
        }

        // Overwrite is on, so an existing document at the target path is replaced by the finished
        // copy.
        File.Move(tmp, path, true);
    }

    // ------------------------------------------------------------------
    // Indici
    // ------------------------------------------------------------------

    private static void Index(IEnumerable<DocBlock> blocks, Dictionary<string, DocBlock> into)
    {
        foreach (var b in blocks)
        {
            // A later duplicate id replaces the earlier entry.
            into[b.Id] = b;
            // Cell blocks are indexed too, because Apply recurses into cells and looks them up by
            // their prefixed ids.
            if (b.Rows != null)
                foreach (var cell in b.Rows.SelectMany(r => r))
                    Index(cell.Blocks, into);
        }
    }

    // ------------------------------------------------------------------
    // Aplicare
    // ------------------------------------------------------------------

    // Aplică blocurile editate într-un container: paragraful modificat se rescrie, cel nou
    // se inserează pe poziție, cel șters se scoate, iar tabelele se aplică celulă cu celulă.
    private static void Apply(OpenXmlCompositeElement container, List<DocBlock> blocks,
        Dictionary<string, DocBlock> originalById, WordprocessingDocument word,
        IReadOnlyDictionary<string, PendingImage>? images, string? idPrefix = null)
    {
        // Elementele existente din container indexate după id-ul prevăzut.
        var existing = new Dictionary<string, OpenXmlElement>();
        // Content control-urile de bloc din container, după id.
        var sdts = new Dictionary<string, SdtContentBlock>();
        // Ids count every child element, not only paragraphs and tables, so they must match how
        // DocReader numbered the same container. For body children [Paragraph, Table, Paragraph]
        // the ids are p0, p1 and p2.
        int index = -1;
        // A table cell or a content control gets its prefix from its caller, built on its id as
        // read: ApplyTable passes the cell's, the content control loop below the control's.
        var prefix = idPrefix ?? "";
        foreach (var child in container.ChildElements)
        {
            index++;
            var id = prefix.Length == 0 ? $"p{index}" : $"{prefix}.{index}";
            // All ids are taken before anything is removed or inserted, so they refer to positions
            // in the file as it was read.
            if (child is Paragraph or Table)
                existing[id] = child;
            else if (child is SdtBlock sdtBlock && sdtBlock.SdtContentBlock != null)
                sdts[id] = sdtBlock.SdtContentBlock;
        }

        // Blocurile dintr-un content control au id-uri cu prefixul controlului: se aplică
        // în conținutul lui și se scot din lista containerului.
        foreach (var (sdtId, sdtContent) in sdts)
        {
            // The trailing "." keeps the control p1 from claiming the blocks of p10.
            var inSdt = blocks.Where(b => b.Id.StartsWith(sdtId + ".", StringComparison.Ordinal)).ToList();
            if (inSdt.Count > 0) Apply(sdtContent, inSdt, originalById, word, images, sdtId);
            // A control whose blocks as read were all deleted goes with them.
            else if (originalById.Keys.Any(k => k.StartsWith(sdtId + ".", StringComparison.Ordinal))) sdtContent.Parent!.Remove();
        }
        // Blocks routed into a content control are dropped from this list. Otherwise they would
        // not match any element here and would be inserted a second time as new paragraphs.
        if (sdts.Count > 0)
            blocks = blocks.Where(b => !sdts.Keys.Any(k => b.Id.StartsWith(k + ".", StringComparison.Ordinal))).ToList();

        // Blocks with an empty id are always new; they never keep an existing element.
        var keep = new HashSet<string>(blocks.Where(b => b.Id.Length > 0).Select(b => b.Id));

        // Se scot elementele existente care nu mai există în model. Ultimul
        // paragraf al containerului nu poate fi scos – container-ul trebuie să
        // mai aibă cel puțin unul.
        foreach (var (id, el) in existing)
        {
            if (keep.Contains(id)) continue;
            // Word needs at least one paragraph in a cell, header or footer, so the last one stays
            // even when the model deleted it.
            if (container.Elements<Paragraph>().Count() <= 1 && el is Paragraph) continue;
            el.Remove();
        }

        // The part that holds the container, body or header or footer: new images go in its
        // relationships, since that is where their embed ids are resolved.
        var owner = (container as OpenXmlPartRootElement ?? container.Ancestors<OpenXmlPartRootElement>().First()).OpenXmlPart!;

        // Elementul pe care se inserează noile paragrafe. Într-o celulă, primul vine după
        // proprietățile ei, pe care schema le vrea primele.
        OpenXmlElement? anchor = (container as TableCell)?.TableCellProperties;

        // Blocks are walked in model order. Each new element goes right after the last kept or
        // inserted one, so it lands between its neighbours.
        foreach (var block in blocks)
        {
            if (block.Id.Length > 0 && existing.TryGetValue(block.Id, out var el))
            {
                if (el is Paragraph p)
                {
                    // A paragraph with no original entry, or with a changed signature, is
                    // rewritten. An unchanged one keeps its runs exactly as they were in the file.
                    var old = originalById.GetValueOrDefault(block.Id);
                    if (old == null || DocSignature.Of(old) != DocSignature.Of(block))
                        UpdateParagraph(p, block, word, owner, images);
                }
                else if (el is Table tbl && block.Rows != null)
                {
                    ApplyTable(tbl, block, originalById, word, images);
                }
                // Kept elements are not moved. Only new blocks are positioned relative to them.
                anchor = el;
            }
            else if (block.Kind == "table")
            {
                // A new table built from the model, with its own borders and equal column widths.
                var table = NewTable(block, word, owner, images);
                if (anchor != null) anchor.InsertAfterSelf(table);
                else container.PrependChild(table);
                anchor = table;
            }
            else
            {
                // A new paragraph copies the paragraph properties of the element before it, if
                // that element is a paragraph.
                var p = NewParagraph(block, anchor as Paragraph, word, owner, images);
                if (anchor != null) anchor.InsertAfterSelf(p);
                else container.PrependChild(p);
                anchor = p;
            }
        }
    }

    /// <summary>
    /// Only rows and cells present in both the file and the model are applied. Rows or cells beyond
    /// the shorter side are neither added nor removed.
    /// </summary>
    private static void ApplyTable(Table table, DocBlock block, Dictionary<string, DocBlock> originalById,
        WordprocessingDocument word, IReadOnlyDictionary<string, PendingImage>? images)
    {
        // DocReader's row and cell enumeration is reused so that the indices agree with the ids
        // the reader assigned.
        var rows = DocReader.TableRows(table).ToList();
        for (int r = 0; r < block.Rows!.Count && r < rows.Count; r++)
        {
            var cells = DocReader.TableCells(rows[r]).ToList();
            for (int c = 0; c < block.Rows[r].Count && c < cells.Count; c++)
                Apply(cells[c], block.Rows[r][c].Blocks, originalById, word, images, $"{block.Id}.{r}.{c}");
        }
    }

    // ------------------------------------------------------------------
    // Un paragraf existent
    // ------------------------------------------------------------------

    private static void UpdateParagraph(Paragraph paragraph, DocBlock block, WordprocessingDocument word, OpenXmlPart owner,
        IReadOnlyDictionary<string, PendingImage>? images)
    {
        // Proprietățile de paragraf.
        var props = paragraph.ParagraphProperties;
        // The properties are created at the front because pPr must be the first child of a
        // paragraph.
        if (props == null)
        {
            props = new ParagraphProperties();
            paragraph.PrependChild(props);
        }

        // An empty style keeps whatever style the paragraph already had.
        if (!string.IsNullOrEmpty(block.Style))
        {
            props.ParagraphStyleId ??= new ParagraphStyleId();
            props.ParagraphStyleId.Val = block.Style;
        }

        var justification = Justification(block.Align);
        if (justification == null)
        {
            // No recognised alignment removes the explicit one, so the style's alignment applies.
            props.Justification?.Remove();
        }
        else
        {
            props.Justification ??= new Justification();
            props.Justification.Val = justification.Value;
        }

        ApplyIndent(props, block);
        ApplySpacing(props, block);
        ApplyList(props, block, word);

        // The element is removed whenever the model does not say true, including null.
        if (block.PageBreakBefore == true) props.PageBreakBefore ??= new PageBreakBefore();
        else props.PageBreakBefore?.Remove();

        // Formatul execuțiilor de text existente, în ordine; execuțiile noi îl
        // preiau pe poziție. Dacă paragraful nu avea deloc text, se folosește stilul.
        var templates = paragraph.Elements<Run>()
            .Where(r => !r.Descendants<Drawing>().Any())
            .Select(r => r.RunProperties?.CloneNode(true) as RunProperties)
            .ToList();

        // Se scot execuțiile, hyperlink-urile și controalele de conținut din rând; textul lor e
        // în model și se scrie din nou mai jos.
        foreach (var child in paragraph.ChildElements.Where(e =>
                     e is Run || e is Hyperlink || e is SdtRun).ToList())
            child.Remove();

        // A TOC paragraph keeps its paragraph properties, but its runs become the field. Text runs
        // in the model are not written.
        if (block.Toc == true)
        {
            AppendTocField(paragraph);
            return;
        }

        // Merged runs are rebuilt from the templates below, one per position.
        var runs = Merge(block.Runs ?? new());
        for (int i = 0; i < runs.Count; i++)
        {
            var run = runs[i];
            // A new image is written only when its key is in the images map; otherwise the run
            // falls through to the cases below.
            if (!string.IsNullOrEmpty(run.NewImage) && images != null && images.TryGetValue(run.NewImage, out var image))
            {
                paragraph.AppendChild(BuildImageRun(owner, image, run));
            }
            else if (!string.IsNullOrEmpty(run.Opaque))
            {
                // Run(string) parses the stored outer XML and throws on markup it cannot read.
                try
                {
                    // The order matters: the crop is set before Resize, which scales the extents
                    // by the part the crop keeps. Wrap can replace the inline with an anchor, and
                    // Move only changes anchors.
                    var sourced = new Run(run.Opaque!);
                    Crop(sourced, run);
                    Resize(sourced, run);
                    Rotate(sourced, run);
                    Wrap(sourced, run);
                    Move(sourced, run);
                    paragraph.AppendChild(sourced);
                }
                catch
                {
                    // Dacă o figură nu se poate reconstitui, se omite – textul
                    // paragrafului nu e atins.
                }
            }
            else
            {
                // The run at position i takes the format of the original text run at the same
                // position. Extra runs reuse the last one. For example, with 2 templates, runs 0,
                // 1 and 2 use templates 0, 1 and 1.
                RunProperties? template = templates.Count > 0
                    ? (RunProperties?)templates[Math.Min(i, templates.Count - 1)]?.CloneNode(true)
                    : null;
                paragraph.AppendChild(BuildRun(run, template));
            }
        }
    }

    /// <summary>
    /// Centimetres to twips (1440 per inch): 2.54 cm gives 1440 and 2 cm gives 1134.
    /// </summary>
    private static string? TwipsText(double? cm)
        => cm.HasValue ? ((int)Math.Round(cm.Value / 2.54 * 1440.0)).ToString() : null;

    // Listele. O numerotare existentă de același fel se păstrează și i se actualizează doar
    // nivelul; celelalte paragrafe primesc una definită de editor, pentru buline sau numere.
    private static void ApplyList(ParagraphProperties properties, DocBlock block, WordprocessingDocument word)
    {
        // Any other list kind, null included, removes the numbering from the paragraph.
        if (block.ListKind != "bullet" && block.ListKind != "number")
        {
            properties.NumberingProperties?.Remove();
            return;
        }
        var numbering = properties.NumberingProperties;
        // Negative levels are clamped to 0. This definition only defines levels 0 to 2.
        int numberedLevel = Math.Max(0, block.ListLevel ?? 0);
        int? existing = numbering?.NumberingId?.Val?.Value;
        // A paragraph that already has numbering of the kind the reader saw in it keeps its own list
        // and only gets the new level; a switch between bullets and numbers takes the editor's list.
        if (existing is > 0 && DocReader.ListLevelOf(numbering!, numbering!.NumberingLevelReference?.Val?.Value ?? 0, word.MainDocumentPart).Kind == block.ListKind)
        {
            numbering.NumberingLevelReference ??= new NumberingLevelReference();
            numbering.NumberingLevelReference.Val = numberedLevel;
            return;
        }
        // Paragraphs newly made into a list share one fixed list per kind, so all bullets continue
        // one list and all numbers continue one count.
        int numberId = EnsureNumbering(word, block.ListKind!);
        properties.NumberingProperties = new NumberingProperties(
            new NumberingLevelReference { Val = numberedLevel },
            new NumberingId { Val = numberId });
    }

    private static int EnsureNumbering(WordprocessingDocument word, string kind)
    {
        // The fixed ids let later calls find the definitions created earlier instead of adding new
        // ones.
        var (abstractId, numberId) = (kind == "bullet" ? 9000 : 9001, kind == "bullet" ? 9000 : 9001);
        var mainPart = word.MainDocumentPart!;
        var numberingPart = mainPart.NumberingDefinitionsPart ?? mainPart.AddNewPart<NumberingDefinitionsPart>();
        var numbering = numberingPart.Numbering ??= new Numbering();
        if (numbering.Elements<AbstractNum>().All(a => a.AbstractNumberId?.Value != abstractId))
        {
            var abstractNum = new AbstractNum { AbstractNumberId = abstractId };
            // Each level is indented 720 twips further with a 360 hanging indent. Level 1 gives
            // left 1440 and hanging 360.
            for (int level = 0; level < 3; level++)
            {
                abstractNum.AppendChild(new Level(
                    new StartNumberingValue { Val = 1 },
                    new NumberingFormat { Val = kind == "bullet" ? NumberFormatValues.Bullet : NumberFormatValues.Decimal },
                    new LevelText { Val = kind == "bullet" ? "●" : "%" + (level + 1) + "." },
                    new LevelJustification { Val = LevelJustificationValues.Left },
                    new PreviousParagraphProperties(new Indentation { Left = (720 * (level + 1)).ToString(), Hanging = "360" }))
                {
                    LevelIndex = level
                });
            }
            // The schema requires all abstractNum elements before the num elements, so the new
            // definition goes before the first instance.
            var anchor = numbering.Elements<NumberingInstance>().FirstOrDefault();
            if (anchor != null) anchor.InsertBeforeSelf(abstractNum);
            else numbering.AppendChild(abstractNum);
        }
        // The instance is appended after the others. It links number id 9000 or 9001 to the
        // abstract definition with the same value.
        if (numbering.Elements<NumberingInstance>().All(n => n.NumberID?.Value != numberId))
            numbering.AppendChild(new NumberingInstance(new AbstractNumId { Val = abstractId })
            {
                NumberID = numberId
            });
        return numberId;
    }

    // ------------------------------------------------------------------
    // Elemente noi
    // ------------------------------------------------------------------

    private static Paragraph NewParagraph(DocBlock block, Paragraph? previous, WordprocessingDocument word, OpenXmlPart owner,
        IReadOnlyDictionary<string, PendingImage>? images)
    {
        var p = new Paragraph();
        // Formatul se preia de la paragraful precedent, fără sfârșitul de secțiune pe care
        // acesta îl poate purta.
        var props = previous?.ParagraphProperties?.CloneNode(true) as ParagraphProperties;
        props?.SectionProperties?.Remove();
        if (props != null) p.AppendChild(props);
        UpdateParagraph(p, block, word, owner, images);
        return p;
    }

    private static Table NewTable(DocBlock block, WordprocessingDocument word, OpenXmlPart owner, IReadOnlyDictionary<string, PendingImage>? images)
    {
        var tableProperties = new TableProperties(
            new TableWidth { Width = "5000", Type = TableWidthUnitValues.Pct },
            new TableBorders(
                new TopBorder { Val = BorderValues.Single, Size = 4 },
                new LeftBorder { Val = BorderValues.Single, Size = 4 },
                new BottomBorder { Val = BorderValues.Single, Size = 4 },
                new RightBorder { Val = BorderValues.Single, Size = 4 },
                new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4 },
                new InsideVerticalBorder { Val = BorderValues.Single, Size = 4 }));

        var table = new Table(tableProperties);
        // The column count is the widest row. A block with no rows still gets one grid column.
        int columns = Math.Max(1, block.Rows == null ? 1 : block.Rows.Max(r => r.Count));
        // Example with no section properties: 11906 − 1440 − 1440 = 9026 twips, so each of 3
        // columns gets 3008.
        int width = TextWidthTwips(word) / columns;
        var grid = new TableGrid();
        for (int c = 0; c < columns; c++)
            grid.AppendChild(new GridColumn { Width = width.ToString() });
        table.AppendChild(grid);

        // Each cell gets one paragraph per model block. New tables have no id matches to reuse.
        foreach (var rowBlocks in block.Rows ?? new())
        {
            var row = new TableRow();
            foreach (var cellBlock in rowBlocks)
            {
                var cell = new TableCell(new TableCellProperties(new TableCellWidth
                {
                    Width = width.ToString(),
                    Type = TableWidthUnitValues.Dxa
                }));
                foreach (var b in cellBlock.Blocks)
                {
                    var p = new Paragraph();
                    UpdateParagraph(p, b, word, owner, images);
                    cell.AppendChild(p);
                }
                // A cell with no blocks still needs one paragraph to be valid.
                if (!cell.Elements<Paragraph>().Any()) cell.AppendChild(new Paragraph());
                row.AppendChild(cell);
            }
            table.AppendChild(row);
        }
        return table;
    }

    // Lățimea textului (între margini), în twips, pentru un tabel nou.
    private static int TextWidthTwips(WordprocessingDocument word)
    {
        // The body's last sectPr describes the final section; its page width and margins are used.
        var section = word.MainDocumentPart?.Document?.Body?
            .Elements<SectionProperties>().LastOrDefault();
        var size = section?.GetFirstChild<PageSize>();
        var margin = section?.GetFirstChild<PageMargin>();
        // Without a sectPr, the fallback is an A4 width with one-inch margins.
        int width = (int)(size?.Width?.Value ?? 11906);
        int left = (int)(margin?.Left?.Value ?? 1440);
        int right = (int)(margin?.Right?.Value ?? 1440);
        // The width never drops below one inch, even if the margins exceed the page width.
        return Math.Max(1440, width - left - right);
    }

    // ------------------------------------------------------------------
    // Execuții
    // ------------------------------------------------------------------

    private static Run BuildRun(DocRun run, RunProperties? template)
    {
        var r = new Run();
        // The template is a clone and belongs to this run, so changing it leaves the original runs
        // alone.
        var props = template ?? new RunProperties();
        if (!string.IsNullOrEmpty(run.StyleId))
        {
            props.RunStyle ??= new RunStyle();
            props.RunStyle.Val = run.StyleId;
        }
        else
        {
            props.RunStyle?.Remove();
        }
        // For each toggle, null removes the explicit value so the style decides, and false writes
        // an explicit off that overrides a bold style.
        SetBold(props, run.Bold);
        SetItalic(props, run.Italic);
        SetUnderline(props, run.Underline);
        SetStrike(props, run.Strike);
        SetHighlight(props, run.Highlight);
        SetVerticalAlign(props, run.VerticalAlign);

        if (run.Size is > 0)
        {
            props.FontSize ??= new FontSize();
            // Word stores font size in half-points: 11.5 pt becomes 23.
            props.FontSize.Val = ((int)Math.Round(run.Size.Value * 2)).ToString();
        }
        if (!string.IsNullOrEmpty(run.Color))
        {
            props.Color ??= new Color();
            // OOXML colours are hex without "#": "#FF0000" becomes "FF0000".
            props.Color.Val = run.Color.TrimStart('#');
        }
        if (!string.IsNullOrEmpty(run.Font))
        {
            props.RunFonts ??= new RunFonts();
            props.RunFonts.Ascii = run.Font;
            props.RunFonts.HighAnsi = run.Font;
        }
        // An empty rPr is left out.
        if (props.HasChildren) r.AppendChild(props);

        // A break run holds only the break; any text in it is not written.
        if (run.Break == true)
        {
            r.AppendChild(run.BreakType switch
            {
                "page" => new Break { Type = BreakValues.Page },
                "column" => new Break { Type = BreakValues.Column },
                _ => new Break()
            });
            return r;
        }

        // Tabs become tab elements between text pieces. "a\t\tb" gives Text a, Tab, Tab, Text b;
        // the empty pieces are skipped but their tabs stay.
        foreach (var (part, i) in run.Text.Split('\t').Select((p, i) => (p, i)))
        {
            if (i > 0) r.AppendChild(new TabChar());
            if (part.Length == 0) continue;
            // Preserve keeps leading and trailing spaces, which XML would otherwise collapse.
            r.AppendChild(new Text(part) { Space = SpaceProcessingModeValues.Preserve });
        }
        return r;
    }

    private static void SetBold(RunProperties p, bool? on)
    {
        if (on == null) { p.Bold?.Remove(); return; }
        p.Bold ??= new Bold();
        // A null Val means on for this element; an explicit false turns it off.
        p.Bold.Val = on.Value ? null : (OnOffValue)false;
    }

    private static void SetItalic(RunProperties p, bool? on)
    {
        if (on == null) { p.Italic?.Remove(); return; }
        p.Italic ??= new Italic();
        p.Italic.Val = on.Value ? null : (OnOffValue)false;
    }

    private static void SetUnderline(RunProperties p, bool? on)
    {
        if (on == null) { p.Underline?.Remove(); return; }
        p.Underline ??= new Underline();
        p.Underline.Val = on.Value ? UnderlineValues.Single : UnderlineValues.None;
    }

    private static void SetStrike(RunProperties p, bool? on)
    {
        if (on == null) { p.Strike?.Remove(); return; }
        p.Strike ??= new Strike();
        p.Strike.Val = on.Value ? null : (OnOffValue)false;
    }

    private static void SetHighlight(RunProperties p, string? name)
    {
        if (!string.IsNullOrEmpty(name))
        {
            p.Highlight ??= new Highlight();
            // The name is passed through to the highlight value as it is.
            p.Highlight.Val = new EnumValue<HighlightColorValues>(new HighlightColorValues(name));
        }
        else
        {
            p.Highlight?.Remove();
        }
    }

    private static void SetVerticalAlign(RunProperties p, string? mode)
    {
        if (mode == "sub" || mode == "super")
        {
            p.VerticalTextAlignment ??= new VerticalTextAlignment();
            p.VerticalTextAlignment.Val = mode == "sub"
                ? VerticalPositionValues.Subscript
                : VerticalPositionValues.Superscript;
        }
        else
        {
            p.VerticalTextAlignment?.Remove();
        }
    }

    // Două execuții adiacente cu același format sunt reunite într-una singură,
    // ca textul să nu fie rescris în bucăți inutile.
    private static List<DocRun> Merge(List<DocRun> runs)
    {
        // Runs are copied into new objects because text is appended to the last entry. The
        // caller's runs are not changed.
        var result = new List<DocRun>();
        foreach (var run in runs)
        {
            // A break run is never merged into the run before it.
            if (result.Count > 0 && result[^1].SameFormatting(run) && run.Break != true)
                result[^1].Text += run.Text;
            else
                result.Add(new DocRun
                {
                    Text = run.Text, Bold = run.Bold, Italic = run.Italic, Underline = run.Underline,
                    Strike = run.Strike, Size = run.Size, Color = run.Color, Font = run.Font,
                    Break = run.Break, BreakType = run.BreakType, Highlight = run.Highlight,
                    VerticalAlign = run.VerticalAlign, StyleId = run.StyleId, Opaque = run.Opaque, NewImage = run.NewImage,
                    ImageWidth = run.ImageWidth, ImageHeight = run.ImageHeight,
                    ImageResized = run.ImageResized,
                    ImageRotation = run.ImageRotation, ImageCrop = run.ImageCrop,
                    ImageWrap = run.ImageWrap, ImageMoved = run.ImageMoved,
                    ImageX = run.ImageX, ImageY = run.ImageY, Field = run.Field
                });
        }
        return result;
    }

    private static JustificationValues? Justification(string? align) => align switch
    {
        "center" => JustificationValues.Center,
        "right" => JustificationValues.Right,
        "justify" => JustificationValues.Both,
        "left" => JustificationValues.Left,
        _ => null
    };

    // When the editor resized or cropped a picture, its extents are rewritten from the
    // size the editor reports, scaled by the part of the image the crop keeps.
    private static void Resize(Run run, DocRun model)
    {
        // Nothing changes unless the picture was resized or carries a crop.
        if (model.ImageResized != true && model.ImageCrop == null) return;
        if (model.ImageWidth is not { } width || model.ImageHeight is not { } height || width <= 0 || height <= 0) return;
        var (keepX, keepY) = Keep(model);
        // Points to EMU at 12700 per point, scaled by the kept fraction. 100 pt wide with 10% and
        // 20% cut from the left and right gives 100 × 0.7 × 12700 = 889000.
        long cx = (long)Math.Round(width * keepX * 12700d), cy = (long)Math.Round(height * keepY * 12700d);
        // Both the drawing's outer extent and the picture's transform extents get the same size,
        // so the frame and the picture agree.
        foreach (var extent in run.Descendants<DrawingWordprocessing.Extent>()) { extent.Cx = cx; extent.Cy = cy; }
        foreach (var extents in run.Descendants<DocumentDrawing.Extents>()) { extents.Cx = cx; extents.Cy = cy; }
    }

    // The picture's drawing is rewritten to the wrapping the editor chose: in line with the
    // text, or anchored with text around it, in front of it or behind it.
    private static void Wrap(Run run, DocRun model)
    {
        if (string.IsNullOrEmpty(model.ImageWrap)) return;
        var drawing = run.Descendants<Drawing>().FirstOrDefault();
        if (drawing == null) return;
        var inline = drawing.GetFirstChild<DrawingWordprocessing.Inline>();
        var anchor = drawing.GetFirstChild<DrawingWordprocessing.Anchor>();
        // Going inline turns an anchor into an inline; the wrapping elements are dropped with the
        // anchor.
        if (model.ImageWrap == "inline") { if (inline == null && anchor != null) drawing.ReplaceChild(ToInline(anchor), anchor); return; }
        // Any other mode anchors an inline picture first, then sets its wrapping.
        if (anchor == null) { if (inline == null) return; anchor = ToAnchor(inline, model); drawing.ReplaceChild(anchor, inline); }
        SetWrapKind(anchor, model.ImageWrap);
    }

    private static void SetWrapKind(DrawingWordprocessing.Anchor anchor, string wrap)
    {
        // Any existing wrapping element is replaced by the one the editor chose.
        foreach (var old in anchor.ChildElements.Where(e =>
                     e is DrawingWordprocessing.WrapNone or DrawingWordprocessing.WrapSquare or
                     DrawingWordprocessing.WrapTight or DrawingWordprocessing.WrapThrough or
                     DrawingWordprocessing.WrapTopBottom).ToList())
            old.Remove();
        // "behind", "inFront" and unknown values all use wrapNone; "behind" differs only by the
        // BehindDoc flag below.
        OpenXmlElement wrapper = wrap switch
        {
            "square" => new DrawingWordprocessing.WrapSquare { WrapText = DrawingWordprocessing.WrapTextValues.BothSides },
            "tight" => new DrawingWordprocessing.WrapTight { WrapText = DrawingWordprocessing.WrapTextValues.BothSides },
            "topBottom" => new DrawingWordprocessing.WrapTopBottom(),
            _ => new DrawingWordprocessing.WrapNone()
        };
        // The wrap element must come before docPr in the anchor's schema order.
        var properties = anchor.GetFirstChild<DrawingWordprocessing.DocProperties>();
        if (properties != null) properties.InsertBeforeSelf(wrapper);
        else anchor.AppendChild(wrapper);
        anchor.BehindDoc = wrap == "behind";
        // Tight and through wrapping need a polygon to know where the text may reflow; the
        // bounding rectangle is used when there is none.
        if (wrapper is DrawingWordprocessing.WrapTight tight && tight.WrapPolygon == null)
            tight.AppendChild(RectanglePolygon());
        if (wrapper is DrawingWordprocessing.WrapThrough through && through.WrapPolygon == null)
            through.AppendChild(RectanglePolygon());
    }

    /// <summary>
    /// A wrap polygon uses a 21600 by 21600 space, so these points trace the whole bounding box.
    /// </summary>
    private static DrawingWordprocessing.WrapPolygon RectanglePolygon() => new(
        new DrawingWordprocessing.StartPoint { X = 0, Y = 0 },
        new DrawingWordprocessing.LineTo { X = 0, Y = 21600 },
        new DrawingWordprocessing.LineTo { X = 21600, Y = 21600 },
        new DrawingWordprocessing.LineTo { X = 21600, Y = 0 },
        new DrawingWordprocessing.LineTo { X = 0, Y = 0 });

    private static DrawingWordprocessing.Anchor ToAnchor(DrawingWordprocessing.Inline inline, DocRun model)
    {
        var extent = inline.Extent?.CloneNode(true) as DrawingWordprocessing.Extent ??
                     new DrawingWordprocessing.Extent { Cx = 0, Cy = 0 };
        var properties = inline.DocProperties?.CloneNode(true) as DrawingWordprocessing.DocProperties ??
                         new DrawingWordprocessing.DocProperties { Id = 1, Name = "Imagine" };
        var graphic = inline.GetFirstChild<DocumentDrawing.Graphic>();
        // Offsets in points become EMU, 12700 each: 10 pt gives 127000.
        long x = (long)Math.Round((model.ImageX ?? 0) * 12700d), y = (long)Math.Round((model.ImageY ?? 0) * 12700d);
        // Children follow the anchor's schema order. The wrap element is added later, in front of
        // docPr.
        var anchor = new DrawingWordprocessing.Anchor(
            new DrawingWordprocessing.SimplePosition { X = 0, Y = 0 },
            new DrawingWordprocessing.HorizontalPosition(
                new DrawingWordprocessing.PositionOffset { Text = x.ToString() })
                { RelativeFrom = DrawingWordprocessing.HorizontalRelativePositionValues.Column },
            new DrawingWordprocessing.VerticalPosition(
                new DrawingWordprocessing.PositionOffset { Text = y.ToString() })
                { RelativeFrom = DrawingWordprocessing.VerticalRelativePositionValues.Paragraph },
            extent,
            new DrawingWordprocessing.EffectExtent { LeftEdge = 0, TopEdge = 0, RightEdge = 0, BottomEdge = 0 },
            properties)
        {
            // 114300 EMU is an eighth of an inch of gap to the left and right of the picture.
            DistanceFromTop = 0, DistanceFromBottom = 0, DistanceFromLeft = 114300, DistanceFromRight = 114300,
            SimplePos = false, RelativeHeight = 251658240, BehindDoc = false, Locked = false,
            LayoutInCell = true, AllowOverlap = true
        };
        // The graphic is cloned because the original is still attached to the inline being
        // replaced.
        if (graphic != null) anchor.AppendChild(graphic.CloneNode(true));
        return anchor;
    }

    private static DrawingWordprocessing.Inline ToInline(DrawingWordprocessing.Anchor anchor)
    {
        var extent = anchor.Extent?.CloneNode(true) as DrawingWordprocessing.Extent ??
                     new DrawingWordprocessing.Extent { Cx = 0, Cy = 0 };
        var properties = anchor.GetFirstChild<DrawingWordprocessing.DocProperties>()?.CloneNode(true) as DrawingWordprocessing.DocProperties ??
                         new DrawingWordprocessing.DocProperties { Id = 1, Name = "Imagine" };
        var graphic = anchor.GetFirstChild<DocumentDrawing.Graphic>();
        var inline = new DrawingWordprocessing.Inline(extent, new DrawingWordprocessing.EffectExtent
        {
            LeftEdge = 0, TopEdge = 0, RightEdge = 0, BottomEdge = 0
        }, properties)
        { DistanceFromTop = 0, DistanceFromBottom = 0, DistanceFromLeft = 0, DistanceFromRight = 0 };
        if (graphic != null) inline.AppendChild(graphic.CloneNode(true));
        return inline;
    }

    private static (double keepX, double keepY) Keep(DocRun model)
    {
        var crop = model.ImageCrop;
        if (crop == null || crop.Length != 4) return (1, 1);
        // Each axis keeps at least 1%, so a crop that covers everything does not produce a zero
        // size. [10, 0, 20, 0] keeps (0.7, 1).
        return (Math.Max(1, 100 - crop[0] - crop[2]) / 100.0, Math.Max(1, 100 - crop[1] - crop[3]) / 100.0);
    }

    // The editor sends the crop as percentages of each edge; OOXML keeps them in the
    // BlipFill's SourceRectangle, in thousandths of a percent. With no crop the element is removed.
    private static void Crop(Run run, DocRun model)
    {
        var crop = model.ImageCrop;
        if (crop == null || crop.Length != 4) return;
        // Each edge is clamped to 0–99% and then scaled: 12.5% becomes 12500.
        static int Fraction(double value) => (int)Math.Round(Math.Max(0, Math.Min(99, value)) * 1000d);
        bool cropped = crop[0] > 0 || crop[1] > 0 || crop[2] > 0 || crop[3] > 0;
        foreach (var blip in run.Descendants<DrawingPictures.BlipFill>())
        {
            var rectangle = blip.GetFirstChild<DocumentDrawing.SourceRectangle>();
            // An all-zero crop removes any existing crop rather than writing zeros.
            if (!cropped) { rectangle?.Remove(); continue; }
            if (rectangle == null)
            {
                rectangle = new DocumentDrawing.SourceRectangle();
                var blipElement = blip.GetFirstChild<DocumentDrawing.Blip>();
                // srcRect must follow blip inside blipFill.
                if (blipElement != null) blipElement.InsertAfterSelf(rectangle);
                else blip.InsertAt(rectangle, 0);
            }
            rectangle.Left = Fraction(crop[0]);
            rectangle.Top = Fraction(crop[1]);
            rectangle.Right = Fraction(crop[2]);
            rectangle.Bottom = Fraction(crop[3]);
        }
    }

    private static void Rotate(Run run, DocRun model)
    {
        if (Rotation(model) is not { } angle) return;
        foreach (var transform in run.Descendants<DocumentDrawing.Transform2D>())
            transform.Rotation = angle;
    }

    // OOXML stores rotation clockwise, in 60000ths of a degree, normalized to 0–360.
    private static int? Rotation(DocRun model)
    {
        if (model.ImageRotation is not { } degrees) return null;
        // −90° becomes 270°, stored as 16200000.
        double rotation = degrees % 360;
        if (rotation < 0) rotation += 360;
        return (int)Math.Round(rotation * 60000d);
    }

    // A picture the editor moved gets its new position as offsets on the anchor; the
    // paragraph the object is attached to stays where it was.
    private static void Move(Run run, DocRun model)
    {
        // Both coordinates are needed; a partial position changes nothing.
        if (model.ImageMoved != true) return;
        if (model.ImageX is not { } x || model.ImageY is not { } y) return;
        foreach (var anchor in run.Descendants<DrawingWordprocessing.Anchor>())
        {
            // Only anchored drawings are moved. Inline pictures have no position to change.
            SetOffset(anchor.HorizontalPosition, (long)Math.Round(x * 12700d));
            SetOffset(anchor.VerticalPosition, (long)Math.Round(y * 12700d));
        }
    }

    // Align and offset are the two allowed ways to say where an anchored object sits; an editor
    // drop supersedes any alignment the picture came with.
    private static void SetOffset(OpenXmlCompositeElement? position, long emu)
    {
        if (position == null) return;
        // Both alignment kinds are removed; the offset then stands alone.
        foreach (var aligned in position.Elements<DrawingWordprocessing.HorizontalAlignment>().ToList()) aligned.Remove();
        foreach (var aligned in position.Elements<DrawingWordprocessing.VerticalAlignment>().ToList()) aligned.Remove();
        var offset = position.GetFirstChild<DrawingWordprocessing.PositionOffset>();
        if (offset != null) offset.Text = emu.ToString();
        else position.AppendChild(new DrawingWordprocessing.PositionOffset { Text = emu.ToString() });
    }

    private static Run BuildImageRun(OpenXmlPart owner, PendingImage image, DocRun run)
    {
        // Unknown content types are stored as a PNG part.
        var imagePart = owner.AddNewPart<ImagePart>(ImagePartTypeOf(image.ContentType).ContentType);
        using (var stream = imagePart.GetStream(FileMode.Create)) stream.Write(image.Bytes, 0, image.Bytes.Length);
        string relationshipId = owner.GetIdOfPart(imagePart);
        // A size from the editor wins; otherwise the image's own size in points is used.
        double widthPt = run.ImageWidth is > 0 ? run.ImageWidth.Value : image.WidthPt;
        double heightPt = run.ImageHeight is > 0 ? run.ImageHeight.Value : image.HeightPt;
        long cx = (long)Math.Round(widthPt * 12700d), cy = (long)Math.Round(heightPt * 12700d);
        // docPr ids follow the count of those in the main document when the save began, one more
        // for each new drawing.
        uint id = ++_lastDrawingId;
        var drawing = new Drawing(new DrawingWordprocessing.Inline(
            new DrawingWordprocessing.Extent { Cx = cx, Cy = cy },
            new DrawingWordprocessing.DocProperties { Id = id, Name = $"Imagine {id}" },
            new DocumentDrawing.Graphic(
                new DocumentDrawing.GraphicData(
                    new DrawingPictures.Picture(
                        new DrawingPictures.NonVisualPictureProperties(
                            new DrawingPictures.NonVisualDrawingProperties { Id = 0, Name = $"imagine{id}" },
                            new DrawingPictures.NonVisualPictureDrawingProperties()),
                        new DrawingPictures.BlipFill(
                            new DocumentDrawing.Blip { Embed = relationshipId },
                            new DocumentDrawing.Stretch(new DocumentDrawing.FillRectangle())),
                        new DrawingPictures.ShapeProperties(
                            new DocumentDrawing.Transform2D(
                                new DocumentDrawing.Offset { X = 0, Y = 0 },
                                new DocumentDrawing.Extents { Cx = cx, Cy = cy })
                                { Rotation = Rotation(run) is { } angle ? (Int32Value)angle : null },
                            new DocumentDrawing.PresetGeometry(new DocumentDrawing.AdjustValueList())
                                { Preset = DocumentDrawing.ShapeTypeValues.Rectangle })))
                    { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" }))
            { DistanceFromTop = 0, DistanceFromBottom = 0, DistanceFromLeft = 0, DistanceFromRight = 0 });
        var pictureRun = new Run(drawing);
        // A new picture starts inline; Wrap may anchor it before Move places it.
        Wrap(pictureRun, run);
        Move(pictureRun, run);
        return pictureRun;
    }

    private static PartTypeInfo ImagePartTypeOf(string contentType) => contentType switch
    {
        "image/png" => ImagePartType.Png,
        "image/jpeg" => ImagePartType.Jpeg,
        "image/gif" => ImagePartType.Gif,
        "image/bmp" => ImagePartType.Bmp,
        "image/tiff" => ImagePartType.Tiff,
        _ => ImagePartType.Png
    };

    // The table of contents is written as a complex TOC field; Word fills it in when the
    // document is opened, because the settings ask it to update fields.
    private static void AppendTocField(Paragraph paragraph)
    {
        // Whatever the paragraph contained before is removed; a TOC has no text of its own.
        foreach (var old in paragraph.ChildElements.Where(e => e is Run or Hyperlink).ToList())
            old.Remove();
        // Begin, instruction, separator, a placeholder result and end, each in its own run.
        paragraph.AppendChild(new Run(new FieldChar { FieldCharType = FieldCharValues.Begin }));
        // \o "1-3" collects heading levels 1 to 3, and \h makes the entries links. The field
        // result is filled in when the fields are updated.
        paragraph.AppendChild(new Run(new FieldCode(" TOC \\o \"1-3\" \\h \\z \\u ")
            { Space = SpaceProcessingModeValues.Preserve }));
        paragraph.AppendChild(new Run(new FieldChar { FieldCharType = FieldCharValues.Separate }));
        // Placeholder result shown until Word updates the field.
        paragraph.AppendChild(new Run(new Text("Cuprinsul se completeaza la deschiderea documentului.")
            { Space = SpaceProcessingModeValues.Preserve }));
        paragraph.AppendChild(new Run(new FieldChar { FieldCharType = FieldCharValues.End }));
    }

    private static bool HasToc(DocDocument doc) => doc.Blocks.Any(b => b.Toc == true);

    private static void EnsureUpdateFields(WordprocessingDocument word)
    {
        var main = word.MainDocumentPart!;
        var settingsPart = main.DocumentSettingsPart ?? main.AddNewPart<DocumentSettingsPart>();
        settingsPart.Settings ??= new Settings();
        // An existing updateFields setting is left as it is.
        if (settingsPart.Settings.GetFirstChild<UpdateFieldsOnOpen>() == null)
            settingsPart.Settings.PrependChild(new UpdateFieldsOnOpen { Val = true });
        settingsPart.Settings.Save();
    }

    // ------------------------------------------------------------------
    // Headers and footers
    // ------------------------------------------------------------------

    // The default header or footer of the last section gets its own block list applied, the
    // same way as the body. If the section has none, a new part with an empty paragraph is created.
    private static void ApplyHeaderFooter(WordprocessingDocument word, Body body, List<DocBlock>? edited, List<DocBlock>? original, bool header,
        IReadOnlyDictionary<string, PendingImage>? images)
    {
        // A null list leaves the file's header or footer untouched.
        if (edited == null) return;
        // A header or footer that is empty in the editor and did not exist in the original
        // is not created.
        bool allEmpty = edited.All(b => (b.Runs ?? new()).All(r => r.Text.Length == 0 && r.Opaque == null && r.NewImage == null));
        // An empty header or footer is still applied when the original had one, so its content can
        // be cleared.
        if (original == null && allEmpty) return;
        var main = word.MainDocumentPart!;
        var section = body.Elements<SectionProperties>().LastOrDefault();
        // Only the last section's default reference is handled; other sections and first or even
        // page references are not touched.
        if (section == null) { section = new SectionProperties(); body.AppendChild(section); }
        OpenXmlCompositeElement? content = null;
        string? relationship = header
            ? section.Elements<HeaderReference>().FirstOrDefault(r => r.Type?.Value == HeaderFooterValues.Default)?.Id?.Value
            : section.Elements<FooterReference>().FirstOrDefault(r => r.Type?.Value == HeaderFooterValues.Default)?.Id?.Value;
        if (relationship != null)
            content = main.GetPartById(relationship) switch
            {
                HeaderPart headerPart => headerPart.Header,
                FooterPart footerPart => footerPart.Footer,
                _ => null
            };
        if (content == null)
        {
            if (header)
            {
                var part = main.AddNewPart<HeaderPart>();
                part.Header = new Header(new Paragraph());
                content = part.Header;
                // The reference is prepended so it comes before the page size and margins in
                // sectPr.
                section.PrependChild(new HeaderReference { Type = HeaderFooterValues.Default, Id = main.GetIdOfPart(part) });
            }
            else
            {
                var part = main.AddNewPart<FooterPart>();
                part.Footer = new Footer(new Paragraph());
                content = part.Footer;
                section.PrependChild(new FooterReference { Type = HeaderFooterValues.Default, Id = main.GetIdOfPart(part) });
            }
        }

        var originalById = new Dictionary<string, DocBlock>();
        if (original != null) Index(original, originalById);
        // Header and footer blocks use the same id scheme as the body, so p0 here is the first
        // element of the part.
        Apply(content, edited, originalById, word, images);
        // These are separate parts and are not saved with the main document.
        if (content is Header h) h.Save();
        else if (content is Footer f) f.Save();
    }

    private static void ApplyPage(Body body, DocPage page, DocPage? original)
    {
        // A page that is unchanged within 0.01 cm leaves the section properties untouched.
        if (original != null && Same(page, original)) return;
        var section = body.Elements<SectionProperties>().LastOrDefault();
        if (section == null) { section = new SectionProperties(); body.AppendChild(section); }
        var size = section.GetFirstChild<PageSize>();
        // pgSz is prepended, which puts it after any header or footer references that
        // ApplyHeaderFooter also prepends.
        if (size == null) { size = new PageSize(); section.PrependChild(size); }
        size.Width = Twips(page.Width);
        size.Height = Twips(page.Height);
        size.Orient = page.Orientation == "landscape" ? PageOrientationValues.Landscape : PageOrientationValues.Portrait;
        var margins = section.GetFirstChild<PageMargin>();
        // pgMar must follow pgSz.
        if (margins == null) { margins = new PageMargin(); size.InsertAfterSelf(margins); }
        // Top and bottom are signed in the schema, while left and right are unsigned.
        margins.Top = (int)Twips(page.Top);
        margins.Bottom = (int)Twips(page.Bottom);
        margins.Left = Twips(page.Left);
        margins.Right = Twips(page.Right);
        // 708 twips is the header and footer distance. It is set only when the file had none.
        margins.Header ??= (UInt32Value)708;
        margins.Footer ??= (UInt32Value)708;
        margins.Gutter ??= (UInt32Value)0;
    }

    private static bool Same(DocPage a, DocPage b) =>
        Math.Abs(a.Width - b.Width) < 0.01 && Math.Abs(a.Height - b.Height) < 0.01 &&
        Math.Abs(a.Top - b.Top) < 0.01 && Math.Abs(a.Bottom - b.Bottom) < 0.01 &&
        Math.Abs(a.Left - b.Left) < 0.01 && Math.Abs(a.Right - b.Right) < 0.01 && a.Orientation == b.Orientation;

    /// <summary>
    /// Same conversion as TwipsText: 1 cm gives 567.
    /// </summary>
    private static uint Twips(double cm) => (uint)Math.Round(cm / 2.54 * 1440);

    // ------------------------------------------------------------------

    public static void CreateEmpty(string path)
    {
        using var word = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        var main = word.AddMainDocumentPart();
        // The single paragraph gives Apply a paragraph to keep when the model is empty.
        main.Document = new Document(new Body(new Paragraph(new Run(new Text("")))));
        main.Document.Save();
    }
}
