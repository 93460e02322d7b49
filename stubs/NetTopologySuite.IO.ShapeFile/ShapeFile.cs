// Stand-in for NetTopologySuite.IO.ShapeFile (NTS 1.x), which is not served. It has only the members that
// 018's ShapeFileUtility calls; reading and writing .shp/.shx/.dbf is handed on to NetTopologySuite.IO.Esri.Shapefile.
// Only the 100-byte .shp/.shx header of an empty shapefile is written here, and the .dbf column names: dBase keeps
// 11 bytes for a name and the replaced package took 11 characters, NetTopologySuite.IO.Esri takes at most 10.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO.Esri;
using NetTopologySuite.IO.Esri.Dbf;
using NetTopologySuite.IO.Esri.Dbf.Fields;
using NetTopologySuite.IO.Esri.Shapefiles.Readers;
using NetTopologySuite.IO.Esri.Shapefiles.Writers;
using NetTopologySuite.IO.Handlers;
using EsriShapefile = NetTopologySuite.IO.Esri.Shapefile;

namespace NetTopologySuite.IO
{
    /// <summary>Shape types, numbered as in the shapefile header (the other types carry their number unnamed).</summary>
    public enum ShapeGeometryType
    {
        NullShape = 0
    }

    public static class Shapefile
    {
        public static ShapeHandler GetShapeHandler(ShapeGeometryType type)
        {
            return new ShapeHandler();
        }

        public static ShapeGeometryType GetShapeType(Geometry geom)
        {
            return (ShapeGeometryType)EsriShapefile.GetShapeType(geom);
        }

        internal static string ShpPath(string filename)
        {
            return filename.EndsWith(".shp", StringComparison.OrdinalIgnoreCase) ? filename : filename + ".shp";
        }

        internal static string DbfPath(string filename)
        {
            return Path.ChangeExtension(ShpPath(filename), ".dbf");
        }
    }

    public class DbaseFieldDescriptor
    {
        public string Name { get; set; }
        public char DbaseType { get; set; }
        public int Length { get; set; }
        public int DecimalCount { get; set; }

        /// <summary>The .NET type of the column's values.</summary>
        public Type Type
        {
            get
            {
                switch (DbaseType)
                {
                    case 'L': return typeof(bool);
                    case 'D': return typeof(DateTime);
                    case 'N':
                    case 'F': return DecimalCount > 0 ? typeof(double) : Length < 11 ? typeof(int) : typeof(long);
                    default: return typeof(string);
                }
            }
        }

        /// <summary>The dBase type letter of a .NET type; '\0' where there is none.</summary>
        public static char GetDbaseType(Type type)
        {
            if (type == typeof(string) || type == typeof(char)) return 'C';
            if (type == typeof(bool)) return 'L';
            if (type == typeof(DateTime)) return 'D';
            if (type == typeof(double) || type == typeof(float) || type == typeof(decimal) || type == typeof(short) || type == typeof(ushort)
                || type == typeof(int) || type == typeof(uint) || type == typeof(long) || type == typeof(ulong)) return 'N';
            return '\0';
        }

        /// <summary>The field NetTopologySuite.IO.Esri writes, under the first 10 characters of the name (see WriteNames).</summary>
        internal DbfField ToDbfField()
        {
            string name = Name.Length > 10 ? Name.Substring(0, 10) : Name;
            switch (DbaseType)
            {
                case 'L': return new DbfLogicalField(name, 1);
                case 'D': return new DbfDateField(name, 8);
                case 'N':
                case 'F':
                    if (DecimalCount > 0) return new DbfNumericDoubleField(name, Length, DecimalCount);
                    return Length < 11 ? (DbfField)new DbfNumericInt32Field(name, Length) : new DbfNumericInt64Field(name, Length);
                default: return new DbfCharacterField(name, Length);
            }
        }

        /// <summary>Writes the column names, up to 11 characters, into the header of a closed .dbf file.</summary>
        internal static void WriteNames(string dbfPath, DbaseFieldDescriptor[] fields)
        {
            using (var file = new FileStream(dbfPath, FileMode.Open, FileAccess.Write))
            {
                for (int i = 0; i < fields.Length; i++)
                {
                    byte[] name = new byte[11];
                    Encoding.ASCII.GetBytes(fields[i].Name, 0, Math.Min(fields[i].Name.Length, 11), name, 0);
                    file.Position = 32 + 32 * i;
                    file.Write(name, 0, name.Length);
                }
            }
        }

        /// <summary>Reads the names of the first count columns, up to 11 characters, from the header of a .dbf file.</summary>
        internal static string[] ReadNames(string dbfPath, int count)
        {
            byte[] header = new byte[32 + 32 * count];
            using (var file = File.OpenRead(dbfPath))
            {
                file.Read(header, 0, header.Length);
            }
            return Enumerable.Range(0, count).Select(i => Encoding.ASCII.GetString(header, 32 + 32 * i, 11).Split('\0')[0]).ToArray();
        }

        /// <summary>Puts a value into a field of this column, converted to the column's type (null and DBNull stay null).</summary>
        internal static void SetValue(DbfField field, object value)
        {
            if (value == null || value is DBNull)
            {
                field.Value = null;
                return;
            }
            if (field is DbfCharacterField)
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

        internal static DbaseFieldDescriptor FromDbfField(DbfField field)
        {
            return new DbaseFieldDescriptor { Name = field.Name, DbaseType = (char)field.FieldType, Length = field.Length, DecimalCount = field.NumericScale };
        }
    }

    public class DbaseFileHeader
    {
        private DbaseFieldDescriptor[] fields = new DbaseFieldDescriptor[0];

        public DbaseFieldDescriptor[] Fields { get { return fields; } }
        public int NumFields { get { return fields.Length; } }
        public int NumRecords { get; set; }

        public void AddColumn(string fieldName, char fieldType, int fieldLength, int decimalCount)
        {
            fields = fields.Concat(new[] { new DbaseFieldDescriptor { Name = fieldName, DbaseType = fieldType, Length = fieldLength, DecimalCount = decimalCount } }).ToArray();
        }

        internal static DbaseFileHeader FromFields(DbfFieldCollection dbfFields, int numRecords, string dbfPath)
        {
            var header = new DbaseFileHeader { NumRecords = numRecords };
            header.fields = dbfFields.Select(DbaseFieldDescriptor.FromDbfField).ToArray();
            string[] names = DbaseFieldDescriptor.ReadNames(dbfPath, header.fields.Length);
            for (int i = 0; i < names.Length; i++)
                header.fields[i].Name = names[i];
            return header;
        }
    }

    public class DbaseFileReader
    {
        private readonly string path;

        public DbaseFileReader(string filename)
        {
            path = filename;
        }

        /// <summary>Reads the columns and the record count; the file is closed again.</summary>
        public DbaseFileHeader GetHeader()
        {
            using (var reader = new DbfReader(path, null))
            {
                return DbaseFileHeader.FromFields(reader.Fields, reader.RecordCount, path);
            }
        }
    }

    /// <summary>Writes a .dbf table: the header's columns, then one record per Write(IList) with the values in column order.</summary>
    public class DbaseFileWriter
    {
        private readonly string path;
        private DbaseFieldDescriptor[] fields;
        private DbfWriter writer;

        public DbaseFileWriter(string filename)
        {
            path = filename;
        }

        public void Write(DbaseFileHeader header)
        {
            fields = header.Fields;
            writer = new DbfWriter(path, fields.Select(f => f.ToDbfField()).ToList(), null);
        }

        public void Write(IList columnValues)
        {
            for (int i = 0; i < columnValues.Count; i++)
                DbaseFieldDescriptor.SetValue(writer.Fields[i], columnValues[i]);
            writer.Write();
        }

        public void Close()
        {
            if (writer == null)
                return;
            writer.Dispose();
            DbaseFieldDescriptor.WriteNames(path, fields);
        }
    }

    /// <summary>The main header of a .shp or .shx file.</summary>
    public class ShapefileHeader
    {
        public int FileLength { get; set; }
        public Envelope Bounds { get; set; }
        public ShapeGeometryType ShapeType { get; set; }

        public void Write(BigEndianBinaryWriter file)
        {
            file.WriteIntBE(9994);
            for (int i = 0; i < 5; i++)
                file.WriteIntBE(0);
            file.WriteIntBE(FileLength);
            file.Write(1000);
            file.Write((int)ShapeType);
            file.Write(Bounds.MinX);
            file.Write(Bounds.MinY);
            file.Write(Bounds.MaxX);
            file.Write(Bounds.MaxY);
            for (int i = 0; i < 4; i++)
                file.Write(0.0);
        }
    }

    /// <summary>A BinaryWriter that also writes big-endian integers.</summary>
    public class BigEndianBinaryWriter : BinaryWriter
    {
        public BigEndianBinaryWriter(Stream stream) : base(stream)
        {
        }

        internal void WriteIntBE(int value)
        {
            byte[] b = BitConverter.GetBytes(value);
            Array.Reverse(b);
            Write(b);
        }
    }

    /// <summary>Reads a shapefile record by record: geometry and dBase values.</summary>
    public class ShapefileDataReader : IDisposable
    {
        private readonly ShapefileReader reader;

        public ShapefileDataReader(string filename, GeometryFactory geometryFactory)
        {
            reader = EsriShapefile.OpenRead(Shapefile.ShpPath(filename), new ShapefileReaderOptions { Factory = geometryFactory });
            DbaseHeader = DbaseFileHeader.FromFields(reader.Fields, reader.RecordCount, Shapefile.DbfPath(filename));
            ShapeHeader = new ShapefileHeader { ShapeType = (ShapeGeometryType)reader.ShapeType, Bounds = reader.BoundingBox };
        }

        public DbaseFileHeader DbaseHeader { get; private set; }
        public ShapefileHeader ShapeHeader { get; private set; }
        public int RecordCount { get { return reader.RecordCount; } }

        /// <summary>The record's geometry; a multi-part polygon or line of one part is given as that part.</summary>
        public Geometry Geometry { get; private set; }

        public bool Read()
        {
            bool deleted;
            if (!reader.Read(out deleted))
                return false;
            Geometry g = reader.Geometry;
            Geometry = (g is MultiPolygon || g is MultiLineString) && g.NumGeometries == 1 ? g.GetGeometryN(0) : g;
            return true;
        }

        /// <summary>The value of dBase column i of the current record.</summary>
        public object GetValue(int i)
        {
            return reader.Fields[i].Value;
        }

        public int GetInt32(int i)
        {
            return Convert.ToInt32(GetValue(i), CultureInfo.InvariantCulture);
        }

        public void Close()
        {
            reader.Dispose();
        }

        public void Dispose()
        {
            reader.Dispose();
        }
    }

    /// <summary>Writes features (geometry and attributes named as the header's columns) to .shp, .shx and .dbf.</summary>
    public class ShapefileDataWriter
    {
        private readonly string filename;

        public ShapefileDataWriter(string fileName, GeometryFactory geometryFactory)
        {
            filename = fileName;
        }

        public DbaseFileHeader Header { get; set; }

        public static DbaseFileHeader GetHeader(DbaseFieldDescriptor[] dbFields, int count)
        {
            var header = new DbaseFileHeader { NumRecords = count };
            foreach (var f in dbFields)
                header.AddColumn(f.Name, f.DbaseType, f.Length, f.DecimalCount);
            return header;
        }

        /// <summary>Writes every feature of the list and closes the files.</summary>
        public void Write(IList featureCollection)
        {
            var features = featureCollection.Cast<IFeature>().ToList();
            var type = features.Count > 0 ? EsriShapefile.GetShapeType(features[0].Geometry) : ShapeType.NullShape;
            var options = new ShapefileWriterOptions(type, Header.Fields.Select(f => f.ToDbfField()).ToArray());
            using (var writer = EsriShapefile.OpenWrite(Shapefile.ShpPath(filename), options))
            {
                foreach (var feature in features)
                {
                    writer.Geometry = feature.Geometry;
                    for (int i = 0; i < Header.NumFields; i++)
                        DbaseFieldDescriptor.SetValue(writer.Fields[i], feature.Attributes[Header.Fields[i].Name]);
                    writer.Write();
                }
            }
            DbaseFieldDescriptor.WriteNames(Shapefile.DbfPath(filename), Header.Fields);
        }
    }
}

namespace NetTopologySuite.IO.Handlers
{
    public class ShapeHandler
    {
        internal ShapeHandler()
        {
        }

        /// <summary>The envelope with its corners made precise by the precision model.</summary>
        public static Envelope GetEnvelopeExternal(PrecisionModel precisionModel, Envelope envelope)
        {
            var min = new Coordinate(envelope.MinX, envelope.MinY);
            var max = new Coordinate(envelope.MaxX, envelope.MaxY);
            precisionModel.MakePrecise(min);
            precisionModel.MakePrecise(max);
            return new Envelope(min, max);
        }
    }
}
