/*
 * Holds one NetTopologySuite geometry as a geoprocessing input and turns it into values through a
 * format string. Binding checks the geometry against the allowed GpGeometryInputType flags, and
 * reading repeats that check. GetValue(Geometry, string) tries three forms in order: a "wkt(...)"
 * function, the bare "{name}" returning the geometry itself, and "{name:property}" resolved to
 * SRID or, for points, a coordinate. The wkt form recurses on its inner format string, so
 * "wkt({name})" and "wkt({name:X})" both work.
 */
using System;
using System.Linq;
using NetTopologySuite.Geometries;

namespace quanelin.Core3.Web.MapResources
{
    /// <summary>
    /// A GpInputParam class of Type Geometry
    /// </summary>
    public class GpGeometryInputParam : GpInputParam<Geometry>
    {
        /// <summary>
        /// None covers plain and property access; Wkt wraps an inner format string and returns its
        /// result as text.
        /// </summary>
        protected enum Function
        {
            None = 0,
            Wkt
        }

        /// <summary>
        /// Flag set of accepted geometry kinds; both constructors default to Point, Line and
        /// Polygon together.
        /// </summary>
        private GpGeometryInputType geometryTypes;

        /// <summary>
        /// Gets the ParamType for this IGpInputParam.
        /// </summary>
        public override string ParamType
        {
            get { return "geometry"; }
        }

        /// <summary>
        /// The Geometry associated with this IGpInputParam.
        /// </summary>
        public Geometry Geometry
        {
            // Null while nothing is bound, since the as cast yields null.
            get { return value as Geometry; }
        }

        /// <summary>
        /// The supported Types for this IGpInputParam.
        /// </summary>
        public GpGeometryInputType GeometryTypes
        {
            get { return this.geometryTypes; }
        }

        /// <summary>
        /// Intializes a new instance of GpGeometryInputParam.
        /// </summary>
        /// <param name="name">Name of the GpInputParam.</param>
        /// <param name="types">Supported Types for the value</param>
        public GpGeometryInputParam(string name, GpGeometryInputType types = GpGeometryInputType.Point | GpGeometryInputType.Line | GpGeometryInputType.Polygon)
            : base(name)
        {
            this.geometryTypes = types;
        }

        /// <summary>
        /// Intializes a new instance of GpGeometryInputParam.
        /// </summary>
        /// <param name="name">Name of the GpInputParam.</param>
        /// <param name="title">Title of the GpInputParam.</param>
        /// <param name="types">Supported Types for the value.</param>
        public GpGeometryInputParam(string name, string title, GpGeometryInputType types = GpGeometryInputType.Point | GpGeometryInputType.Line | GpGeometryInputType.Polygon)
            : base(name, title)
        {
            this.geometryTypes = types;
        }

        /// <summary>
        /// Bind a value to this GpInputParam.
        /// </summary>
        /// <param name="value">The value to bind as Geometry.</param>
        public override void Bind(Geometry value)
        {
            if (!CheckGeometryType(value))
            {
                throw new ArgumentException(
                    String.Concat(@"Value is none of the supported GeometryTypes (", 
                    this.geometryTypes.ToString(), ")"));
            }

            base.Bind(value);
        }

        /// <summary>
        /// Bind a value to this GpInputParam.
        /// </summary>
        /// <param name="value">The value to bind as Geometry.</param>
        public override void Bind(object value)
        {
            // This overload is the one reached through a GpInputParam reference, as in
            // GpProcess.Process, so the type check applies there too. Null or a non-geometry fails
            // the check and throws ArgumentException.
            if (!CheckGeometryType(value))
            {
                throw new ArgumentException(
                    String.Concat(@"Value is none of the supported GeometryTypes (",
                    this.geometryTypes.ToString(), ")"));
            }

            base.Bind(value);
        }

        /// <summary>
        /// Each allowed flag widens the accepted set: Point admits Point and MultiPoint, Line
        /// admits LineString and MultiLineString, Polygon admits Polygon and MultiPolygon. Later
        /// tests run only while nothing has matched, so a match is never reset. With Line |
        /// Polygon, a MultiPolygon passes on the third test; null and a GeometryCollection never
        /// pass.
        /// </summary>
        private bool CheckGeometryType(object value)
        {
            bool isSupported = false;

            if (geometryTypes.HasFlag(GpGeometryInputType.Point))
            {
                isSupported = value is Point || value is MultiPoint;
            }

            if (!isSupported && geometryTypes.HasFlag(GpGeometryInputType.Line))
            {
                isSupported = value is LineString || value is MultiLineString;
            }

            if (!isSupported && geometryTypes.HasFlag(GpGeometryInputType.Polygon))
            {
                isSupported = value is Polygon || value is MultiPolygon;
            }

            return isSupported;            
        }

        protected override object GetValue(object value, string formatstring)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }
            if (!(value is Geometry))
            {
                throw new ArgumentException("Value has to be a Geometry.", "value");
            }

            var v = value as Geometry;
            return this.GetValue(v, formatstring);
        }

        protected object GetValue(Geometry value, string formatstring)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }
            // Checked again because Clone assigns the value field directly without going through
            // Bind.
            if (!CheckGeometryType(value))
            {
                throw new ArgumentException(
                    String.Concat(@"Value is none of the supported GeometryTypes (", 
                        geometryTypes.ToString(), ")"));
            }
            if (String.IsNullOrEmpty(formatstring))
            {
                throw new ArgumentException(
                    @"Invalid formatstring.", "formatstring");
            }

            // Trimming comes before the function test and the "{name}" comparison, so surrounding
            // spaces are tolerated but inner ones are not.
            formatstring = formatstring.Trim();
            var function = GetFunction(formatstring);
            if (function != Function.None)
            {
                return this.GetValue(value, formatstring, function);
            }
            else if (formatstring == String.Format(@"{{{0}}}", this.Name))
            {
                return value;
            }

            // Anything else must be "{name:property}"; malformed strings throw from
            // GetSpecialValueName.
            string valuename = GetSpecialValueName(formatstring);
            return this.GetSpecialValue(value, valuename);
        }

        /// <summary>
        /// The single Wkt argument is evaluated by GetValue(Geometry, string) and turned into text
        /// with ToString(). So "wkt({shape})" gives the geometry's ToString() text and
        /// "wkt({shape:SRID})" gives the SRID as a string. Zero or two arguments throw.
        /// </summary>
        protected object GetValue(Geometry value, string formatstring, Function function)
        {
            if (function == Function.Wkt)
            {
                string[] args = GpHelpers.GetFunctionArguments(formatstring);
                if (args.Length != 1)
                {
                    throw new ArgumentException(
                        @"Invalid formatstring, function wkt needs 1 parameter.",
                        "formatstring");
                }
                return (this.GetValue(value, args[0])).ToString();
            }

            throw new InvalidOperationException(
                String.Concat(@"Function '", function.ToString(), @"' is not supported.")); 
        }

        /// <summary>
        /// Same rules as the other parameters: trimmed, at least five characters, braced, exactly
        /// one colon, and the part before it equal to Name. "{shape:X}" gives "X".
        /// </summary>
        protected string GetSpecialValueName(string formatstring)
        {
            if (String.IsNullOrEmpty(formatstring))
            {
                throw new ArgumentException(
                    @"formatstring cannot be null or empty.", "formatstring");
            }

            formatstring = formatstring.Trim();

            if (formatstring.Length < 5)
            {
                throw new ArgumentException(
                    @"Invalid formatstring.", "formatstring");
            }

            if (formatstring[0] != '{' || formatstring[formatstring.Length - 1] != '}')
            {
                throw new ArgumentException(
                    @"Invalid formatstring.", "formatstring");
            }

            formatstring = formatstring.Substring(1, formatstring.Length - 2);

            string[] strings = formatstring.Split(':');
            if (strings.Length != 2)
            {
                throw new ArgumentException(
                    @"Invalid formatstring.", "formatstring");
            }
            if (strings[0] != this.Name)
            {
                throw new ArgumentException(
                    @"Invalid formatstring, parameter name is wrong.", "formatstring");
            }

            return strings[1];
        }

        /// <summary>
        /// SRID is tested first, so it works for every geometry kind. X, Y, M and Z are honoured
        /// only for a Point; other names, or these on a non-point, throw.
        /// </summary>
        protected object GetSpecialValue(Geometry geom, string valuename)
        {
            if (valuename == "SRID")
            {
                return geom.SRID;
            }
            else if (geom is Point)
            {
                return GetSpecialValueForPoint(geom as Point, valuename);
            }


            throw new ArgumentException(
                        String.Concat(@"Special value '",
                        valuename,
                        @"' is not supported."));

        }

        /// <summary>
        /// Names are matched case-sensitively, so "x" throws; each result is the point's coordinate
        /// as NetTopologySuite exposes it.
        /// </summary>
        protected object GetSpecialValueForPoint(Point geom, string valuename)
        {
            if (valuename == "X")
            {
                return geom.X;
            }
            else if (valuename == "Y")
            {
                return geom.Y;
            }
            else if (valuename == "M")
            {
                return geom.M;
            }
            else if (valuename == "Z")
            {
                return geom.Z;
            }
            else
            {
                throw new ArgumentException(
                        String.Concat(@"Special value '",
                        valuename,
                        @"' is not supported."));
            }
        }

        /// <summary>
        /// Expects a non-null, already trimmed string, which GetValue(Geometry, string) ensures
        /// before calling.
        /// </summary>
        protected Function GetFunction(string formatstring)
        {
            var function = Function.None;

            if (formatstring.StartsWith(@"wkt(") && formatstring.EndsWith(")"))
            {
                function = Function.Wkt;
            }

            return function;
        }

        /// <summary>
        /// Clone the GpInputParam with the same value.
        /// </summary>
        /// <returns>Clone of this GpInputParam.</returns>
        public override object Clone()
        {
            // Allowed types come from this instance; a bound value is assigned directly, so the
            // clone shares the same Geometry object.
            var cl = new GpGeometryInputParam(this.Name, this.Title, this.geometryTypes);
            if (this.value != null)
            {
                cl.value = this.value;
            }
            return cl;
        }
    }
}
