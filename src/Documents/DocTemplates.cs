/*
 * Builds branded letterhead .docx templates with the Open XML SDK, lists them next to any extra
 * templates found on a network share, and carries a template's page setup over to an existing
 * document. Ensure checks a version marker and whether every brand file exists, and only then
 * calls Build for each entry of the static Brands table. Build wires together the styles, a header
 * table (logo cell plus right-aligned text lines), a footer with legal lines and page-number
 * fields, and the final section properties. List rebuilds the catalogue from disk on every call,
 * and Find searches that fresh list. ApplyLetterhead takes the template's last section and passes
 * its header and footer references to Replace before copying its page margins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using W = DocumentFormat.OpenXml.Wordprocessing;
using A = DocumentFormat.OpenXml.Drawing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;
using WP = DocumentFormat.OpenXml.Drawing.Wordprocessing;

namespace SelraRel.Documents;

public static partial class DocTemplates
{
    public const string ShareFolder = @"\\files.example\selrarel\sabloane";

    /// <summary>
    /// Twips per centimetre: 1440 twips per inch divided by 2.54 cm is about 566.9, rounded to 567.
    /// </summary>
    private const int Cm = 567;

    /// <summary>
    /// English Metric Units per point: 914400 EMU per inch divided by 72 points per inch.
    /// </summary>
    private const long EmuPerPoint = 12700L;

    private const string Firma = "Welvavik Vision SRL";
    private const string Adresa = "str. Exemplului 1, 000000 Orasel, Judet";

    /// <summary>
    /// Legal1 and Legal2 become the two centred lines of every generated footer, separated by a
    /// line break.
    /// </summary>
    private const string Legal1 =
        "Welvavik Vision SRL · CUI RO00000000 · Nr. inreg. J0000000000000 · " +
        "str. Exemplului 1, 000000 Orasel, Judet";

    private const string Legal2 =
        "Unicredit Bank · IBAN RO00 BANK 0000 0000 0000 0000 · Capital social 200 RON";

    /// <summary>
    /// Hex colour for footer text, and for every header line except the first when the brand has no
    /// band.
    /// </summary>
    private const string Gri = "777777";

    /// <summary>
    /// Converts centimetres to whole twips, rounding to the nearest one, e.g. 2.54 cm gives
    /// 1440.18, which becomes 1440, and 21 cm gives 11907.
    /// </summary>
    private static int Twips(double cm) => (int)System.Math.Round(cm * Cm);

    public static string Folder
    {
        get
        {
            // Each read of the property creates the folder if it is absent, so callers can write
            // into the returned path without checking it first.
            var dir = Path.Combine(Host.AppInfo.DataFolder, "Sabloane");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static List<TemplateInfo> List()
    {
        var templates = new List<TemplateInfo>();

        foreach (var brand in Brands)
        {
            var path = Path.Combine(Folder, brand.Name + ".docx");
            // A brand appears only once Ensure has written its file; the colour shown is the band
            // fill, or the rule colour when the brand has no band.
            if (File.Exists(path))
            {
                templates.Add(new TemplateInfo
                {
                    Id = brand.Id, Name = brand.Name, Path = path,
                    BuiltIn = true, Color = "#" + (brand.Band ?? brand.Rule), Home = brand.OnHome
                });
            }
        }

        try
        {
            // Share templates follow the built-in ones, sorted by name regardless of case.
            if (Directory.Exists(ShareFolder))
            {
                foreach (var path in Directory.EnumerateFiles(ShareFolder, "*.docx")
                             .OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
                {
                    var name = Path.GetFileNameWithoutExtension(path);
                    // Names starting with a tilde are lock or temporary files left by an editor,
                    // not templates.
                    if (name.StartsWith('~')) continue;
                    templates.Add(new TemplateInfo
                    {
                        Id = "share:" + name, Name = name, Path = path, BuiltIn = false
                    });
                }
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }

        return templates;
    }

    /// <summary>
    /// Calls List each time, so it reads the disk and the share again; it returns null when no id
    /// matches, including when id is null.
    /// </summary>
    public static TemplateInfo? Find(string? id) => List().FirstOrDefault(t => t.Id == id);

    public static void Ensure(bool force = false)
    {
        var marker = Path.Combine(Folder, ".versiune");
        var current = Host.AppInfo.Version;
        // A missing marker file is read as empty text.
        var installed = File.Exists(marker) ? File.ReadAllText(marker).Trim() : "";

        var missing = Brands.Any(b => !File.Exists(Path.Combine(Folder, b.Name + ".docx")));
        // Rebuilds when forced, when the marker differs from the running version, or when any
        // brand file is missing; otherwise nothing is written.
        if (!force && installed == current && !missing)
            return;

        var skipped = false;
        foreach (var brand in Brands)
        {
            // A template file that cannot be written, for example one open in Word, is skipped so
            // the other brands are still built, and the marker is left for the next run to retry.
            try { Build(brand, Path.Combine(Folder, brand.Name + ".docx")); }
            catch (IOException) { skipped = true; }
        }

        File.WriteAllText(Path.Combine(Folder, "CITESTE-MA.txt"),
            "Sabloanele din dosarul acesta sunt generate de SelraRel si se rescriu\r\n" +
            "la fiecare versiune noua. Daca vrei un sablon al tau, pune-l pe share:\r\n" +
            ShareFolder + "\r\n" +
            "De acolo apare in SelraRel langa cele patru marci si nu se atinge nimeni de el.\r\n",
            System.Text.Encoding.UTF8);
        // The marker is written only when every brand was built, so any skipped file makes the
        // next call rebuild all brands again.
        if (!skipped) File.WriteAllText(marker, current);
    }

    private static void Build(Brand brand, string path)
    {
        // Creating the package at an existing path replaces that file, which is how a new version
        // overwrites the old templates.
        using var word = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);

        var main = word.AddMainDocumentPart();
        main.Document = new Document(new Body());
        var body = main.Document.Body!;
        AddStyles(main);

        var headerPart = main.AddNewPart<HeaderPart>();
        var header = new W.Header();
        headerPart.Header = header;
        BuildHeader(brand, headerPart, header);
        header.Save();

        var footerPart = main.AddNewPart<FooterPart>();
        var footer = new W.Footer();
        footerPart.Footer = footer;
        BuildFooter(brand, footer);
        footer.Save();

        // One empty Normal paragraph gives the new document a body to type into, ahead of the
        // section properties.
        body.AppendChild(new W.Paragraph(new W.ParagraphProperties(
            new ParagraphStyleId { Val = "Normal" })));

        var band = brand.Band is not null;

        // The section properties must be the body's last child to apply to the final section;
        // ApplyLetterhead later reads them from there.
        body.AppendChild(new SectionProperties(
            new HeaderReference { Type = HeaderFooterValues.Default, Id = main.GetIdOfPart(headerPart) },
            new FooterReference { Type = HeaderFooterValues.Default, Id = main.GetIdOfPart(footerPart) },
            new PageSize { Width = (uint)Twips(21), Height = (uint)Twips(29.7) },
            new PageMargin
            {
                Top = Twips(band ? 3.2 : 3.0),
                Bottom = Twips(2.2),
                Left = (uint)Twips(2.54),
                Right = (uint)Twips(2.54),
                Header = (uint)(band ? 0 : Twips(0.9)),
                Footer = (uint)Twips(1)
            }));

        main.Document.Save();
    }

    private static void BuildHeader(Brand brand, HeaderPart part, W.Header root)
    {
        bool band = brand.Band is not null;
        // A band spans the full 21 cm page (11907 twips); otherwise the table fills the text
        // width, 9027 twips, which equals 11907 minus two 1440-twip margins.
        int contentWidth = band ? Twips(21) : Twips(15.92);

        // With a band the table is moved into the side margins, so this inner padding keeps the
        // logo and text aligned with the body text.
        int mar = band ? Twips(2.54) : 0;

        // Worked example: a banded brand with a 4.4 cm logo gets a left column of Twips(5.0) =
        // 2835 plus 1440, or 4275, leaving 11907 - 4275 = 7632 for the text column.
        int leftWidth = Twips(brand.LogoCm + 0.6) + mar;
        int rightWidth = contentWidth - leftWidth;

        var tableProps = new W.TableProperties(
            new TableWidth { Width = contentWidth.ToString(), Type = TableWidthUnitValues.Dxa });
        if (band)
            tableProps.AppendChild(new TableIndentation { Width = -Twips(2.54), Type = TableWidthUnitValues.Dxa });
        // A fixed layout makes the renderer keep the computed column widths instead of resizing
        // them to fit the content.
        tableProps.AppendChild(new TableLayout { Type = TableLayoutValues.Fixed });

        tableProps.AppendChild(new TableCellMarginDefault(
            new TopMargin { Width = Twips(0.2).ToString(), Type = TableWidthUnitValues.Dxa },
            new TableCellLeftMargin { Width = 0, Type = TableWidthValues.Dxa },
            new BottomMargin { Width = Twips(0.2).ToString(), Type = TableWidthUnitValues.Dxa },
            new TableCellRightMargin { Width = 0, Type = TableWidthValues.Dxa }));

        var row = new TableRow(new TableRowProperties(
            new TableRowHeight
            {
                Val = (uint)Twips(band ? 2.4 : 1.8),
                HeightType = HeightRuleValues.AtLeast
            }));

        row.AppendChild(Cell(leftWidth, brand.Band, brand.Rule, mar, 0,
            LogoParagraph(brand, part)));

        // Only the first of the brand's lines is styled as the heading line.
        row.AppendChild(Cell(rightWidth, brand.Band, brand.Rule, 0, mar,
            brand.Lines.Select((line, i) => TextLine(brand, line, i == 0)).ToArray()));

        var grid = new TableGrid(
            new GridColumn { Width = leftWidth.ToString() },
            new GridColumn { Width = rightWidth.ToString() });

        root.AppendChild(new W.Table(tableProps, grid, row));

        // The paragraph after the table is held to an exact 1 pt line, so it adds almost no height
        // below the header row.
        root.AppendChild(new W.Paragraph(new W.ParagraphProperties(
            new SpacingBetweenLines { Before = "0", After = "0", Line = "20", LineRule = LineSpacingRuleValues.Exact })));
    }

    private static W.TableCell Cell(int width, string? fill, string rule, int left, int right,
        params W.Paragraph[] content)
    {
        // Border size is in eighths of a point: 12 gives a 1.5 pt rule under unbanded headers, and
        // 24 gives a 3 pt rule under banded ones.
        var props = new W.TableCellProperties(
            new TableCellWidth { Width = width.ToString(), Type = TableWidthUnitValues.Dxa },
            new TableCellBorders(new BottomBorder
            {
                Val = BorderValues.Single, Color = rule, Size = (uint)(fill is null ? 12 : 24)
            }));
        if (fill is not null)
            props.AppendChild(new Shading { Val = ShadingPatternValues.Clear, Fill = fill });

        // 113 twips top and bottom equals Twips(0.2), matching the table's default cell margins.
        props.AppendChild(new TableCellMargin(
            new TopMargin { Width = "113", Type = TableWidthUnitValues.Dxa },
            new LeftMargin { Width = left.ToString(), Type = TableWidthUnitValues.Dxa },
            new BottomMargin { Width = "113", Type = TableWidthUnitValues.Dxa },
            new RightMargin { Width = right.ToString(), Type = TableWidthUnitValues.Dxa }));
        props.AppendChild(new TableCellVerticalAlignment { Val = TableVerticalAlignmentValues.Center });

        var cell = new W.TableCell(props);
        foreach (var paragraph in content) cell.AppendChild(paragraph);
        return cell;
    }

    private static W.Paragraph LogoParagraph(Brand brand, HeaderPart part)
    {
        // The embedded resource is read before the image part is created, so a missing logo throws
        // before anything is added to the header part.
        var bytes = Resource(brand.Logo);

        // Any file name not ending in .png is stored as JPEG.
        var image = part.AddImagePart(brand.Logo.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
            ? ImagePartType.Png : ImagePartType.Jpeg);
        using (var stream = image.GetStream(FileMode.Create)) stream.Write(bytes);

        // Width converts centimetres to points, and height keeps the pixel aspect ratio, e.g. 3.4
        // cm becomes 96.38 pt wide and 96.38 × 46 / 200 = 22.17 pt high.
        double widthPt = brand.LogoCm / 2.54 * 72;
        double heightPt = widthPt * brand.LogoPixelsHigh / brand.LogoPixelsWide;

        return new W.Paragraph(
            new W.ParagraphProperties(
                new SpacingBetweenLines { Before = "0", After = "0" },
                new Justification { Val = JustificationValues.Left }),
            new W.Run(Picture(part.GetIdOfPart(image), widthPt, heightPt, brand.Name)));
    }

    private static W.Drawing Picture(string relationshipId, double widthPt, double heightPt, string name)
    {
        // Converts points to EMU, e.g. 96.38 pt becomes 1,224,000 EMU, which is exactly 3.4 cm at
        // 360,000 EMU per centimetre.
        long width = (long)System.Math.Round(widthPt * EmuPerPoint);
        long height = (long)System.Math.Round(heightPt * EmuPerPoint);

        // Builds an inline picture whose outer extent and shape transform carry the same size,
        // with the image stretched to fill that rectangle.
        return new W.Drawing(new WP.Inline(
            new WP.Extent { Cx = width, Cy = height },
            new WP.DocProperties { Id = 1U, Name = name },
            new A.Graphic(new A.GraphicData(new PIC.Picture(
                new PIC.NonVisualPictureProperties(
                    new PIC.NonVisualDrawingProperties { Id = 0U, Name = name },
                    new PIC.NonVisualPictureDrawingProperties()),
                new PIC.BlipFill(
                    new A.Blip { Embed = relationshipId },
                    new A.Stretch(new A.FillRectangle())),
                new PIC.ShapeProperties(
                    new A.Transform2D(
                        new A.Offset { X = 0, Y = 0 },
                        new A.Extents { Cx = width, Cy = height }),
                    new A.PresetGeometry(new A.AdjustValueList()) { Preset = A.ShapeTypeValues.Rectangle }))) { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" })));
    }

    private static W.Paragraph TextLine(Brand brand, string text, bool first)
    {
        bool band = brand.Band is not null;

        var run = new W.RunProperties(new RunFonts { Ascii = "Calibri", HighAnsi = "Calibri" });
        if (first) run.AppendChild(new Bold());
        // Text on a band is always white; without a band, the first line takes the rule colour and
        // the others take gray.
        run.AppendChild(new Color { Val = band ? "FFFFFF" : first ? brand.Rule : Gri });
        // Font sizes are in half-points: 9 pt for the first line and 7.5 pt for the rest.
        run.AppendChild(new FontSize { Val = first ? "18" : "15" });

        return new W.Paragraph(
            new W.ParagraphProperties(
                new SpacingBetweenLines
                {
                    Before = "0", After = first ? "40" : "0",
                    Line = "220", LineRule = LineSpacingRuleValues.Exact
                },
                new Justification { Val = JustificationValues.Right }),
            new W.Run(run, new W.Text(text) { Space = SpaceProcessingModeValues.Preserve }));
    }

    private static void BuildFooter(Brand brand, W.Footer root)
    {
        var styled = new W.RunProperties(new RunFonts { Ascii = "Calibri", HighAnsi = "Calibri" },
            new Color { Val = Gri },
            new FontSize { Val = "14" });
        // Each run needs its own RunProperties, because an Open XML element can have only one
        // parent; appending the shared instance twice would throw.
        Func<W.RunProperties> style = () => (W.RunProperties)styled.CloneNode(true);

        root.AppendChild(new W.Paragraph(
            new W.ParagraphProperties(
                new ParagraphBorders(new TopBorder
                {
                    Val = BorderValues.Single, Color = brand.Rule, Size = 6, Space = 6
                }),
                new SpacingBetweenLines { Before = "80", After = "0", Line = "200", LineRule = LineSpacingRuleValues.Exact },
                new Justification { Val = JustificationValues.Center }),
            new W.Run(style(), new W.Text(Legal1) { Space = SpaceProcessingModeValues.Preserve }),
            new W.Run(style(), new W.Break()),
            new W.Run(style(), new W.Text(Legal2) { Space = SpaceProcessingModeValues.Preserve })));

        var page = new W.Paragraph(
            new W.ParagraphProperties(
                new SpacingBetweenLines { Before = "40", After = "0", Line = "200", LineRule = LineSpacingRuleValues.Exact },
                new Justification { Val = JustificationValues.Right }),
            new W.Run(style(), new W.Text("Pagina ") { Space = SpaceProcessingModeValues.Preserve }));
        // Builds the right-aligned line "Pagina N din M" from literal text runs and two fields.
        foreach (var run in Field("PAGE", "1", style)) page.AppendChild(run);
        page.AppendChild(new W.Run(style(), new W.Text(" din ") { Space = SpaceProcessingModeValues.Preserve }));
        foreach (var run in Field("NUMPAGES", "1", style)) page.AppendChild(run);
        root.AppendChild(page);
    }

    /// <summary>
    /// Emits a complex field as five runs: begin, the instruction, separate, a cached result, and
    /// end. The cached "1" is displayed until the field is updated.
    /// </summary>
    private static W.Run[] Field(string code, string result, Func<W.RunProperties> style) => new[]
    {
        new W.Run(style(), new W.FieldChar { FieldCharType = FieldCharValues.Begin }),
        new W.Run(style(), new W.FieldCode(" " + code + " ") { Space = SpaceProcessingModeValues.Preserve }),
        new W.Run(style(), new W.FieldChar { FieldCharType = FieldCharValues.Separate }),
        new W.Run(style(), new W.Text(result)),
        new W.Run(style(), new W.FieldChar { FieldCharType = FieldCharValues.End })
    };

    private static void AddStyles(MainDocumentPart main)
    {
        var part = main.AddNewPart<StyleDefinitionsPart>();
        // Document defaults are 11 pt Calibri with 8 pt after each paragraph and automatic spacing
        // of 259/240, about 1.08 lines.
        part.Styles = new W.Styles(
            new DocDefaults(
                new RunPropertiesDefault(new W.RunPropertiesBaseStyle(
                    new RunFonts { Ascii = "Calibri", HighAnsi = "Calibri" },
                    new FontSize { Val = "22" })),   // 11pt
                new ParagraphPropertiesDefault(new ParagraphPropertiesBaseStyle(
                    new SpacingBetweenLines
                    {
                        After = "160", Line = "259", LineRule = LineSpacingRuleValues.Auto
                    }))),
            Style("Normal", "Normal", isDefault: true));

        // Heading sizes are in half-points: 16, 13 and 12 pt, each bold and dark.
        foreach (var (id, name, size, color) in new[]
                 {
                     ("Heading1", "heading 1", "32", "1F2328"),
                     ("Heading2", "heading 2", "26", "1F2328"),
                     ("Heading3", "heading 3", "24", "1F2328")
                 })
        {
            part.Styles.AppendChild(new W.Style(
                new StyleName { Val = name },
                new W.BasedOn { Val = "Normal" },
                new W.StyleParagraphProperties(
                    new KeepNext(),
                    new SpacingBetweenLines { Before = "240", After = "80" }),
                new W.StyleRunProperties(
                    new Bold(), new Color { Val = color },
                    new FontSize { Val = size }))
            { Type = StyleValues.Paragraph, StyleId = id });
        }

        part.Styles.Save();
    }

    /// <summary>
    /// Builds a paragraph style with only an id, a name and the default flag; the call in AddStyles
    /// uses it for Normal, which the headings are based on.
    /// </summary>
    private static W.Style Style(string id, string name, bool isDefault) => new(
        new StyleName { Val = name })
    {
        Type = StyleValues.Paragraph, StyleId = id, Default = isDefault
    };

    public static void ApplyLetterhead(string documentPath, string templatePath)
    {
        // The template is opened read-only, and only the document is opened for editing.
        using var source = WordprocessingDocument.Open(templatePath, false);
        var sourceMain = source.MainDocumentPart
                         ?? throw new InvalidOperationException("Sablonul nu are continut.");

        using var doc = WordprocessingDocument.Open(documentPath, true);
        var main = doc.MainDocumentPart ?? throw new InvalidOperationException("Documentul nu are continut.");
        var body = main.Document?.Body ?? throw new InvalidOperationException("Documentul nu are continut.");

        // Only the body's last section properties, those of the final section, are changed; a
        // document without any receives an empty set.
        var sectPr = body.Elements<SectionProperties>().LastOrDefault();
        if (sectPr is null)
        {
            sectPr = new SectionProperties();
            body.AppendChild(sectPr);
        }
        var sourceSect = sourceMain.Document?.Body?.Elements<SectionProperties>().LastOrDefault();

        Replace<HeaderPart, HeaderReference>(main, sourceMain, sectPr, sourceSect);
        Replace<FooterPart, FooterReference>(main, sourceMain, sectPr, sourceSect);

        var pageMargin = sourceSect?.GetFirstChild<W.PageMargin>();
        if (pageMargin is not null)
        {
            var target = sectPr.GetFirstChild<W.PageMargin>();
            // When the document already has margins, each value is copied one by one so any other
            // attributes on its element stay in place.
            if (target is null) sectPr.AppendChild(pageMargin.CloneNode(true));
            else
            {
                target.Top = pageMargin.Top;
                target.Bottom = pageMargin.Bottom;
                target.Left = pageMargin.Left;
                target.Right = pageMargin.Right;
                target.Header = pageMargin.Header;
                target.Footer = pageMargin.Footer;
            }
        }

        doc.MainDocumentPart!.Document.Save();
    }

    /// <summary>
    /// A header or footer reference with no type counts as the default one.
    /// </summary>
    private static bool IsDefault(OpenXmlLeafElement element) => element switch
    {
        HeaderReference h => h.Type is null || h.Type.Value == HeaderFooterValues.Default,
        FooterReference f => f.Type is null || f.Type.Value == HeaderFooterValues.Default,
        _ => false
    };

    /// <summary>
    /// Returns the relationship id that a header or footer reference points to, or null for any
    /// other element.
    /// </summary>
    private static string? IdOf(OpenXmlLeafElement element) => element switch
    {
        HeaderReference h => h.Id?.Value,
        FooterReference f => f.Id?.Value,
        _ => null
    };

    private static void SetDefaultType(OpenXmlLeafElement element)
    {
        if (element is HeaderReference h) h.Type = HeaderFooterValues.Default;
        else if (element is FooterReference f) f.Type = HeaderFooterValues.Default;
    }

    private static void SetId(OpenXmlLeafElement element, string id)
    {
        if (element is HeaderReference h) h.Id = id;
        else if (element is FooterReference f) f.Id = id;
    }

    private static byte[] Resource(string name)
    {
        // Manifest resource names join the fixed prefix and the file name with dots, e.g.
        // "SelraRel.Assets.sabloane." followed by "mitatro.png".
        var resourceName = "SelraRel.Assets.sabloane." + name;
        using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)
                           ?? throw new FileNotFoundException("Sigla " + name + " nu e in assembly.");
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    /// <summary>
    /// Each brand is built into its own file named after Name; two brands have a band fill colour
    /// and two have a null band and only a coloured rule.
    /// </summary>
    private static readonly Brand[] Brands =
    {
        new("adamsvision", "Welvavik Vision", "adamsvision.jpg", 3.4, 200, 46, null, "428A1F",
            new[]
            {
                Firma,
                Adresa,
                "Tel. / Fax 0300-000.000 · www.adamsvision.example"
            }),
        new("mitatro", "Mitatro", "mitatro.png", 4.4, 3886, 843, "09282E", "6AB023",
            new[]
            {
                Firma + " · Mitatro",
                Adresa,
                "Tel. 0700-000.000 · vanzari@mitatro.example · www.mitatro.example"
            }),
        new("ixdeza", "IxdeZa", "ixdeza.jpg", 3.6, 250, 95, "192638", "F4C340",
            new[]
            {
                Firma + " · IxdeZa",
                Adresa,
                "Tel. 0700-000.000 · vanzari@ixdeza.example · www.ixdeza.example"
            },
            OnHome: false),
        new("adamssupplements", "WelvavikSupplements", "adamssupplements.png", 4.8, 1154, 356, null, "232F3E",
            new[]
            {
                Firma + " · Welvavik Supplements",
                Adresa,
                "vanzari@adamssupplements.example · www.adamssupplements.example"
            })
    };

    /// <summary>
    /// LogoCm is the printed logo width, and the pixel dimensions only set its aspect ratio. Band
    /// is an optional hex fill colour for the header row, Rule is the hex colour of its bottom
    /// border and the footer rule, and OnHome feeds TemplateInfo.Home.
    /// </summary>
    private sealed record Brand(
        string Id,
        string Name,
        string Logo,
        double LogoCm,
        int LogoPixelsWide,
        int LogoPixelsHigh,
        string? Band,
        string Rule,
        string[] Lines,
        bool OnHome = true);
}
