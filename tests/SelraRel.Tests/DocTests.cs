using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using SelraRel.Documents;

namespace SelraRel.Tests;

public sealed class DocTests : IDisposable
{
    /// <summary>
    /// Each test gets its own temporary folder, deleted with everything in it by Dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("selrarel-doc").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string PathOf(string name) => Path.Combine(_dir, name);

    private static string TextOf(DocBlock block) => string.Concat(block.Runs!.Select(r => r.Text));

    /// <summary>
    /// Four paragraphs, then a table of two cells. The second paragraph has a bold run and an
    /// italic one; the last has its own indent and spacing.
    /// </summary>
    private string MakeDocx()
    {
        var path = PathOf("scrisoare.docx");
        using var word = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        var main = word.AddMainDocumentPart();
        main.Document = new Document(new Body(
            new Paragraph(new Run(new Text("Primul"))),
            new Paragraph(
                new Run(new RunProperties(new Bold()), new Text("Gros ") { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve }),
                new Run(new RunProperties(new Italic()), new Text("inclinat"))),
            new Paragraph(new Run(new Text("De sters"))),
            new Paragraph(new ParagraphProperties(new SpacingBetweenLines { After = "200" }, new Indentation { Left = "567" }), new Run(new Text("Ultimul"))),
            new Table(new TableProperties(), new TableGrid(new GridColumn { Width = "2000" }, new GridColumn { Width = "2000" }),
                new TableRow(
                    new TableCell(new Paragraph(new Run(new Text("Celula A1")))),
                    new TableCell(new SdtBlock(new SdtContentBlock(new Paragraph(new Run(new Text("Celula B1"))))))))));
        main.Document.Save();
        return path;
    }

    [Fact]
    public void Editing_a_docx_changes_only_what_was_edited()
    {
        var path = MakeDocx();
        var read = DocReader.Read(path);
        Assert.Null(read.Notice);
        var original = read.Document;
        Assert.Equal(["Primul", "Gros inclinat", "De sters", "Ultimul"], original.Blocks.Take(4).Select(TextOf));
        // Indents are read in centimetres: 567 twips is 1.0 cm, at 1440 twips per inch and 2.54 cm
        // per inch.
        Assert.Equal(1.0, original.Blocks[3].Indent);

        // The page sends the model back as JSON, with the edits made on it.
        var edited = System.Text.Json.JsonSerializer.Deserialize<DocDocument>(
            System.Text.Json.JsonSerializer.Serialize(original, UniverJson.Options), UniverJson.Options)!;
        edited.Blocks[0].Runs = [new DocRun { Text = "Primul, schimbat" }];
        edited.Blocks.RemoveAt(2);
        // An empty Id marks a block with no original to keep formatting from.
        edited.Blocks.Insert(2, new DocBlock { Id = "", Runs = [new DocRun { Text = "Nou" }] });
        edited.Blocks[3].Indent = 2;
        edited.Blocks[3].FirstLine = -0.5;
        edited.Blocks[3].LineRule = "auto";
        edited.Blocks[3].LineSpacing = 1.5;
        edited.Blocks[3].SpaceAfter = 6;
        // A paragraph above the table moves it one place down in the file.
        edited.Blocks.Insert(4, new DocBlock { Id = "", Runs = [new DocRun { Text = "Deasupra tabelului" }] });

        var target = PathOf("salvat.docx");
        DocWriter.Write(target, edited, original, path);
        var back = DocReader.Read(target).Document;

        // The paragraph inserted above the table pushes the table to block 5.
        Assert.Equal(["Primul, schimbat", "Gros inclinat", "Nou", "Ultimul", "Deasupra tabelului"], back.Blocks.Take(5).Select(TextOf));
        // Each cell keeps its one paragraph, with its text once.
        Assert.Equal(["Celula A1", "Celula B1"], back.Blocks[5].Rows![0].Select(cell => string.Join("|", cell.Blocks.Select(TextOf))));
        var last = back.Blocks[3];
        Assert.Equal((2.0, -0.5, "auto", 1.5, 6.0), (last.Indent!.Value, last.FirstLine!.Value, last.LineRule, last.LineSpacing!.Value, last.SpaceAfter!.Value));
        // The untouched paragraph keeps its two runs and their formatting.
        Assert.Equal([true, null], back.Blocks[1].Runs!.Select(r => r.Bold));
        Assert.Equal([null, true], back.Blocks[1].Runs!.Select(r => r.Italic));
        using var word = WordprocessingDocument.Open(target, false);
        // Writing must leave the package valid: the validator returns no errors.
        Assert.Empty(new DocumentFormat.OpenXml.Validation.OpenXmlValidator().Validate(word).Select(error => error.Description));
        var props = word.MainDocumentPart!.Document.Body!.Elements<Paragraph>().ElementAt(3).ParagraphProperties!;
        // An indent of 2 cm is 1134 twips. A first line of -0.5 cm becomes a hanging indent of 283
        // twips.
        Assert.Equal(("1134", "283"), (props.Indentation!.Left!.Value, props.Indentation.Hanging!.Value));
        // What the model leaves null is left out, not written empty.
        Assert.Equal([null, null, null], new object?[] { props.Indentation.Right, props.Indentation.FirstLine, props.SpacingBetweenLines!.Before });
    }

    [Fact]
    public void Clearing_indent_and_spacing_removes_them_so_the_style_applies()
    {
        var path = MakeDocx();
        var original = DocReader.Read(path).Document;
        // The document is read twice, so edits never touch the original passed as the base.
        var edited = DocReader.Read(path).Document;
        edited.Blocks[3].Indent = null;
        edited.Blocks[3].SpaceAfter = null;
        edited.Blocks[3].Runs![0].Text = "Ultimul!";

        var target = PathOf("fara.docx");
        DocWriter.Write(target, edited, original, path);

        using var word = WordprocessingDocument.Open(target, false);
        var props = word.MainDocumentPart!.Document.Body!.Elements<Paragraph>().Last().ParagraphProperties;
        // The whole properties element may be gone, hence ?.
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
        // 14 pt is 280 twips at 20 twips per point. The test only checks that the value reads back
        // as 14.
        edited.Blocks[0].LinePoints = 14;
        edited.Blocks[0].SpaceBeforeAuto = true;

        var target = PathOf("exact.docx");
        DocWriter.Write(target, edited, original, path);
        var block = DocReader.Read(target).Document.Blocks[0];

        Assert.Equal(("exact", 14.0, true), (block.LineRule, block.LinePoints!.Value, block.SpaceBeforeAuto!.Value));
    }

    [Fact]
    public void Run_signatures_follow_formatting_and_merging_keeps_special_runs_apart()
    {
        var plain = new DocRun { Text = "a" };
        Assert.NotEqual(plain.Signature(), new DocRun { Text = "a", Bold = true }.Signature());
        Assert.NotEqual(plain.Signature(), new DocRun { Text = "a", Size = 12 }.Signature());
        Assert.Equal(plain.Signature(), new DocRun { Text = "a" }.Signature());

        Assert.True(plain.SameFormatting(new DocRun { Text = "b" }));
        Assert.False(plain.SameFormatting(new DocRun { Text = "b", Italic = true }));
        // Opaque runs, new images and breaks never merge with text runs, even when their
        // formatting matches.
        Assert.False(plain.SameFormatting(new DocRun { Text = "", Opaque = "<w:r/>" }));
        Assert.False(plain.SameFormatting(new DocRun { Text = "", NewImage = "img1" }));
        Assert.False(new DocRun { Text = "", Break = true }.SameFormatting(plain));
    }
}
