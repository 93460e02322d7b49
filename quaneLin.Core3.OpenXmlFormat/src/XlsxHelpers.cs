/*
 * Writes DataTable rows into Open XML spreadsheet parts and reads cell values back out. Placement
 * is worked out first: the worksheet, row and column lookups take fixed numbers from
 * XlsxExportOptions or locate a marker cell by its displayed value. Rows and cells are then reused
 * or inserted in index order, and ObjectToCell sets each cell's type, value and style from the
 * .NET type of the value it gets. Column letters and column numbers convert both ways through
 * GetColumnName and GetColIndex. GetCellValue resolves shared strings and booleans when reading.
 * The only shared state is the two static fields used for sheet-name cleaning.
 */
using System;
using System.Linq;
using System.Data;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Spreadsheet;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;

namespace quaneLin.Core3.OpenXmlFormat
{
    /// <summary>
    /// Stateless static helpers; every method works only on the parts, rows and options passed in.
    /// </summary>
    internal class XlsxHelpers
    {
        /// <summary>
        /// Each of these strings is replaced in turn by invalidSheetNameCharReplace inside
        /// GetValidSheetName.
        /// </summary>
        static private string[] invalidSheetNameChars = new string[] { ":", @"\", "/", "?", "*", "[", "]" };
        static private string invalidSheetNameCharReplace = "_";

        /// <summary>
        /// Maps the export option to the SDK's format enum; any value without its own case,
        /// including future ones, falls to the default branch and yields None.
        /// </summary>
        public static DocumentFormat.OpenXml.FileFormatVersions ConvertToFileFormatVersions(XlsxFormatVersions formatversion)
        {
            switch (formatversion)
            {
                default:
                    return DocumentFormat.OpenXml.FileFormatVersions.None;
                case XlsxFormatVersions.Office2007:
                    return DocumentFormat.OpenXml.FileFormatVersions.Office2007;
                case XlsxFormatVersions.Office2010:
                    return DocumentFormat.OpenXml.FileFormatVersions.Office2010;
            }
        }

        /// <summary>
        /// Builds a sheet name from the input. An empty or missing name becomes "worksheet". Input
        /// longer than 30 characters is cut to its first 30 characters. The characters : \ / ? * [ ]
        /// are each replaced by "_". A name that is already used gets the current sheet count appended.
        /// </summary>
        public static DocumentFormat.OpenXml.StringValue GetValidSheetName(DocumentFormat.OpenXml.StringValue sheetname, DocumentFormat.OpenXml.Spreadsheet.Sheets allsheets = null)
        {
            DocumentFormat.OpenXml.StringValue newSheetname = sheetname;
            if (!newSheetname.HasValue || string.IsNullOrEmpty(newSheetname.Value))
                newSheetname = "worksheet";

            if (newSheetname.Value.Length > 30)
                newSheetname = newSheetname.Value.Substring(0, 30);

            // After the defaulting step above the value is always set, so the replacement loop
            // runs for every input.
            if(newSheetname.HasValue)
                foreach (string invalidchar in invalidSheetNameChars)
                    newSheetname = newSheetname.Value.Replace(invalidchar, invalidSheetNameCharReplace);

            // The duplicate step works on the defaulted and cleaned name, and ignores case, as sheet names do.
            if (allsheets != null)
                foreach (Sheet sheet in allsheets)
                    if (string.Equals(sheet.Name, newSheetname, StringComparison.OrdinalIgnoreCase))
                    {
                        // The suffix is the number of sheets present, so "Data" among 3 sheets
                        // becomes "Data3". The name is cut so that it keeps the suffix within 30 characters.
                        string suffix = allsheets.Count().ToString();
                        newSheetname = newSheetname.Value.Substring(0, Math.Min(newSheetname.Value.Length, 30 - suffix.Length)) + suffix;
                        break;
                    }

            return newSheetname;
        }

        /// <summary>
        /// Unlike GetOrCreateRow, this neither looks for an existing row with the same index nor
        /// keeps rows sorted; the new row simply goes to the end of the sheet data.
        /// </summary>
        public static Row CreateRow(SheetData sheetData, int rowIndex)
        {
            var row = new Row { RowIndex = (UInt32)rowIndex };
            sheetData.Append(row);
            return row;
        }

        public static Row GetOrCreateRow(SheetData sheetData, int rowIndex)
        {
            // Reuses a row with this index when one exists. A new row goes before the first later
            // row of the sheet data.
            var row = sheetData.Elements<Row>().Where(r => r.RowIndex == rowIndex).FirstOrDefault();
            if (row == null)
            {
                row = new Row { RowIndex = (UInt32)rowIndex };
                // When no later row exists the reference element is null, and InsertBefore then
                // puts the row at the end.
                sheetData.InsertBefore(row, sheetData.Elements<Row>().FirstOrDefault(r => r.RowIndex > rowIndex));
            }

            return row;
        }

        /// <summary>
        /// colindexStart is one-based, so the first cell is at zero-based index colindexStart - 1;
        /// a start of 3 gives column "C". styleIndexes is read at the same position as each column,
        /// so it needs at least as many entries as the table has columns.
        /// </summary>
        public static void InsertContentRow(Row row, int colindexStart, DataRow datarow, XlsxExportOptions options, DocumentFormat.OpenXml.UInt32Value[] styleIndexes)
        {
            Cell cell = GetOrCreateCell(GetColumnName(colindexStart - 1), row);
            for (int i = 0; i < datarow.Table.Columns.Count; i++)
            {
                object content = datarow[i];
                // With cell data types off, every value reaches ObjectToCell as a string, so it is
                // written as text or, when it looks like a link, as a hyperlink formula.
                if (options.EnableCellDataTypes == false)
                    content = content == null ? "" : content.ToString();
                cell = ObjectToCell(content, cell, options.Stylesheet, styleIndexes[i]);
                // The next cell is the one at zero-based index colindexStart + i, which is the column
                // right after the one just written: reused when the row has it, created otherwise.
                // With a start of 3 and i = 0, the next cell is "D".
                cell = GetOrCreateCell(GetColumnName(colindexStart + i), row);
            }
        }

        /// <summary>
        /// Reuses the row at rowIndex if it exists and writes one header cell per column, starting
        /// at the one-based column colindexStart. Header text is the column caption, or the column
        /// name when the caption is empty.
        /// </summary>
        public static void InsertHeaderRow(WorksheetPart worksheetpart, int rowIndex, int colindexStart, DataColumnCollection cols, bool enableDataTypes, XlsxExportOptions options)
        {
            SheetData sheetData = worksheetpart.Worksheet.GetFirstChild<SheetData>();
            var row = GetOrCreateRow(sheetData, rowIndex);

            for (int i = 0; i < cols.Count; i++)
            {
                string cellname = GetColumnName(colindexStart - 1+ i);
                string content = string.IsNullOrEmpty(cols[i].Caption) ? cols[i].ColumnName : cols[i].Caption;
                Cell cell = InsertCellInWorksheet(cellname, row);
                if (enableDataTypes)
                    cell = ObjectToCell(content, cell, options.Stylesheet);
                else
                    cell = ObjectToCell(content.ToString(), cell, options.Stylesheet);
            }
        }

        /// <summary>
        /// The first pattern needs 1 to 10 non-space characters followed by "://" at the very
        /// start. The second needs a single upper-case letter, a colon and a backslash, so
        /// "C:\Temp" matches while "c:\temp" does not.
        /// </summary>
        private static bool isHyperLink(string str)
        {
            return Regex.IsMatch(str, @"^\S{1,10}:\/\/") || Regex.IsMatch(str, @"^[A-Z]{1}:\\");
        }

        /// <summary>
        /// obj and cell must both be non-null: obj.GetType() and the property setters on cell are
        /// called unconditionally. The .NET type decides the branch, and then the style is applied
        /// after whichever branch ran.
        /// </summary>
        public static Cell ObjectToCell(object obj, Cell cell = null, IXlsxStylesheet stylesheet = null, DocumentFormat.OpenXml.UInt32Value styleIndex = null)
        {
            Type type = obj.GetType();

            // In the TypeCode enum the range SByte to Decimal covers the integer, Single, Double
            // and Decimal codes and leaves out Boolean, Char and DateTime. A comma is swapped for
            // a dot so that a culture printing 1.5 as "1,5" still stores "1.5".
            if (Type.GetTypeCode(type) >= TypeCode.SByte && Type.GetTypeCode(type) <= TypeCode.Decimal)
            {
                cell.DataType = CellValues.Number;
                cell.CellValue = new CellValue(obj.ToString().Replace(',', '.'));
            }
            else if (type == typeof(DateTime))
            {
                // The date is stored as its OLE Automation serial number, with the time of day as
                // the fraction; noon adds 0.5. The cell holds only that number, so it shows as a
                // date only through a style with a date format.
                DateTime date = DateTime.Parse(obj.ToString());
                cell.DataType = CellValues.Number;
                cell.CellValue = new CellValue(date.ToOADate().ToString().Replace(',', '.'));
            }
            else if (type == typeof(bool))
            {
                cell.DataType = CellValues.Boolean;
                // Spreadsheet booleans are stored as "1" and "0".
                cell.CellValue = new CellValue((bool)obj ? "1" : "0");
            }
            else if (type == typeof(string) && isHyperLink(obj.ToString()))
            {
                // The string is used as both the shown text and the link target.
                CreateCellHyperLink(cell, obj.ToString(), obj.ToString());
                // A HyperlinkStyleindex of 0 leaves the cell style untouched here.
                if (stylesheet != null && stylesheet.HyperlinkStyleindex != 0)
                    cell.StyleIndex = stylesheet.HyperlinkStyleindex;
            }
            else
            {
                cell.DataType = CellValues.String;
                cell.CellValue = new CellValue(obj.ToString());
            }

            // This step runs after every branch above. An explicit styleIndex, or failing that a
            // per-type style, replaces any hyperlink style set earlier. The per-type lookup uses
            // the same TypeCode as the branch choice, so a string cell takes the String entry.
            if (styleIndex != null)
            {
                cell.StyleIndex = styleIndex;
            }
            else
            {
                if(stylesheet != null && stylesheet.StyleIndexes.ContainsKey(Type.GetTypeCode(type)))
                    cell.StyleIndex = stylesheet.StyleIndexes[Type.GetTypeCode(type)];
            }

            return cell;
        }

        /// <summary>
        /// Writes a HYPERLINK formula and also stores the text as the cell value, which serves as
        /// the displayed result until the formula is recalculated. Space is set to Preserve so that
        /// spaces inside the formula text are kept.
        /// </summary>
        public static void CreateCellHyperLink(Cell cell, string text, string link)
        {
            cell.DataType = CellValues.String;
            CellValue cellvalue = new CellValue();
            CellFormula cellformula = new CellFormula() { Space = SpaceProcessingModeValues.Preserve };
            // Both arguments go inside double-quoted formula literals; the text a"b becomes "a""b"
            // after escaping.
            cellformula.Text = "HYPERLINK(\"" + EscapeFormulaString(link) + "\", \"" + EscapeFormulaString(text) + "\")";
            cellvalue.Text = text;
            cell.CellFormula = cellformula;
            cell.CellValue = cellvalue;
        }

        private static string EscapeFormulaString(string value)
        {
            // A null value passes through and adds nothing to the concatenated formula.
            return value == null ? value : value.Replace("\"", "\"\"");
        }

        /// <summary>
        /// Returns a position in WorkbookPart.WorksheetParts. IndexNo mode uses the table's own
        /// options when the list has an entry for tableIndex, and the global options otherwise.
        /// CellString mode throws when the marker cell is missing.
        /// </summary>
        public static int GetWorksheetindex(WorkbookPart workbookpart, int tableIndex, XlsxExportOptions options)
        {
            int worksheetindex = -1;
            if (options.DataInsertMode == XlsxInsertPositionMode.IndexNo)
            {
                worksheetindex = options.DataTableExportOptions.Count > tableIndex ? options.DataTableExportOptions[tableIndex].WorksheetNumber : options.WorksheetNumber;
                // The configured number is counted back from the part count: with 3 worksheet
                // parts and a WorksheetNumber of 1, the index is 2.
                worksheetindex = workbookpart.WorksheetParts.Count() - worksheetindex;
            }
            else if (options.DataInsertMode == XlsxInsertPositionMode.CellString)
            {
                Cell focusCell = FindCellByValue(workbookpart, options.DataInsertCellString);

                if (focusCell == null)
                    throw new Exception("Cell with value " + options.DataInsertCellString + " could not be found");

                // The marker cell's own worksheet part is then looked up by position in the
                // WorksheetParts sequence; if no part matches, the result stays -1.
                WorksheetPart worksheetPart = focusCell.Ancestors<Worksheet>().FirstOrDefault().WorksheetPart;
                for (int i = 0; i < workbookpart.WorksheetParts.Count(); i++)
                {
                    if (workbookpart.WorksheetParts.ElementAt(i) == worksheetPart)
                    {
                        worksheetindex = i;
                        break;
                    }
                }
            }
            else
            {
                throw new Exception("DataInsertMode " + options.DataInsertMode.ToString() + " not supported");
            }
            return worksheetindex;
        }

        /// <summary>
        /// IndexNo returns the configured row number unchanged. CellString returns the marker
        /// cell's row, so a marker found at "B7" gives 7. The marker is searched across all sheets
        /// of the workbook.
        /// </summary>
        public static int GetStartrowIndex(WorkbookPart workbookpart, int tableIndex, XlsxExportOptions options)
        {
            int startrowindex = -1;
            if (options.DataInsertMode == XlsxInsertPositionMode.IndexNo)
            {
                startrowindex = options.DataTableExportOptions.Count > tableIndex ? options.DataTableExportOptions[tableIndex].DataInsertRowNumber : options.DataInsertRowNumber;
            }
            else if (options.DataInsertMode == XlsxInsertPositionMode.CellString)
            {
                Cell focusCell = FindCellByValue(workbookpart, options.DataInsertCellString);

                if (focusCell == null)
                    throw new Exception("Cell with value " + options.DataInsertCellString + " could not be found");

                return GetRowIndex(focusCell.CellReference);
            }
            else
            {
                throw new Exception("DataInsertMode " + options.DataInsertMode.ToString() + " not supported");
            }
            return startrowindex;
        }

        /// <summary>
        /// Works like GetStartrowIndex but returns a one-based column: a marker at "AB3" gives 28.
        /// </summary>
        public static int GetStartcolIndex(WorkbookPart workbookpart, int tableIndex, XlsxExportOptions options)
        {
            int startcolindex = -1;
            if (options.DataInsertMode == XlsxInsertPositionMode.IndexNo)
            {
                startcolindex = options.DataTableExportOptions.Count > tableIndex ? options.DataTableExportOptions[tableIndex].DataInsertColumnNumber : options.DataInsertColumnNumber;
            }
            else if (options.DataInsertMode == XlsxInsertPositionMode.CellString)
            {
                Cell focusCell = FindCellByValue(workbookpart, options.DataInsertCellString);

                if (focusCell == null)
                    throw new Exception("Cell with value " + options.DataInsertCellString + " could not be found");

                return GetColIndex(focusCell.CellReference);
            }
            else
            {
                throw new Exception("DataInsertMode " + options.DataInsertMode.ToString() + " not supported");
            }
            return startcolindex;
        }

        /// <summary>
        /// Unlike the data lookups, the header marker is searched only within the given worksheet
        /// part.
        /// </summary>
        public static int GetHeaderStartrowIndex(WorkbookPart workbookpart, WorksheetPart worksheetpart, int tableIndex, XlsxExportOptions options)
        {
            int startrowindex = -1;
            if (options.HeaderInsertMode == XlsxInsertPositionMode.IndexNo)
            {
                startrowindex = options.DataTableExportOptions.Count > tableIndex ? options.DataTableExportOptions[tableIndex].HeaderRowNumber : options.HeaderRowNumber;
            }
            else if (options.HeaderInsertMode == XlsxInsertPositionMode.CellString)
            {
                Cell focusCell = FindCellByValue(workbookpart, worksheetpart, options.HeaderInsertCellString);

                if (focusCell == null)
                    throw new Exception("Cell with value " + options.HeaderInsertCellString + " could not be found");

                return GetRowIndex(focusCell.CellReference);
            }
            else
            {
                throw new Exception("DataInsertMode " + options.HeaderInsertMode.ToString() + " not supported");
            }
            return startrowindex;
        }

        /// <summary>
        /// Gives the one-based column of the header marker, or the configured header column in
        /// IndexNo mode.
        /// </summary>
        public static int GetHeaderStartcolIndex(WorkbookPart workbookpart, WorksheetPart worksheetpart, int tableIndex, XlsxExportOptions options)
        {
            int startcolindex = -1;
            if (options.HeaderInsertMode == XlsxInsertPositionMode.IndexNo)
            {
                startcolindex = options.DataTableExportOptions.Count > tableIndex ? options.DataTableExportOptions[tableIndex].HeaderColumnNumber : options.HeaderColumnNumber;
            }
            else if (options.HeaderInsertMode == XlsxInsertPositionMode.CellString)
            {
                Cell focusCell = FindCellByValue(workbookpart, worksheetpart, options.HeaderInsertCellString);

                if (focusCell == null)
                    throw new Exception("Cell with value " + options.HeaderInsertCellString + " could not be found");

                return GetColIndex(focusCell.CellReference);
            }
            else
            {
                throw new Exception("DataInsertMode " + options.HeaderInsertMode.ToString() + " not supported");
            }
            return startcolindex;
        }

        /// <summary>
        /// Reads the letters as a base-26 number with A = 1, so the result is one-based: "C5" gives
        /// 3, "Z1" gives 26, and "AA1" gives 1 * 26 + 1 = 27.
        /// </summary>
        public static int GetColIndex(string cellName)
        {
            int colindex = 0;
            string colname = GetColumnName(cellName);
            for (int i = 0; i < colname.Length; i++)
            {
                Char nextchar = colname[i];
                colindex = colindex * 26 + (nextchar - 'A' + 1);
            }
            return colindex;
        }

        /// <summary>
        /// Compares the resolved value of each cell, after shared-string and boolean lookup, and
        /// returns the first match in document order, or null.
        /// </summary>
        public static Cell FindCellByValue(WorkbookPart wbPart, WorksheetPart wsPart, string searchstring)
        {
            var theCell = wsPart.Worksheet.Descendants<Cell>().Where(c => GetCellValue(wbPart, c) == searchstring).FirstOrDefault();
            if (theCell != null)
                return theCell;
            else
                return null;
        }

        /// <summary>
        /// Walks the sheets in the order the workbook lists them and stops at the first sheet
        /// holding a match.
        /// </summary>
        public static Cell FindCellByValue(WorkbookPart wbPart, string searchstring)
        {
            foreach (Sheet sheet in wbPart.Workbook.Descendants<Sheet>())
            {
                var theSheet = (WorksheetPart)wbPart.GetPartById(sheet.Id);
                var theCell = theSheet.Worksheet.Descendants<Cell>().Where(c => GetCellValue(wbPart, c) == searchstring).FirstOrDefault();
                if (theCell != null)
                {
                    return theCell;
                }
            }
            return null;
        }

        /// <summary>
        /// Takes a zero-based index, unlike GetColIndex, so GetColumnName(GetColIndex("C1") - 1)
        /// gives "C". For 26: dividend 27 gives "A" with 1 carried over, which gives another "A",
        /// so the result is "AA". Any negative input yields an empty string.
        /// </summary>
        public static string GetColumnName(int colindex)
        {
            int dividend = colindex + 1;
            string columnName = String.Empty;
            while (dividend > 0)
            {
                int modulo = (dividend - 1) % 26;
                columnName = Convert.ToChar(65 + modulo).ToString() + columnName;
                dividend = (dividend - modulo) / 26;
            }
            return columnName;
        }

        /// <summary>
        /// Returns the first run of letters, so "AB12" gives "AB"; with no letters the result is
        /// empty.
        /// </summary>
        public static string GetColumnName(string cellName)
        {
            Regex regex = new Regex("[A-Za-z]+");
            return regex.Match(cellName).Value;
        }

        /// <summary>
        /// Parses the first run of digits, so "AB12" gives 12; when there are no digits, int.Parse
        /// gets an empty string and throws a FormatException.
        /// </summary>
        public static int GetRowIndex(string cellName)
        {
            Regex regex = new Regex(@"\d+");
            Match match = regex.Match(cellName);

            return int.Parse(match.Value);
        }

        /// <summary>
        /// A null cell yields null. Cell types other than shared string and boolean keep the raw
        /// inner text.
        /// </summary>
        public static string GetCellValue(WorkbookPart wbPart, Cell theCell)
        {
            string value = null;
            if (theCell != null)
            {
                value = theCell.InnerText;

                // If the cell represents a numeric value, you're done. 
                // For dates, this code returns the serialized value that 
                // represents the date. The code handles strings and booleans
                // individually. For shared strings, the code looks up the corresponding
                // value in the shared string table. For booleans, the code converts 
                // the value into the words TRUE or FALSE.
                if (theCell.DataType != null)
                {
                    switch (theCell.DataType.Value)
                    {
                        case CellValues.SharedString:

                            // For shared strings, look up the value in the shared strings table.
                            var stringTable = 
                                wbPart.GetPartsOfType<SharedStringTablePart>().FirstOrDefault();

                            // If the shared string table is missing, something 
                            // is wrong. Just return the index that is in
                            // the cell. Otherwise, look up the correct text in 
                            // the table.
                            if (stringTable != null)
                            {
                                // The cell text is the zero-based position of the item in the
                                // table, so "4" selects the fifth item; a position beyond the
                                // table makes ElementAt throw.
                                value = 
                                    stringTable.SharedStringTable
                                    .ElementAt(int.Parse(value)).InnerText;
                            }
                            break;

                        case CellValues.Boolean:
                            // Any stored value other than "0" reads as TRUE.
                            if (value == "0")
                                value = "FALSE";
                            else
                                value = "TRUE";
                            break;
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// The address is matched exactly against CellReference; when no cell matches, the null
        /// cell makes the result null.
        /// </summary>
        public static string GetCellValue(WorkbookPart wbPart, WorksheetPart wsPart, string addressName){
            Cell theCell = wsPart.Worksheet.Descendants<Cell>().
              Where(c => c.CellReference == addressName).FirstOrDefault();

            return GetCellValue(wbPart, theCell);
        }

        /// <summary>
        /// Opens the file read-only and disposes it once the value has been read. The sheet name
        /// must match exactly, or an ArgumentException is thrown; a missing cell yields null.
        /// </summary>
        public static string GetCellValue(string fileName, string sheetName, string addressName)
        {
            using (SpreadsheetDocument document = SpreadsheetDocument.Open(fileName, false))
            {
                WorkbookPart wbPart = document.WorkbookPart;

                // Find the sheet with the supplied name, and then use that 
                // Sheet object to retrieve a reference to the first worksheet.
                Sheet theSheet = wbPart.Workbook.Descendants<Sheet>().
                  Where(s => s.Name == sheetName).FirstOrDefault();

                // Throw an exception if there is no sheet.
                if (theSheet == null)
                {
                    throw new System.ArgumentException("sheetName");
                }

                // Retrieve a reference to the worksheet part.
                WorksheetPart wsPart =
                    (WorksheetPart)(wbPart.GetPartById(theSheet.Id));

                // Use its Worksheet property to get a reference to the cell 
                // whose address matches the address you've supplied.
                Cell theCell = wsPart.Worksheet.Descendants<Cell>().
                  Where(c => c.CellReference == addressName).FirstOrDefault();

                return GetCellValue(wbPart, theCell);
            }
        }

        // Given a column name and a row, inserts a cell into the row. 
        // If the cell already exists, returns it. 
        public static Cell InsertCellInWorksheet(string columnName, Row row)
        {
            // Only forwards to GetOrCreateCell.
            return GetOrCreateCell(columnName, row);
        }

        public static Cell GetOrCreateCell(string columnName, Row row)
        {
            // The reference combines the column letters with the row's index, so "C" in row 5
            // gives "C5".
            string cellReference = columnName + row.RowIndex;

            // If the cell already exists, return it
            var existingCell = row.Elements<Cell>().Where(c => c.CellReference.Value == cellReference).FirstOrDefault();
            if (existingCell != null)
                return existingCell;
            else
            {
                var cell = new Cell { CellReference = cellReference };
                // New cells go before the first cell of a later column, so the row keeps its column order.
                row.InsertBefore(cell, row.Elements<Cell>().FirstOrDefault(c => GetColIndex(c.CellReference) > GetColIndex(cellReference)));
                return cell;
            }
        }

        /// <summary>
        /// Appends without checking for an existing cell with the same reference and without
        /// keeping column order, unlike GetOrCreateCell.
        /// </summary>
        public static Cell CreateCell(string columnName, Row row)
        {
            string cellReference = columnName + row.RowIndex;
            var cell = new Cell { CellReference = cellReference };
            row.Append(cell);
            return cell;
        }
    }
}
