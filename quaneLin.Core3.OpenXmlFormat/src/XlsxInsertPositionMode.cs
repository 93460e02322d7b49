namespace quaneLin.Core3.OpenXmlFormat
{
    /// <summary>
    /// How the insert position of a datatable or its header is found.
    /// </summary>
    public enum XlsxInsertPositionMode
    {
        /// <summary>
        /// by the row, column and worksheet number fields of the options
        /// </summary>
        IndexNo,
        /// <summary>
        /// by the cell holding the options' insert cell string ("Calculate")
        /// </summary>
        CellString,
        /// <summary>
        /// the fixed number fields of the options: the same as IndexNo
        /// </summary>
        Fixed = IndexNo
    }
}
