/*
 * Loads data-exchange definitions from an XML config file and turns each exchangeobject element
 * into an ExchangeDbObject with four lists of SQL statements: local export, local import, remote
 * export and remote import. FromConfig walks the elements, names each one and builds its four
 * arrays through getSqlConfigsFromQuery. That method takes SQL either inline or from a file given
 * by a source attribute. validateConfig then checks that exports and imports pair up across the
 * local and remote sides. Nothing is caught here, so one bad name, enum attribute or pairing error
 * aborts the whole load.
 */
using System;
using System.IO;
using System.Xml.Schema;
using System.Xml.XPath;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Data;

using quaneLin.Core3.Data.SqlDbHelpers;
using quaneLin.Core3.Data.OleDbHelpers;
using quaneLin.Core3.Data.StreetappsApiHelpers;
using quaneLin.Core3.Data.DbHelpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace quaneLin.Core3.Data.DbDataExchange
{
    public class ExchangeDbObject
    {
        public string Name = string.Empty;
        /// <summary>
        /// After FromConfig these arrays are never null, but any of them may be empty when the
        /// element has no matching sql children.
        /// </summary>
        public SqlConfig[] LocalExportSqls;
        public SqlConfig[] LocalImportSqls;
        public SqlConfig[] RemoteExportSqls;
        public SqlConfig[] RemoteImportSqls;

        public ExchangeDbObject() { }

        #region static from configfile method

        public static ExchangeDbObject[] FromConfig(string configfilepath)
        {
            var exobjects = new List<ExchangeDbObject>();

            XPathDocument doc = new XPathDocument(configfilepath);
            XPathNavigator nav = doc.CreateNavigator();

            // The descendant axes match exchangeobject elements at any depth below any
            // exchangeobjects element.
            XPathNodeIterator iter = nav.Select("//exchangeobjects//exchangeobject");
            int i = 0;

            while (iter.MoveNext())
            {
                var name = iter.Current.GetAttribute("name", nav.NamespaceURI);
                // The counter i counts every element, named or not, so an unnamed third element
                // becomes exchangeobject_2.
                name = string.IsNullOrWhiteSpace(name) ? "exchangeobject_" + i : name;

                // Only letters, digits and underscores are accepted, so a name such as orders-v2
                // is rejected; the object name also becomes the first hyphen-separated part of
                // each SqlConfig.Id.
                Regex rgx = new Regex("^[a-zA-Z0-9_]+$");
                if (!rgx.IsMatch(name))
                {
                    throw new Exception("Config error: exchangeobject name " + name + " is invalid, only letters, numbers and underscores are allowed.");
                }

                // Relative source file paths in the sql elements are resolved against the config
                // file's own directory.
                var exobj = new ExchangeDbObject()
                {
                    LocalExportSqls = getSqlConfigsFromQuery(iter, "local/export/sql", Path.GetDirectoryName(configfilepath), name),
                    LocalImportSqls = getSqlConfigsFromQuery(iter, "local/import/sql", Path.GetDirectoryName(configfilepath), name),
                    RemoteExportSqls = getSqlConfigsFromQuery(iter, "remote/export/sql", Path.GetDirectoryName(configfilepath), name),
                    RemoteImportSqls = getSqlConfigsFromQuery(iter, "remote/import/sql", Path.GetDirectoryName(configfilepath), name),
                    Name = name
                };

                // Each object is validated before it is added, so the returned array holds only
                // objects that passed.
                validateConfig(exobj);
                exobjects.Add(exobj);
                i++;
            }

            return exobjects.ToArray();
        }

        private static void validateConfig(ExchangeDbObject exobj)
        {
            // Only statements marked result=exportdata count as producing data; Result defaults to
            // None when the attribute is missing.
            var remoteExCount = exobj.RemoteExportSqls.Count(x => x.Result == SqlConfig.ResultType.Exportdata);
            var localExCount = exobj.LocalExportSqls.Count(x => x.Result == SqlConfig.ResultType.Exportdata);

            var issetRemoteExport = remoteExCount > 0;
            var issetRemoteImport = exobj.RemoteImportSqls.Count(x => x.Run == SqlConfig.RunType.Everyrow) > 0;
            var issetLocalExport = localExCount > 0;
            var issetLocalImport = exobj.LocalImportSqls.Count(x => x.Run == SqlConfig.RunType.Everyrow) > 0;
                        
            // Data exported on one side must be consumed by an Everyrow import on the other, and
            // each direction is checked both ways. For example, a local exportdata statement with
            // only Once remote imports fails the third check, because Run defaults to Once.
            if (issetRemoteExport && !issetLocalImport)
            {
                throw new Exception(String.Format("Config error in exchange object \"{0}\": remote export has sql with result=exportdata but no local import sql has type=eyeryrow", exobj.Name));
            }

            if (issetRemoteImport && !issetLocalExport)
            {
                throw new Exception(String.Format("Config error in exchange object \"{0}\": remote import has sql with type=eyeryrow but no local export sql has result=exportdata", exobj.Name));
            }
            
            if (issetLocalExport && !issetRemoteImport)
            {
                throw new Exception(String.Format("Config error in exchange object \"{0}\": local export has sql with result=exportdata but no remote import sql has type=eyeryrow", exobj.Name));
            }

            if (issetLocalImport && !issetRemoteExport)
            {
                throw new Exception(String.Format("Config error in exchange object \"{0}\": local import has sql with type=eyeryrow but no remote export sql has result=exportdata", exobj.Name));
            }

            // Each side may have at most one exportdata statement, since that one statement
            // supplies the rows for the other side's imports.
            if (issetLocalExport && localExCount > 1)
            {
                throw new Exception(String.Format("Config error in exchange object \"{0}\": more than one sql with result=exportdata in local export sqls found", exobj.Name));
            }

            if (issetRemoteExport && remoteExCount > 1)
            {
                throw new Exception(String.Format("Config error in exchange object \"{0}\": more than one sql with result=exportdata in remote export sqls found", exobj.Name));
            }

        }

        /// <summary>
        /// Returns the trimmed text of the first node matching query below the current
        /// exchangeobject, or an empty string if nothing matches.
        /// </summary>
        private static string getStringFromQuery(XPathNodeIterator iter, string query)
        {
            string str = string.Empty;
            XPathNodeIterator nodeiter = iter.Current.Select(query);

            if (nodeiter.MoveNext())
            {
                str = nodeiter.Current.Value;
                if (!string.IsNullOrEmpty(str))
                {
                    str = str.Trim();
                }
            }

            return str;
        }

        private static SqlConfig[] getSqlConfigsFromQuery(XPathNodeIterator iter, string query, string configpath, string objectName)
        {
            var sqls = new List<SqlConfig>();

            XPathNodeIterator nodeiter = iter.Current.Select(query);

            var i = 0;

            while (nodeiter.MoveNext())
            {
                string sqlText;
                string sqlsrc = nodeiter.Current.GetAttribute("source", "");

                if (!string.IsNullOrEmpty(sqlsrc))
                {
                    // A source file's whole content is used as the statement text.
                    sqlText = new StreamReader(Path.Combine(configpath, sqlsrc)).ReadToEnd();
                }
                else
                {
                    sqlText = nodeiter.Current.Value;
                }

                // Empty or whitespace-only statements are skipped, but i is still incremented
                // below, so index-based Ids follow element position: if the second element is
                // blank, the third still gets index 2.
                if (!string.IsNullOrEmpty(sqlText) && !string.IsNullOrEmpty(sqlText.Trim()))
                {
                    var sqlcfg = new SqlConfig(sqlText.Trim());

                    string resstr = nodeiter.Current.GetAttribute("result", "");
                    if (!string.IsNullOrEmpty(resstr))
                    {
                        // Parsing ignores case, so exportdata and ExportData both work; an unknown
                        // value makes Enum.Parse throw.
                        sqlcfg.Result = (SqlConfig.ResultType)Enum.Parse(typeof(SqlConfig.ResultType), resstr, true);
                    }

                    string runstr = nodeiter.Current.GetAttribute("run", "");
                    if (!string.IsNullOrEmpty(runstr))
                    {
                        sqlcfg.Run = (SqlConfig.RunType)Enum.Parse(typeof(SqlConfig.RunType), runstr, true);
                    }

                    var sqlIndex = i.ToString();
                    var sqlName = nodeiter.Current.GetAttribute("name", "");
                    if (!string.IsNullOrEmpty(sqlName))
                    {
                        sqlIndex = sqlName;
                    }

                    // Example: object orders, query local/export/sql, first unnamed statement
                    // gives orders-local-export-sql-0; with name="load" it gives
                    // orders-local-export-sql-load.
                    sqlcfg.Id = objectName + "-" + query.Replace("/","-") + "-" + sqlIndex;

                    sqls.Add(sqlcfg);
                }

                i++;
            }

            return sqls.ToArray();
        }
        #endregion

        #region sub classes

        public class SqlConfig
        {
            public enum ResultType
            {
                None,
                Exportdata
            }

            public enum RunType
            {
                Everyrow,
                Once
            }
            
            public ResultType Result;
            /// <summary>
            /// Without a run attribute a statement runs Once, so it never counts as an Everyrow
            /// import in validateConfig.
            /// </summary>
            public RunType Run = RunType.Once;
            public string Text;
            /// <summary>
            /// Starts empty; nothing in this loader fills it.
            /// </summary>
            public Dictionary<string, object> QueryParams = new Dictionary<string, object>();
            public string Id;

            public SqlConfig(string text) 
            { 
                Text = text;
            }
        }

        #endregion

    }
}
