using DocumentFormat.OpenXml.Spreadsheet;
using System;
using System.Collections.Generic;

namespace quaneLin.Core3.OpenXmlFormat
{
    /// <summary>
    /// Default stylesheet: a blue underlined hyperlink style, a date format for DateTime values
    /// (written as OA numbers) and one number format per given TypeCode.
    /// </summary>
    public class XlsxStylesheetDefault : IXlsxStylesheet
    {
        public Stylesheet Stylesheet { get; private set; }
        public uint HyperlinkStyleindex { get; private set; }
        public Dictionary<TypeCode, uint> StyleIndexes { get; private set; }

        public XlsxStylesheetDefault()
            : this(new Dictionary<TypeCode, string>())
        {
        }

        /// <param name="numberFormats">format code (e.g. "#,##0.00") by the TypeCode of the cell values</param>
        public XlsxStylesheetDefault(Dictionary<TypeCode, string> numberFormats)
        {
            Dictionary<TypeCode, string> formats = new Dictionary<TypeCode, string>(numberFormats);
            if (!formats.ContainsKey(TypeCode.DateTime))
                formats.Add(TypeCode.DateTime, "yyyy-mm-dd hh:mm:ss");

            // cell format 0 is the default, 1 the hyperlink style
            CellFormats cellformats = new CellFormats(new CellFormat(), new CellFormat() { FontId = 1, ApplyFont = true });
            NumberingFormats numberingformats = new NumberingFormats();
            HyperlinkStyleindex = 1;
            StyleIndexes = new Dictionary<TypeCode, uint>();

            // custom number formats start after the built-in ids (0-163)
            uint numberformatid = 164;
            foreach (KeyValuePair<TypeCode, string> format in formats)
            {
                numberingformats.Append(new NumberingFormat() { NumberFormatId = numberformatid, FormatCode = format.Value });
                StyleIndexes.Add(format.Key, (uint)cellformats.ChildElements.Count);
                cellformats.Append(new CellFormat() { NumberFormatId = numberformatid, ApplyNumberFormat = true });
                numberformatid++;
            }
            numberingformats.Count = (uint)numberingformats.ChildElements.Count;
            cellformats.Count = (uint)cellformats.ChildElements.Count;

            Stylesheet = new Stylesheet(
                numberingformats,
                new Fonts(new Font(), new Font(new Underline(), new Color() { Rgb = "FF0000FF" })) { Count = 2 },
                new Fills(new Fill(new PatternFill() { PatternType = PatternValues.None }), new Fill(new PatternFill() { PatternType = PatternValues.Gray125 })) { Count = 2 },
                new Borders(new Border()) { Count = 1 },
                new CellStyleFormats(new CellFormat()) { Count = 1 },
                cellformats);
        }
    }
}
