/*
 * Reads, creates and rewrites shapefiles (the .shp geometry, the .shx index and the .dbf attribute
 * table) through NetTopologySuite, and addresses each record by its zero-based position in the
 * file. The constructor turns the given path into a base name without extension, placed under the
 * application base directory. Most members then append .shp, .shx or .dbf to Shapefilename. The
 * creation methods clean attribute names into dBase column names, map CLR types to dBase field
 * types, and write the geometry with ShapefileDataWriter and the rows with DbaseFileWriterCustom.
 * Insert, Update and Delete load every record into memory, change that list and rewrite the whole
 * file set, so the ids after a removed record shift down by one. WKT input is parsed and checked
 * against the file's shape type by GetGeomFromWKT.
 */
using NetTopologySuite.Geometries;
using NetTopologySuite.Features;
using NetTopologySuite.IO;
using NetTopologySuite.IO.Handlers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace quaneLin.Core3.NTS.Helper
{
    /// <summary>
    /// Holds one shapefile's base name, folder, open mode, column-name width and geometry factory.
    /// No reader or writer is kept open between calls: each operation opens the files anew and
    /// releases them before it returns.
    /// </summary>
    internal class ShapeFileUtility
    {
        /// <summary>
        /// Base path without extension, built from the folder and the bare name. Every method that
        /// touches the files appends ".shp", ".shx" or ".dbf" to it.
        /// </summary>
        private string shapefilename;

        /// <summary>
        /// Setting this sends all later reads and writes to another set of files. The value must
        /// not carry an extension, because the methods append one.
        /// </summary>
        public string Shapefilename
        {
            get { return shapefilename; }
            set { shapefilename = value; }
        }
        /// <summary>
        /// Folder of the shapefile: the application base directory combined with the folder part of
        /// the constructor argument, or the base directory alone for a bare file name.
        /// </summary>
        private string shapefilepath;

        public string Shapefilepath
        {
            get { return shapefilepath; }
            set { shapefilepath = value; }
        }
        /// <summary>
        /// Only the constructor looks at the mode. Open requires the given file to exist, and any
        /// other mode skips that check.
        /// </summary>
        private FileMode filemode;

        public FileMode Filemode
        {
            get { return filemode; }
            set { filemode = value; }
        }
        /// <summary>
        /// Maximum length of a dBase column name. It is 11 unless the constructor gets a positive
        /// value. The name-cleaning methods and WriteDbfhFromDict cut longer names to this width.
        /// </summary>
        private int columnlength = 11;

        public int Columnlength
        {
            get { return columnlength; }
            set { columnlength = value; }
        }

        /// <summary>
        /// Default-precision factory shared by every reader, writer and WKT parse of this instance.
        /// The constructor creates it before the mode check, so it exists for every mode.
        /// </summary>
        private GeometryFactory geoFactory;

        //Field settings

        private const int DoubleLength = 18;
        /// <summary>
        /// Width and decimal places of the columns that WriteDbfhFromDict creates for each CLR
        /// type: floating types get 18 characters with 8 decimals, integers 10 digits, strings 254
        /// characters, booleans 1 and dates 8, which is the dBase YYYYMMDD form.
        /// </summary>
        private const int DoubleDecimals = 8;
        private const int IntLength = 10;
        private const int IntDecimals = 0;
        private const int StringLength = 254;
        private const int StringDecimals = 0;
        private const int BoolLength = 1;
        private const int BoolDecimals = 0;
        private const int DateLength = 8;
        private const int DateDecimals = 0;

        /// <summary>
        /// Shapefile Util default constructor
        /// </summary>
        /// <param name="shapeFile">path to shape file</param>
        /// <param name="filemode">file mode <see cref="FileMode"/></param>
        /// <param name="columnlength">shapefile specific column length <example>only first 11 characters of the attribute columnname are used</example></param>
        public ShapeFileUtility(string shapeFile, FileMode filemode, int columnlength = 0)
        {
            // A null or empty path throws before any field is set.
            if (!string.IsNullOrEmpty(shapeFile))
            {
                this.filemode = filemode;

                // Zero or a negative value keeps the default width of 11.
                if (columnlength > 0)
                {
                    Columnlength = columnlength;
                }

                // Looks for the last slash of either kind, so both Windows and Unix separators
                // split the path. The result is -1 when the path has no folder part.
                int lastslashidx = shapeFile.LastIndexOfAny(new char[] { '\\', '/' });
                string extension = ".shp";
                // Cuts the name out between the slash and the last four characters, which are
                // taken to be ".shp". "data/roads.shp" gives slash index 4 and length 14, so
                // Substring(5, 14 - 4 - 5) returns "roads". "roads.shp" gives Substring(0, 9 + 1 -
                // 5), which also returns "roads".
                string shapefilename = shapeFile.Substring(lastslashidx + 1, shapeFile.Length - lastslashidx - (extension.Length + 1));
                // A plain file name lies in the application's base directory.
                string shapefilepath = shapeFile.Substring(0, Math.Max(lastslashidx, 0));
                // Path.Combine returns the second part alone when it is rooted. An absolute folder
                // is therefore kept, and a relative folder is placed under the base directory.
                // string.Format leaves a folder without format items unchanged.
                this.shapefilepath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, string.Format(shapefilepath, Path.DirectorySeparatorChar));
                // The file name keeps its folder, so every instance reads and writes the files of its
                // own folder, whatever the process's current directory is.
                this.shapefilename = System.IO.Path.Combine(this.shapefilepath, shapefilename);
                geoFactory = new NetTopologySuite.Geometries.GeometryFactory();
                if (filemode == FileMode.Open)
                {
                    // The check uses the argument as given, which the runtime resolves against the
                    // current directory. The other methods use the combined Shapefilename instead.
                    if (!File.Exists(shapeFile))
                    {
                        // Only FileMode.Open can throw here. Create and the other modes accept a
                        // path whose files do not exist yet.
                        throw new ArgumentException("File " + shapeFile + " not found!");
                    }
                }
                else
                {
                    return;
                }
            }
            else
            {
                throw new ArgumentException("Filepath is empty!");
            }
        }

        /// <summary>
        /// Writes an empty .shp/.shx under Shapefilename in its folder. The
        /// shapefilepath argument is not used. The result is true only if the .shp exists
        /// afterwards.
        /// </summary>
        public bool CreateNewShapeFile(string shapefilepath, NetTopologySuite.IO.ShapeGeometryType shapegeomtype)
        {
            // Only the .shp name is needed for the closing check, because WriteEmptyShapeFile
            // appends its own extensions.
            string shpfileout = Shapefilename + ".shp";
            try
            {
                WriteEmptyShapeFile(Shapefilename, shapegeomtype);
            }
            catch (Exception ex)
            {
                // Any failure surfaces as an ArgumentException that carries only the inner
                // message. The original exception is not attached as the inner exception.
                throw new ArgumentException("Exception caught: " + ex.Message);
            }

            if (File.Exists(shpfileout))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Derives the attribute schema from the features themselves. Each attribute's type is that
        /// of its first non-null value, and names are cleaned and cut to Columnlength. Each
        /// feature's attribute table is replaced by a renamed copy, so the caller's features are
        /// changed. The shapefilepath argument is not used. An empty list writes nothing, and the
        /// result then only says whether a .shp already exists.
        /// </summary>
        public bool CreateNewShapeFile(string shapefilepath, List<NetTopologySuite.Features.Feature> featureCollection)
        {
            string shpfileout = Shapefilename + ".shp";
            string dbffileout = Shapefilename + ".dbf";
            // create dbaseheader from input, dicitonary <attributename, attributetype>
            // create shapefile!
            if (featureCollection.Count > 0)
            {
                // An attribute that is null on every feature gets no column, and its values are
                // dropped from the written rows.
                Dictionary<string, Type> dict = GetDataType(featureCollection);
                Dictionary<string, Type> attributes = GetApplicableDataTypes(dict);
                // Renames each feature's attributes by the same cleaning rules as the header
                // names, so the later lookups by header field name can find the values.
                List<Feature> applicableFeatures = GetApplicableFeatureCollection(featureCollection);
                // Columns follow the dictionary's enumeration order, and NumRecords is set to the
                // number of features.
                DbaseFileHeader dbfh = WriteDbfhFromDict(attributes, applicableFeatures.Count);

                //Write New Shape File
                ShapefileDataWriter writer = new ShapefileDataWriter(Shapefilename, geoFactory);
                try
                {
                    // The writer gets a header built from the same fields and record count as dbfh
                    // before Write is called.
                    writer.Header = ShapefileDataWriter.GetHeader(dbfh.Fields, applicableFeatures.Count);
                    // Writes the geometries of all features to the .shp and .shx under
                    // Shapefilename.
                    writer.Write(applicableFeatures);
                }
                catch (Exception ex)
                {
                    throw new ArgumentException("Exception caught: " + ex.Message);
                }

                //Write New Database
                DbaseFileWriterCustom dwCustom = new DbaseFileWriterCustom(dbffileout);
                try
                {
                    // The .dbf is then written by DbaseFileWriterCustom: first the header, then
                    // one row per feature in list order.
                    dwCustom.Write(writer.Header);
                    foreach (Feature f in applicableFeatures)
                    {
                        IAttributesTable ft = f.Attributes;

                        ArrayList obs = new ArrayList();
                        // Values are collected in header field order and looked up by each field's
                        // name, so a feature's attribute names must match the header's names.
                        for (int x = 0; x < (writer.Header.NumFields); x++)
                        {
                            obs.Add(ft[writer.Header.Fields[x].Name]);
                        }
                        dwCustom.Write(obs);
                    }
                }
                catch (Exception ex)
                {
                    throw new ArgumentException("Exception caught: " + ex.Message);
                }
                finally
                {
                    // The writer is closed in finally, so the .dbf stream is released even when a
                    // row fails.
                    dwCustom.Close();
                }
            }

            // Success is judged by the presence of the .shp alone; the .dbf is not checked.
            if (File.Exists(shpfileout))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Works like the previous overload, but the column types come from datatypes instead of
        /// the features' values. Its keys are cleaned the same way, so they should name the
        /// features' attributes in their uncleaned spelling.
        /// </summary>
        public bool CreateNewShapeFile(string shapefilepath, List<NetTopologySuite.Features.Feature> featureCollection, Dictionary<string, Type> datatypes)
        {
            string shpfileout = Shapefilename + ".shp";
            string dbffileout = Shapefilename + ".dbf";
            // create dbaseheader from input, dicitonary <attributename, attributetype>
            // create shapefile!
            if (featureCollection.Count > 0)
            {

                // Keys that clean to the same name get a numbered suffix here.
                Dictionary<string, Type> attributes = GetApplicableDataTypes(datatypes);
                List<Feature> applicableFeatures = GetApplicableFeatureCollection(featureCollection);
                DbaseFileHeader dbfh = WriteDbfhFromDict(attributes, applicableFeatures.Count);

                //Write New Shape File
                ShapefileDataWriter writer = new ShapefileDataWriter(Shapefilename, geoFactory);
                try
                {
                    // The header from WriteDbfhFromDict is used directly, because its NumRecords
                    // already equals the feature count.
                    writer.Header = dbfh;
                    writer.Write(applicableFeatures);
                }
                catch (Exception ex)
                {
                    throw new ArgumentException("Exception caught: " + ex.Message);
                }

                //Write New Database
                DbaseFileWriterCustom dwCustom = new DbaseFileWriterCustom(dbffileout);
                try
                {
                    dwCustom.Write(writer.Header);
                    foreach (Feature f in applicableFeatures)
                    {
                        IAttributesTable ft = f.Attributes;

                        ArrayList obs = new ArrayList();
                        for (int x = 0; x < (writer.Header.NumFields); x++)
                        {
                            obs.Add(ft[writer.Header.Fields[x].Name]);
                        }
                        dwCustom.Write(obs);
                    }
                }
                catch (Exception ex)
                {
                    throw new ArgumentException("Exception caught: " + ex.Message);
                }
                finally
                {
                    dwCustom.Close();
                }
            }
            if (File.Exists(shpfileout))
            {
                return true;
            }

            return false;

        }

        /// <summary>
        /// Times a round trip. Every record is read into a feature, and the features are written to
        /// a copy whose base name has "_rw" appended. The return value is "Time elapsed: " with the
        /// seconds, followed by a carriage return and line feed.
        /// </summary>
        public string TestReadWriteShapeFile()
        {
            string result = "";
            Stopwatch sw = new Stopwatch();
            sw.Start();
            string dbffile = Shapefilename + ".dbf";

            // Only the .dbf's existence is checked before reading.
            if (!File.Exists(dbffile))
            {
                throw new ArgumentException("File " + dbffile + " not found!");
            }

            //Get information about the fields
            ArrayList feats = new ArrayList();
            DbaseFileHeader fileheader = new DbaseFileHeader();
            DbaseFileReader dwReader = new DbaseFileReader(dbffile);
            // This header, which carries the source file's columns and record count, is reused
            // unchanged for the copy.
            fileheader = dwReader.GetHeader();
            using (ShapefileDataReader reader = new ShapefileDataReader(Shapefilename, geoFactory))
            {
                while (reader.Read())
                {
                    Feature feat = new Feature();
                    feat.Geometry = reader.Geometry;
                    //hold the header
                    int count = reader.DbaseHeader.NumFields;
                    // Field names are read again for every record, although the header is the same
                    // for all of them.
                    string[] headerNames = new string[count];
                    for (int i = 0; i < count; i++)
                    {
                        headerNames[i] = reader.DbaseHeader.Fields[i].Name;
                    }

                    feat.Attributes = new AttributesTable();
                    for (int i = 0; i < count; i++)
                    {
                        object val = reader.GetValue(i);
                        feat.Attributes.Add(headerNames[i], val);
                    }
                    feats.Add(feat);
                }
                reader.Close();
            }

            // The copy is written beside the source as <name>_rw with the .shp and .shx
            // extensions, and its .dbf is written below.
            ShapefileDataWriter writer = new ShapefileDataWriter(Shapefilename + "_rw", geoFactory);

            try
            {
                writer.Header = fileheader;
                writer.Write(feats);

            }
            catch (Exception ex)
            {
                throw new ArgumentException("Exception caught: " + ex.Message);
            }

            DbaseFileWriterCustom dwCustom = new DbaseFileWriterCustom(Shapefilename + "_rw.dbf");
            try
            {
                dwCustom.Write(writer.Header);
                foreach (Feature f in feats)
                {
                    IAttributesTable ft = f.Attributes;

                    ArrayList obs = new ArrayList();
                    for (int x = 0; x < (writer.Header.NumFields); x++)
                    {
                        obs.Add(ft[writer.Header.Fields[x].Name]);
                    }
                    dwCustom.Write(obs);
                }

            }
            catch (Exception ex)
            {
                throw new ArgumentException("Exception caught: " + ex.Message);
            }
            finally
            {
                dwCustom.Close();
            }

            sw.Stop();
            TimeSpan ts = sw.Elapsed;
            // result is still empty at this point, so the returned text holds only the timing
            // line.
            result = "Time elapsed: " + ts.TotalSeconds.ToString() + "\r\n" + result;

            return result;
        }

        /// <summary>
        /// Writes a .shp and a .shx that hold only the 100-byte header and no records;
        /// FileMode.Create creates or truncates both files. It is used when a new empty file is
        /// requested and when a delete removes every record.
        /// </summary>
        public void WriteEmptyShapeFile(string filename, NetTopologySuite.IO.ShapeGeometryType shapetype)
        {

            FileStream shapego = new FileStream(filename + ".shp", FileMode.Create);
            FileStream shapeix = new FileStream(filename + ".shx", FileMode.Create);
            BigEndianBinaryWriter brshp = new BigEndianBinaryWriter(shapego);
            BigEndianBinaryWriter brshx = new BigEndianBinaryWriter(shapeix);
            var handler = Shapefile.GetShapeHandler(shapetype);

            int noOfRecord = 0;
            int lengthOfShp = 50; //The length of Shp file header is 100 byte = 50 of 16 bit words
            // Each .shx record takes 8 bytes, which is 4 words, so with zero records the index
            // also consists of its 50-word header only.
            int lengthOfShx = 50 + 4 * noOfRecord;

            ShapefileHeader mainShpHeader = new ShapefileHeader();
            mainShpHeader.FileLength = lengthOfShp;

            Envelope envolpe = new Envelope();
            // There are no shapes, so the bounds come from an empty envelope passed through the
            // factory's precision model.
            Envelope bound = ShapeHandler.GetEnvelopeExternal(geoFactory.PrecisionModel, envolpe);
            mainShpHeader.Bounds = bound;
            mainShpHeader.ShapeType = shapetype;
            mainShpHeader.Write(brshp);

            ShapefileHeader mainShxHeader = new ShapefileHeader();
            // Both headers share the same bounds and shape type and differ only in file length.
            mainShxHeader.FileLength = lengthOfShx;
            mainShxHeader.Bounds = mainShpHeader.Bounds;
            mainShxHeader.ShapeType = shapetype;
            mainShxHeader.Write(brshx);

            // BinaryWriter.Close also closes the underlying FileStream, so both files are released
            // before the caller reopens them.
            brshx.Flush();
            brshx.Close();
            brshp.Flush();
            brshp.Close();
        }

        /// <summary>
        /// Maps each attribute name to the type of its first non-null value across all features. A
        /// later value of another type does not change the entry, and names that are null on every
        /// feature are left out. For example, the values null, 3 and "a" under one name give Int32.
        /// </summary>
        private Dictionary<string, Type> GetDataType(List<NetTopologySuite.Features.Feature> features)
        {
            Dictionary<string, Type> attdict = new Dictionary<string, Type>();

            foreach (NetTopologySuite.Features.Feature f in features)
            {
                IAttributesTable atts = f.Attributes;
                foreach (string attname in atts.GetNames())
                {
                    if (!attdict.ContainsKey(attname) && f.Attributes[attname] != null)
                    {
                        attdict.Add(attname, atts.GetType(attname));
                    }
                }
            }

            return attdict;
        }

        /// <summary>
        /// Builds a dBase header with one column per dictionary entry and sets NumRecords to
        /// recordCount. Names longer than Columnlength are cut; with the default of 11,
        /// "population_total" becomes "population_". This cut does not rename clashing names; only
        /// the GetApplicable methods do that. A null type makes a character column.
        /// </summary>
        public DbaseFileHeader WriteDbfhFromDict(Dictionary<string, Type> attdict, int recordCount = 0)
        {
            if (attdict == null)
            {
                throw new ArgumentNullException("attdict");
            }

            NetTopologySuite.IO.DbaseFileHeader dbf = new NetTopologySuite.IO.DbaseFileHeader();

            foreach (string name in attdict.Keys)
            {
                string attributecolumnname = name;

                if (attributecolumnname.Length > Columnlength)
                {
                    attributecolumnname = attributecolumnname.Substring(0, Columnlength);
                }

                Type attributetype = attdict[name];
                NetTopologySuite.IO.DbaseFieldDescriptor.GetDbaseType(attributetype);

                if (attributetype == null)
                {
                    // A null type, for example an attribute whose values were all null, gets a
                    // 254-character text column.
                    dbf.AddColumn(attributecolumnname, 'C', StringLength, StringDecimals);
                }
                else if (attributetype == typeof(double) || attributetype == typeof(float) || attributetype == typeof(decimal))
                {
                    // All floating types share one numeric column of width 18 with 8 decimals.
                    dbf.AddColumn(attributecolumnname, 'N', DoubleLength, DoubleDecimals);
                }
                else if (attributetype == typeof(System.Int16) || attributetype == typeof(System.UInt16) || attributetype == typeof(System.Int32) || attributetype == typeof(System.UInt32) ||
                    attributetype == typeof(System.Int64) || attributetype == typeof(System.UInt64))
                {
                    // Every integer type, signed or unsigned and of any size, gets a numeric
                    // column of 10 digits with no decimals.
                    dbf.AddColumn(attributecolumnname, 'N', IntLength, IntDecimals);
                }
                else if (attributetype == typeof(string))
                {
                    dbf.AddColumn(attributecolumnname, 'C', StringLength, StringDecimals);
                }
                else if (attributetype == typeof(bool))
                {
                    // 'L' is the dBase logical type.
                    dbf.AddColumn(attributecolumnname, 'L', BoolLength, BoolDecimals);
                }
                else if (attributetype == typeof(System.DateTime))
                {
                    // 'D' is the dBase date type.
                    dbf.AddColumn(attributecolumnname, 'D', DateLength, DateDecimals);
                }
                else
                {
                    // Any type without a branch above, such as Guid or byte[], stops the whole
                    // header with an ArgumentException.
                    throw new ArgumentException("Type " + attributetype.Name + " not supported");
                }
            }
            // The caller passes the number of rows it is about to write.
            dbf.NumRecords = recordCount;
            return dbf;
        }

        /// <summary>
        /// Reads only the .dbf header and returns one FieldDescription per column in file order.
        /// Each one is built from the field's name, length, decimal count and type.
        /// </summary>
        public FieldDescription[] GetFields()
        {
            String dbf = Shapefilename + ".dbf";
            if (!File.Exists(dbf))
            {
                throw new ArgumentException("File " + dbf + " not found!");
            }

            //Get information about the fields
            NetTopologySuite.IO.DbaseFileHeader fileheader = new NetTopologySuite.IO.DbaseFileHeader();
            NetTopologySuite.IO.DbaseFileReader dwReader = new NetTopologySuite.IO.DbaseFileReader(dbf);
            fileheader = dwReader.GetHeader();

            FieldDescription[] result = new FieldDescription[fileheader.Fields.Length];
            for (int i = 0; i < fileheader.Fields.Length; i++)
            {
                FieldDescription fd = new FieldDescription(fileheader.Fields[i].Name, fileheader.Fields[i].Length, fileheader.Fields[i].DecimalCount, fileheader.Fields[i].Type);
                result[i] = fd;
            }

            return result;
        }

        /// <summary>
        /// Reads the same header but returns only the first column whose name equals fieldname
        /// exactly. The match is case-sensitive, so a cleaned or truncated name must be given. A
        /// plain Exception is thrown when no column matches.
        /// </summary>
        public FieldDescription GetFieldDescriptor(string fieldname)
        {
            String dbf = Shapefilename + ".dbf";
            if (!File.Exists(dbf))
            {
                throw new ArgumentException("File " + dbf + " not found!");
            }

            //Get information about the fields
            NetTopologySuite.IO.DbaseFileHeader fileheader = new NetTopologySuite.IO.DbaseFileHeader();
            NetTopologySuite.IO.DbaseFileReader dwReader = new NetTopologySuite.IO.DbaseFileReader(dbf);
            fileheader = dwReader.GetHeader();

            for (int i = 0; i < fileheader.Fields.Length; i++)
            {
                if (fileheader.Fields[i].Name == fieldname)
                {
                    return new FieldDescription(fileheader.Fields[i].Name, fileheader.Fields[i].Length, fileheader.Fields[i].DecimalCount, fileheader.Fields[i].Type);
                }
            }
            throw new Exception("Field " + fieldname + " not found!");
        }

        /// <summary>
        /// Parses one WKT geometry with the instance factory and returns it in a list after
        /// checking its type. Only Point, LineString and Polygon pass. When shapegeomtype or sgt is
        /// given, the geometry must match it as well. An invalid polygon is split instead of
        /// rejected: its exterior ring and each interior ring become separate polygons without
        /// holes, so a polygon with one hole yields two filled polygons.
        /// </summary>
        public List<Geometry> GetGeomFromWKT(string wkt, string shapegeomtype = null, NetTopologySuite.IO.ShapeGeometryType sgt = NetTopologySuite.IO.ShapeGeometryType.NullShape)
        {
            NetTopologySuite.IO.WKTReader wktreader = new NetTopologySuite.IO.WKTReader(geoFactory);
            List<Geometry> polylist = new List<Geometry>();
            Geometry geom = wktreader.Read(wkt);
            // Validity follows the library's IsValid. An invalid geometry of any type other than
            // Polygon is rejected.
            if (!geom.IsValid)
            {
                if (geom.GeometryType == "Polygon")
                {
                    // A Polygon has NumGeometries 1, so this loop runs once.
                    for (int i = 0; i < geom.NumGeometries; i++)
                    {
                        NetTopologySuite.Geometries.Polygon item = geom.GetGeometryN(i) as NetTopologySuite.Geometries.Polygon;
                        // Each ring becomes the shell of a new polygon without holes. The exterior
                        // ring comes first in the list, then the interior rings in their stored
                        // order.
                        Geometry polygon = new NetTopologySuite.Geometries.Polygon(item.ExteriorRing as LinearRing);
                        polylist.Add(polygon);
                        for (int j = 0; j < item.NumInteriorRings; j++)
                        {
                            Geometry interiorPolygon = new NetTopologySuite.Geometries.Polygon(item.GetInteriorRingN(j) as LinearRing);
                            polylist.Add(interiorPolygon);
                        }
                    }
                }
                else
                {
                    throw new ArgumentException("Geometry is invalid ! ");
                }
            }

            // Multi-geometries and geometry collections are rejected even when they are valid.
            if (geom.GeometryType != "Point" && geom.GeometryType != "LineString" && geom.GeometryType != "Polygon")
            {
                throw new ArgumentException("The geometry type of the inserted geometry (" + geom.GeometryType + ") is not supported. Supported are Point, LineString and Polygon.");
            }

            // shapegeomtype is compared with the library's type name, such as "Polygon"; a null or
            // empty value skips this check.
            if (!string.IsNullOrEmpty(shapegeomtype) && geom.GeometryType != shapegeomtype)
            {
                throw new ArgumentException("The geometry type of the shapefile" + shapegeomtype + " doesn't match the inserted geometry type: " + geom.GeometryType + "! ");
            }
            // NullShape means no shape type is known. Both the default argument and Insert on a
            // file with no records therefore skip this check.
            if (sgt != NetTopologySuite.IO.ShapeGeometryType.NullShape && NetTopologySuite.IO.Shapefile.GetShapeType(geom) != sgt)
            {
                throw new ArgumentException("The geometry type of the shapefile" + shapegeomtype + " doesn't match the inserted geometry type: " + geom.GeometryType + "! ");
            }

            // Valid input leaves the list empty, so the parsed geometry itself is returned as the
            // only item.
            if (polylist.Count == 0)
            {
                polylist.Add(geom);
            }

            return polylist;
        }

        /// <summary>
        /// Loads every record into memory as a Feature with its geometry and all .dbf columns under
        /// their header names, in file order. A list index is therefore the record id used by
        /// Update, Delete and Select.
        /// </summary>
        public List<Feature> ReadAllFeatures()
        {
            string dbffile = Shapefilename + ".dbf";

            List<Feature> result = new List<Feature>();

            if (!File.Exists(dbffile))
            {
                throw new ArgumentException("File " + dbffile + " not found!");
            }

            using (ShapefileDataReader reader = new ShapefileDataReader(Shapefilename, geoFactory))
            {
                while (reader.Read())
                {
                    Feature feat = new Feature();
                    feat.Geometry = reader.Geometry;
                    //hold the header
                    int count = reader.DbaseHeader.NumFields;
                    string[] headerNames = new string[count];
                    for (int i = 0; i < count; i++)
                    {
                        headerNames[i] = reader.DbaseHeader.Fields[i].Name;
                    }

                    feat.Attributes = new AttributesTable();
                    for (int i = 0; i < count; i++)
                    {
                        object val;
                        // Numeric fields with no decimals are read as Int32, and values that do
                        // not fit, such as 10-digit numbers above Int32.MaxValue, as Int64.
                        if (reader.DbaseHeader.Fields[i].DbaseType == 'N' && reader.DbaseHeader.Fields[i].DecimalCount < 1)
                        {
                            // Convert.ToInt64 turns a null value into 0, so an empty integer field
                            // is read as 0.
                            long number = Convert.ToInt64(reader.GetValue(i));
                            // For example, 42 is stored as Int32 42, while -3000000000 stays
                            // Int64.
                            val = number < int.MinValue || number > int.MaxValue ? (object)number : (int)number;
                        }
                        else
                        {
                            val = reader.GetValue(i);
                        }
                        feat.Attributes.Add(headerNames[i], val);
                    }
                    result.Add(feat);
                }
            }

            return result;

        }

        /// <summary>
        /// Appends the geometry parsed from wktb as one or more new records that share the same
        /// attribute values. The .shp, .shx and .dbf are then rewritten with the old records
        /// followed by the new ones. The return value lists the zero-based ids of the new records,
        /// since ArrayList.Add returns each index: a file with 5 records and an invalid polygon
        /// with one hole gives [5, 6].
        /// </summary>
        public List<int> Insert(string wktb, Dictionary<string, object> attributes = null)
        {
            List<int> result = new List<int>();
            bool takeAttributesFromFile = false;
            string dbffile = Shapefilename + ".dbf";

            if (!File.Exists(dbffile))
            {
                throw new ArgumentException("File " + dbffile + " not found!");
            }

            //Get information about the fields
            DbaseFileHeader fileheader = new DbaseFileHeader();
            // Only the .dbf header is taken from this reader; the records come from the
            // ShapefileDataReader below.
            DbaseFileReader dwReader = new DbaseFileReader(dbffile);
            fileheader = dwReader.GetHeader();

            // The shape type stays NullShape when the file has no records, and that turns off the
            // type check in GetGeomFromWKT.
            NetTopologySuite.IO.ShapeGeometryType shapetype = NetTopologySuite.IO.ShapeGeometryType.NullShape;
            ArrayList feats = new ArrayList();

            attributes = attributes ?? new Dictionary<string, object>(0);
            // An empty attribute dictionary means "use the file's columns with null values".
            // Otherwise the names are cleaned and cut to Columnlength, as at creation, and must
            // match existing header names to be stored.
            if (attributes.Count == 0)
            {
                takeAttributesFromFile = true;
            }
            else
            {
                // GetApplicableAttributes returns a new dictionary, so the caller's dictionary is
                // left as it is on this path.
                attributes = GetApplicableAttributes(attributes, true);
            }

            AttributesTable newAttributes = new AttributesTable();
            using (ShapefileDataReader reader = new ShapefileDataReader(Shapefilename, geoFactory))
            {
                while (reader.Read())
                {
                    Feature feat = new Feature();
                    feat.Geometry = reader.Geometry;
                    // The shape type is overwritten for each record, so the new geometry must
                    // match the type of the last record.
                    shapetype = Shapefile.GetShapeType(reader.Geometry);
                    //hold the header
                    int count = reader.DbaseHeader.NumFields;
                    string[] headerNames = new string[count];
                    for (int i = 0; i < count; i++)
                    {
                        headerNames[i] = reader.DbaseHeader.Fields[i].Name;
                    }

                    feat.Attributes = new AttributesTable();
                    for (int i = 0; i < count; i++)
                    {
                        object val = reader.GetValue(i);
                        feat.Attributes.Add(headerNames[i], val);
                        if (takeAttributesFromFile && !attributes.ContainsKey(headerNames[i]))
                        {
                            attributes.Add(headerNames[i], null);
                        }
                    }
                    feats.Add(feat);
                }
            }

            // The header columns that the attributes leave out (all of them for a file with no
            // records and no attributes supplied) are added with null values, so every column of
            // the new records has a value when the file is rewritten.
            for (int i = 0; i < fileheader.NumFields; i++)
            {
                if (!attributes.ContainsKey(fileheader.Fields[i].Name))
                    attributes.Add(fileheader.Fields[i].Name, null);
            }

            foreach (KeyValuePair<string, object> att in attributes)
            {
                newAttributes.Add(att.Key, att.Value);
            }

            // The WKT is parsed only after all records are read, so shapetype is known by then.
            List<Geometry> geometries = GetGeomFromWKT(wktb, null, shapetype);
            for (int i = 0; i < geometries.Count; i++)
            {
                Feature feat = new Feature();
                feat.Geometry = geometries[i];
                // One AttributesTable instance is attached to every new feature from this call.
                feat.Attributes = newAttributes;
                result.Add(feats.Add(feat));
            }

            ShapefileDataWriter writer = new ShapefileDataWriter(Shapefilename, geoFactory);
            try
            {
                // The header keeps the file's columns and carries the new total count.
                writer.Header = ShapefileDataWriter.GetHeader(fileheader.Fields, feats.Count);
                writer.Write(feats);
            }
            catch (Exception ex)
            {
                throw new ArgumentException("Exception caught: " + ex.Message);
            }

            // The .dbf is rewritten in place after the .shp and .shx.
            DbaseFileWriterCustom dwCustom = new DbaseFileWriterCustom(dbffile);
            try
            {
                dwCustom.Write(writer.Header);
                foreach (Feature f in feats)
                {
                    IAttributesTable ft = f.Attributes;

                    ArrayList obs = new ArrayList();
                    for (int x = 0; x < (writer.Header.NumFields); x++)
                    {
                        // For a new record, each column gets the supplied value or null.
                        obs.Add(ft[writer.Header.Fields[x].Name]);
                    }
                    dwCustom.Write(obs);
                }
            }
            catch (Exception ex)
            {
                throw new ArgumentException("Exception caught: " + ex.Message);
            }
            finally
            {
                dwCustom.Close();
            }

            return result;
        }

        /// <summary>
        /// Rewrites the whole shapefile with the record at zero-based position objectid changed.
        /// Its geometry is replaced when wktb is not empty, and each column named in attributes is
        /// set to the supplied value. All other records are copied unchanged. An objectid outside 0
        /// to count - 1 changes nothing, but the files are still rewritten.
        /// </summary>
        public void Update(int objectid, string wktb = "", Dictionary<string, object> attributes = null)
        {
            bool updateGeometry = false;
            bool updateAttributes = false;
            string dbffile = Shapefilename + ".dbf";

            if (!File.Exists(dbffile))
            {
                throw new ArgumentException("File " + dbffile + " not found!");
            }

            //Get information about the fields
            DbaseFileHeader fileheader = new DbaseFileHeader();
            DbaseFileReader dwReader = new DbaseFileReader(dbffile);
            fileheader = dwReader.GetHeader();

            ArrayList feats = new ArrayList();

            // Only the empty string leaves the geometry unchanged.
            if (wktb != "")
            {
                updateGeometry = true;
            }
            if (attributes != null)
            {
                updateAttributes = true;
                // Keys are cleaned and cut like column names, so a key given in the caller's
                // spelling still reaches the matching column.
                attributes = GetApplicableAttributes(attributes, true);
            }

            using (ShapefileDataReader reader = new ShapefileDataReader(Shapefilename, geoFactory))
            {
                int recordindex = 0;
                while (reader.Read())
                {
                    NetTopologySuite.IO.ShapeGeometryType shapetype = Shapefile.GetShapeType(reader.Geometry);
                    Geometry newGeometry = null;
                    if (updateGeometry)
                    {
                        // The WKT is parsed for every record and checked against that record's own
                        // shape type, so it must match the type of every record. Only the first
                        // geometry of the list is used; for an invalid polygon that is its
                        // exterior ring.
                        newGeometry = GetGeomFromWKT(wktb, null, shapetype)[0];
                    }

                    Feature feat = new Feature();
                    //hold the header
                    int count = reader.DbaseHeader.NumFields;
                    string[] headerNames = new string[count];
                    for (int i = 0; i < count; i++)
                    {
                        headerNames[i] = reader.DbaseHeader.Fields[i].Name;
                    }

                    feat.Attributes = new AttributesTable();
                    if (updateGeometry && recordindex == objectid)
                    {
                        feat.Geometry = newGeometry;
                    }
                    else
                    {
                        feat.Geometry = reader.Geometry;
                    }

                    if (recordindex == objectid && updateAttributes)
                    {
                        for (int i = 0; i < count; i++)
                        {
                            string name = headerNames[i];
                            object val = reader.GetValue(i);
                            // Columns missing from attributes keep their stored value. The != test
                            // compares object references, so a supplied value is written even when
                            // it equals the stored one.
                            if (attributes.ContainsKey(name) && attributes[name] != val)
                            {
                                val = attributes[name];
                            }
                            feat.Attributes.Add(headerNames[i], val);
                        }
                    }
                    else
                    {
                        for (int i = 0; i < count; i++)
                        {
                            object val = reader.GetValue(i);
                            feat.Attributes.Add(headerNames[i], val);
                        }
                    }
                    feats.Add(feat);
                    recordindex++;
                }
            }

            ShapefileDataWriter writer = new ShapefileDataWriter(Shapefilename, geoFactory);
            try
            {
                writer.Header = ShapefileDataWriter.GetHeader(fileheader.Fields, feats.Count);
                writer.Write(feats);
            }
            catch (Exception ex)
            {
                throw new ArgumentException("Exception caught: " + ex.Message);
            }

            DbaseFileWriterCustom dwCustom = new DbaseFileWriterCustom(dbffile);
            try
            {
                dwCustom.Write(writer.Header);
                foreach (Feature f in feats)
                {
                    IAttributesTable ft = f.Attributes;

                    ArrayList obs = new ArrayList();
                    for (int x = 0; x < (writer.Header.NumFields); x++)
                    {
                        obs.Add(ft[writer.Header.Fields[x].Name]);
                    }
                    dwCustom.Write(obs);
                }
            }
            catch (Exception ex)
            {
                throw new ArgumentException("Exception caught: " + ex.Message);
            }
            finally
            {
                dwCustom.Close();
            }
        }

        /// <summary>
        /// Removes the record at zero-based position objectid. All other records are read into
        /// memory and written back through WriteRemainingFeatures, so the records after the removed
        /// one move down one id. An objectid with no matching record rewrites the files unchanged.
        /// </summary>
        public void Delete(int objectid)
        {
            string dbffile = Shapefilename + ".dbf";

            if (!File.Exists(dbffile))
            {
                throw new ArgumentException("File " + dbffile + " not found!");
            }

            //Get information about the fields
            DbaseFileHeader fileheader = new DbaseFileHeader();
            DbaseFileReader dwReader = new DbaseFileReader(dbffile);
            fileheader = dwReader.GetHeader();

            NetTopologySuite.IO.ShapeGeometryType shapetype = NetTopologySuite.IO.ShapeGeometryType.NullShape;
            bool deleted = false;
            ArrayList feats = new ArrayList();

            using (ShapefileDataReader reader = new ShapefileDataReader(Shapefilename, geoFactory))
            {
                int recordindex = 0;
                while (reader.Read())
                {
                    Feature feat = new Feature();
                    // The last record's shape type is kept, so an empty file of that type can be
                    // written when the only record is deleted.
                    shapetype = Shapefile.GetShapeType(reader.Geometry);
                    //hold the header
                    int count = reader.DbaseHeader.NumFields;
                    string[] headerNames = new string[count];
                    for (int i = 0; i < count; i++)
                    {
                        headerNames[i] = reader.DbaseHeader.Fields[i].Name;
                    }

                    feat.Attributes = new AttributesTable();
                    for (int i = 0; i < count; i++)
                    {
                        object val = reader.GetValue(i);
                        feat.Attributes.Add(headerNames[i], val);
                    }
                    feat.Geometry = reader.Geometry;

                    if (recordindex != objectid)
                    {
                        feats.Add(feat);
                    }
                    else
                    {
                        deleted = true;
                    }
                    recordindex++;
                }
                reader.Close();
            }

            // deleted tells WriteRemainingFeatures whether an empty result comes from a removal.
            WriteRemainingFeatures(feats, fileheader, dbffile, deleted, shapetype);
        }

        /// <summary>
        /// Removes several records in one pass by their zero-based positions as they are before the
        /// call, so ids from GetAllIds can be passed together without shifting. ArrayList.Contains
        /// compares with Equals, so the ids must be boxed Int32 values; a long 3 does not match
        /// record 3.
        /// </summary>
        public void Delete(ArrayList objectids)
        {
            string dbffile = Shapefilename + ".dbf";

            if (!File.Exists(dbffile))
            {
                throw new ArgumentException("File " + dbffile + " not found!");
            }

            //Get information about the fields
            DbaseFileHeader fileheader = new DbaseFileHeader();
            DbaseFileReader dwReader = new DbaseFileReader(dbffile);
            fileheader = dwReader.GetHeader();

            NetTopologySuite.IO.ShapeGeometryType shapetype;
            bool deleted = false;
            ArrayList feats = new ArrayList();

            using (ShapefileDataReader reader = new ShapefileDataReader(Shapefilename, geoFactory))
            {
                // Here the shape type comes from the file header, so it is known even for a file
                // with no records.
                shapetype = reader.ShapeHeader.ShapeType;
                int recordindex = 0;
                while (reader.Read())
                {
                    Feature feat = new Feature();
                    //hold the header
                    int count = reader.DbaseHeader.NumFields;
                    string[] headerNames = new string[count];
                    for (int i = 0; i < count; i++)
                    {
                        headerNames[i] = reader.DbaseHeader.Fields[i].Name;
                    }

                    feat.Attributes = new AttributesTable();
                    for (int i = 0; i < count; i++)
                    {
                        object val = reader.GetValue(i);
                        feat.Attributes.Add(headerNames[i], val);
                    }
                    feat.Geometry = reader.Geometry;

                    if (!objectids.Contains(recordindex))
                    {
                        feats.Add(feat);
                    }
                    else
                    {
                        deleted = true;
                    }
                    recordindex++;
                }
            }

            WriteRemainingFeatures(feats, fileheader, dbffile, deleted, shapetype);
        }

        /// <summary>
        /// Writes the kept features back to the files. With at least one feature, the shape files
        /// and the .dbf are rewritten with the original columns and the new count. With none left
        /// after a removal, an empty .shp and .shx of shapetype are written, plus a .dbf holding
        /// only the header. With none and nothing removed, the files are left untouched.
        /// </summary>
        private void WriteRemainingFeatures(ArrayList feats, DbaseFileHeader fileheader, string dbffile, bool deleted, NetTopologySuite.IO.ShapeGeometryType shapetype)
        {
            if (feats.Count > 0)
            {
                ShapefileDataWriter writer = new ShapefileDataWriter(Shapefilename, geoFactory);
                try
                {
                    writer.Header = ShapefileDataWriter.GetHeader(fileheader.Fields, feats.Count);
                    writer.Write(feats);
                }
                catch (Exception ex)
                {
                    throw new ArgumentException("Exception caught: " + ex.Message);
                }

                DbaseFileWriterCustom dwCustom = new DbaseFileWriterCustom(dbffile);
                try
                {
                    dwCustom.Write(writer.Header);
                    foreach (Feature f in feats)
                    {
                        IAttributesTable ft = f.Attributes;

                        ArrayList obs = new ArrayList();
                        for (int x = 0; x < (writer.Header.NumFields); x++)
                        {
                            // Values are taken by header field name from the attribute tables read
                            // from the file, so every name is present.
                            obs.Add(ft[writer.Header.Fields[x].Name]);
                        }
                        dwCustom.Write(obs);
                    }
                    // Returning inside try still runs the finally that closes the .dbf writer, and
                    // it skips the branch for an empty file.
                    return;
                }
                catch (Exception ex)
                {
                    throw new ArgumentException("Exception caught: " + ex.Message);
                }
                finally
                {
                    dwCustom.Close();
                }
            }

            if (feats.Count == 0 && deleted)
            {
                try
                {
                    WriteEmptyShapeFile(Shapefilename, shapetype);
                }
                catch (Exception ex)
                {
                    throw new ArgumentException("Exception caught: " + ex.Message);
                }

                DbaseFileWriterCustom dwCustom = new DbaseFileWriterCustom(dbffile);
                try
                {
                    // The header is reused with zero records, so the columns survive when every
                    // row is deleted.
                    fileheader.NumRecords = 0;
                    dwCustom.Write(fileheader);
                }
                catch (Exception ex)
                {
                    throw new ArgumentException("Exception caught: " + ex.Message);
                }
                finally
                {
                    dwCustom.Close();
                }
            }
        }

        /// <summary>
        /// The ids are the positions 0 to RecordCount - 1, for example [0, 1, 2] for three records.
        /// They are not stored in the file and change after a delete.
        /// </summary>
        public List<int> GetAllIds()
        {
            List<int> result = new List<int>();

            ShapefileDataReader reader = new ShapefileDataReader(Shapefilename, geoFactory);
            int recordCount = reader.RecordCount;
            // Only the count is needed, so the reader is closed at once.
            reader.Close();
            reader.Dispose();

            for (int i = 0; i < recordCount; i++)
            {
                result.Add(i);
            }

            return result;
        }

        /// <summary>
        /// The geometry of the record at the zero-based index recordIndex as WKT, or null when
        /// there is no such record.
        /// </summary>
        public string Select(int recordIndex)
        {
            using (ShapefileDataReader reader = new ShapefileDataReader(Shapefilename, geoFactory))
            {
                int recordindex = 0;
                while (reader.Read())
                {
                    // Records are read one by one up to the requested index, so the cost grows
                    // with the position.
                    if (recordindex == recordIndex)
                    {
                        return reader.Geometry.AsText();
                    }
                    recordindex++;
                }
            }
            return null;
        }

        /// <summary>
        /// Turns attribute names into unique dBase column names and keeps each name's type.
        /// Characters other than ASCII letters, digits, '_' and '|' are removed, because '|' inside
        /// the brackets is a literal. An empty result becomes "0", and names are cut to
        /// Columnlength.
        /// </summary>
        public Dictionary<string, Type> GetApplicableDataTypes(Dictionary<string, Type> datatypes)
        {
            Dictionary<string, Type> result = new Dictionary<string, Type>();

            foreach (KeyValuePair<string, Type> datatype in datatypes)
            {
                string attributecolumnname = datatype.Key;
                attributecolumnname = Regex.Replace(attributecolumnname, "[^A-Z|a-z|0-9|_]", "");
                attributecolumnname = string.IsNullOrEmpty(attributecolumnname) ? "0" : attributecolumnname;

                if (attributecolumnname.Length > Columnlength)
                {
                    attributecolumnname = attributecolumnname.Substring(0, Columnlength);
                }

                if (!result.ContainsKey(attributecolumnname))
                {
                    result.Add(attributecolumnname, datatype.Value);
                }
                else
                {
                    // On a clash, the last characters are replaced by a counter, so the length
                    // never grows. With "area1" already taken, "area-1" becomes "area0"; if that
                    // is taken too, "area1" and then "area2" are tried. From 10 onward, the
                    // counter replaces two characters.
                    int col = 0;
                    do
                    {
                        attributecolumnname = attributecolumnname.Substring(0, attributecolumnname.Length - col.ToString().Length);
                        attributecolumnname += col.ToString();
                        col++;
                    } while (result.ContainsKey(attributecolumnname));

                    result.Add(attributecolumnname, datatype.Value);
                }
            }

            return result;
        }

        /// <summary>
        /// Cleans each feature's attribute names by the same rules and replaces the feature's
        /// Attributes with the renamed table. The input features are therefore changed, and the
        /// same list is returned. Clashes are resolved per feature, in that feature's name order.
        /// </summary>
        public List<Feature> GetApplicableFeatureCollection(List<Feature> featureCollection)
        {
            foreach (Feature f in featureCollection)
            {
                AttributesTable applicableAttributes = new AttributesTable();
                foreach (string attname in f.Attributes.GetNames())
                {
                    string attributecolumnname = attname;
                    attributecolumnname = Regex.Replace(attributecolumnname, "[^A-Z|a-z|0-9|_]", "");
                    attributecolumnname = string.IsNullOrEmpty(attributecolumnname) ? "0" : attributecolumnname;

                    if (attributecolumnname.Length > Columnlength)
                    {
                        attributecolumnname = attributecolumnname.Substring(0, Columnlength);
                    }

                    if (!applicableAttributes.Exists(attributecolumnname))
                    {
                        // Each value is copied by its original name from the old table.
                        applicableAttributes.Add(attributecolumnname, f.Attributes[attname]);
                    }
                    else
                    {
                        int col = 0;
                        do
                        {
                            attributecolumnname = attributecolumnname.Substring(0, attributecolumnname.Length - col.ToString().Length);
                            attributecolumnname += col.ToString();
                            col++;
                        } while (applicableAttributes.Exists(attributecolumnname));

                        applicableAttributes.Add(attributecolumnname, f.Attributes[attname]);
                    }
                }
                f.Attributes = applicableAttributes;
            }

            return featureCollection;
        }

        /// <summary>
        /// Cleans dictionary keys the same way for Insert and Update and returns a new dictionary
        /// with the same values. Names are cut to Columnlength only when reducecolumnwidth is true,
        /// and clashes get the counter suffix used in GetApplicableDataTypes.
        /// </summary>
        public Dictionary<string, object> GetApplicableAttributes(Dictionary<string, object> attributes, bool reducecolumnwidth = false)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();

            foreach (KeyValuePair<string, object> attribute in attributes)
            {
                string attributecolumnname = attribute.Key;
                attributecolumnname = Regex.Replace(attributecolumnname, "[^A-Z|a-z|0-9|_]", "");
                attributecolumnname = string.IsNullOrEmpty(attributecolumnname) ? "0" : attributecolumnname;

                if (reducecolumnwidth && attributecolumnname.Length > Columnlength)
                {
                    attributecolumnname = attributecolumnname.Substring(0, Columnlength);
                }

                if (!result.ContainsKey(attributecolumnname))
                {
                    result.Add(attributecolumnname, attribute.Value);
                }
                else
                {
                    int col = 0;
                    do
                    {
                        attributecolumnname = attributecolumnname.Substring(0, attributecolumnname.Length - col.ToString().Length);
                        attributecolumnname += col.ToString();
                        col++;
                    } while (result.ContainsKey(attributecolumnname));

                    result.Add(attributecolumnname, attribute.Value);
                }
            }

            return result;
        }
    }
}
