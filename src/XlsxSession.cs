/*
 * Reads an .xlsx workbook read-only through the Open XML SDK and hands sheet lists, used ranges
 * and cell contents to COM callers as tab-separated text. A session holds at most one open
 * document: OpenFile must succeed before any sheet method, and CloseFile or Dispose releases it so
 * another file can be opened. Public methods catch every exception, keep its full text for
 * GetlastError and return a code: 1 or a count on success, -1 file not found, -2 I/O, -3 package
 * error, -4 format error, -9 anything else. Callers pass 1-based sheet positions, which are
 * decremented before reaching getSheetFromIndex. Text export goes from a range string through
 * range2Numbers into the numeric getSheet2TabText, which walks the rows, resolves shared strings,
 * turns date-styled numbers into timestamps and quotes fields.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace MainProxy
{
    /// <summary>
    /// No class interface is generated for COM, and the fixed GUID keeps the class identity stable
    /// across registrations.
    /// </summary>
    [ComVisible(true)]
    [Guid("89439AD1-756F-4f9c-BFB4-18236F6325A5")]
    [ClassInterface(ClassInterfaceType.None)]
    public class XlsxSession
    {

        /// <summary>
        /// The single workbook held by the session; null means no file is open, and the sheet
        /// methods then throw ArgumentException, which their catch blocks turn into -9.
        /// </summary>
        private SpreadsheetDocument openedDocument;

        /// <summary>
        /// Set only after SpreadsheetDocument.Open succeeds and cleared together with the document
        /// in CloseFile.
        /// </summary>
        private string openedFilePath;

        /// <summary>
        /// Returns the full Exception.ToString() text, stack trace included; successful calls do
        /// not reset it, so an old message stays until ClearError.
        /// </summary>
        public string GetlastError()
        {
            return LastError;
        }

        public void ClearError()
        {
            LastError = null;
        }


        /// <summary>
        /// Written only from the catch blocks of the public methods.
        /// </summary>
        private string LastError
        {
            get; set;
        }



        /// <summary>
        /// The private parser assigns the ref arguments only after both corners parse, so on
        /// failure they keep the caller's values and false is returned with the error stored.
        /// </summary>
        public bool Range2Numbers(string rangeRef,ref int startRow, ref int LastRow, ref int startColumn, ref int LastColumn)
        {
            try
            {

                return range2Numbers(rangeRef,  ref startRow,ref LastRow,ref startColumn,ref LastColumn);
            }
            catch(Exception e)
            {
                LastError = e.ToString();
                return false;
            }
        }
        /// <summary>
        /// Takes a whole cell reference as well as a bare column name, because letters are read
        /// only up to the first non-letter: "AB12" gives 28, and null or empty gives 0.
        /// </summary>
        public int GetColumnIndex(string colname)
        {
            return getColumnIndex(colname);
        }

        /// <summary>
        /// Turns a 1-based column number into letters in bijective base 26; zero or a negative
        /// number yields an empty string.
        /// </summary>
        public string GetColumnName(int columnNumber)
        {
            string columnName = string.Empty;
            try
            {


                int dividend = columnNumber;

                while (dividend > 0)
                {
                    // Subtracting 1 first makes 26 map to 'Z' with no carry: 26 gives modulo 25,
                    // "Z", then dividend (26-25)/26 = 0. For 28, modulo 1 gives "B", dividend 1,
                    // then modulo 0 gives "A", so the result is "AB".
                    int modulo = (dividend - 1) % 26;
                    columnName = Convert.ToChar(65 + modulo).ToString() + columnName;
                    dividend = (dividend - modulo) / 26;
                }
            }
            catch 
            { }

            return columnName;
        }

        /// <summary>
        /// Opens the file read-only and refuses to open a second one while a document is held; the
        /// caller must call CloseFile first.
        /// </summary>
        public int OpenFile(string fileName)
        {
            try
            {
                if (openedDocument != null)
                {
                    throw new System.ArgumentException("Már van megnyitott fájl, előbb be kell zárni azt!");
                }
                openedDocument = SpreadsheetDocument.Open(fileName, false);
                openedFilePath = fileName;
                return 1;
            }
            catch (System.IO.FileNotFoundException e)
            {
                // FileNotFoundException derives from IOException, so it has to be caught first;
                // otherwise a missing file would report -2 instead of -1.
                LastError = e.ToString();
                return -1;
            }
            catch (System.IO.IOException e)
            {
                LastError = e.ToString();
                return -2;
            }
            catch (DocumentFormat.OpenXml.Packaging.OpenXmlPackageException e)
            {
                LastError = e.ToString();
                return -3;
            }
            catch(Exception e)
            {
                LastError = e.ToString();
                return -9;
            }
        }

        /// <summary>
        /// Returns 0 when nothing is open and 1 after closing, so repeated calls are harmless.
        /// </summary>
        public int CloseFile()
        {
            if (openedDocument == null)
            {
                return 0;
            }
            openedDocument.Close();
            openedDocument = null;
            openedFilePath = null;
            return 1;
        }

        /// <summary>
        /// Only closes the document; a second call returns through CloseFile's 0 path.
        /// </summary>
        public void Dispose()
        {
            CloseFile();
        }

        /// <summary>
        /// Fills the array with sheet names in document order and returns their count; on failure
        /// the array is replaced by an empty one so the caller never reads stale names.
        /// </summary>
        public int GetSheets(ref string[] sheetName)
        {
            try
            {
                if (openedDocument == null)
                {
                    throw new System.ArgumentException("Nincs megnyitott fájl!");
                }
                var list= new List<string>();

                // Get all of the sheets in the document.
                foreach (var s in openedDocument.WorkbookPart.Workbook.Descendants<Sheet>())
                {
                    list.Add(s.Name);
                }

                sheetName = list.ToArray();

                return sheetName.Length;
            }
            catch (DocumentFormat.OpenXml.Packaging.OpenXmlPackageException e)
            {
                sheetName = new string[0];
                LastError = e.ToString();
                return -3;
            }
            catch (Exception e)
            {
                sheetName = new string[0];
                LastError = e.ToString();
                return -9;
            }
        }

        /// <summary>
        /// Returns the name and a used range for the 1-based sheetIndex; an index out of range
        /// makes ElementAt throw, which yields -9.
        /// </summary>
        public int GetSheetInfo( int sheetIndex, ref string sheetName, ref string rangeRef)
        {

            sheetIndex--;
            try
            {
                if (openedDocument == null)
                {
                    throw new System.ArgumentException("Nincs megnyitott fájl!");
                }
                //https://stackoverflow.com/questions/13185181/openpyxl-ws-dimensions-returning-a1-instead-of-actual-range

                var sheet = getSheetFromIndex(openedDocument, sheetIndex);

                sheetName = sheet.Name;
                var workSheet = getWorkSheetFromId(openedDocument, sheet.Id);
                rangeRef =workSheet?.SheetDimension?.Reference?.InnerText;
                // A dimension of "A1" is handled like a missing one, and the range is recomputed
                // below from the rows and columns.
                if(rangeRef=="A1")
                {
                    rangeRef = "";
                }
              
                if (string.IsNullOrWhiteSpace(rangeRef))
                {
                    // Row bounds come from the first and last Row elements in document order,
                    // defaulting to 1 with no rows; column bounds come from the <col> definitions,
                    // where a lastColumn of 0 means there are none.
                    int firstRow = (int)(workSheet.Descendants<Row>().FirstOrDefault()?.RowIndex.Value ?? 1);
                    int lastRow = (int)(workSheet.Descendants<Row>().LastOrDefault()?.RowIndex.Value ?? 1);
                    int firstColumn = (int)(workSheet.Descendants<Column>().FirstOrDefault()?.Min.Value ?? 1);
                    int lastColumn = (int)(workSheet.Descendants<Column>().LastOrDefault()?.Max.Value ?? 0);
                    // With no column definitions the columns are taken from the cell references
                    // present: cells only in B3 and D5, in rows 3 to 5, give the range "B3:D5".
                    if (lastColumn==0)
                    {
                        var sheetData = workSheet.GetFirstChild<SheetData>();
                        var usedColumns = sheetData?.Elements<Row>()
                            .SelectMany(r => r.Elements<Cell>()).Where(c => !string.IsNullOrEmpty(c.CellReference))
                            .Select(c => GetColumnIndex(c.CellReference))
                            .Distinct().OrderBy(c => c).ToList();
                        if(usedColumns==null)
                        {
                            usedColumns = new List<int>();
                        }
                        // DefaultIfEmpty(0) keeps Min and Max from throwing on a sheet with no
                        // cells; both become 0, GetColumnName(0) is "", and an empty sheet reports
                        // "1:1".
                        firstColumn = usedColumns.DefaultIfEmpty(0).Min();
                        lastColumn = usedColumns.DefaultIfEmpty(0).Max();
                    }
                    rangeRef= $"{GetColumnName(firstColumn)}{firstRow}:{GetColumnName(lastColumn)}{lastRow}";
                }

                return 1;
            }
            catch (DocumentFormat.OpenXml.Packaging.OpenXmlPackageException e)
            {
                LastError = e.ToString();
                return -3;
            }
            catch (Exception e)
            {
                LastError = e.ToString();
                return -9;
            }
        }

        /// <summary>
        /// Collects the 1-based position of every sheet whose name matches exactly (ordinal,
        /// case-sensitive) and returns how many there are, 0 when none match.
        /// </summary>
        public int GetSheetIndex(string sheetName, ref int[] sheetIndex)
        {
            try
            {
                if (openedDocument == null)
                {
                    throw new System.ArgumentException("Nincs megnyitott fájl!");
                }

                var wbPart = openedDocument.WorkbookPart;
                int i = 0;

                var list = new List<int>();

                // Get all of the sheets in the document.
                foreach (var s in wbPart.Workbook.Descendants<Sheet>())
                {
                    // The counter is raised before the comparison so that the stored positions are
                    // 1-based, like the sheetIndex arguments of the other methods.
                    i++;

                    if (sheetName == s.Name)
                    {
                        list.Add(i);
                    }
                    
                }

                sheetIndex = list.ToArray();

                return sheetIndex.Length;
            }
            catch (DocumentFormat.OpenXml.Packaging.OpenXmlPackageException e)
            {
                LastError = e.ToString();
                return -3;
            }
            catch (Exception e)
            {
                LastError = e.ToString();
                return -9;
            }
        }

        /// <summary>
        /// An empty RangRef uses the sheet's stored dimension; a row part that int.Parse rejects
        /// raises FormatException, reported as -4.
        /// </summary>
        public int GetSheet2TabTextByRange(int sheetIndex, ref string data, string RangRef = "", bool rowindex = true)
        {
            sheetIndex--;
            try
            {
                if (openedDocument == null)
                {
                    throw new System.ArgumentException("Nincs megnyitott fájl!");
                }

                var sheet = getSheetFromIndex(openedDocument, sheetIndex);
                data = getSheet2TabText(openedDocument, sheet, RangRef, rowindex);
                return 1;
            }
            catch (DocumentFormat.OpenXml.Packaging.OpenXmlPackageException e)
            {
                LastError = e.ToString();
                return -3;
            }
            catch (System.FormatException e)
            {
                LastError = e.ToString();
                return -4;
            }
            catch (Exception e)
            {
                LastError = e.ToString();
                return -9;
            }
        }
        /// <summary>
        /// Row and column bounds are inclusive and columns are 1-based; rowindex puts each row's
        /// number in front of its line.
        /// </summary>
        public int GetSheet2TabText(int sheetIndex, ref string data, int firstRowNum, int lastRowNum, int startColumn, int endColumn, bool rowindex=true)
        {
            sheetIndex--;
            try
            {
                if (openedDocument == null)
                {
                    throw new System.ArgumentException("Nincs megnyitott fájl!");
                }

                var sheet = getSheetFromIndex(openedDocument, sheetIndex);
                data = getSheet2TabText(openedDocument, sheet, firstRowNum, lastRowNum, startColumn, endColumn,rowindex);
                return 1;
            }
            catch (System.IO.FileNotFoundException e)
            {
                LastError = e.ToString();
                return -1;
            }
            catch (System.IO.IOException e)
            {
                LastError = e.ToString();
                return -2;
            }
            catch (DocumentFormat.OpenXml.Packaging.OpenXmlPackageException e)
            {
                LastError = e.ToString();
                return -3;
            }
            catch (System.FormatException e)
            {
                LastError = e.ToString();
                return -4;
            }
            catch (Exception e)
            {
                LastError = e.ToString();
                return -9;
            }
        }

        /// <summary>
        /// Turns a range string into numeric bounds. Unlike GetSheetInfo, a dimension of "A1" is
        /// used as it stands here. With no dimension, or a null range, every row is taken (0 to
        /// int.MaxValue) together with the columns that referenced cells span.
        /// </summary>
        private static string getSheet2TabText(SpreadsheetDocument document, Sheet sheet, string rangeRef, bool rowindex)
        {
            var workSheet = getWorkSheetFromId(document, sheet.Id);
            if (rangeRef == "")
            {
                rangeRef = workSheet.SheetDimension?.Reference;
            }

            int firstRowNum = 0;
            int lastRowNum = 0;

            int startColumn = 0;
            int endColumn = 0;

            if (rangeRef != null)
            {
                range2Numbers(rangeRef, ref  firstRowNum, ref  lastRowNum, ref startColumn, ref endColumn);
            }
            else
            {   // no dimension: every row, and the columns that hold cells
                // DefaultIfEmpty(0) gives bounds 0..0 on a sheet without referenced cells instead
                // of letting Min throw.
                var columns = workSheet.Descendants<Cell>().Where(c => c.CellReference != null).Select(c => cellReference(c.CellReference).Item1).DefaultIfEmpty(0);
                startColumn = columns.Min();
                endColumn = columns.Max();
                lastRowNum = int.MaxValue;
            }

            return getSheet2TabText(document, sheet,  firstRowNum,  lastRowNum, startColumn, endColumn,rowindex);
        }


        /// <summary>
        /// Writes one line per row in range, separated by CRLF with no trailing break, and one
        /// tab-separated field per column. A row gets a line only once a cell inside the column
        /// bounds turns up, so rows with no such cell are left out entirely.
        /// </summary>
        private static string getSheet2TabText(SpreadsheetDocument document, Sheet sheet, int firstRowNum, int lastRowNum, int startColumn, int endColumn,bool rowindex)
        {
            // Retrieve a reference to the worksheet.
            var workSheet = getWorkSheetFromId(document, sheet.Id);
            SharedStringItem[] sharedStringTable;
            // Shared strings are copied into an array once for indexed lookup; without a
            // shared-string part the array is null, and a shared-string cell then throws and the
            // caller reports -9.
            var sharedStringPart = document.WorkbookPart.GetPartsOfType<SharedStringTablePart>().FirstOrDefault();
            if (sharedStringPart != null)
                sharedStringTable = sharedStringPart.SharedStringTable.Elements<SharedStringItem>().ToArray();
            else
                sharedStringTable = null;

            var builder = new StringBuilder();
            // Holds the cellXfs positions whose number format shows a date or time; they are
            // compared with each cell's StyleIndex below.
            var styles = getDateStyles(document);
            foreach (var rRow in
                from r in workSheet.Descendants<Row>()
                where r.RowIndex >= firstRowNum && r.RowIndex <= lastRowNum
                select r)
            {
                bool isFirstCellInRow = true;

                // col is the column the output has reached; it starts at startColumn, so a first
                // cell exactly at startColumn gets no leading tab.
                int col = startColumn;
                int colindex = 0;

                foreach (Cell c in rRow)
                {
                    // a cell without a reference stands right of the one before it
                    colindex = c.CellReference == null ? colindex + 1 : cellReference(c.CellReference).Item1;
                    if (colindex >= startColumn)
                    {

                        if (colindex > endColumn)
                        {
                            break;
                        }

                        if (isFirstCellInRow)
                        {
                            if (builder.Length > 0)
                            {
                                builder.Append("\r\n");
                            }
                            if (rowindex)
                            {
                                builder.Append(rRow.RowIndex.ToString() + "\t");
                            }
                            isFirstCellInRow = false;
                        }

                        if (colindex > col)
                        {
                            builder.Append('\t', colindex - col);
                            col = colindex;
                        }

                        string value = string.Empty;

                        // The non-short-circuit | evaluates both tests; inline strings have no
                        // CellValue, so only the second test lets them in.
                        if (c.CellValue != null | c.DataType == "inlineStr")
                        {
                            if (c.DataType == "inlineStr")
                            {
                                // InnerText joins every text node of the inline string, rich-text
                                // runs included.
                                value = c.InnerText;
                            }

                            else if (c.DataType != null && c.DataType.Value == CellValues.SharedString)
                            {
                                // The cell value is an index into the shared strings; non-numeric
                                // text gives FormatException (-4) and an index out of range gives
                                // -9.
                                value = sharedStringTable[int.Parse(c.CellValue.Text)].InnerText;
                            }

                            else if (c.StyleIndex != null && styles.Contains(c.StyleIndex) &&
                                     !string.IsNullOrEmpty(c.CellValue.Text))
                            {
                                // A date-styled number is parsed with the invariant culture and
                                // written as "yyyy-MM-dd HH:mm:ss.fff"; a value outside the OLE
                                // Automation date range makes FromOADate throw ArgumentException,
                                // and the raw text is kept.
                                double val;
                                if (double.TryParse(c.CellValue.Text, NumberStyles.Any,
                                    CultureInfo.InvariantCulture.NumberFormat, out val))
                                {
                                    try
                                    {
                                        value = DateTime.FromOADate(val)
                                            .ToString("yyyy-MM-dd HH:mm:ss.fff");
                                    }
                                    catch (ArgumentException)
                                    {
                                        value = c.CellValue.Text;
                                    }
                                }
                                else
                                {
                                    value = c.CellValue.Text;
                                }
                            }
                            else
                            {
                                // Numbers without a date style, booleans, errors and formula
                                // results are written as the raw stored text, for example "1" for
                                // TRUE.
                                value = c.CellValue.Text;
                            }
                        }

                        // Every cell inside the column bounds appends a field, empty when it has
                        // no value, so column alignment is preserved.
                        builder.Append(prepareString2TabText(value));
                    }
                }

            }

            return builder.ToString();
        }

        /// <summary>
        /// Walks the package relationships breadth-first from the document and maps each part URI
        /// to its part; the key check stops parts reached through several relationships from being
        /// added or queued twice.
        /// </summary>
        private static Dictionary<string, OpenXmlPart> buildUriPartDictionary(SpreadsheetDocument document)
        {
            var uriPartDictionary = new Dictionary<string, OpenXmlPart>();
            var queue = new Queue<OpenXmlPartContainer>();
            queue.Enqueue(document);

            while (queue.Count > 0)
            {
                foreach (var part in queue.Dequeue().Parts.Where(part => !uriPartDictionary.Keys.Contains(part.OpenXmlPart.Uri.ToString())))
                {
                    uriPartDictionary.Add(part.OpenXmlPart.Uri.ToString(), part.OpenXmlPart);
                    queue.Enqueue(part.OpenXmlPart);
                }
            }

            return uriPartDictionary;
        }

        /// <summary>
        /// Returns the 0-based positions in cellXfs whose number format displays a date or time,
        /// because a cell's StyleIndex points at such a position. Built-in ids 14 to 22 and 45 to
        /// 47 are date and time formats; custom ids from 164 are judged by whether their format
        /// code contains yy, dd, mm or MM.
        /// </summary>
        private static List<uint> getDateStyles(SpreadsheetDocument document)
        {
           var uriPartDictionary = buildUriPartDictionary(document);
            var list = new List<uint>();
            // The cell formats are found by searching all parts, while custom number formats are
            // read straight from the workbook's styles part.
            var cellFormats = uriPartDictionary.Values.OfType<WorkbookStylesPart>().FirstOrDefault()?.Stylesheet.CellFormats;
            var numberingFormats = document.WorkbookPart.WorkbookStylesPart?.Stylesheet.NumberingFormats;
            if (cellFormats == null) // no styles part: no date styles
            {
                return list;
            }
            uint i = 0;
            foreach (CellFormat cellFormat in cellFormats)
            {
                var numberFormatId = cellFormat.NumberFormatId.Value;
                if ((numberFormatId >= 14 && numberFormatId <= 22) ||
                    (numberFormatId >= 45 && numberFormatId <= 47))
                {
                    list.Add(i);
                }
                else if (numberFormatId >= 164)
                {
                    // Single throws when no custom format, or more than one, has this id, and Cast
                    // fails when the stylesheet has no NumberingFormats; the caller then reports
                    // -9.
                    var formatString = numberingFormats
                        .Cast<NumberingFormat>()
                        .Single(f => f.NumberFormatId.Value == numberFormatId).FormatCode.Value;
                    if (formatString.Contains("yy") || formatString.Contains("dd") || formatString.Contains("mm") ||
                        formatString.Contains("MM"))
                    {
                        list.Add(i);
                    }
                }
                // Raised for every CellFormat, dated or not, so that i stays equal to the position
                // that a StyleIndex refers to.
                i++;
            }
            return list;
        }


        /// <summary>
        /// Wraps a field in quotes when it holds a quote, tab or line feed and doubles inner
        /// quotes, so a"b becomes "a""b"; a lone carriage return is not quoted.
        /// </summary>
        private static string prepareString2TabText(string value)
        {
            if (value.IndexOf("\"") >= 0 | value.IndexOf("\t") >= 0 | value.IndexOf("\n") >= 0)
            {
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            }

            return value;
        }

        /// <summary>
        /// Counts Row elements, which can be fewer than the last row number when rows are skipped.
        /// </summary>
        private static long getRowCount(SpreadsheetDocument document, string sheetId)
        {
            return getWorkSheetFromId(document, sheetId).Descendants<Row>().Count();
        }

        /// <summary>
        /// First sheet whose name matches exactly, or null when none does.
        /// </summary>
        private static Sheet getSheetFromName(SpreadsheetDocument document, string sheetName)
        {
            return document.WorkbookPart.Workbook.Sheets.Elements<Sheet>().FirstOrDefault(s => s.Name.HasValue && s.Name.Value == sheetName);
        }

        /// <summary>
        /// The index is 0-based here; ElementAt throws ArgumentOutOfRangeException beyond the last
        /// sheet.
        /// </summary>
        private static Sheet getSheetFromIndex(SpreadsheetDocument document, int sheetIndex)
        {
            return document.WorkbookPart.Workbook.Sheets.Elements<Sheet>().ElementAt(sheetIndex);
        }

        /// <summary>
        /// sheetId is the relationship id held in Sheet.Id, which names the worksheet part.
        /// </summary>
        private static Worksheet getWorkSheetFromId(SpreadsheetDocument document, string sheetId)
        {
            return ((WorksheetPart)document.WorkbookPart.GetPartById(sheetId)).Worksheet;
        }

        /// <summary>
        /// Splits a reference at its first digit: "AB12" gives (28, 12), and "$A$1" works because
        /// getColumnIndex strips the dollar signs. A reference without digits gives IndexOfAny -1,
        /// and Substring then throws.
        /// </summary>
        private static Tuple<int, int> cellReference(string cellRef)
        {
            var i = cellRef.IndexOfAny("0123456789".ToCharArray());
            var colName = cellRef.Substring(0, i);
            var rowIx = int.Parse(cellRef.Substring(i));
            return new Tuple<int, int>(getColumnIndex(colName), rowIx);
        }

        /// <summary>
        /// "B2:D9" becomes ("B2", "D9"); a single cell "C4" becomes ("C4", "C4"), so it is treated
        /// as a one-cell range.
        /// </summary>
        private static Tuple<string, string> range2Cells(string rangeRef)
        {
            if (rangeRef.Contains(":"))
            {
                return new Tuple<string, string>(rangeRef.Substring(0, rangeRef.IndexOf(":")), rangeRef.Substring(rangeRef.IndexOf(":") + 1));
            }
            else
            {
                return new Tuple<string, string>(rangeRef, rangeRef);
            }
        }

        /// <summary>
        /// Always returns true; bad input surfaces as an exception from cellReference, before any
        /// ref argument is assigned.
        /// </summary>
        private static bool range2Numbers(string rangeRef, ref int startRow, ref int LastRow, ref int startColumn, ref int LastColumn)
        {
            var range = range2Cells(rangeRef);

            var starts = cellReference(range.Item1);
            var ends = cellReference(range.Item2);


            startColumn = starts.Item1;
            startRow = starts.Item2;
            LastColumn = ends.Item1;
            LastRow = ends.Item2;
            return true;
        }

        /// <summary>
        /// Removes dollar signs, upper-cases, and reads letters as base-26 digits with A=1 until
        /// the first non-letter: "ab" gives 1*26+2 = 28.
        /// </summary>
        private static int getColumnIndex(string cellReference)
        {
            if (string.IsNullOrEmpty(cellReference))
            {
                return 0;
            }

            string colName = cellReference.Replace("$", "").ToUpperInvariant();

            int sum = 0;
            foreach (char c in colName)
            {
                if (!char.IsLetter(c))
                {
                    break;
                }
                sum *= 26;
                sum += (c - 'A' + 1);
            }

            return sum;
        }
    }
}
