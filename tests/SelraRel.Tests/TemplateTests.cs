/*
 * Checks the Word templates that DocTemplates builds, and that DocWriter and ApplyLetterhead carry
 * a template's header, footer and margins into a document. Each test first rebuilds the templates
 * and writes its output into its own temporary folder, which Dispose deletes. DefaultHeader reads
 * the header part referenced by the body's last section properties.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using SelraRel.Documents;

namespace SelraRel.Tests;

public sealed class TemplateTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("selrarel-sablon").FullName;

    /// <summary>
    /// force: true rebuilds the templates even when they already exist, so every test reads freshly
    /// built files.
    /// </summary>
    public TemplateTests() => DocTemplates.Ensure(force: true);

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// The last SectionProperties in the body belongs to the final section. Assert.Single fails if
    /// it references more than one header, for example a first-page header.
    /// </summary>
    private static HeaderPart DefaultHeader(WordprocessingDocument word)
    {
        var main = word.MainDocumentPart!;
        var sect = main.Document.Body!.Elements<SectionProperties>().Last();
        var reference = Assert.Single(sect.Elements<HeaderReference>());
        return (HeaderPart)main.GetPartById(reference.Id!.Value!);
    }

    [Fact]
    public void Ensure_builds_the_four_brand_templates_with_their_logo_in_the_header()
    {
        var builtIn = DocTemplates.List().Where(t => t.BuiltIn).ToList();

        // Assert.Equal on sequences compares in order, so the templates' listing order is checked
        // too.
        Assert.Equal(["adamsvision", "mitatro", "ixdeza", "adamssupplements"], builtIn.Select(t => t.Id));
        Assert.False(builtIn.Single(t => t.Id == "ixdeza").Home);
        Assert.Equal("#09282E", DocTemplates.Find("mitatro")!.Color);
        foreach (var template in builtIn)
        {
            using var word = WordprocessingDocument.Open(template.Path, false);
            var header = DefaultHeader(word);
            Assert.Single(header.ImageParts);
            Assert.Contains("Welvavik Vision SRL", header.Header.InnerText);
        }
    }

    [Fact]
    public void A_new_document_written_over_a_template_keeps_its_header()
    {
        var template = DocTemplates.Find("adamsvision")!;
        var original = DocReader.Read(template.Path).Document;
        // Two separate reads, so changing the first block of edited leaves original exactly as
        // read.
        var edited = DocReader.Read(template.Path).Document;
        edited.Blocks[0].Runs = [new DocRun { Text = "Oferta noastra" }];
        var target = Path.Combine(_dir, "oferta.docx");

        DocWriter.Write(target, edited, original, template.Path);

        var back = DocReader.Read(target).Document;
        Assert.Equal("Oferta noastra", back.Blocks[0].Runs![0].Text);
        // The logo is looked for in runs inside the cells of tables in the header, so it has to
        // sit in a header table.
        Assert.Contains(back.Header!.SelectMany(b => b.Rows ?? []).SelectMany(r => r).SelectMany(c => c.Blocks),
            b => b.Runs!.Any(r => r.Image is not null));
    }

    [Fact]
    public void Letterhead_gives_a_plain_document_the_templates_header_footer_and_margins()
    {
        var path = Path.Combine(_dir, "simplu.docx");
        DocWriter.CreateEmpty(path);

        DocTemplates.ApplyLetterhead(path, DocTemplates.Find("mitatro")!.Path);

        using (var word = WordprocessingDocument.Open(path, false))
        {
            Assert.Single(DefaultHeader(word).ImageParts);
            var sect = word.MainDocumentPart!.Document.Body!.Elements<SectionProperties>().Last();
            var footer = (FooterPart)word.MainDocumentPart.GetPartById(sect.Elements<FooterReference>().Single().Id!.Value!);
            Assert.Contains("IBAN", footer.Footer.InnerText);
            // The header margin of 0 comes from the template's section settings.
            Assert.Equal(0u, sect.GetFirstChild<PageMargin>()!.Header!.Value);
        }
        // A second letterhead replaces the first instead of adding to it.
        DocTemplates.ApplyLetterhead(path, DocTemplates.Find("adamsvision")!.Path);
        using (var word = WordprocessingDocument.Open(path, false))
        {
            // One header part after two letterheads shows that the first header was removed, not
            // kept alongside the new one.
            Assert.Single(word.MainDocumentPart!.HeaderParts);
            Assert.Contains("adamsvision.example", DefaultHeader(word).Header.InnerText);
        }
    }
}
