/*
 * Runs one configured SQL statement or stored procedure against SQL Server, using parameters built
 * from GpProcessParam values. It returns the result with every SqlGeometry turned into a
 * NetTopologySuite Geometry. Set SqlText, and SqlType unless a plain query is meant, before
 * calling Process. Process converts each parameter through ToSqlParameter and picks the execution
 * path from SqlType and the requested return type. It then passes table results through the
 * ConvertResult overloads, which copy the DataSet, the tables and the cell values in turn.
 */
using NetTopologySuite.Geometries;
using Microsoft.SqlServer.Types;
using quaneLin.Core3.Data.SqlDbHelpers;
using NetTopologySuite.IO;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Sql;
using System.Data.SqlClient;

namespace quanelin.Core3.Web.MapResources
{
    public class SqlGpResource:IGpResource
    {
        string connstring;
        /// <summary>
        /// Either given directly or created from connstring on the first Process call, then reused
        /// by later calls.
        /// </summary>
        SqlConnection conn;
        /// <summary>
        /// Passed as the timeout argument to every SqlDbUtility call.
        /// </summary>
        const int sqltimeout = 300;

        public SqlGpResource(string connectionstring)
        {
            connstring = connectionstring;
        }
        public SqlGpResource(SqlConnection connection)
        {
            conn = connection;
        }
        public string SqlText { get; set; }
        public string SqlType { get; set; }

        private Geometry ToNtsGeometry(SqlGeometry geom)
        {
            var reader = new MsSql2008GeometryReader();
            return reader.Read(geom);
        }
        private Geometry ToNtsGeometry(object geom)
        {
            var reader = new MsSql2008GeometryReader();
            return reader.Read(geom as SqlGeometry);
        }
        private SqlGeometry ToSqlGeometry(Geometry geom)
        {
            // A negative SRID is set to 0 before writing, so SRID -1 goes out as 0. This changes
            // the caller's geometry object itself.
            if (geom.SRID < 0)
            {
                geom.SRID = 0;
            }
            var writer = new MsSql2008GeometryWriter();
            var sqlgeom = writer.Write(geom);
            return sqlgeom;
        }
        SqlParameter ToSqlParameter(GpProcessParam p)
        {
            if (p == null)
            {
                throw new ArgumentNullException("p");
            }
            var paramname = p.Name;
            var paramvalue = p.GetValue();
            SqlDbType dbtype;
            // Integer, Float and String map to Int, Float and NVarChar with the value unchanged;
            // any type other than Geometry throws.
            switch (p.ParamType)
            {
                case GpProcessParamType.Integer:
                    dbtype = SqlDbType.Int;
                    break;
                case GpProcessParamType.Float:
                    dbtype = SqlDbType.Float;
                    break;
                case GpProcessParamType.String:
                    dbtype = SqlDbType.NVarChar;
                    break;
                // Only Geometry values can become GEOMETRY parameters. Any other value type,
                // including null, throws before the conversion.
                case GpProcessParamType.Geometry:
                    if (!(paramvalue is Geometry))
                    {
                        throw new InvalidOperationException("The type of value is not supported for SqlGeometry.");
                    }
                    paramvalue = ToSqlGeometry(paramvalue as Geometry);
                    dbtype = SqlDbType.Udt;
                    break;
                default:
                    throw new Exception("Parameter type '" + p.ParamType.ToString() + "' is not supported.");
            }
            var sqlparam = SqlDbUtility.CreateInputParam(paramname, dbtype, paramvalue);
            if (p.ParamType == GpProcessParamType.Geometry)
            {
                // SqlClient needs UdtTypeName on any Udt parameter to know which user-defined type
                // it carries.
                sqlparam.UdtTypeName = "GEOMETRY";
            }
            return sqlparam;
        }

        public object Process(IEnumerable<GpProcessParam> processparams, Type returntype)
        {
            // Created only once, and a connection passed to the constructor is never replaced.
            if (conn == null)
            {
                conn = new SqlConnection(this.connstring);
            }
            List<SqlParameter> sqlparams = new List<SqlParameter>();
            // Parameters are converted before SqlType is checked, so a bad parameter throws even
            // when SqlType is unsupported.
            foreach (var p in processparams)
            {
                sqlparams.Add(ToSqlParameter(p));
            }
            // SqlType comparisons are case-sensitive, so "Query" or "PROCEDURE" reaches the
            // InvalidOperationException below.
            if (string.IsNullOrEmpty(SqlType) || SqlType == "query")
            {
                // A query may only return a DataTable, which is the first result table.
                if (returntype == typeof(DataTable))
                {
                    var ds = SqlDbUtility.ExecuteSql(conn, sqltimeout, SqlText, sqlparams);
                    return ConvertResult(ds, returntype);
                }
                else
                {
                    throw new ArgumentException("Returntype " + returntype + " is not supported for query.", "returntype");
                }
            }
            else if (SqlType == "procedure")
            {
                if (returntype == typeof(int))
                {
                    // The Value of the ExecuteFunction result, typed as SqlDbType.Int, is returned
                    // as an object.
                    var result = SqlDbUtility.ExecuteFunction(conn, sqltimeout, SqlText, SqlDbType.Int, sqlparams).Value;
                    return result;
                }
                else if (returntype == typeof(DataTable) || returntype == typeof(DataSet))
                {
                    // Parameter names are joined with commas after the procedure name. With names
                    // "@a" and "@b", SqlText "dbo.p" runs as "EXECUTE dbo.p @a,@b"; with no
                    // parameters the statement is "EXECUTE dbo.p ".
                    string procparamnames = string.Empty;
                    foreach (var p in sqlparams)
                    {
                        procparamnames += p.ParameterName + ",";
                    }
                    // Drops the trailing comma left by the loop and leaves an empty string alone.
                    procparamnames = procparamnames.Length > 0 ? procparamnames.Substring(0, procparamnames.Length - 1) : procparamnames;
                    var procresult = SqlDbUtility.ExecuteSql(conn, sqltimeout, "EXECUTE " + SqlText + " " + procparamnames, sqlparams);
                    return ConvertResult(procresult, returntype);
                }
                else
                {
                    throw new ArgumentException("Returntype " + returntype + " is not supported for procedure.", "returntype");
                }
            }
            else
            {
                throw new InvalidOperationException("SqlType " + SqlType + " is not supported.");
            }
        }
        /// <summary>
        /// Copies every result table, with geometry columns turned into Geometry. A DataTable
        /// return type gets only the first table, so a result with no tables throws.
        /// </summary>
        object ConvertResult(DataSet ds, Type returntype)
        {
            DataSet result = new DataSet();
            foreach (DataTable dt in ds.Tables)
            {
                result.Tables.Add(ConvertResult(dt));
            }
            if (returntype == typeof(DataTable))
            {
                return result.Tables[0];
            }
            if (returntype == typeof(DataSet))
            {
                return result;
            }
            throw new InvalidOperationException("ReturnType " + returntype.ToString() + " is not supported");
        }
        DataTable ConvertResult(DataTable dt)
        {
            // Clone copies the columns but no rows. A DataColumn's DataType can only change while
            // the table holds no data, so types are switched before any rows are added.
            var newdt = dt.Clone();
            for(int i=0;i<newdt.Columns.Count;i++)
            {
                if (newdt.Columns[i].DataType == typeof(SqlGeometry))
                {
                    newdt.Columns[i].DataType = typeof(Geometry);
                }
            }
            foreach(DataRow row in dt.Rows)
            {
                var newrow = newdt.NewRow();
                for (int i = 0; i < row.ItemArray.Length; i++)
                {
                    // Values are copied by position, and anything that is not a SqlGeometry passes
                    // through unchanged.
                    newrow[i] = ConvertResult(row[i]);
                }
                newdt.Rows.Add(newrow);
            }
            return newdt;
        }
        object ConvertResult(object value)
        {
            // Only SqlGeometry values are converted, through MsSql2008GeometryReader.
            if(value is SqlGeometry)
            { 
                value = ToNtsGeometry((SqlGeometry)value);
            }
            return value;
        }
    }
}
