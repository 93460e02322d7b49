/*
 * Stores ASP.NET profiles for authenticated users by reading one row from the Oracle table
 * function FN_USER_GETPROFILE and writing through FN_USER_SETPROFILE. Initialize must run first,
 * because it sets the connection string, command timeout and application name that both calls use.
 * Eight properties are supported: seven plain strings mapped to like-named columns, and
 * WebClientSetting, which is kept as XML text in a CLOB. Any other property name, on read or
 * write, ends the call with a ProviderException, and the search and delete operations of the base
 * class throw.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Configuration.Provider;
using System.Data;
using Oracle.DataAccess.Client;
using System.Linq;
using System.Web;
using System.Web.Profile;
using System.Xml;

using quaneLin.Core3.Data.OraDbHelpers;

namespace quanelin.Core3.Web.Providers
{
    /// <summary>
    /// Profile provider over the AUAC user functions in Oracle (ODP.NET); the counterpart of OleDbAuacProfileProvider.
    /// </summary>
    public class OraDbAuacProfileProvider : ProfileProvider
    {
        private int _CommandTimeout;
        private string _AppName;
        private string _sqlConnectionString;
        /// <summary>
        /// Names of properties whose SerializeAs is forced to Xml before their values are read or
        /// written; only WebClientSetting is listed, matching the WEBCLIENTSETTINGS column.
        /// </summary>
        private string[] serealizedProperies = { "WebClientSetting" };

        public OraDbAuacProfileProvider()
        {

        }

        public override void Initialize(string name, NameValueCollection config)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }

            if (string.IsNullOrEmpty(name))
            {
                name = "OraDbAuacProfileProvider";
            }

            if (string.IsNullOrEmpty(config["description"]))
            {
                config.Remove("description");
                config.Add("description", ConfigUtility.GetString("OraDbAuacProfileProvider_description"));
            }

            base.Initialize(name, config);

            _CommandTimeout = ConfigUtility.GetIntValue(config, "commandTimeout", 30, true, 0);

            _AppName = config["applicationName"];
            if (string.IsNullOrEmpty(_AppName))
            {
                _AppName = ConfigUtility.GetDefaultAppName();
            }
            if (_AppName.Length > 256)
            {
                throw new ProviderException(ErrorMessages.GetString("Provider_application_name_too_long"));
            }

            _sqlConnectionString = ConfigUtility.GetConnectionString(config, true);

            // Any attribute left after these removals is reported as unrecognized and stops
            // initialization.
            config.Remove("connectionStringName");
            config.Remove("connectionString");
            config.Remove("applicationName");
            config.Remove("name");
            config.Remove("commandTimeout");
            if (config.Count > 0)
            {
                string attribUnrecognized = config.GetKey(0);
                if (!string.IsNullOrEmpty(attribUnrecognized))
                {
                    throw new ProviderException(ErrorMessages.GetString("Provider_unrecognized_attribute", attribUnrecognized));
                }
            }

        }

        public override string ApplicationName { get { return _AppName; } set { _AppName = value; } }

        private int CommandTimeout
        {
            get { return _CommandTimeout; }
        }

        // A new connection for every call: the one provider instance serves concurrent requests.
        private OracleConnection connection
        {
            get
            {
                return new OracleConnection(_sqlConnectionString);
            }
        }

        public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection collection)
        {
            // The context entries are cast directly, so the context must carry UserName as a
            // string and IsAuthenticated as a bool.
            string username = (string)context["UserName"];
            bool isAuthenticated = (bool)context["IsAuthenticated"];
            // An unauthenticated context throws before any database call.
            if (!isAuthenticated)
            {
                throw new Exception("not implemented");
            }
            DataSet ds = getProfileData(username);
            // A null data set or one without tables is an error, but an empty table is not.
            if (ds == null || ds.Tables.Count < 1)
            {
                throw new ProviderException("Error getting profile");
            }
            // A user without a stored profile gets the values of an empty one.
            DataRow dr = ds.Tables[0].Rows.Count > 0 ? ds.Tables[0].Rows[0] : ds.Tables[0].NewRow();

            SettingsPropertyValueCollection svc = new SettingsPropertyValueCollection();

            foreach (SettingsProperty prop in collection)
            {
                SettingsPropertyValue pvalue = new SettingsPropertyValue(prop);

                if (serealizedProperies.Contains(pvalue.Property.Name))
                {
                    // This changes the SettingsProperty object itself, the same one the collection
                    // holds, so the Xml setting stays on it after this call.
                    pvalue.Property.SerializeAs = SettingsSerializeAs.Xml;
                }

                switch (prop.Name)
	            {
                    case "Name":
                        // The as string casts turn DBNull into null, so an empty column, or any
                        // column of the blank row made above, reads as null.
                        pvalue.PropertyValue = dr["NAME"] as string;
                        break;
                    case "LastName":
                        pvalue.PropertyValue = dr["LASTNAME"] as string;
                        break;
                    case "Company":
                        pvalue.PropertyValue = dr["COMPANY"] as string;
                        break;
                    case "Address":
                        pvalue.PropertyValue = dr["ADDRESS"] as string;
                        break;
                    case "Tel":
                        pvalue.PropertyValue = dr["TEL"] as string;
                        break;
                    case "Fax":
                        pvalue.PropertyValue = dr["FAX"] as string;
                        break;
                    case "Mobile":
                        pvalue.PropertyValue = dr["MOBILE"] as string;
                        break;
                    case "WebClientSetting":
                        // The raw XML is kept as the serialized value with Deserialized false, so
                        // SettingsPropertyValue deserializes it from XML only when PropertyValue
                        // is first read; DBNull is mapped to null first so no DBNull object
                        // reaches that step.
                        object val = dr["WEBCLIENTSETTINGS"];
                        if(Object.Equals(DBNull.Value, val))
                        {
                            val = null;
                        }
                        pvalue.Deserialized = false;
                        pvalue.SerializedValue = val;
                        break;
                    default:
                        // A property outside the eight cases fails the whole read, not just that
                        // property.
                        throw new ProviderException("Unsupported property.");
	            }

                svc.Add(pvalue);
            }

            return svc;
        }

        public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection collection)
        {
            string username = (string)context["UserName"];
            bool isAuthenticated = (bool)context["IsAuthenticated"];
            if (!isAuthenticated)
            {
                throw new Exception("not implemented");
            }

            // Every supported key starts as null, so a property missing from the collection is
            // written as null. For example, a collection holding only Name = "Ann" sends "Ann" for
            // Name and null for the other seven arguments of FN_USER_SETPROFILE.
            Dictionary<string, string> properties = new Dictionary<string, string>();
            properties.Add("Name", null);
            properties.Add("LastName", null);
            properties.Add("Company", null);
            properties.Add("Address", null);
            properties.Add("Tel", null);
            properties.Add("Fax", null);
            properties.Add("Mobile", null);
            properties.Add("WebClientSetting", null);

            foreach (SettingsPropertyValue pvalue in collection)
            {
                if (properties.ContainsKey(pvalue.Property.Name))
                {
                    // SerializeAs must be Xml before SerializedValue is read below, because that
                    // getter serializes PropertyValue using the property's SerializeAs setting.
                    if (serealizedProperies.Contains(pvalue.Property.Name))
                    {
                        pvalue.Property.SerializeAs = SettingsSerializeAs.Xml;
                    }

                    // Only string serialized values are kept; a value serialized to bytes becomes
                    // null through the as cast.
                    properties[pvalue.Property.Name] = pvalue.SerializedValue as string;
                }
                else
                {
                    throw new ProviderException("Unsupported property.");
                }
            }

            // A false result from FN_USER_SETPROFILE becomes an exception, since SetPropertyValues
            // returns nothing.
            if (!setProfileData(username, properties))
            {
                throw new ProviderException("Saving Profile failed.");
            }
        }

        private DataSet getProfileData(string username)
        {
            List<OracleParameter> cmdParams = new List<OracleParameter>();
            cmdParams.Add(OraDbUtility.CreateInputParam("UserName", OracleDbType.Varchar2, username));

            // GetPropertyValues uses only the first row of the first table this returns.
            DataSet ds = OraDbUtility.ExecuteTableValuedFunction(connection, CommandTimeout,
                                                                             "select NAME, LASTNAME, COMPANY, ADDRESS, TEL, FAX, MOBILE, WEBCLIENTSETTINGS from table(FN_USER_GETPROFILE(:1))",
                                                                             cmdParams);
            return ds;
        }

        private bool setProfileData(string username, Dictionary<string, string> values)
        {
            List<OracleParameter> cmdParams = new List<OracleParameter>();
            cmdParams.Add(OraDbUtility.CreateInputParam("UserName", OracleDbType.Varchar2, username));
            cmdParams.Add(OraDbUtility.CreateInputParam("Name", OracleDbType.Varchar2, values["Name"]));
            cmdParams.Add(OraDbUtility.CreateInputParam("LastName", OracleDbType.Varchar2, values["LastName"]));
            cmdParams.Add(OraDbUtility.CreateInputParam("Company", OracleDbType.Varchar2, values["Company"]));
            cmdParams.Add(OraDbUtility.CreateInputParam("Address", OracleDbType.Varchar2, values["Address"]));
            cmdParams.Add(OraDbUtility.CreateInputParam("Tel", OracleDbType.Varchar2, values["Tel"]));
            cmdParams.Add(OraDbUtility.CreateInputParam("Fax", OracleDbType.Varchar2, values["Fax"]));
            cmdParams.Add(OraDbUtility.CreateInputParam("Mobile", OracleDbType.Varchar2, values["Mobile"]));
            // The settings XML goes as a CLOB and the other fields as Varchar2; all nine
            // parameters are always sent, nulls included.
            cmdParams.Add(OraDbUtility.CreateInputParam("WebClientSetting", OracleDbType.Clob, values["WebClientSetting"]));

            return OraDbAuacUtility.ExecuteBoolFunction(connection, CommandTimeout, "FN_USER_SETPROFILE", cmdParams);
        }

        public override ProfileInfoCollection FindProfilesByUserName(ProfileAuthenticationOption authenticationOption, string usernameToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            throw new Exception("not implemented");
        }

        public override int DeleteInactiveProfiles(ProfileAuthenticationOption authenticationOption, DateTime userInactiveSinceDate)
        {
            throw new Exception("not implemented");
        }

        public override int DeleteProfiles(ProfileInfoCollection profiles)
        {
            throw new Exception("not implemented");
        }

        public override int DeleteProfiles(string[] usernames)
        {
            throw new Exception("not implemented");
        }

        public override ProfileInfoCollection FindInactiveProfilesByUserName(ProfileAuthenticationOption authenticationOption, string usernameToMatch, DateTime userInactiveSinceDate, int pageIndex, int pageSize, out int totalRecords)
        {
            throw new Exception("not implemented");
        }

        public override ProfileInfoCollection GetAllInactiveProfiles(ProfileAuthenticationOption authenticationOption, DateTime userInactiveSinceDate, int pageIndex, int pageSize, out int totalRecords)
        {
            throw new Exception("not implemented");
        }

        public override ProfileInfoCollection GetAllProfiles(ProfileAuthenticationOption authenticationOption, int pageIndex, int pageSize, out int totalRecords)
        {
            throw new Exception("not implemented");
        }

        public override int GetNumberOfInactiveProfiles(ProfileAuthenticationOption authenticationOption, DateTime userInactiveSinceDate)
        {
            throw new Exception("not implemented");
        }
    }
}
