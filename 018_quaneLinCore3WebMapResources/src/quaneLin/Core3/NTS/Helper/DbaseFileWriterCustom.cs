using NetTopologySuite.IO;
using NetTopologySuite.IO.Esri.Dbf;
using NetTopologySuite.IO.Esri.Dbf.Fields;
using System;
using System.Collections;
using System.Globalization;
using System.Linq;

namespace quaneLin.Core3.NTS.Helper
{
    /// <summary>
    /// Writes a .dbf table: first the header (its columns), then one record per Write(IList) with the
    /// values in column order. Values are converted to the column's type; null and DBNull stay empty.
    /// </summary>
    internal class DbaseFileWriterCustom
    {
        private string dbfPath;
        private DbfWriter writer;

        public DbaseFileWriterCustom(string dbfPath)
        {
            this.dbfPath = dbfPath;
        }

        public void Write(DbaseFileHeader header)
        {
            writer = new DbfWriter(dbfPath, header.Fields.Select(ToDbfField).ToList(), null);
        }

        public void Write(IList values)
        {
            for (int i = 0; i < values.Count; i++)
            {
                DbfField field = writer.Fields[i];
                object value = values[i];
                if (value == null || value is DBNull)
                    field.Value = null;
                else if (field is DbfCharacterField)
                    field.Value = Convert.ToString(value, CultureInfo.InvariantCulture);
                else if (field is DbfNumericInt32Field)
                    field.Value = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                else if (field is DbfNumericInt64Field)
                    field.Value = Convert.ToInt64(value, CultureInfo.InvariantCulture);
                else if (field is DbfNumericDoubleField)
                    field.Value = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                else if (field is DbfLogicalField)
                    field.Value = Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                else
                    field.Value = Convert.ToDateTime(value, CultureInfo.InvariantCulture);
            }
            writer.Write();
        }

        public void Close()
        {
            if (writer != null)
            {
                writer.Dispose();
            }
        }

        private static DbfField ToDbfField(DbaseFieldDescriptor fd)
        {
            switch (fd.DbaseType)
            {
                case 'L':
                    return new DbfLogicalField(fd.Name, 1);
                case 'D':
                    return new DbfDateField(fd.Name, 8);
                case 'N':
                case 'F':
                    if (fd.DecimalCount > 0)
                        return new DbfNumericDoubleField(fd.Name, fd.Length, fd.DecimalCount);
                    return fd.Length < 11 ? (DbfField)new DbfNumericInt32Field(fd.Name, fd.Length) : new DbfNumericInt64Field(fd.Name, fd.Length);
                default:
                    return new DbfCharacterField(fd.Name, fd.Length);
            }
        }
    }
}
