using DocumentFormat.OpenXml;
using System;
using System.Collections.Generic;

namespace quaneLin.Core3.OpenXmlFormat
{
    /// <summary>
    /// Global export settings. Per-table entries in DataTableExportOptions override the matching
    /// fields by table index.
    /// </summary>
    public class XlsxExportOptions
    {
        public static XlsxExportOptions Default
        {
            get
            {
                // Returns a new instance on each call, so changing it does not affect other
                // callers.
                return new XlsxExportOptions();
            }
        }

        /// <summary>
        /// The office version of the excel file
        /// </summary>
        public XlsxFormatVersions FormatVersion = XlsxFormatVersions.Office2010;

        /// <summary>
        /// Written into the styles part only when a new workbook is created. Existing templates
        /// keep their own styles.
        /// </summary>
        public IXlsxStylesheet Stylesheet = new XlsxStylesheetDefault();

        /// <summary>
        /// The index matches the order of the non-null tables passed to export.
        /// </summary>
        public List<XlsxDataTableExportOptions> DataTableExportOptions = new List<XlsxDataTableExportOptions>();

        #region writing position options
        /// <summary>
        /// at wich row number the the datatables is inserted
        /// </summary>
        public int DataInsertRowNumber = 2;

        /// <summary>
        /// at wich column number the datatable is inserted
        /// </summary>
        public int DataInsertColumnNumber = 1;

        /// <summary>
        /// Fixed uses the number fields above. Calculate uses DataInsertCellString.
        /// </summary>
        public XlsxInsertPositionMode DataInsertMode = XlsxInsertPositionMode.Fixed;

        /// <summary>
        /// which cell to use as a reference for datatable inserts when XlsxInsertPositionMode=Calculate is used
        /// </summary>
        public string DataInsertCellString = string.Empty;

        /// <summary>
        /// When true, the styles of the existing cells in the insert row are reused for every data
        /// row.
        /// </summary>
        public bool CopyStyleFromDataInsertRow = false;

        /// <summary>
        /// at wich row number the datatable header is inserted
        /// </summary>
        public int HeaderRowNumber = 1;

        /// <summary>
        /// at wich column number the datatable header is inserted
        /// </summary>
        public int HeaderColumnNumber = 1;

        /// <summary>
        /// Fixed uses the header number fields. Calculate uses HeaderInsertCellString.
        /// </summary>
        public XlsxInsertPositionMode HeaderInsertMode = XlsxInsertPositionMode.Fixed;

        /// <summary>
        /// which cell to use as a reference for datatable header inserts when XlsxInsertPositionMode=Calculate is used
        /// </summary>
        public string HeaderInsertCellString = string.Empty;


        /// <summary>
        /// specifiy a specific sheet index, if not set all datatables will be written to distinct sheets
        /// </summary>
        public int WorksheetNumber = 1;

        /// <summary>
        /// the {tablename} in the format string will be replace with the datatable name to get the sheetname
        /// </summary>
        public string SheetNameFormatString = "{tablename}";
        #endregion

        /// <summary>
        /// defines if the column names are written in the first row of the datatable
        /// </summary>
        public bool WriteHeaderRow = true;

        /// <summary>
        /// specifies wnich ddata types like DateTime and double are respected (they are not written as string)
        /// </summary>
        public bool EnableCellDataTypes = true;
    }

    /// <summary>
    /// datatable specific export options (overwrite the parent ExportOptions)
    /// </summary>
    public class XlsxDataTableExportOptions
    {
        #region writing position options
        /// <summary>
        /// at wich row number the the datatables is inserted
        /// </summary>
        public int DataInsertRowNumber = 2;

        /// <summary>
        /// at wich column number the datatable is inserted
        /// </summary>
        public int DataInsertColumnNumber = 1;

        /// <summary>
        /// at wich row number the datatable header is inserted
        /// </summary>
        public int HeaderRowNumber = 1;

        /// <summary>
        /// at wich column number the datatable header is inserted
        /// </summary>
        public int HeaderColumnNumber = 1;

        /// <summary>
        /// specifiy a specific sheet index, if not set all datatables will be written to distinct sheets
        /// </summary>
        public int WorksheetNumber = 1;

        /// <summary>
        /// the {tablename} in the format string will be replace with the datatable name to get the sheetname
        /// </summary>
        public string SheetNameFormatString = "{tablename}_{sheetcount}";
        #endregion

        /// <summary>
        /// defines if the column names are written in the first row of the datatable
        /// </summary>
        public bool WriteHeaderRow = true;
    }
}
