/*
 * Writes each non-null DataTable of a sequence into an xlsx package. With createXlsx the package
 * is new and each table gets its own worksheet and Sheet entry; otherwise the package is opened
 * and the table is written into a worksheet that XlsxHelpers picks. The two public ToXlsx
 * overloads differ only in target, a stream or a file path: each creates or opens the
 * SpreadsheetDocument, passes it to the private toXlsx, then saves every worksheet and closes the
 * package. Header and data positions come from XlsxHelpers, keyed by the table counter i and the
 * options.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace quaneLin.Core3.OpenXmlFormat
{
    /// <summary>
    /// OpenXmlFormat extensions that help export datatables to OpenXml Spreadsheet
    /// </summary>
    public class Export
    {
        #region ToXlsx(datatables)
        /// <summary>
        /// creates and writes the datatables to a new xlsx stream
        /// </summary>
        /// <param name="datatables">the datatables you want to export</param>
        /// <param name="stream">stream which the xlsx will be written to</param>
        public static void ToXlsx(IEnumerable datatables, Stream stream, bool createXlsx, XlsxExportOptions options)
        {
            SpreadsheetDocument spreadsheet;

            // A created package uses autoSave, while an opened one has AutoSave off. That is why
            // the loop below saves each worksheet explicitly before Close.
            if (createXlsx)
            {
                spreadsheet = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook, autoSave: true);
            }
            else
            {
                // Markup compatibility processing runs on all parts against the format version
                // chosen in options, converted to the SDK's FileFormatVersions.
                OpenSettings opensettings = new OpenSettings()
                {
                    AutoSave = false,
                    MarkupCompatibilityProcessSettings = new MarkupCompatibilityProcessSettings(MarkupCompatibilityProcessMode.ProcessAllParts, XlsxHelpers.ConvertToFileFormatVersions(options.FormatVersion))
                };

                spreadsheet = SpreadsheetDocument.Open(stream, isEditable: true, openSettings: opensettings);
            }

            // All edits happen here on the in-memory part tree; nothing is written until the saves
            // and Close below.
            toXlsx(datatables, spreadsheet, createXlsx, options);

            // Each Worksheet is saved back into its part so that the rows added by toXlsx reach
            // the package.
            foreach (WorksheetPart worksheetPart in spreadsheet.WorkbookPart.WorksheetParts)
            {
                worksheetPart.Worksheet.Save();
            }
            spreadsheet.Close();
        }

        /// <summary>
        /// creates and writes the datatables to a new xlsx file
        /// </summary>
        /// <param name="datatables">the datatables you want to export</param>
        /// <param name="filepath">the xlsx output filepath</param>
        public static void ToXlsx(IEnumerable datatables, string filepath, bool createXlsx, XlsxExportOptions options)
        {
            SpreadsheetDocument spreadsheet;

            if (createXlsx)
            {
                spreadsheet = SpreadsheetDocument.Create(filepath, SpreadsheetDocumentType.Workbook, autoSave: true);
            }
            else
            {
                OpenSettings opensettings = new OpenSettings()
                {
                    AutoSave = false,
                    MarkupCompatibilityProcessSettings = new MarkupCompatibilityProcessSettings(MarkupCompatibilityProcessMode.ProcessAllParts, XlsxHelpers.ConvertToFileFormatVersions(options.FormatVersion))
                };

                spreadsheet = SpreadsheetDocument.Open(filepath, isEditable: true, openSettings: opensettings);
            }

            toXlsx(datatables, spreadsheet, createXlsx, options);

            foreach (WorksheetPart worksheetPart in spreadsheet.WorkbookPart.WorksheetParts)
            {
                worksheetPart.Worksheet.Save();
            }

            spreadsheet.Close();
        }


        /// <summary>
        /// Shared body of both overloads: builds or reuses the workbook structure, then writes
        /// header and data rows for each table in sequence order.
        /// </summary>
        private static void toXlsx(IEnumerable datatables, SpreadsheetDocument spreadsheet, bool createXlsx, XlsxExportOptions options)
        {
            WorkbookPart workbookpart;
            Sheets sheets;

            // A new workbook needs its Sheets collection and a styles part before any worksheet is
            // linked. An opened one reuses its existing WorkbookPart and Sheets.
            if (createXlsx)
            {
                workbookpart = spreadsheet.AddWorkbookPart();
                workbookpart.Workbook = new Workbook();

                sheets = workbookpart.Workbook.AppendChild(new Sheets());

                WorkbookStylesPart workbookstylespart = workbookpart.AddNewPart<WorkbookStylesPart>();
                // The stylesheet from options is saved into the new styles part, so cell
                // StyleIndex values refer to it.
                options.Stylesheet.Stylesheet.Save(workbookstylespart);
            }
            else
            {
                workbookpart = spreadsheet.WorkbookPart;
                sheets = workbookpart.Workbook.Sheets;
            }

            // i advances only for non-null tables, so DataTableExportOptions[0] applies to the
            // first non-null table even if a null precedes it.
            int i = 0; // current dataTable export options index
            foreach (DataTable datatable in datatables)
            {
                // Null entries are skipped entirely, without a worksheet, a sheet entry or an
                // increment of i.
                if (datatable != null)
                {
                    WorksheetPart worksheetPart;
                    DocumentFormat.OpenXml.Spreadsheet.SheetData sheetData;

                    // In a new workbook every table gets a fresh worksheet part holding an empty
                    // SheetData.
                    if (createXlsx)
                    {
                        sheetData = new SheetData();
                        worksheetPart = workbookpart.AddNewPart<WorksheetPart>();
                        worksheetPart.Worksheet = new Worksheet(sheetData);
                    }
                    else
                    {
                        // In an existing workbook the worksheet is taken by position from
                        // WorksheetParts. ElementAt throws if the helper's index is past the last
                        // part.
                        int idx = XlsxHelpers.GetWorksheetindex(workbookpart, i, options);
                        worksheetPart = workbookpart.WorksheetParts.ElementAt(idx);
                        sheetData = worksheetPart.Worksheet.GetFirstChild<SheetData>();
                    }

                    int rowind = XlsxHelpers.GetStartrowIndex(workbookpart, i, options);
                    int colind = XlsxHelpers.GetStartcolIndex(workbookpart, i, options);

                    // && binds tighter than ||, so a table with its own options entry uses that
                    // entry's WriteHeaderRow, and any other table uses the shared flag. For
                    // example, with two entries, tables 0 and 1 use their entries and table 2 uses
                    // options.WriteHeaderRow.
                    if (options.DataTableExportOptions.Count > i && options.DataTableExportOptions[i].WriteHeaderRow ||options.DataTableExportOptions.Count <= i && options.WriteHeaderRow)
                    {
                        int headerrowind = XlsxHelpers.GetHeaderStartrowIndex(workbookpart, worksheetPart, i, options);
                        int headercolind = XlsxHelpers.GetHeaderStartcolIndex(workbookpart, worksheetPart, i, options);
                        XlsxHelpers.InsertHeaderRow(worksheetPart, headerrowind, headercolind, datatable.Columns, options.EnableCellDataTypes, options);
                    }

                    // The start row of the data is fetched or created before styles are copied, so
                    // the copied styles are those of the template row and not of written data.
                    Row currentRow = XlsxHelpers.GetOrCreateRow(sheetData, rowind);


                    // One slot per DataTable column. The slots stay null unless
                    // CopyStyleFromDataInsertRow is set.
                    UInt32Value[] copystyleindexes = new UInt32Value[datatable.Columns.Count];
                    if (options.CopyStyleFromDataInsertRow)
                    {
                        for (int j = 0; j < copystyleindexes.Length; j++)
                        {
                            // The j-th Cell element is taken by position in the row, not by column
                            // letter. When the row has fewer cells than j+1, the slot gets a null
                            // style.
                            Cell rowcell = currentRow.Elements<Cell>().ElementAtOrDefault(j);
                            copystyleindexes[j] =  rowcell != null ? rowcell.StyleIndex : null;
                        }
                    }

                    foreach (DataRow datarow in datatable.Rows)
                    {
                        // The first row of data is written into the row found above. Later rows
                        // reuse the next existing Row element when it has their index, or create one. An empty table
                        // writes nothing, but the start row may still have been created.
                        XlsxHelpers.InsertContentRow(currentRow, colind, datarow, options, copystyleindexes);

                        // rowind stays equal to the row number of currentRow. With data starting
                        // at row 5 and an existing row 6 after it, row 6 is reused; if the next
                        // existing row is 9, a new row 6 is inserted before it.
                        rowind += 1;
                        // The next Row element is reused when it is row rowind. Otherwise row rowind
                        // is created right after the current one, before any later template row.
                        Row nextRow = currentRow.NextSibling<Row>();
                        currentRow = nextRow != null && nextRow.RowIndex == rowind ? nextRow : currentRow.InsertAfterSelf(new Row { RowIndex = (UInt32)rowind });
                    }

                    if (createXlsx)
                    {
                        // Append a new worksheet and associate it with the workbook.
                        StringValue sheetname = (options.DataTableExportOptions.Count > i ? options.DataTableExportOptions[i].SheetNameFormatString : options.SheetNameFormatString)
                            .Replace("{tablename}", datatable.TableName)
                            .Replace("{sheetcount}", sheets.Count().ToString());
                        // The placeholders are replaced before this sheet is appended, so
                        // {sheetcount} is the number of sheets already present. For example, the
                        // second table "Orders" with the format "{tablename}_{sheetcount}" gets
                        // "Orders_1" before the helper makes the name valid.
                        sheetname = XlsxHelpers.GetValidSheetName(sheetname, sheets);

                        // Id is the relationship id that ties the Sheet entry to its worksheet
                        // part. SheetId counts up from 1 in append order within a newly created
                        // workbook.
                        Sheet sheet = new Sheet() { Id = spreadsheet.WorkbookPart.GetIdOfPart(worksheetPart), SheetId = (uint)sheets.Count() + 1, Name = sheetname };
                        sheets.Append(sheet);
                    }

                    // The counter moves on only after a table has been fully written, keeping the
                    // options index aligned with the next non-null table.
                    i++;
                }
            }
        }


        #endregion
    }
}
