/*
 * Tests for SheetReader, SheetWriter and NumberFormats. Workbooks are built with ClosedXML for
 * xlsx, NPOI for xls or raw text for csv, each in a private temp folder. They are read into the
 * UniverWorkbook model and checked, some through the JSON the page receives. Save tests write the
 * model and read it back. Cells are addressed by zero-based row and column strings, so A1 is row
 * "0", column "0".
 */
using System.Text;
using System.Text.Json;
using ClosedXML.Excel;
using NPOI.HSSF.UserModel;
using SelraRel.Documents;

namespace SelraRel.Tests;

public sealed class SheetTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("selrarel-foi").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string PathOf(string name) => Path.Combine(_dir, name);

    /// <summary>
    /// The sheet is picked by its position in SheetOrder. A missing row or column key throws, and a
    /// present but null cell comes back as null.
    /// </summary>
    private static UniverCell Cell(UniverWorkbook wb, int row, int column, int sheet = 0) =>
        wb.Sheets[wb.SheetOrder[sheet]].CellData[row.ToString()][column.ToString()]!;

    /// <summary>
    /// A cell's S holds the key of its style in the workbook's Styles map.
    /// </summary>
    private static UniverStyle StyleOf(UniverWorkbook wb, UniverCell cell) => wb.Styles[(string)cell.S!];

    [Fact]
    public void Opening_an_xlsx_gives_a_payload_with_values_formula_style_merge_and_freeze()
    {
        var path = PathOf("registru.xlsx");
        using (var book = new XLWorkbook())
        {
            var ws = book.AddWorksheet("Date");
            ws.Cell("A1").Value = 12.5;
            ws.Cell("B1").Value = "Bucuresti";
            ws.Cell("C1").Value = true;
            ws.Cell("D1").Value = new DateTime(2026, 3, 1);
            ws.Cell("E1").FormulaA1 = "A1*2";
            ws.Cell("A2").Value = "rosu";
            ws.Cell("A2").Style.Font.Bold = true;
            ws.Cell("A2").Style.Font.FontColor = XLColor.Red;
            // B3:C4 becomes the zero-based merge (2, 1, 3, 2) checked below.
            ws.Range("B3:C4").Merge();
            ws.SheetView.FreezeRows(1);
            // Row 5 is key "4" in RowData. The height of 30 set here reads back as 40.
            ws.Row(5).Height = 30;
            ws.Column(6).Hide();
            // The hidden sheet is second in SheetOrder and reads with Hidden 1.
            book.AddWorksheet("Ascunsa").Hide();
            book.SaveAs(path);
        }

        var wb = SheetReader.Read(path);
        // The JSON is made with UniverJson.Options, so these checks use the names the page sees:
        // cellData, v, t, f and freeze.
        var json = JsonDocument.Parse(JsonSerializer.SerializeToUtf8Bytes(wb, UniverJson.Options)).RootElement;
        var sheet = json.GetProperty("sheets").GetProperty(wb.SheetOrder[0]);
        var row = sheet.GetProperty("cellData").GetProperty("0");

        Assert.Equal("Date", sheet.GetProperty("name").GetString());
        Assert.Equal(12.5, row.GetProperty("0").GetProperty("v").GetDouble());
        Assert.Equal(CellValueType.Number, row.GetProperty("0").GetProperty("t").GetInt32());
        Assert.Equal("Bucuresti", row.GetProperty("1").GetProperty("v").GetString());
        Assert.True(row.GetProperty("2").GetProperty("v").GetBoolean());
        Assert.Equal(CellValueType.Boolean, row.GetProperty("2").GetProperty("t").GetInt32());
        // A date is its serial number, shown through a date format.
        Assert.Equal(new DateTime(2026, 3, 1).ToOADate(), row.GetProperty("3").GetProperty("v").GetDouble());
        Assert.Contains("yy", StyleOf(wb, Cell(wb, 0, 3)).N!.Pattern);
        // The formula comes back with a leading "=".
        Assert.Equal("=A1*2", row.GetProperty("4").GetProperty("f").GetString());
        var red = StyleOf(wb, Cell(wb, 1, 0));
        Assert.Equal(1, red.Bl);
        // Colours read as "#RRGGBB" strings.
        Assert.Equal("#FF0000", red.Cl!.Rgb);
        var merge = Assert.Single(wb.Sheets[wb.SheetOrder[0]].MergeData);
        Assert.Equal((2, 1, 3, 2), (merge.StartRow, merge.StartColumn, merge.EndRow, merge.EndColumn));
        Assert.Equal(1, sheet.GetProperty("freeze").GetProperty("ySplit").GetInt32());
        Assert.Equal(40, wb.Sheets[wb.SheetOrder[0]].RowData["4"].H);
        Assert.Equal(1, wb.Sheets[wb.SheetOrder[0]].ColumnData["5"].Hd);
        Assert.Equal(1, wb.Sheets[wb.SheetOrder[1]].Hidden);
    }

    [Fact]
    public void Opening_an_xls_reads_values_formula_style_and_merge()
    {
        var path = PathOf("vechi.xls");
        using (var book = new HSSFWorkbook())
        {
            var ws = book.CreateSheet("Vechi");
            var row = ws.CreateRow(0);
            row.CreateCell(0).SetCellValue(3);
            row.CreateCell(1).SetCellValue("text");
            row.CreateCell(2).SetCellFormula("A1+1");
            var style = book.CreateCellStyle();
            var font = book.CreateFont();
            font.IsItalic = true;
            style.SetFont(font);
            row.GetCell(1).CellStyle = style;
            ws.AddMergedRegion(new NPOI.SS.Util.CellRangeAddress(1, 2, 0, 1));
            using var file = File.Create(path);
            book.Write(file);
        }

        var wb = SheetReader.Read(path);

        Assert.Equal(3.0, Cell(wb, 0, 0).V);
        Assert.Equal("text", Cell(wb, 0, 1).V);
        Assert.Equal(1, StyleOf(wb, Cell(wb, 0, 1)).It);
        Assert.Equal("=A1+1", Cell(wb, 0, 2).F);
        Assert.Single(wb.Sheets[wb.SheetOrder[0]].MergeData);
    }

    [Fact]
    public void Opening_a_csv_splits_on_the_semicolon_and_keeps_quoted_fields()
    {
        var path = PathOf("lista.csv");
        // The file starts with a UTF-8 BOM and uses semicolons. It has a quoted field with a
        // semicolon, doubled quotes, a line break inside quotes, and NaN and -Infinity, which stay
        // text.
        File.WriteAllText(path, "nume;\"suma; totala\"\r\n\"Ion \"\"Mic\"\"\";12.5\r\n\"doua\nrânduri\";x,y\r\nNaN;-Infinity\r\n",
            new UTF8Encoding(true));

        var wb = SheetReader.Read(path);

        Assert.Equal("nume", Cell(wb, 0, 0).V);
        Assert.Equal("suma; totala", Cell(wb, 0, 1).V);
        Assert.Equal("Ion \"Mic\"", Cell(wb, 1, 0).V);
        // "12.5" with a dot parses as a number.
        Assert.Equal(12.5, Cell(wb, 1, 1).V);
        Assert.Equal("doua\nrânduri", Cell(wb, 2, 0).V);
        Assert.Equal("x,y", Cell(wb, 2, 1).V);
        // Only a finite number becomes a number; the payload could not hold the others.
        Assert.Equal(("NaN", "-Infinity"), (Cell(wb, 3, 0).V, Cell(wb, 3, 1).V));
    }

    [Fact]
    public void A_csv_whose_first_line_has_more_commas_splits_on_the_comma()
    {
        var path = PathOf("virgule.csv");
        // The first line has two commas and one semicolon, so the comma is the separator. "b;c"
        // stays one field, and "1,2" gives 2.0 in column 1.
        File.WriteAllText(path, "a,b;c,d\n1,2\n");

        var wb = SheetReader.Read(path);

        Assert.Equal("b;c", Cell(wb, 0, 1).V);
        Assert.Equal(2.0, Cell(wb, 1, 1).V);
    }

    [Fact]
    public void Saving_an_xlsx_and_reading_it_back_keeps_values_formula_style_and_merge()
    {
        var source = PathOf("sursa.xlsx");
        using (var book = new XLWorkbook())
        {
            var ws = book.AddWorksheet("Foaie");
            ws.Cell("A1").Value = 7;
            ws.Cell("B1").Value = "titlu";
            ws.Cell("B1").Style.Font.Bold = true;
            ws.Cell("B1").Style.Fill.BackgroundColor = XLColor.Yellow;
            ws.Cell("B1").Style.Border.BottomBorder = XLBorderStyleValues.Double;
            ws.Cell("C1").FormulaA1 = "A1+1";
            ws.Range("A3:B3").Merge();
            ws.Column(1).Width = 20;
            book.SaveAs(source);
        }
        var wb = SheetReader.Read(source);
        // The payload goes to the page and comes back from it as JSON.
        var back = JsonSerializer.Deserialize<UniverWorkbook>(JsonSerializer.Serialize(wb, UniverJson.Options), UniverJson.Options)!;

        var target = PathOf("copie.xlsx");
        SheetWriter.Write(target, back);
        var again = SheetReader.Read(target);

        Assert.Equal(7.0, Cell(again, 0, 0).V);
        Assert.Equal("titlu", Cell(again, 0, 1).V);
        var style = StyleOf(again, Cell(again, 0, 1));
        Assert.Equal(1, style.Bl);
        Assert.Equal("#FFFF00", style.Bg!.Rgb);
        Assert.Equal(7, style.Bd!.B!.S);
        Assert.Equal("=A1+1", Cell(again, 0, 2).F);
        Assert.Single(again.Sheets[again.SheetOrder[0]].MergeData);
        // The width is compared with the first read, not with 20, so any unit conversion only has
        // to round-trip.
        Assert.Equal(wb.Sheets[wb.SheetOrder[0]].ColumnData["0"].W, again.Sheets[again.SheetOrder[0]].ColumnData["0"].W);
    }

    [Fact]
    public void Saving_a_csv_and_reading_it_back_keeps_the_values()
    {
        var wb = new UniverWorkbook { SheetOrder = ["s1"] };
        // Row "1" is absent and row "2" has only column "1", so gaps must keep their places in the
        // CSV.
        wb.Sheets["s1"] = new UniverSheet
        {
            Id = "s1",
            CellData = new()
            {
                ["0"] = new() { ["0"] = new UniverCell { V = "a;b" }, ["1"] = new UniverCell { V = 2.5 } },
                ["2"] = new() { ["1"] = new UniverCell { V = "say \"hi\"" } },
            },
        };
        var path = PathOf("iesire.csv");

        // Fields holding a semicolon or quotes must be quoted on write to come back whole.
        SheetWriter.Write(path, wb);
        var back = SheetReader.Read(path);

        Assert.Equal("a;b", Cell(back, 0, 0).V);
        Assert.Equal(2.5, Cell(back, 0, 1).V);
        Assert.Equal("say \"hi\"", Cell(back, 2, 1).V);
    }

    [Fact]
    public void An_xls_or_xlsm_is_saved_as_xlsx()
    {
        // xls and xlsm saves go to a sibling .xlsx path. A CSV keeps its own path.
        Assert.Equal(PathOf("vechi.xlsx"), SheetWriter.TargetPath(PathOf("vechi.xls")));
        // The workbook is rebuilt without macros, so a macro-enabled file is not written over.
        Assert.Equal(PathOf("macro.xlsx"), SheetWriter.TargetPath(PathOf("macro.xlsm")));
        Assert.Equal(PathOf("a.csv"), SheetWriter.TargetPath(PathOf("a.csv")));
    }

    [Fact]
    public void Number_formats_resolve_codes_and_built_in_ids()
    {
        // Resolve takes a format id and a code. "General" or an empty code with id 0 gives no
        // format, id 10 with no code gives a built-in pattern, and a custom code is returned as
        // given.
        Assert.Null(NumberFormats.Resolve(0, "General"));
        Assert.Null(NumberFormats.Resolve(0, ""));
        Assert.Equal("0.00%", NumberFormats.Resolve(10, ""));
        Assert.Equal("#,##0.0 \"lei\"", NumberFormats.Resolve(164, "#,##0.0 \"lei\""));
    }
}
