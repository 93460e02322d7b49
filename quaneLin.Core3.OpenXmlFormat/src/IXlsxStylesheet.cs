using DocumentFormat.OpenXml.Spreadsheet;
using System;
using System.Collections.Generic;

namespace quaneLin.Core3.OpenXmlFormat
{
    /// <summary>
    /// The stylesheet written into a new workbook, and the indexes of its cell formats that cells get.
    /// </summary>
    public interface IXlsxStylesheet
    {
        /// <summary>
        /// saved into the WorkbookStylesPart of a new workbook
        /// </summary>
        Stylesheet Stylesheet { get; }

        /// <summary>
        /// cell format index of hyperlink cells, 0 if none
        /// </summary>
        uint HyperlinkStyleindex { get; }

        /// <summary>
        /// cell format index by the TypeCode of the cell value
        /// </summary>
        Dictionary<TypeCode, uint> StyleIndexes { get; }
    }
}
