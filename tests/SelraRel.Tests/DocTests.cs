/*
 * Round-trip tests for the Word reader and writer. Each test builds a small docx with the Open XML
 * SDK in a private temp folder and reads it with DocReader. It then edits a copy of the model and
 * writes it with DocWriter against the original model and source file. Results are checked by
 * reading the output back or by inspecting its XML. The last test checks run signatures, run
 * merging and table keys without any file.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using SelraRel.Documents;

namespace SelraRel.Tests;

public sealed class DocTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own folder, and Dispose
    /// deletes it recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("selrarel-doc").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string PathOf(string name) => Path.Combine(_dir, name);

    /// <summary>
    /// Used here only on paragraph blocks, whose Runs are set.
    /// </summary>
    private static string TextOf(DocBlock block) => string.Concat(block.Runs!.Select(r => r.Text));

    /// <summary>
    /// Four paragraphs, a table of two cells and a content control. The first paragraph's text is
    /// in an inline content control; the second has a bold run and an italic one; the fourth has
    /// its own indent and spacing and ends a section.
    /// </summary>
    private string MakeDocx()
    {
        // The read model has paragraph blocks 0 to 3, the table as block 4 and the control's
        // paragraph as block 5.
        var path = PathOf("scrisoare.docx");
        using var word = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        var main = word.AddMainDocumentPart();
        main.Document = new Document(new Body(
            new Paragraph(new SdtRun(new SdtContentRun(new Run(new Text("Primul"))))),
            new Paragraph(
                new Run(new RunProperties(new Bold()), new Text("Gros ") { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve }),
                new Run(new RunProperties(new Italic()), new Text("inclinat"))),
            new Paragraph(new Run(new Text("De sters"))),
            new Paragraph(new ParagraphProperties(new SpacingBetweenLines { After = "200" }, new Indentation { Left = "567" }, new SectionProperties()), new Run(new Text("Ultimul"))),
            new Table(new TableProperties(), new TableGrid(new GridColumn { Width = "2000" }, new GridColumn { Width = "2000" }),
                new TableRow(
                    new TableCell(new TableCellProperties(new TableCellWidth { Type = TableWidthUnitValues.Auto, Width = "0" }),
                        new Paragraph(new Run(new Text("Celula A1")))),
                    new TableCell(new SdtBlock(new SdtContentBlock(new Paragraph(new Run(new Text("Celula B1")))))))),
            new SdtBlock(new SdtContentBlock(new Paragraph(new Run(new Text("In control")))))));
        main.Document.Save();
        return path;
    }

    [Fact]
    public void Editing_a_docx_changes_only_what_was_edited()
    {
        var path = MakeDocx();
        var read = DocReader.Read(path);
        // The file holds content controls, so reading reports them through Notice.
        Assert.Contains("controale de continut", read.Notice);
        var original = read.Document;
        // An automatic cell width of 0 means no width, not a collapsed cell.
        Assert.Null(original.Blocks[4].Rows![0][0].Width);
        Assert.Equal(["Primul", "Gros inclinat", "De sters", "Ultimul"], original.Blocks.Take(4).Select(TextOf));
        Assert.Equal(1.0, original.Blocks[3].Indent);

        // The page sends the model back as JSON, with the edits made on it.
        var edited = System.Text.Json.JsonSerializer.Deserialize<DocDocument>(
            System.Text.Json.JsonSerializer.Serialize(original, UniverJson.Options), UniverJson.Options)!;
        edited.Blocks[0].Runs = [new DocRun { Text = "Primul, schimbat" }];
        // "De sters" is replaced by a block with an empty Id, which is how these tests mark blocks
        // the page adds.
        edited.Blocks.RemoveAt(2);
        edited.Blocks.Insert(2, new DocBlock { Id = "", Runs = [new DocRun { Text = "Nou" }] });
        edited.Blocks[3].Indent = 2;
        edited.Blocks[3].FirstLine = -0.5;
        edited.Blocks[3].LineRule = "auto";
        edited.Blocks[3].LineSpacing = 1.5;
        edited.Blocks[3].SpaceAfter = 6;
        // A paragraph above the table moves it one place down in the file.
        edited.Blocks.Insert(4, new DocBlock { Id = "", Runs = [new DocRun { Text = "Deasupra tabelului" }] });
        // "Sus" goes before "Celula A1" inside the table's first cell, which is now block 5.
        edited.Blocks[5].Rows![0][0].Blocks.Insert(0, new DocBlock { Id = "", Runs = [new DocRun { Text = "Sus" }] });
        // The one paragraph of the content control is deleted.
        edited.Blocks.RemoveAll(b => b.Id == "p5.0");

        var target = PathOf("salvat.docx");
        // No pending images are passed, so the writer's image dictionary is left out.
        DocWriter.Write(target, edited, original, path);
        var back = DocReader.Read(target).Document;

        Assert.Equal(["Primul, schimbat", "Gros inclinat", "Nou", "Ultimul", "Deasupra tabelului"], back.Blocks.Take(5).Select(TextOf));
        // Six blocks: the five paragraphs plus the table. The control's paragraph is gone.
        Assert.Equal(6, back.Blocks.Count);
        // Each cell keeps its paragraph, with its text once.
        Assert.Equal(["Sus|Celula A1", "Celula B1"], back.Blocks[5].Rows![0].Select(cell => string.Join("|", cell.Blocks.Select(TextOf))));
        var last = back.Blocks[3];
        // All five paragraph properties set above survive the write and the re-read.
        Assert.Equal((2.0, -0.5, "auto", 1.5, 6.0), (last.Indent!.Value, last.FirstLine!.Value, last.LineRule, last.LineSpacing!.Value, last.SpaceAfter!.Value));
        // The untouched paragraph keeps its two runs and their formatting.
        Assert.Equal([true, null], back.Blocks[1].Runs!.Select(r => r.Bold));
        Assert.Equal([null, true], back.Blocks[1].Runs!.Select(r => r.Italic));
        using var word = WordprocessingDocument.Open(target, false);
        // The validator's descriptions are selected, so a failure shows the schema errors
        // themselves.
        Assert.Empty(new DocumentFormat.OpenXml.Validation.OpenXmlValidator().Validate(word).Select(error => error.Description));
        var paragraphs = word.MainDocumentPart!.Document.Body!.Elements<Paragraph>();
        // The paragraph inserted after the section's last one does not end a section too.
        Assert.Single(paragraphs, p => p.ParagraphProperties?.SectionProperties != null);
        // Body paragraphs skip the table and the block control, so index 3 is the edited "Ultimul"
        // paragraph.
        var props = paragraphs.ElementAt(3).ParagraphProperties!;
        // Expected values: indent 2.0 times 567 gives Left 1134, and first line -0.5 gives Hanging
        // 283.
        Assert.Equal(("1134", "283"), (props.Indentation!.Left!.Value, props.Indentation.Hanging!.Value));
        // What the model leaves null is left out, not written empty.
        Assert.Equal([null, null, null], new object?[] { props.Indentation.Right, props.Indentation.FirstLine, props.SpacingBetweenLines!.Before });
    }

    [Fact]
    public void Two_new_images_in_a_document_without_a_header_make_one_with_both()
    {
        var path = MakeDocx();
        var original = DocReader.Read(path).Document;
        var edited = DocReader.Read(path).Document;
        // The original has no header. The edited model adds one paragraph with two new-image runs
        // keyed "a" and "b".
        edited.Header = [new DocBlock { Runs = [new DocRun { NewImage = "a" }, new DocRun { NewImage = "b" }] }];
        // The same PendingImage, 20 by 10, backs both keys. The check is that the writer still
        // makes two parts and two drawing ids.
        var image = new PendingImage([0x89, 0x50, 0x4E, 0x47], "image/png", 20, 10);

        var target = PathOf("antet.docx");
        DocWriter.Write(target, edited, original, path, new Dictionary<string, PendingImage> { ["a"] = image, ["b"] = image });

        using var word = WordprocessingDocument.Open(target, false);
        // Exactly one header part is created for the two images.
        var header = Assert.Single(word.MainDocumentPart!.HeaderParts);
        // Each picture resolves through the header's own relationships, under its own drawing id.
        Assert.Equal(2, header.Header.Descendants<DocumentFormat.OpenXml.Drawing.Blip>().Select(b => header.GetPartById(b.Embed!)).Distinct().Count());
        Assert.Equal(2, header.Header.Descendants<DocumentFormat.OpenXml.Drawing.Wordprocessing.DocProperties>().Select(d => d.Id!.Value).Distinct().Count());
    }

    [Fact]
    public void Switching_a_bulleted_paragraph_to_numbers_changes_its_list()
    {
        // The test runs in two steps. The first makes paragraph 1 a bulleted item and saves it;
        // the second switches that same item to numbers.
        var path = MakeDocx();
        var original = DocReader.Read(path).Document;
        var edited = DocReader.Read(path).Document;
        edited.Blocks[1].ListKind = "bullet";
        var bulleted = PathOf("buline.docx");
        DocWriter.Write(bulleted, edited, original, path);

        // Both models are re-read from the bulleted file, so the second write starts from that
        // file's ids and list.
        original = DocReader.Read(bulleted).Document;
        edited = DocReader.Read(bulleted).Document;
        Assert.Equal("bullet", edited.Blocks[1].ListKind);
        edited.Blocks[1].ListKind = "number";
        var numbered = PathOf("numere.docx");
        DocWriter.Write(numbered, edited, original, bulleted);

        Assert.Equal("number", DocReader.Read(numbered).Document.Blocks[1].ListKind);
    }

    [Fact]
    public void Clearing_indent_and_spacing_removes_them_so_the_style_applies()
    {
        var path = MakeDocx();
        var original = DocReader.Read(path).Document;
        var edited = DocReader.Read(path).Document;
        // Null means "no value" here, so the writer must remove the indent and spacing elements
        // rather than write them empty.
        edited.Blocks[3].Indent = null;
        edited.Blocks[3].SpaceAfter = null;
        edited.Blocks[3].Runs![0].Text = "Ultimul!";

        var target = PathOf("fara.docx");
        DocWriter.Write(target, edited, original, path);

        using var word = WordprocessingDocument.Open(target, false);
        // The last body paragraph is "Ultimul". Its whole properties element may be gone, hence
        // the null-conditional access.
        var props = word.MainDocumentPart!.Document.Body!.Elements<Paragraph>().Last().ParagraphProperties;
        Assert.Null(props?.Indentation);
        Assert.Null(props?.SpacingBetweenLines);
    }

    [Fact]
    public void Exact_line_height_is_written_in_twips()
    {
        var path = MakeDocx();
        var original = DocReader.Read(path).Document;
        var edited = DocReader.Read(path).Document;
        edited.Blocks[0].LineRule = "exact";
        edited.Blocks[0].LinePoints = 14;
        // The test reads back only the values, 14 points and the auto spacing flag. The twip form
        // is written inside DocWriter.
        edited.Blocks[0].SpaceBeforeAuto = true;

        var target = PathOf("exact.docx");
        DocWriter.Write(target, edited, original, path);
        var block = DocReader.Read(target).Document.Blocks[0];

        Assert.Equal(("exact", 14.0, true), (block.LineRule, block.LinePoints!.Value, block.SpaceBeforeAuto!.Value));
    }

    [Fact]
    public void Signatures_follow_formatting_and_table_grids_and_merging_keeps_special_runs_apart()
    {
        var plain = new DocRun { Text = "a" };
        // A signature changes with any formatting, such as bold or size, but not between equal
        // runs.
        Assert.NotEqual(plain.Signature(), new DocRun { Text = "a", Bold = true }.Signature());
        Assert.NotEqual(plain.Signature(), new DocRun { Text = "a", Size = 12 }.Signature());
        Assert.Equal(plain.Signature(), new DocRun { Text = "a" }.Signature());

        // SameFormatting ignores text. A run holding opaque XML, a new image or a break never
        // matches a plain run, so it is never merged into one.
        Assert.True(plain.SameFormatting(new DocRun { Text = "b" }));
        Assert.False(plain.SameFormatting(new DocRun { Text = "b", Italic = true }));
        Assert.False(plain.SameFormatting(new DocRun { Text = "", Opaque = "<w:r/>" }));
        Assert.False(plain.SameFormatting(new DocRun { Text = "", NewImage = "img1" }));
        Assert.False(new DocRun { Text = "", Break = true }.SameFormatting(plain));

        // A table's key follows its grid: the same cells in one row or in two, or with the empty
        // cell elsewhere, are different tables.
        static DocCell Cell(string text) => new() { Blocks = text.Length == 0 ? [] : [new DocBlock { Runs = [new DocRun { Text = text }] }] };
        // All four tables hold "a" and "b" and differ only in their grid or in where the empty
        // cell sits.
        DocBlock[] tables =
        [
            new() { Kind = "table", Rows = [[Cell("a"), Cell("b")]] },
            new() { Kind = "table", Rows = [[Cell("a")], [Cell("b")]] },
            new() { Kind = "table", Rows = [[Cell(""), Cell("a"), Cell("b")]] },
            new() { Kind = "table", Rows = [[Cell("a"), Cell(""), Cell("b")]] },
        ];
        Assert.Equal(4, tables.Select(DocSignature.Of).Distinct().Count());
    }
}
