using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Office.CustomUI;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System.IO;

namespace quaneLin.Core3.OpenXmlFormat
{
    /// <summary>
    /// Editor to open an xlsx file and write datatables to the file
    /// </summary>
    public class XlsxEditor
    {
        /// <summary>
        /// Create an Editor using the specified filepath
        /// </summary>
        /// <param name="filepath"></param>
        public XlsxEditor(string filepath)
        {
            // The file is not touched until Open is called.
            xlsxfile = new FileInfo(filepath);
        }

        FileInfo xlsxfile;

        SpreadsheetDocument spreadsheet;

        /// <summary>
        /// Open / create the Spreadsheet,
        /// needed before saving and closing
        /// </summary>
        /// <param name="createfile">create file or open existing resource</param>
        public void Open(bool createfile, XlsxFormatVersions formatversion)
        {
            // Open must be called before UpdateCellInWorksheet or SaveAndClose. Otherwise
            // spreadsheet is null and they throw.
            if (createfile)
            {
                // A created package gets a workbook with one empty worksheet, so SaveAndClose
                // finds a WorkbookPart.
                spreadsheet = SpreadsheetDocument.Create(xlsxfile.FullName, SpreadsheetDocumentType.Workbook, false);
                WorkbookPart workbookpart = spreadsheet.AddWorkbookPart();
                WorksheetPart worksheetpart = workbookpart.AddNewPart<WorksheetPart>();
                worksheetpart.Worksheet = new Worksheet(new SheetData());
                workbookpart.Workbook = new Workbook(new Sheets(new Sheet() { Id = workbookpart.GetIdOfPart(worksheetpart), SheetId = 1, Name = "worksheet" }));
                workbookpart.Workbook.Save();
            }
            else
            {
                // Auto-save is on here, unlike in Export, so changed parts are written on Close.
                OpenSettings opensettings = new OpenSettings()
                {
                    AutoSave = true,
                    MarkupCompatibilityProcessSettings = new MarkupCompatibilityProcessSettings(MarkupCompatibilityProcessMode.ProcessAllParts, XlsxHelpers.ConvertToFileFormatVersions(formatversion))
                };

                spreadsheet = SpreadsheetDocument.Open(xlsxfile.FullName, isEditable: true, openSettings: opensettings);
            }
        }

        /// <summary>
        /// Save and close the Spreadsheet.
        /// </summary>
        public void SaveAndClose()
        {
            // The worksheets are saved explicitly before Close, so edits to cells reach the
            // package.
            foreach (WorksheetPart worksheetPart in spreadsheet.WorkbookPart.WorksheetParts)
            {
                worksheetPart.Worksheet.Save();
            }

            spreadsheet.Close();
        }

        public void UpdateCellInWorksheet(string oldvalue, object newvalue)
        {
            // Only the cell returned by FindCellByValue is changed. If no cell matches, nothing
            // happens.
            Cell cell = XlsxHelpers.FindCellByValue(spreadsheet.WorkbookPart, oldvalue);

            if (cell != null)
            {
                // Both style arguments are null, so no style is applied from here.
                XlsxHelpers.ObjectToCell(newvalue, cell, null, null);
            }
        }
    }
}
