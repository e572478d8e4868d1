/*
 * Reads .xlsx workbooks through the Open XML SDK and exposes the results to COM callers as return
 * codes plus ref parameters. Each public entry point opens the file read-only, does its work
 * inside a using block and turns exceptions into a negative code while storing the exception text
 * in LastError. Sheet positions given by callers are 1-based and are turned into 0-based positions
 * for getSheetFromIndex. GetSheet2TabText leads into getSheet2TabText, which combines range
 * parsing, the shared-string table and the set of date styles to render a sheet as tab-separated
 * lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System.Globalization;
using System.Runtime.InteropServices;

namespace MainProxy
{
/// <remarks />
[ComVisible(true)]
[Guid("89439AD1-756F-4f9c-BFB4-18236F6325A4")]
[ClassInterface(ClassInterfaceType.None)]
public class MainXlsx
{
    /// <remarks />
    public string GetlastError()
    {
        // Holds the text of the most recent failure. Successful calls never reset it, so a caller
        // should call ClearError before a call whose error it wants to read.
        return this.LastError;
    }

    /// <remarks />
    public void ClearError()
    {
        this.LastError = null;
    }

    /// <remarks />
    string LastError { get; set; }

    /// <remarks />
    public bool Range2Numbers(string rangeRef, ref int startRow, ref int LastRow, ref int startColumn, ref int LastColumn)
    {
        try {
          // range2Numbers either returns true or throws; for example, a reference with no digits
          // makes Substring throw, and that is reported here as false.
          return range2Numbers(rangeRef, ref startRow, ref LastRow, ref startColumn, ref LastColumn);
        } catch (Exception e) {
          LastError = e.ToString();
          return false;
        }
    }

    /// <remarks />
    public int GetColumnIndex(string colname)
    {
      // Not wrapped in a try block: a null or empty name gives 0, and parsing stops at the first
      // character that is not a letter.
      return getColumnIndex(colname);
    }

    /// <remarks />
    public string GetColumnName(int columnNumber)
    {
      string columnName = string.Empty;
      try
      {
          // Bijective base 26, where A is 1 and Z is 26. For 28: modulo (27 % 26) is 1, which
          // gives B, and dividend becomes 27 / 26 = 1; then modulo 0 gives A, so the result is
          // "AB". Zero or a negative number returns an empty string.
          int dividend = columnNumber;
          while (dividend > 0)
          {
              int modulo = (dividend - 1) % 26;
              columnName = Convert.ToChar(65 + modulo).ToString() + columnName;
              dividend = (dividend - modulo) / 26;
          }
      }
      catch
      {
      }

      return columnName;
    }

    /// <remarks />
    public int GetSheets(string fileName, ref string[] sheetName)
    {
        try
        {
            using (SpreadsheetDocument document = SpreadsheetDocument.Open(fileName, false))
            {
              List<string> names = new List<string>();
              // Names come in workbook order, so array position i matches sheet index i+1 as used
              // by the other methods.
              foreach (var sheet in document.WorkbookPart.Workbook.Descendants<Sheet>()) {
                names.Add(sheet.Name);
              }
              sheetName = names.ToArray();
              return sheetName.Length;
            }
        }
        catch (System.IO.FileNotFoundException ex) {
          // FileNotFoundException derives from IOException, so this catch must come before the
          // IOException one, or -1 could never be returned. On any failure the caller gets an
          // empty array rather than a stale one.
          sheetName = new string[0];
          LastError = ex.ToString();
          return -1;
        }
        catch (System.IO.IOException ex) {
          sheetName = new string[0];
          LastError = ex.ToString();
          return -2;
        }
        catch (DocumentFormat.OpenXml.Packaging.OpenXmlPackageException ex) {
          sheetName = new string[0];
          LastError = ex.ToString();
          return -3;
        }
        catch (Exception ex)
        {
          sheetName = new string[0];
          LastError = ex.ToString();
          return -9;
        }
    }

    /// <remarks />
    public int GetSheetInfo(string fileName, int sheetIndex, ref string sheetName, ref string rangeRef)
    {
        // Callers count sheets from 1. A position that is out of range makes ElementAt throw,
        // which ends up as -9.
        sheetIndex-- ;
        try
        {
            using (SpreadsheetDocument document = SpreadsheetDocument.Open(fileName, false))
            {
                var sheet = getSheetFromIndex(document, sheetIndex);
                sheetName = sheet.Name;
                var workSheet = getWorkSheetFromId(document, sheet.Id);
                rangeRef = workSheet.SheetDimension?.Reference?.InnerText;
                // A dimension of exactly "A1" is handled like a missing one, so the range is
                // rebuilt from the sheet content.
                if (rangeRef == "A1") {
                  rangeRef = "";
                }
                if (string.IsNullOrWhiteSpace(rangeRef)) {
                  uint startRow = workSheet.Descendants<Row>().FirstOrDefault()?.RowIndex ?? 1;
                  // Column elements describe column definitions, not cells; if any exist, their
                  // first Min and last Max become the column bounds, and the cell scan below is
                  // skipped.
                  uint startColumn = workSheet.Descendants<Column>().FirstOrDefault()?.Min ?? 1;
                  uint endRow = workSheet.Descendants<Row>().LastOrDefault()?.RowIndex ?? 1;
                  uint endColumn = workSheet.Descendants<Column>().LastOrDefault()?.Max ?? 0;
                  // No Column elements: the bounds come from the smallest and largest column index
                  // among the cell references. A sheet with no cells gives 0 for both,
                  // GetColumnName(0) returns "", and the range becomes "1:1".
                  if (endColumn == 0) {
                      var sheetData = workSheet.GetFirstChild<SheetData>();
                      List<int> allColumns = sheetData?.Elements<Row>()
                          .SelectMany(r => r.Elements<Cell>())
                          .Where(c => !string.IsNullOrEmpty(c.CellReference))
                          .Select(c => GetColumnIndex(c.CellReference.Value))
                          .Distinct()
                          .OrderBy(c => c)
                          .ToList();
                      allColumns = allColumns ?? new List<int>();
                      startColumn = (uint)(allColumns.DefaultIfEmpty(0).Min());
                      endColumn = (uint)(allColumns.DefaultIfEmpty(0).Max());
                  }
                  // For example, a start of column 2 and row 3 and an end of column 4 and row 7
                  // give "B3:D7".
                  rangeRef = string.Format("{0}{1}:{2}{3}", GetColumnName((int)startColumn), startRow, GetColumnName((int)endColumn), endRow);
                }
                return 1;
            }
        }
        catch (System.IO.FileNotFoundException ex) {
          LastError = ex.ToString();
          return -1;
        }
        catch (System.IO.IOException ex) {
          LastError = ex.ToString();
          return -2;
        }
        catch (DocumentFormat.OpenXml.Packaging.OpenXmlPackageException ex) {
          LastError = ex.ToString();
          return -3;
        }
        catch (Exception ex)
        {
          LastError = ex.ToString();
          return -9;
        }
    }

    /// <remarks />
    public int GetSheetIndex(string fileName, string sheetName, ref int[] sheetIndex) {
        try
        {
            using (SpreadsheetDocument document = SpreadsheetDocument.Open(fileName, false))
            {
                WorkbookPart workbookPart = document.WorkbookPart;
                int n = 0;
                List<int> indexes = new List<int>();
                // Every sheet whose name equals sheetName exactly (ordinal, case-sensitive) adds
                // its 1-based position; the return value is 0 when none matches.
                foreach (var sheet in workbookPart.Workbook.Descendants<Sheet>()) {
                  n++;
                  if (sheetName == sheet.Name)
                    indexes.Add(n);
                }
                sheetIndex = indexes.ToArray();
                return sheetIndex.Length;
            }
        }
        catch (System.IO.FileNotFoundException ex) {
          LastError = ex.ToString();
          return -1;
        }
        catch (System.IO.IOException ex) {
          LastError = ex.ToString();
          return -2;
        }
        catch (DocumentFormat.OpenXml.Packaging.OpenXmlPackageException ex) {
          LastError = ex.ToString();
          return -3;
        }
        catch (Exception ex)
        {
          LastError = ex.ToString();
          return -9;
        }
    }

    /// <remarks />
    public int GetSheet2TabText(string filename, int sheetIndex, ref string data, string RangRef = "", bool rowindex = true)
    {
        sheetIndex-- ;
        try
        {
            using (SpreadsheetDocument document = SpreadsheetDocument.Open(filename, false))
            {
                var sheet = getSheetFromIndex(document, sheetIndex);
                data = getSheet2TabText(document, sheet, RangRef, rowindex);
                return 1;
            }
        }
        catch (System.IO.FileNotFoundException ex) {
          LastError = ex.ToString();
          return -1;
        }
        catch (System.IO.IOException ex) {
          LastError = ex.ToString();
          return -2;
        }
        catch (DocumentFormat.OpenXml.Packaging.OpenXmlPackageException ex) {
          LastError = ex.ToString();
          return -3;
        }
        catch (System.FormatException ex) {
          LastError = ex.ToString();
          return -4;
        }
        catch (Exception ex)
        {
          LastError = ex.ToString();
          return -9;
        }
    }

    /// <summary>
    /// Emits one line per row that has at least one cell inside the column bounds, with lines
    /// joined by CRLF. When rowindex is set, each line starts with the row number and a tab. Empty
    /// trailing columns are not padded.
    /// </summary>
    private static string getSheet2TabText(SpreadsheetDocument document, Sheet sheet, string rangeRef, bool rowindex)
    {
        var workSheet = getWorkSheetFromId(document, sheet.Id);
        var strings = document.WorkbookPart.GetPartsOfType<SharedStringTablePart>().FirstOrDefault()?.SharedStringTable.Elements<SharedStringItem>().ToArray();
        StringBuilder sb = new StringBuilder();
        List<uint> dateStyles = getDateStyles(document);
        // When no range is given, the sheet dimension is used; without one, every row and the columns that hold cells.
        if (rangeRef == "")
            rangeRef = workSheet.SheetDimension?.Reference;
        int firstRowNum = 0;
        int lastRowNum = 0;
        int firstColNum = 0;
        int lastColNum = 0;
        if (rangeRef != null)
            range2Numbers(rangeRef, ref firstRowNum, ref lastRowNum, ref firstColNum, ref lastColNum);
        else {
            // With no dimension at all, the column bounds span every referenced cell, firstRowNum
            // stays 0 and lastRowNum is int.MaxValue, so the row filter lets every row through.
            var columns = workSheet.Descendants<Cell>().Where(c => c.CellReference != null).Select(c => cellReference(c.CellReference).Item1).DefaultIfEmpty(0);
            firstColNum = columns.Min();
            lastColNum = columns.Max();
            lastRowNum = int.MaxValue;
        }
        foreach (Row row in workSheet.Descendants<Row>().Where(r =>
            (
              (r.RowIndex.Value >= firstRowNum) && (r.RowIndex.Value <= lastRowNum))
            )
          ) {
          bool isFirstCellInRow = true;
          // Tabs are written before a cell, one per column step from the previous position. For
          // bounds A..D with cells in A and C, this gives "a", then two tabs, then "c".
          int curColNum = firstColNum;
          int cellColNum = 0;
          foreach (Cell cell in row) {
            // a cell without a reference stands right of the one before it
            cellColNum = cell.CellReference == null ? cellColNum + 1 : cellReference(cell.CellReference).Item1;
            if (cellColNum < firstColNum) continue;
            // Leaving the row at the first cell past lastColNum relies on cells being stored in
            // column order.
            if (cellColNum > lastColNum) break;
            if (isFirstCellInRow) {
              if (sb.Length > 0) sb.Append("\r\n");
              if (rowindex) sb.Append(row.RowIndex.ToString() + "\t");
              isFirstCellInRow = false;
            }
            if (cellColNum > curColNum) {
              sb.Append('\t', cellColNum - curColNum);
              curColNum = cellColNum;
            }
            string cellValue = string.Empty;

            // A cell with no value that is not an inline string appends nothing, but its column
            // position still counts for the tabs that follow.
            if (cell.CellValue != null || cell.DataType == "inlineStr") {
              if (cell.DataType == "inlineStr") {
                cellValue = cell.InnerText;
              }
              else if (cell.DataType != null && cell.DataType.Value == CellValues.SharedString) {
                  // The cell value is an index into the shared-string table, which was loaded once
                  // per call.
                  cellValue = strings[int.Parse(cell.CellValue.Text)].InnerText;
              }
              else if (cell.StyleIndex != null && dateStyles.Contains(cell.StyleIndex)  && !string.IsNullOrEmpty(cell.CellValue.Text)) {
                  double d;
                  // Date cells hold OLE Automation serial numbers, so they are parsed with the
                  // invariant culture and rendered as sortable text. A serial outside the DateTime
                  // range throws ArgumentException, and the raw text is kept instead.
                  if (double.TryParse(cell.CellValue.Text, NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out d)) {
                    try {
                      cellValue = DateTime.FromOADate(d).ToString("yyyy-MM-dd HH:mm:ss.fff");
                    }
                    catch (ArgumentException) {
                      cellValue = cell.CellValue.Text;
                    }
                  }
                  else {
                    cellValue = cell.CellValue.Text;
                  }
              }
              else {
                cellValue = cell.CellValue.Text;
              }

              sb.Append(prepareString2TabText(cellValue));
            }
          }
        }
        return sb.ToString();
    }

    // helper for getDateStyles
    private static Dictionary<String, OpenXmlPart> buildUriPartDictionary(SpreadsheetDocument document) {
      // Walks the package part graph breadth-first from the document. Each part is keyed by its
      // URI, so a part reachable from several containers is added and enqueued only once, and the
      // walk ends.
      var uriPartDictionary = new Dictionary<String, OpenXmlPart>();
      var queue = new Queue<OpenXmlPartContainer>();
      queue.Enqueue(document);
      while (queue.Count > 0) {
        foreach (var idPartPair in queue.Dequeue().Parts.Where(part => !uriPartDictionary.Keys.Contains(part.OpenXmlPart.Uri.ToString()))) {
          uriPartDictionary.Add(idPartPair.OpenXmlPart.Uri.ToString(), idPartPair.OpenXmlPart);
          queue.Enqueue(idPartPair.OpenXmlPart);
        }
      }
      return uriPartDictionary;
    }

    // returns the uints of cell formats "styles" that belong to "datetime" categories
    private static List<UInt32> getDateStyles(SpreadsheetDocument document) {
      var uriPartDictionary = buildUriPartDictionary(document);
      var list = new List<UInt32>();
      // The position of each CellFormat in CellFormats is the StyleIndex that cells refer to,
      // which is why n counts every entry, including the ones that are not dates.
      var cellFormats = uriPartDictionary.Values.OfType<WorkbookStylesPart>().FirstOrDefault()?.Stylesheet.CellFormats;
      var numberingFormats = document.WorkbookPart.WorkbookStylesPart?.Stylesheet.NumberingFormats;
      if (cellFormats == null) // no styles part: no date styles
        return list;
      string formatCode;
      UInt32 n = 0;
      foreach (var cellFormatElement in cellFormats) {
        var cellFormat = (CellFormat)cellFormatElement;
        var numFmt = cellFormat.NumberFormatId.Value;
        if (14 <= numFmt && numFmt <= 22) { // builtin excel "datetime" groups
          list.Add(n);
        }
        else if (45 <= numFmt && numFmt <= 47) {
          list.Add(n);
        }
        else if (164 <= numFmt) { // custom excel formats
          // Custom ids are looked up in NumberingFormats; Single throws if the id has no entry or
          // more than one. Because the checks are plain substring matches, "mm" also marks formats
          // that only show minutes.
          formatCode = numberingFormats.Cast<NumberingFormat>().Single(f => f.NumberFormatId.Value == numFmt).FormatCode;
          if (formatCode.Contains("yy") || formatCode.Contains("dd") ||
              formatCode.Contains("mm") || formatCode.Contains("MM")) {
            list.Add(n);
          }
        }
        ++n;
      }
      return list;
    }

    // Quote value if contains tab, quote or LF. Note any double-quotes \"
    // are escaped with "".
    private static string prepareString2TabText(string value) {
      // Only a double quote, a tab or LF triggers quoting; a lone CR does not. For example, a"b
      // becomes "a""b".
      if (value.IndexOf("\"") >= 0 || value.IndexOf("\t") >= 0 || value.IndexOf("\n") >= 0)
        return "\"" + value.Replace("\"", "\"\"") + "\"";
      else
        return value;
    }

    private static long getRowCount(SpreadsheetDocument document, string sheetId) {
      // Counts Row elements as they are written in the part, not the highest row number.
      var workSheet = getWorkSheetFromId(document, sheetId);
      return workSheet.Descendants<Row>().Count();
    }

    private static Sheet getSheetFromName(SpreadsheetDocument document, String sheetName) {
      // Returns null when no sheet carries that name.
      return document.WorkbookPart.Workbook.Sheets.Elements<Sheet>().FirstOrDefault(s => s.Name.HasValue && s.Name.Value == sheetName);
    }

    private static Sheet getSheetFromIndex(SpreadsheetDocument document, int sheetIndex)
    {
      return document.WorkbookPart.Workbook.Sheets.Elements<Sheet>().ElementAt(sheetIndex);
    }

    private static Worksheet getWorkSheetFromId(SpreadsheetDocument document, string sheetId) {
      // sheetId is the Sheet's relationship id. If the part is not a worksheet, for example a
      // chartsheet, the cast throws.
      WorksheetPart worksheetPart = (WorksheetPart)document.WorkbookPart.GetPartById(sheetId);
      return worksheetPart.Worksheet;
    }

    /// <remarks />
    static private Tuple<int, int> cellReference(string cellRef) {
      // The column letters end at the first digit; "AB12" gives (28, 12). Without a digit,
      // IndexOfAny returns -1 and Substring throws.
      int colEnd = cellRef.IndexOfAny("0123456789".ToCharArray());
      var col = cellRef.Substring(0, colEnd);
      var row = int.Parse(cellRef.Substring(colEnd));
      return new Tuple<int, int>(getColumnIndex(col), row);
    }

    static private Tuple<string, string> range2Cells(string rangeRef) {
      // Excel style cell references "A1:J4". If the colon is absent, return same reference twice.
      if (rangeRef.Contains(":"))
        return new Tuple<string, string>(rangeRef.Substring(0, rangeRef.IndexOf(":")),
                                        rangeRef.Substring(rangeRef.IndexOf(":") + 1));
      return new Tuple<string, string>(rangeRef, rangeRef);
    }

    static private bool range2Numbers(string rangeRef,
      ref int startRow, ref int lastRow, ref int startColumn, ref int lastColumn) {
      var cells = range2Cells(rangeRef);
      var startCell = cellReference(cells.Item1);
      var lastCell = cellReference(cells.Item2);
      startColumn = startCell.Item1;
      startRow = startCell.Item2;
      lastColumn = lastCell.Item1;
      lastRow = lastCell.Item2;
      return true;
    }

    static private int getColumnIndex(string cellReference) {
      if (string.IsNullOrEmpty(cellReference))
        return 0;
      int columnIndex = 0;
      // Dollar signs from absolute references are dropped, and lowercase letters count the same as
      // uppercase. For example, "$ab$3" reads AB, which is 1*26 + 2 = 28.
      string columnName = cellReference.Replace("$", "").ToUpperInvariant();
      for (int i = 0; i < columnName.Length; i++) {
        char c = columnName[i];
        if (!char.IsLetter(c))
          break;
        columnIndex = (columnIndex * 26) + (c - 'A' + 1);
      }
      return columnIndex;
    }


} // class

} // namespace
