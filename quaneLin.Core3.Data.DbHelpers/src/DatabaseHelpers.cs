/*
 * Supports a data layer that filters, maps and describes database rows. DbModelFilter holds
 * per-property lists of PropertyFilter operator/value pairs and converts them to and from a
 * compact text form, name[BOOLOP](op'value'...), in which single quotes inside values are doubled.
 * TableInfo turns a list of ColumnInfo schema rows into C# property declarations or a select
 * statement. DbRepository fills model objects from DataRow values by reflection: it picks the
 * column from a Column attribute or the property name, skips NotMapped properties and converts
 * each cell through DbUtility.Convert. It also round-trips objects through DataContract XML, while
 * DbUtility maps between CLR types and DbType values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.IO;
using System.Xml;
using System.Reflection;
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations;

namespace quaneLin.Core3.Data.DbHelpers
{
    /// <summary>
    /// Marks a property that fillObject leaves alone through isColumnMapped; being declared in this
    /// namespace, it is the type those NotMappedAttribute lookups resolve to.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public class NotMappedAttribute : Attribute
    {
        public NotMappedAttribute() { }
    }

    /// <summary>
    /// Groups the filters for each column under the property name they apply to, and writes them to
    /// and reads them from a single text expression.
    /// </summary>
    public class DbModelFilter : ICloneable
    {
        /// <summary>
        /// Maps a property name to its filter list; each name appears at most once, because both
        /// add methods skip a name already present.
        /// </summary>
        Dictionary<string, PropertyFilterList> _propertiesFilters;

        /// <summary>
        /// Returns a new array of the keys on each call, in the dictionary's enumeration order.
        /// </summary>
        public string[] PropertyNames
        {
            get { return this._propertiesFilters.Keys.ToArray(); }
        }

        /// <summary>
        /// Exposes the live dictionary, so changes made through it are not held to the first-wins
        /// rule of the add methods.
        /// </summary>
        public Dictionary<string, PropertyFilterList> PropertiesFilters
        {
            get { return this._propertiesFilters; }
        }

        public DbModelFilter()
        {
            this._propertiesFilters = new Dictionary<string, PropertyFilterList>();
        }

        /// <summary>
        /// If propertyName is already present, the new list is dropped without error; the first
        /// list added for a name wins.
        /// </summary>
        public void AddFilters(string propertyName, PropertyFilterList filters)
        {
            if (!this._propertiesFilters.ContainsKey(propertyName))
            {
                this._propertiesFilters.Add(propertyName, filters);
            }
        }

        /// <summary>
        /// Wraps one operator/value pair in a list joined with FilterBoolOperator.And; like
        /// AddFilters it does nothing for a name already present, and it does not append to that
        /// name's list.
        /// </summary>
        public void AddFilter(string propertyName, string foperator, string value)
        {
            if (!this._propertiesFilters.ContainsKey(propertyName))
            {
                PropertyFilterList filterlst = new PropertyFilterList(DbHelpers.FilterBoolOperator.And, new PropertyFilter(foperator, value));
                this._propertiesFilters.Add(propertyName, filterlst);
            }
        }

        /// <summary>
        /// Parses the ToExpression format. For Name[AND](='a''b'&lt;&gt;'c') the outer loop finds
        /// '[' at 4 and ']' at 8, giving property Name and bool operator AND, then cuts past '(' to
        /// leave ='a''b'&lt;&gt;'c'). The inner loop reads operator = with value a'b, then &lt;&gt;
        /// with value c, and stops when no quote remains. Null or empty input yields an empty
        /// filter.
        /// </summary>
        public static DbModelFilter FromExpression(string expression)
        {
            DbModelFilter filter = new DbModelFilter();

            if (!string.IsNullOrEmpty(expression))
            {
                expression = expression.Trim();
                int startpos = expression.IndexOf('[');

                // Each pass consumes one property block; once its ')' is cut off, the next '['
                // found begins the next block.
                while (startpos < expression.Length && startpos > -1)
                {
                    int endpos = expression.IndexOf(']', startpos);
                    // A later block may start with a comma separator left behind once the previous
                    // ')' is removed, so that comma is dropped from the name.
                    string propertyname = expression[0] == ','
                                                ? expression.Substring(1, startpos - 1)
                                                : expression.Substring(0, startpos);
                    string columnboolop = expression.Substring(startpos + 1, endpos - startpos - 1);
                    PropertyFilterList filterlist = new PropertyFilterList(columnboolop);

                    // Everything up to and including '(' is removed, so the operator text before
                    // the first quote starts at index 0 of the rest.
                    int vstartpos = expression.IndexOf('(', endpos);
                    expression = expression.Substring(vstartpos + 1);

                    int strendpos = -1;
                    int vstrfirstpos = expression.IndexOf('\'');
                    int vnextcolumnpos = expression.IndexOf('[');

                    // Keeps reading pairs while a quote comes before the next '[' or no '['
                    // remains, so quotes that belong to the next property block are not taken into
                    // this list.
                    while ((vstrfirstpos < vnextcolumnpos && vstrfirstpos > -1) || (vstrfirstpos > -1 && vnextcolumnpos < 0))
                    {
                        for (int f = vstrfirstpos + 1; f < expression.Length; f++)
                        {
                            char s = expression[f];
                            // '0' stands in for the position past the end, so a quote in the last
                            // position counts as a closing quote.
                            char es = f + 1 < expression.Length ? expression[f + 1] : '0';

                            // A doubled quote is an escaped quote inside the value; skipping its
                            // second half keeps it from being read as the closing quote.
                            if (s == '\'' && es == '\'')
                            {
                                f++;
                                continue;
                            }
                            else if (s == '\'' && es != '\'')
                            {
                                strendpos = f;
                                break;
                            }
                        }

                        // The operator is all the text between the previous closing quote, or the
                        // opening parenthesis, and this value's opening quote.
                        string foperator = expression.Substring(0, vstrfirstpos);
                        string fvalue = expression.Substring(vstrfirstpos + 1, strendpos - vstrfirstpos - 1);
                        // Undoes the doubling that ToExpression applies, so a''b becomes a'b.
                        fvalue = fvalue.Replace("''", "'");
                        filterlist.Add(new PropertyFilter() { Operator = foperator, Value = fvalue });

                        // Cuts off the consumed pair, so the next operator starts at index 0.
                        expression = expression.Substring(strendpos + 1);
                        vnextcolumnpos = expression.IndexOf('[');
                        vstrfirstpos = expression.IndexOf('\'');
                    }

                    filter.AddFilters(propertyname, filterlist);
                    // Drops the block's closing ')' before searching for the next '['.
                    expression = expression.Substring(1);
                    startpos = expression.IndexOf('[');
                }
            }

            return filter;
        }

        public static DbModelFilter FromExpression(string[] expressionlist)
        {
            // Joins the pieces with no separator, so together they must form one expression, such
            // as Name[AND](='x') followed by Age[OR](>'5'); a null array becomes an empty filter.
            return FromExpression(expressionlist != null ? string.Join("", expressionlist) : string.Empty);
        }

        /// <summary>
        /// Writes each property as name[BOOLOP] followed by a parenthesised run of operator'value'
        /// pairs with no separators, in dictionary order. Name→AND{= x} and Age→OR{&gt; 5} give
        /// Name[AND](='x')Age[OR](&gt;'5'), which FromExpression reads back. Quotes inside values
        /// are doubled.
        /// </summary>
        public string ToExpression()
        {
            string filter = string.Empty;

            foreach (string vpropname in this._propertiesFilters.Keys)
            {
                PropertyFilterList filterlist = this._propertiesFilters[vpropname];
                filter += string.Format("{0}[{1}](", vpropname, filterlist.BoolOperator);

                foreach (PropertyFilter pfilter in filterlist)
                {
                    filter += string.Format("{0}'{1}'", pfilter.Operator, pfilter.Value.ToString().Replace("'", "''"));
                }

                filter += ")";
            }

            return filter;
        }

        /// <summary>
        /// Adds a cloned list for each name through AddFilters, so no list or PropertyFilter is
        /// shared with the source.
        /// </summary>
        public object Clone()
        {
            DbModelFilter filter = new DbModelFilter();

            foreach (string vpropname in this._propertiesFilters.Keys)
            {
                filter.AddFilters(vpropname, this._propertiesFilters[vpropname].Clone() as PropertyFilterList);
            }

            return filter;
        }
    }

    /// <summary>
    /// An ordered list of operator/value pairs for one property, plus the text that joins them,
    /// such as FilterBoolOperator.And or Or; ToExpression writes that text between brackets.
    /// </summary>
    public class PropertyFilterList : List<PropertyFilter>, ICloneable
    {
        public string BoolOperator { get; set; }

        public PropertyFilterList() : base() { }

        public PropertyFilterList(string boolOperator)
            : base()
        {
            this.BoolOperator = boolOperator;
        }

        public PropertyFilterList(string boolOperator, params PropertyFilter[] filters)
            : base(filters)
        {
            this.BoolOperator = boolOperator;
        }

        /// <summary>
        /// Copies the bool operator and clones each PropertyFilter into a new list, so the copy
        /// shares no filter objects.
        /// </summary>
        public object Clone()
        {
            PropertyFilterList filterlist = new PropertyFilterList(this.BoolOperator);

            foreach (PropertyFilter pfilter in this)
            {
                filterlist.Add(pfilter.Clone() as PropertyFilter);
            }

            return filterlist;
        }
    }

    /// <summary>
    /// One comparison: Operator holds text such as a FilterOperator constant and Value holds the
    /// operand as text; Clone copies both strings into a new instance.
    /// </summary>
    public class PropertyFilter : ICloneable
    {
        public string Value { get; set; }

        public string Operator { get; set; }

        public PropertyFilter() : base() { }

        public PropertyFilter(string foperator, string value)
        {
            this.Operator = foperator;
            this.Value = value;
        }

        public object Clone()
        {
            PropertyFilter pfilter = new PropertyFilter(this.Operator, this.Value);
            return pfilter;
        }
    }

    /// <summary>
    /// Describes one table column. Each Column name equals its property name, so
    /// DbRepository.fillObject can fill this type from a schema result whose columns use those
    /// names.
    /// </summary>
    public class ColumnInfo
    {
        [Display(Name = "Column name")]
        [Column("ColumnName")]
        public string ColumnName { get; set; }

        [Display(Name = "Data Type")]
        [Column("DataType")]
        public string DataType { get; set; }

        [Display(Name = "Maximum Length")]
        [Column("MaximumLength")]
        public int? MaximumLength { get; set; }

        [Display(Name = "Is Nullable")]
        [Column("IsNullable")]
        public bool IsNullable { get; set; }
    }

    /// <summary>
    /// Holds a table's columns together with the paging totals that IDbModelList requires, plus the
    /// table and database names used when generating code or SQL.
    /// </summary>
    public class TableInfo : List<ColumnInfo>, IDbModelList<ColumnInfo>
    {
        public int TotalRecords { get; set; }
        public int CurrentPage { get; set; }
        public int TotalPages { get; set; }
        public int PageSize { get; set; }

        public string TableName { get; set; }
        public string DatabaseName { get; set; }

        /// <summary>
        /// For each column, emits a DisplayName attribute, a Column attribute with the raw name and
        /// an auto-property. A non-nullable int column ORDER_ID gives DisplayName("OrderId"),
        /// Column("ORDER_ID") and public int OrderId { get; set; }. Lines end in \n, and an empty
        /// list gives an empty string.
        /// </summary>
        public string ToModelCSharp()
        {
            string code = string.Empty;

            foreach (ColumnInfo cinfo in this)
            {
                code += string.Format("[DisplayName(\"{0}\")]\n", getDisplayName(cinfo.ColumnName));
                code += string.Format("[Column(\"{0}\")]\n", cinfo.ColumnName);
                code += string.Format("public {0} {1} {{ get; set; }}\n", getCSharpDataType(cinfo), getPropertyName(cinfo.ColumnName));
                code += "\n";
            }

            return code;
        }

        /// <summary>
        /// Builds select COL1,COL2 from TABLE, upper-casing every column and the table name;
        /// columns id and name in table users give select ID,NAME from USERS. The trailing comma is
        /// cut by keeping all but the last character, and TableName must be set.
        /// </summary>
        public string ToSelectSqlAll()
        {
            string code = "select ";

            foreach (ColumnInfo cinfo in this)
            {
                code += String.Format("{0},", cinfo.ColumnName.ToUpper());
            }

            code = String.Format("{0} from {1}", code.Substring(0, code.Length - 1), this.TableName.ToUpper());
            
            return code;
        }

        #region private methods

        /// <summary>
        /// Splits on underscores, drops empty parts and capitalises each part's first letter while
        /// lower-casing the rest: ORDER_ID gives OrderId and __total gives Total, while a name made
        /// only of underscores gives an empty string.
        /// </summary>
        private string getPropertyName(string columnname)
        {
            string propertyname = string.Empty;
            string[] snames = columnname.Split("_".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

            foreach (string sname in snames)
            {
                propertyname = propertyname +
                                (sname.ToUpper()[0]) +
                                (sname.Length > 1 ? sname.Substring(1).ToLower() : "");
            }

            return propertyname;
        }

        private string getDisplayName(string columnname)
        {
            return getPropertyName(columnname);
        }

        /// <summary>
        /// Maps SQL type names to C# type names, adding ? for nullable value types. smallint widens
        /// to int, varbinary and nvarchar ignore IsNullable, and any other name is emitted
        /// unchanged, so bit would appear as-is in the generated code.
        /// </summary>
        private string getCSharpDataType(ColumnInfo cinfo)
        {
            switch (cinfo.DataType)
            {
                case "varbinary":
                    return "byte[]";

                case "smallint":
                    return cinfo.IsNullable ? "int?" : "int";

                case "int":
                    return cinfo.IsNullable ? "int?" : "int";

                case "decimal":
                    return cinfo.IsNullable ? "decimal?" : "decimal";

                case "datetime":
                    return cinfo.IsNullable ? "DateTime?" : "DateTime";

                case "nvarchar":
                    return "string";

                case "float":
                    return cinfo.IsNullable ? "double?" : "double";

                default:
                    return cinfo.DataType;
            }
        }

        #endregion
    }

    /// <summary>
    /// Base for repositories that turn DataRow results into model objects through reflection and
    /// that store objects as DataContract XML.
    /// </summary>
    public abstract class DbRepository
    {
        /// <summary>
        /// this is in seconds (no of secs till query timeout)
        /// </summary>
        public int CommandTimeout = 30;

        #region protected methods

        /// <summary>
        /// The type needs a public parameterless constructor, since Activator.CreateInstance is
        /// called with no arguments; the new instance is then filled from the row.
        /// </summary>
        protected object createObject(Type modeltype, DataRow row)
        {
            object model = Activator.CreateInstance(modeltype);
            fillObject(model, row);

            return model;
        }

        /// <summary>
        /// Walks the public properties of the object's runtime type and sets each one not marked
        /// NotMapped from the column that getColumnName names; a property whose column is absent
        /// from the row's table keeps its current value.
        /// </summary>
        protected void fillObject(object obj, DataRow row)
        {
            PropertyInfo[] properties = obj.GetType().GetProperties();

            foreach (PropertyInfo prop in properties)
            {
                if (isColumnMapped(prop))
                {
                    string columnname = getColumnName(prop);
                    // Values pass through convertObject, so a property of an unsupported type
                    // throws only when its column is present.
                    if (row.Table.Columns.Contains(columnname)) prop.SetValue(obj, convertObject(row[columnname], prop.PropertyType), null);
                }
            }
        }

        /// <summary>
        /// DBNull becomes null only for the nullable targets and string. For int, DateTime, bool,
        /// decimal and double, a DBNull value goes to System.Convert and fails.
        /// </summary>
        protected object convertObject(object obj, Type objtype)
        {
            if (objtype == typeof(string)) return DbUtility.Convert.ToStringN(obj);
            if (objtype == typeof(int)) return DbUtility.Convert.ToInt32(obj);
            if (objtype == typeof(int?)) return DbUtility.Convert.ToInt32N(obj);
            if (objtype == typeof(DateTime)) return DbUtility.Convert.ToDateTime(obj);
            if (objtype == typeof(DateTime?)) return DbUtility.Convert.ToDateTimeN(obj);
            if (objtype == typeof(bool?)) return DbUtility.Convert.ToBoolN(obj);
            if (objtype == typeof(bool)) return DbUtility.Convert.ToBool(obj);
            if (objtype == typeof(decimal)) return DbUtility.Convert.ToDecimal(obj);
            if (objtype == typeof(decimal?)) return DbUtility.Convert.ToDecimalN(obj);
            if (objtype == typeof(double)) return DbUtility.Convert.ToDouble(obj);
            if (objtype == typeof(double?)) return DbUtility.Convert.ToDoubleN(obj);
            if (objtype == typeof(byte[])) return obj as byte[];

            throw new Exception(string.Format("type {0} not supported", objtype));
        }

        /// <summary>
        /// propertyname must name a public property of modeltype, because the lookup result is used
        /// without a null check; the same holds for the other Type/string overloads.
        /// </summary>
        protected string getColumnName(Type modeltype, string propertyname)
        {
            PropertyInfo propinfo = modeltype.GetProperty(propertyname);
            return getColumnName(propinfo);
        }

        protected string getColumnName(PropertyInfo propinfo)
        {
            object[] cols = propinfo.GetCustomAttributes(typeof(ColumnAttribute), true);

            // Only the first Column attribute found is used; without one, the property name is the
            // column name.
            string name = cols.Length < 1 ? propinfo.Name : (cols[0] as ColumnAttribute).Name;
            return name;
        }

        protected Type getPropertyType(Type modeltype, string propertyname)
        {
            PropertyInfo propinfo = modeltype.GetProperty(propertyname);
            return getPropertyType(propinfo);
        }

        protected Type getPropertyType(PropertyInfo propinfo)
        {
            return propinfo.PropertyType;
        }

        protected bool isColumnMapped(Type modeltype, string propertyname)
        {
            PropertyInfo propinfo = modeltype.GetProperty(propertyname);
            return isColumnMapped(propinfo);
        }

        /// <summary>
        /// A property is mapped unless it carries NotMappedAttribute.
        /// </summary>
        protected bool isColumnMapped(PropertyInfo propinfo)
        {
            return (propinfo.GetCustomAttributes(typeof(NotMappedAttribute), true).Length < 1);
        }

        #endregion

        /// <summary>
        /// Serializes with a DataContractSerializer built for the object's runtime type, so
        /// DeSerialize must be given that same type; null gives an empty string, which DeSerialize
        /// turns back into null.
        /// </summary>
        public string Serialize(object obj)
        {
            if (obj == null)
                return string.Empty;

            DataContractSerializer serializer = new DataContractSerializer(obj.GetType());
            string output;

            using (StringWriter sw = new StringWriter())
            {
                using (XmlTextWriter tw = new XmlTextWriter(sw))
                {
                    tw.Formatting = Formatting.Indented;
                    serializer.WriteObject(tw, obj);
                    tw.Flush();
                    // The text is read after Flush, so everything the XmlTextWriter buffered has
                    // reached the StringWriter.
                    output = sw.ToString();
                }
            }

            return output;
        }

        /// <summary>
        /// Null or empty text returns null; otherwise objtype must match the type that produced the
        /// XML, or ReadObject throws.
        /// </summary>
        public object DeSerialize(string xmlString, Type objtype)
        {
            if (string.IsNullOrEmpty(xmlString))
                return null;

            DataContractSerializer serializer = new DataContractSerializer(objtype);
            object output;

            using (StringReader sr = new StringReader(xmlString))
            {
                using (XmlTextReader tr = new XmlTextReader(sr))
                {
                    // With no resolver, the reader does not fetch external resources that the XML
                    // refers to.
                    tr.XmlResolver = null;
                    output = serializer.ReadObject(tr);
                }
            }

            return output;
        }

    }

    /// <summary>
    /// Translates between CLR types and System.Data.DbType values, and converts raw cell values to
    /// CLR types.
    /// </summary>
    public static class DbUtility
    {
        /// <summary>
        /// A null value has no type to inspect and maps to DbType.Object; a boxed nullable arrives
        /// as its underlying type, so 5 held as int? gives Int32.
        /// </summary>
        public static DbType GetDbType(object obj)
        {
            if (obj == null)
                return DbType.Object;

            return GetDbType(obj.GetType());
        }

        /// <summary>
        /// Matches exact types only: float maps to Double just as double does, while nullable
        /// types, char and any other unlisted type fall through to DbType.Object.
        /// </summary>
        public static DbType GetDbType(Type type)
        {
            if (type == typeof(string)) return DbType.String;
            if (type == typeof(decimal)) return DbType.Decimal;
            if (type == typeof(double) || type == typeof(float)) return DbType.Double;
            if (type == typeof(DateTime)) return DbType.DateTime;
            if (type == typeof(int)) return DbType.Int32;
            if (type == typeof(long)) return DbType.Int64;
            if (type == typeof(short)) return DbType.Int16;
            if (type == typeof(byte[])) return DbType.Binary;
            if (type == typeof(bool)) return DbType.Boolean;
            if (type == typeof(byte)) return DbType.Byte;
            if (type == typeof(Guid)) return DbType.Guid;            

            return DbType.Object;
        }

        public static Type GetType(string type)
        {
            // Parses a DbType name case-insensitively, so int32 gives typeof(int); text that is
            // not a DbType name makes Enum.Parse throw.
            return GetType((DbType)Enum.Parse(typeof(DbType), type, true));
        }

        /// <summary>
        /// Reverses GetDbType for the listed types; Double comes back as double rather than float,
        /// and every other DbType gives typeof(object).
        /// </summary>
        public static Type GetType(DbType type)
        {
            if (type == DbType.String) return typeof(string);
            if (type == DbType.Decimal) return typeof(decimal);
            if (type == DbType.Double) return typeof(double);
            if (type == DbType.DateTime) return typeof(DateTime);
            if (type == DbType.Int32) return typeof(int);
            if (type == DbType.Int64) return typeof(long);
            if (type == DbType.Int16) return typeof(short);
            if (type == DbType.Binary) return typeof(byte[]);
            if (type == DbType.Boolean) return typeof(bool);
            if (type == DbType.Byte) return typeof(byte);
            if (type == DbType.Guid) return typeof(Guid);

            return typeof(object);
        }

        /// <summary>
        /// The N-suffixed methods return null for DBNull and otherwise defer to their plain
        /// counterparts, which hand the value straight to System.Convert.
        /// </summary>
        public static class Convert
        {
            private static bool isDbNull(object dbvalue)
            {
                // Only DBNull.Value counts here; a C# null is not treated as a database null.
                return DBNull.Value.Equals(dbvalue);
            }

            public static Int32 ToInt32(object dbvalue)
            {
                return System.Convert.ToInt32(dbvalue);
            }

            public static Int32? ToInt32N(object dbvalue)
            {
                return isDbNull(dbvalue) ? (Int32?)null : ToInt32(dbvalue);
            }

            public static DateTime ToDateTime(object dbvalue)
            {
                return System.Convert.ToDateTime(dbvalue);
            }

            public static DateTime? ToDateTimeN(object dbvalue)
            {
                return isDbNull(dbvalue) ? (DateTime?)null : ToDateTime(dbvalue);
            }

            public static string ToString(object dbvalue)
            {
                // A one-element string array yields its single element, so an array holding abc
                // reads as abc; empty or longer arrays fall through to System.Convert. The value
                // must not be null, because GetType is called on it first.
                if (dbvalue.GetType() == typeof(string[]))
                {
                    string[] dbvaluearr = dbvalue as string[];

                    if (dbvaluearr != null && dbvaluearr.Length == 1)
                        return System.Convert.ToString(dbvaluearr[0]);
                }

                return System.Convert.ToString(dbvalue);
            }

            public static string ToStringN(object dbvalue)
            {
                return isDbNull(dbvalue) ? null : ToString(dbvalue);
            }

            public static bool ToBool(object dbvalue)
            {
                return System.Convert.ToBoolean(dbvalue);
            }

            public static bool? ToBoolN(object dbvalue)
            {
                return isDbNull(dbvalue) ? (bool?)null : ToBool(dbvalue);
            }

            public static decimal ToDecimal(object dbvalue)
            {
                return System.Convert.ToDecimal(dbvalue);
            }

            public static decimal? ToDecimalN(object dbvalue)
            {
                return isDbNull(dbvalue) ? (decimal?)null : ToDecimal(dbvalue);
            }

            public static double ToDouble(object dbvalue)
            {
                return System.Convert.ToDouble(dbvalue);
            }

            public static double? ToDoubleN(object dbvalue)
            {
                return isDbNull(dbvalue) ? (double?)null : ToDouble(dbvalue);
            }

            /// <summary>
            /// Returns the value unchanged when it already has the requested type or is DBNull, so
            /// DBNull is kept rather than turned into null. Otherwise it converts: To(typeof(int),
            /// "42") gives 42, a Guid is parsed from the value's text, and object passes anything
            /// through. Any other target type, including nullable ones, throws ArgumentException.
            /// </summary>
            public static object To(Type type, object dbvalue)
            {
                if (dbvalue != null && type == dbvalue.GetType())
                    return dbvalue;

                if (dbvalue == DBNull.Value)
                    return dbvalue;

                if (type == typeof(string)) return System.Convert.ToString(dbvalue);
                if (type == typeof(decimal)) return System.Convert.ToDecimal(dbvalue);
                if (type == typeof(double)) return System.Convert.ToDouble(dbvalue);
                // float is reached by converting to double and then narrowing.
                if (type == typeof(float)) return (float)System.Convert.ToDouble(dbvalue);
                if (type == typeof(DateTime)) return System.Convert.ToDateTime(dbvalue);
                if (type == typeof(int)) return System.Convert.ToInt32(dbvalue);
                if (type == typeof(long)) return System.Convert.ToInt64(dbvalue);
                if (type == typeof(short)) return System.Convert.ToInt16(dbvalue);
                if (type == typeof(bool)) return System.Convert.ToBoolean(dbvalue);
                if (type == typeof(byte)) return System.Convert.ToByte(dbvalue);
                if (type == typeof(Guid)) return new Guid(System.Convert.ToString(dbvalue));
                if (type == typeof(object)) return dbvalue;

                throw new ArgumentException("Cannot convert to type " + type, "type");
            }
        }
    }
}
