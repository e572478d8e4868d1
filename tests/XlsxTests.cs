/*
 * Builds a small workbook with the Open XML SDK once, at type initialisation, then checks
 * MainXlsx, which takes a file name on each call, and XlsxSession, which opens one file, answers
 * queries and must be closed before another open. Expected text is tab-separated with CRLF between
 * rows, and by default each row starts with its row number. A field holding a tab or quote is
 * wrapped in quotes with inner quotes doubled. Date-styled numbers become yyyy-MM-dd HH:mm:ss.fff,
 * trailing empty cells are dropped, and rows without cells are skipped.
 */
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using MainProxy;
using Xunit;

public class XlsxTests
{
    // Sheets: 1 "Adat" with a dimension, 2 "Más" without one, 3 "Adat" with dimension "A1" and column definitions.
    private static readonly string Book = MakeWorkbook();

    /// <summary>
    /// The cell value is an index into the shared string table, not the text itself.
    /// </summary>
    private static Cell Shared(string r, int i) => new Cell { CellReference = r, DataType = CellValues.SharedString, CellValue = new CellValue(i.ToString()) };
    /// <summary>
    /// style picks a CellFormat: 0 is general, 1 uses built-in format 14 and 2 uses custom format
    /// 164, both of which are dates.
    /// </summary>
    private static Cell Number(string r, string v, uint style = 0) => new Cell { CellReference = r, CellValue = new CellValue(v), StyleIndex = style };

    private static string MakeWorkbook()
    {
        var path = FileTests.Temp("book.xlsx", null);
        using (var doc = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook))
        {
            var wb = doc.AddWorkbookPart();
            wb.Workbook = new Workbook(new Sheets());
            wb.AddNewPart<SharedStringTablePart>().SharedStringTable = new SharedStringTable(
                new SharedStringItem(new Text("név")), new SharedStringItem(new Text("a\tb")), new SharedStringItem(new Text("say \"hi\"")));
            wb.AddNewPart<WorkbookStylesPart>().Stylesheet = new Stylesheet(
                new NumberingFormats(new NumberingFormat { NumberFormatId = 164, FormatCode = "yyyy.mm.dd hh:mm" }),
                new CellFormats(new CellFormat { NumberFormatId = 0 }, new CellFormat { NumberFormatId = 14 }, new CellFormat { NumberFormatId = 164 }));
            // C1 and A3 are absent, so they come out as empty fields between tabs, and the
            // declared A1:D3 is reported as the range.
            AddSheet(doc, "Adat", "A1:D3", null,
                new Row(Shared("A1", 0), new Cell { CellReference = "B1", DataType = CellValues.InlineString, InlineString = new InlineString(new Text("érték")) }, Number("D1", "3.5")) { RowIndex = 1 },
                new Row(Shared("A2", 1), Number("B2", "45292", 1), Number("C2", "45292.5", 2), Shared("D2", 2)) { RowIndex = 2 },
                new Row(Number("B3", "7")) { RowIndex = 3 });
            // No dimension here, so the expected range B2:C4 has to come from the cells
            // themselves.
            AddSheet(doc, "Más", null, null,
                new Row(Number("B2", "1")) { RowIndex = 2 }, new Row(Number("C4", "2")) { RowIndex = 4 });
            // The one-cell dimension and the column definitions are not what is reported: the
            // expected range is B5:C6, taken from the cells.
            AddSheet(doc, "Adat", "A1", new Columns(new Column { Min = 2, Max = 3 }),
                new Row(Number("B5", "1")) { RowIndex = 5 }, new Row(Number("C6", "2")) { RowIndex = 6 });
        }
        return path;
    }

    // One sheet without a dimension in a workbook without a styles part.
    private static string MakeBareWorkbook()
    {
        var path = FileTests.Temp("bare.xlsx", null);
        using (var doc = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook))
        {
            doc.AddWorkbookPart().Workbook = new Workbook(new Sheets());
            AddSheet(doc, "Más", null, null, new Row(Number("B2", "1")) { RowIndex = 2 }, new Row(Number("C4", "2")) { RowIndex = 4 });
        }
        return path;
    }

    /// <summary>
    /// Row 3 has no cells and is absent; row 4 is its number, an empty B4, then C4 = 2.
    /// </summary>
    private const string BareSheet = "2\t1\r\n4\t\t2";

    private static void AddSheet(SpreadsheetDocument doc, string name, string dimension, Columns columns, params Row[] rows)
    {
        var part = doc.WorkbookPart.AddNewPart<WorksheetPart>();
        part.Worksheet = new Worksheet();
        if (dimension != null) part.Worksheet.Append(new SheetDimension { Reference = dimension });
        if (columns != null) part.Worksheet.Append(columns);
        part.Worksheet.Append(new SheetData(rows));
        var sheets = doc.WorkbookPart.Workbook.Sheets;
        // SheetId counts the sheets already added plus one, giving 1, 2, 3; Id ties the sheet to
        // its part.
        sheets.Append(new Sheet { Name = name, Id = doc.WorkbookPart.GetIdOfPart(part), SheetId = (uint)sheets.Count() + 1 });
    }

    /// <summary>
    /// Row 3 is 3, an empty A3, then 7. The shared string with a tab is quoted, and say "hi"
    /// becomes "say ""hi""".
    /// </summary>
    private const string FirstSheet = "1\tnév\térték\t\t3.5\r\n2\t\"a\tb\"\t2024-01-01 00:00:00.000\t2024-01-01 12:00:00.000\t\"say \"\"hi\"\"\"\r\n3\t\t7";

    [Fact]
    public void MainXlsxReadsSheetsByFileName()
    {
        var x = new MainXlsx();
        string[] names = null;
        Assert.Equal(3, x.GetSheets(Book, ref names));
        Assert.Equal(new[] { "Adat", "Más", "Adat" }, names);
        int[] indexes = null;
        // Duplicate names are allowed: the result is the match count, and indexes are 1-based
        // positions.
        Assert.Equal(2, x.GetSheetIndex(Book, "Adat", ref indexes));
        Assert.Equal(new[] { 1, 3 }, indexes);

        string name = null, range = null;
        Assert.Equal(1, x.GetSheetInfo(Book, 1, ref name, ref range));
        Assert.Equal("A1:D3", range);
        x.GetSheetInfo(Book, 2, ref name, ref range);
        Assert.Equal(("Más", "B2:C4"), (name, range));
        x.GetSheetInfo(Book, 3, ref name, ref range);
        Assert.Equal("B5:C6", range);

        string data = null;
        Assert.Equal(1, x.GetSheet2TabText(Book, 1, ref data));
        Assert.Equal(FirstSheet, data);
        // With false no row number is written; row 3 gives just 7 because the empty C3 is trailing
        // and dropped.
        x.GetSheet2TabText(Book, 1, ref data, "B2:C3", false);
        Assert.Equal("2024-01-01 00:00:00.000\t2024-01-01 12:00:00.000\r\n7", data);
        // A malformed range yields -4, and a sheet index past the three sheets yields -9.
        Assert.Equal(-4, x.GetSheet2TabText(Book, 1, ref data, "B2:C3x"));
        Assert.Equal(-9, x.GetSheetInfo(Book, 4, ref name, ref range));
        // A workbook with no styles part still reads, its numbers printed plainly.
        Assert.Equal(1, x.GetSheet2TabText(MakeBareWorkbook(), 1, ref data));
        Assert.Equal(BareSheet, data);
    }

    [Fact]
    public void MainXlsxReportsMissingAndBrokenFiles()
    {
        var x = new MainXlsx();
        string[] names = null;
        Assert.Equal(-1, x.GetSheets(Book + ".missing", ref names));
        Assert.Contains("FileNotFound", x.GetlastError());
        // Garbage bytes give a negative result and leave names as an empty array, not null.
        Assert.True(x.GetSheets(FileTests.Temp("bad.xlsx", new byte[] { 1, 2, 3 }), ref names) < 0);
        Assert.Empty(names);
    }

    [Fact]
    public void RangeAndColumnHelpers()
    {
        // dynamic lets the same assertions run against both types, which expose the same helper
        // names.
        foreach (dynamic x in new object[] { new MainXlsx(), new XlsxSession() })
        {
            int r1 = 0, r2 = 0, c1 = 0, c2 = 0;
            Assert.True(x.Range2Numbers("B2:AA10", ref r1, ref r2, ref c1, ref c2));
            // AA is 26 + 1 = 27.
            Assert.Equal((2, 10, 2, 27), (r1, r2, c1, c2));
            Assert.True(x.Range2Numbers("C7", ref r1, ref r2, ref c1, ref c2));
            Assert.Equal((7, 7, 3, 3), (r1, r2, c1, c2));
            // A bare column with no row number is not a valid range.
            Assert.False(x.Range2Numbers("C", ref r1, ref r2, ref c1, ref c2));
            // AAA is 26·26 + 26 + 1 = 703, and GetColumnName inverts it.
            Assert.Equal(703, x.GetColumnIndex("AAA1"));
            Assert.Equal("AAA", x.GetColumnName(703));
            Assert.Equal("Z", x.GetColumnName(26));
        }
    }

    [Fact]
    public void XlsxSessionReadsOneOpenedFile()
    {
        var s = new XlsxSession();
        string data = null;
        Assert.Equal(-9, s.GetSheet2TabTextByRange(1, ref data));
        Assert.Contains("Nincs megnyitott fájl!", s.GetlastError());
        Assert.Equal(-1, s.OpenFile(Book + ".missing"));
        Assert.Equal(1, s.OpenFile(Book));
        // A second open without CloseFile is refused with -9, and the first file stays open.
        Assert.Equal(-9, s.OpenFile(Book));
        Assert.Contains("Már van megnyitott fájl, előbb be kell zárni azt!", s.GetlastError());

        string[] names = null;
        Assert.Equal(3, s.GetSheets(ref names));
        int[] indexes = null;
        Assert.Equal(2, s.GetSheetIndex("Adat", ref indexes));
        Assert.Equal(new[] { 1, 3 }, indexes);
        string name = null, range = null;
        Assert.Equal(1, s.GetSheetInfo(2, ref name, ref range));
        Assert.Equal("B2:C4", range);
        s.GetSheetInfo(3, ref name, ref range);
        Assert.Equal("B5:C6", range);

        Assert.Equal(1, s.GetSheet2TabTextByRange(1, ref data));
        Assert.Equal(FirstSheet, data);
        Assert.Equal(1, s.GetSheet2TabText(1, ref data, 1, 2, 4, 4, false));
        // Rows 1–2 of column D without row numbers: D1 is 3.5, and D2 is the quoted shared string.
        Assert.Equal("3.5\r\n\"say \"\"hi\"\"\"", data);
        s.GetSheet2TabText(2, ref data, 1, 9, 1, 9);
        // A 9×9 window over sheet 2 skips cell-less rows and drops trailing empty columns: row 2
        // is 2, an empty A2, then 1.
        Assert.Equal("2\t\t1\r\n4\t\t\t2", data);

        Assert.Equal(1, s.CloseFile());
        // Closing when nothing is open returns 0 rather than an error.
        Assert.Equal(0, s.CloseFile());
        s.OpenFile(MakeBareWorkbook());
        Assert.Equal(1, s.GetSheet2TabTextByRange(1, ref data));
        Assert.Equal(BareSheet, data);
        s.CloseFile();
        // A corrupt file gives -9 here, unlike -1 for a missing one, with the exception type named
        // in the error.
        Assert.Equal(-9, s.OpenFile(FileTests.Temp("bad.xlsx", new byte[] { 1, 2, 3 })));
        Assert.Contains("FileFormatException", s.GetlastError());
    }
}
