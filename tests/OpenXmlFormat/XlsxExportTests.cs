/*
 * Writes DataTables to .xlsx files or streams with Export.ToXlsx, then reopens the result with the
 * Open XML SDK to check sheet names, cell types, styles and where the values landed. Several tests
 * first create a workbook (third argument true) and then write into that same file again (false)
 * at a row and column index or at a marker cell. Each test instance gets its own temp folder,
 * created in the constructor and removed in Dispose. Table and CellAt are the shared helpers: one
 * builds a one-row table, the other finds a cell by sheet name and reference.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using quaneLin.Core3.OpenXmlFormat;
using Xunit;

namespace quaneLin.Tests.OpenXmlFormat
{
    public class XlsxExportTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so the Guid gives every test its own folder
        /// and files never collide between tests.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "xlsxtests_" + Guid.NewGuid().ToString("N"));

        public XlsxExportTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            // A file still held open would make the delete throw IOException; it is swallowed so
            // cleanup cannot fail a test that already passed.
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        /// <summary>
        /// Each column is named c0, c1, … and typed from the runtime type of its value in the first
        /// row; this is why header cells read "c0" in the asserts.
        /// </summary>
        static DataTable Table(string name, params object[] firstRow)
        {
            var table = new DataTable(name);
            for (int i = 0; i < firstRow.Length; i++)
                table.Columns.Add("c" + i, firstRow[i].GetType());
            table.Rows.Add(firstRow);
            return table;
        }

        /// <summary>
        /// First throws if no sheet has the name; the cell lookup returns null when the reference
        /// has no cell, which the StyleIndex and template checks depend on.
        /// </summary>
        static Cell CellAt(SpreadsheetDocument doc, string sheetName, string reference)
        {
            Sheet sheet = doc.WorkbookPart.Workbook.Descendants<Sheet>().First(s => s.Name == sheetName);
            var part = (WorksheetPart)doc.WorkbookPart.GetPartById(sheet.Id);
            return part.Worksheet.Descendants<Cell>().FirstOrDefault(c => c.CellReference == reference);
        }

        [Fact]
        public void DefaultExportWritesTypedCellsAndIsValid()
        {
            string file = Path.Combine(folder, "export.xlsx");
            var date = new DateTime(2020, 1, 2);
            // The null entry in the middle is in the array on purpose: it checks that a null table
            // is skipped without leaving a gap in the sheet numbering.
            Export.ToXlsx(new[] { Table("Items", 7, 2.5d, "text", date, "http://example.org/", true), null, Table("Items", 1L) }, file, true, XlsxExportOptions.Default);

            Assert.True(Validator.IsValidXlsx(file, XlsxFormatVersions.Office2010));
            // the validator has let the file go
            new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
            using (var doc = SpreadsheetDocument.Open(file, false))
            {
                // the second table gets a new name, null tables are skipped
                Assert.Equal(new[] { "Items", "Items1" }, doc.WorkbookPart.Workbook.Descendants<Sheet>().Select(s => s.Name.Value).ToArray());
                // With the default options, row 1 holds the header, so the column name c0 sits in
                // A1 and the first data row starts at row 2.
                Assert.Equal("c0", CellAt(doc, "Items", "A1").CellValue.Text);
                Assert.Equal(CellValues.Number, CellAt(doc, "Items", "B2").DataType.Value);
                Assert.Equal("2.5", CellAt(doc, "Items", "B2").CellValue.Text);
                Assert.Equal(CellValues.String, CellAt(doc, "Items", "C2").DataType.Value);
                // The long in the second table is written as a Number, like the double in B2.
                Assert.Equal(CellValues.Number, CellAt(doc, "Items1", "A2").DataType.Value);

                // dates are OA numbers with a date format, links a HYPERLINK formula with the link style
                Cell dateCell = CellAt(doc, "Items", "D2");
                // The date has no time part, so its OA value is a whole number and its string does
                // not depend on the culture's decimal separator.
                Assert.Equal(date.ToOADate().ToString(), dateCell.CellValue.Text);
                // StyleIndex points into CellFormats; that format's NumberFormatId is then looked
                // up among the custom NumberingFormats, so First would throw if the date used a
                // built-in format id.
                var format = (CellFormat)doc.WorkbookPart.WorkbookStylesPart.Stylesheet.CellFormats.ElementAt((int)dateCell.StyleIndex.Value);
                Assert.Contains("yyyy", doc.WorkbookPart.WorkbookStylesPart.Stylesheet.NumberingFormats.Elements<NumberingFormat>().First(n => n.NumberFormatId.Value == format.NumberFormatId.Value).FormatCode.Value);
                Cell linkCell = CellAt(doc, "Items", "E2");
                Assert.StartsWith("HYPERLINK(", linkCell.CellFormula.Text);
                Assert.Equal(new XlsxStylesheetDefault().HyperlinkStyleindex, linkCell.StyleIndex.Value);
            }
        }

        [Fact]
        public void SheetNamesStayUniqueAfterDefaultingAndCleaning()
        {
            string file = Path.Combine(folder, "names.xlsx");
            string longName = new string('n', 35);
            // Expected: the two empty names default to "worksheet" and get suffix 1 on the clash;
            // "a/b" is cleaned to "a_b" and clashes with the table before it; the 35-character
            // name is cut to 30, and its twin becomes 29 characters plus "5", keeping 30; "data"
            // clashes with "Data" regardless of case. In each case the suffix equals the table's
            // position in the array.
            Export.ToXlsx(new[] { Table("", 1), Table("", 2), Table("a_b", 3), Table("a/b", 4), Table(longName, 5), Table(longName, 6), Table("Data", 7), Table("data", 8) }, file, true, XlsxExportOptions.Default);

            Assert.True(Validator.IsValidXlsx(file, XlsxFormatVersions.Office2010));
            using (var doc = SpreadsheetDocument.Open(file, false))
                Assert.Equal(new[] { "worksheet", "worksheet1", "a_b", "a_b3", new string('n', 30), new string('n', 29) + "5", "Data", "data7" }, doc.WorkbookPart.Workbook.Descendants<Sheet>().Select(s => s.Name.Value).ToArray());
        }

        [Fact]
        public void StylesheetNumberFormatsApplyByTypeCode()
        {
            var stream = new MemoryStream();
            var options = XlsxExportOptions.Default;
            // Only Decimal is mapped to a number format, so the int column in B2 is expected to
            // get no style at all.
            options.Stylesheet = new XlsxStylesheetDefault(new System.Collections.Generic.Dictionary<TypeCode, string> { { TypeCode.Decimal, "#,##0.00000000" } });
            Export.ToXlsx(new[] { Table("T", 1.5m, 3) }, stream, true, options);

            // Writing left the position at the end of the stream; it is reset so the SDK reads the
            // package from its start.
            stream.Position = 0;
            using (var doc = SpreadsheetDocument.Open(stream, false))
            {
                Assert.Equal(options.Stylesheet.StyleIndexes[TypeCode.Decimal], CellAt(doc, "T", "A2").StyleIndex.Value);
                Assert.Null(CellAt(doc, "T", "B2").StyleIndex);
            }
        }

        [Fact]
        public void FillsExistingWorkbookAtIndexOrMarkerCell()
        {
            string file = Path.Combine(folder, "template.xlsx");
            var template = Table("Report", "title", "{data}");
            // Without a header row, "title" and the "{data}" marker still land in row 2 (A2 and
            // B2), which the later asserts depend on.
            Export.ToXlsx(new[] { template }, file, true, new XlsxExportOptions { WriteHeaderRow = false });

            // by index: header to row 4, data below it
            Export.ToXlsx(new[] { Table("x", "a", 10) }, file, false, new XlsxExportOptions { HeaderRowNumber = 4, DataInsertRowNumber = 5, DataInsertColumnNumber = 3, HeaderColumnNumber = 3 });
            // by marker cell: the data starts on the marker, no header
            var options = new XlsxExportOptions { DataInsertMode = XlsxInsertPositionMode.CellString, DataInsertCellString = "{data}", WriteHeaderRow = false };
            Export.ToXlsx(new[] { Table("y", 42, "b") }, file, false, options);

            using (var doc = SpreadsheetDocument.Open(file, false))
            {
                // Header and data are placed by number: row 4 column 3 is C4 for the header, and
                // row 5 from column 3 gives C5 and D5; the sheet keeps its name Report even though
                // the tables are named x and y.
                Assert.Equal("c0", CellAt(doc, "Report", "C4").CellValue.Text);
                Assert.Equal("a", CellAt(doc, "Report", "C5").CellValue.Text);
                Assert.Equal("10", CellAt(doc, "Report", "D5").CellValue.Text);
                Assert.Equal("title", CellAt(doc, "Report", "A2").CellValue.Text);
                Assert.Equal("42", CellAt(doc, "Report", "B2").CellValue.Text);
                Assert.Equal("b", CellAt(doc, "Report", "C2").CellValue.Text);
            }

            options.DataInsertCellString = "{missing}";
            // A marker that is not found throws a plain Exception whose message carries the
            // missing marker text.
            var ex = Assert.Throws<Exception>(() => Export.ToXlsx(new[] { Table("z", 1) }, file, false, options));
            Assert.Contains("{missing}", ex.Message);
        }

        [Fact]
        public void FillsSparseRowsInColumnOrder()
        {
            // row 1: A1 and E1, row 2: the marker in A2 and a note in E2
            string file = Path.Combine(folder, "sparse.xlsx");
            Export.ToXlsx(new[] { Table("Sheet", "{data}") }, file, true, XlsxExportOptions.Default);
            // Column 5 puts "note" in E2 and its header in E1, leaving a gap at B to D that the
            // next write has to fill.
            Export.ToXlsx(new[] { Table("x", "note") }, file, false, new XlsxExportOptions { DataInsertColumnNumber = 5, HeaderColumnNumber = 5 });

            // The marker sits in A2, so 1, 2 and 3 go to A2, B2 and C2, and the new cells must be
            // placed before the existing E2.
            Export.ToXlsx(new[] { Table("y", 1, 2, 3) }, file, false, new XlsxExportOptions { DataInsertMode = XlsxInsertPositionMode.CellString, DataInsertCellString = "{data}" });

            using (var doc = SpreadsheetDocument.Open(file, false))
            {
                Assert.Equal(new[] { "1", "2", "3", "note" }, new[] { "A2", "B2", "C2", "E2" }.Select(r => CellAt(doc, "Sheet", r).CellValue.Text).ToArray());
                foreach (Row row in doc.WorkbookPart.WorksheetParts.First().Worksheet.Descendants<Row>())
                {
                    var refs = row.Elements<Cell>().Select(c => c.CellReference.Value).ToArray();
                    // Sorting by length and then by text puts references of one row in column
                    // order (B2 before AA2), so each row's cells must already be in that order:
                    // A2, B2, C2, E2.
                    Assert.Equal(refs.OrderBy(r => r.Length).ThenBy(r => r), refs);
                }
            }
        }

        [Fact]
        public void FillsBetweenTemplateRowsInRowOrder()
        {
            // the marker in row 2, a total in row 6
            string file = Path.Combine(folder, "rows.xlsx");
            Export.ToXlsx(new[] { Table("Sheet", "{data}") }, file, true, new XlsxExportOptions { WriteHeaderRow = false });
            // "total" goes to row 6 and its header to row 1, leaving rows 3 to 5 empty between the
            // marker and the total.
            Export.ToXlsx(new[] { Table("x", "total") }, file, false, new XlsxExportOptions { DataInsertRowNumber = 6, WriteHeaderRow = false });

            var data = Table("y", 1);
            data.Rows.Add(2);
            data.Rows.Add(3);
            Export.ToXlsx(new[] { data }, file, false, new XlsxExportOptions { DataInsertMode = XlsxInsertPositionMode.CellString, DataInsertCellString = "{data}" });

            using (var doc = SpreadsheetDocument.Open(file, false))
            {
                // The three data rows start at the marker in A2 and fill A2 to A4, stopping before
                // the total in row 6; A1 still reads the header c0.
                Assert.Equal(new[] { "c0", "1", "2", "3", "total" }, new[] { "A1", "A2", "A3", "A4", "A6" }.Select(r => CellAt(doc, "Sheet", r).CellValue.Text).ToArray());
                var rows = doc.WorkbookPart.WorksheetParts.First().Worksheet.Descendants<Row>().Select(r => r.RowIndex.Value).ToArray();
                // Rows 3 and 4 are new and must be inserted before row 6 in the sheet data, so
                // RowIndex has to stay ascending.
                Assert.Equal(rows.OrderBy(r => r), rows);
            }
        }

        [Fact]
        public void EditorReplacesPlaceholderAndCreatesWorkbook()
        {
            string file = Path.Combine(folder, "letter.xlsx");
            Export.ToXlsx(new[] { Table("Letter", "{name}", "{sum}", "{link}") }, file, true, new XlsxExportOptions { WriteHeaderRow = false });

            var editor = new XlsxEditor(file);
            editor.Open(false, XlsxFormatVersions.Office2010);
            editor.UpdateCellInWorksheet("{name}", "Ann");
            // A double replacement is stored as a Number cell, while the string in A2 keeps its
            // text.
            editor.UpdateCellInWorksheet("{sum}", 12.5);
            editor.UpdateCellInWorksheet("{link}", "http://example.org/");
            // A placeholder that is not in the sheet is ignored without an exception.
            editor.UpdateCellInWorksheet("{nothing}", "x");
            editor.SaveAndClose();

            using (var doc = SpreadsheetDocument.Open(file, false))
            {
                Assert.Equal("Ann", CellAt(doc, "Letter", "A2").CellValue.Text);
                Assert.Equal(CellValues.Number, CellAt(doc, "Letter", "B2").DataType.Value);
                // A link replacement leaves exactly one CellValue holding the plain text.
                Assert.Equal("http://example.org/", Assert.Single(CellAt(doc, "Letter", "C2").Elements<CellValue>()).Text);
            }
            Assert.True(Validator.IsValidXlsx(file, XlsxFormatVersions.Office2010));

            string created = Path.Combine(folder, "new.xlsx");
            var newEditor = new XlsxEditor(created);
            // Open with true builds a new empty workbook at the path; it has to pass the validator
            // even with no content added.
            newEditor.Open(true, XlsxFormatVersions.Office2010);
            newEditor.SaveAndClose();
            Assert.True(Validator.IsValidXlsx(created, XlsxFormatVersions.Office2010));
        }
    }
}
