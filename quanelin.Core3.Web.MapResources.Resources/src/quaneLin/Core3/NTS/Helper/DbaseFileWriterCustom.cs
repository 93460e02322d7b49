using NetTopologySuite.IO;

namespace quaneLin.Core3.NTS.Helper
{
    /// <summary>
    /// Writes a .dbf table: first the header (its columns), then one record per Write(IList) with the
    /// values in column order. Values are converted to the column's type; null and DBNull stay empty.
    /// </summary>
    internal class DbaseFileWriterCustom : DbaseFileWriter
    {
        public DbaseFileWriterCustom(string dbfPath)
            : base(dbfPath)
        {
        }
    }
}
