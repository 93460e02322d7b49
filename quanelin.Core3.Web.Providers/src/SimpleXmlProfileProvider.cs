namespace quanelin.Core3.Web.Providers
{
    #region Using

    using System;
    using System.Collections.Specialized;
    using System.Configuration;
    using System.Configuration.Provider;
    using System.IO;
    using System.Reflection;
    using System.Web.Profile;
    using System.Xml;

    #endregion

    /// <summary>
    /// Defines a simple xml Profile provider.
    /// </summary>
    public class SimpleXmlProfileProvider : ProfileProvider
    {
        #region Constants and Fields

        /// <summary>
        /// The logger.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The _app name.
        /// </summary>
        private string _AppName;

        /// <summary>
        /// The _dir path.
        /// </summary>
        private DirectoryInfo _dirPath;

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets ApplicationName.
        /// </summary>
        public override string ApplicationName
        {
            get { return _AppName; }
            set { _AppName = value; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// The initialize.
        /// </summary>
        /// <param name="name">
        /// The name.
        /// </param>
        /// <param name="config">
        /// The config.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// <c>ArgumentNullException</c>.
        /// </exception>
        /// <exception cref="ProviderException">
        /// <c>ProviderException</c>.
        /// </exception>
        public override void Initialize(string name, NameValueCollection config)
        {
            // Initialize runs once per provider instance, before any profile read or write, and
            // sets the folder that getProfileFile resolves names against.
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }

            if (string.IsNullOrEmpty(name))
            {
                name = "SimpleXmlProfileProvider";
            }

            // An absent or empty description is replaced with a default text, so base.Initialize
            // always receives one.
            if (string.IsNullOrEmpty(config["description"]))
            {
                config.Remove("description");
                config.Add("description", ConfigUtility.GetString("SimpleXmlProfileProvider_description"));
            }

            // This has to run before the keys below are removed. ProviderBase takes the
            // description out of config here, so it is not reported below as an unrecognized
            // attribute.
            base.Initialize(name, config);
            _AppName = config["applicationName"];

            if (string.IsNullOrEmpty(_AppName))
            {
                _AppName = ConfigUtility.GetDefaultAppName();
            }

            // Application names longer than 256 characters are rejected at startup rather than at
            // first use.
            if (_AppName.Length > 256)
            {
                throw new ProviderException(ErrorMessages.GetString("Provider_application_name_too_long"));
            }

            _dirPath = ConfigUtility.GetDirInfo(config["dirpath"], true, true);
            // Only the keys this provider understands are removed. Anything left in config
            // afterwards is an unknown attribute.
            config.Remove("applicationName");
            config.Remove("name");
            config.Remove("dirpath");

            // Only the first leftover key is named in the error. Fixing the configuration one
            // attribute at a time may take several restarts.
            if (config.Count > 0)
            {
                string extraAttribute = config.GetKey(0);

                if (!string.IsNullOrEmpty(extraAttribute))
                {
                    throw new ProviderException(ErrorMessages.GetString("Provider_unrecognized_attribute", extraAttribute));
                }
            }
        }

        /// <summary>
        /// The get property values.
        /// </summary>
        /// <param name="context">
        /// The context.
        /// </param>
        /// <param name="collection">
        /// The collection.
        /// </param>
        /// <returns>
        /// The <see cref="SettingsPropertyValueCollection"/>.
        /// </returns>
        /// <exception cref="Exception">
        /// <c>Exception</c>.
        /// </exception>
        public override SettingsPropertyValueCollection GetPropertyValues(System.Configuration.SettingsContext context, System.Configuration.SettingsPropertyCollection collection)
        {
            // The application must pass the name of the user for whom to retrieve profile property settings in the SettingsContext dictionary by using the UserName key. 
            var username = (string)context["UserName"];

            // For each SettingsProperty object in the collection, the GetPropertyValues method adds the name of the settings property and its corresponding property value to the SettingsPropertyValue collection.
            var isauthenticated = (bool)context["IsAuthenticated"];

            // Only get profile data for authenticated users
            if (!isauthenticated)
            {
                throw new Exception("not implemented");
            }

            // Missing keys come back as null and are not an error. A user with a new, empty
            // profile file gets null serialized values for every property.
            var profiledata = this.getProfileData(username);
            var spvc = new SettingsPropertyValueCollection();
            foreach (SettingsProperty prop in collection)
            {
                var newProp = new SettingsPropertyValue(prop);
                // SerializedValue is stored as raw XML text. Deserialized = false makes
                // SettingsPropertyValue turn it into the typed value only when PropertyValue is
                // first read.
                newProp.Property.SerializeAs = System.Configuration.SettingsSerializeAs.Xml;
                object value = null;
                if (profiledata.ContainsKey(prop.Name))
                {
                    value = profiledata[prop.Name];
                }

                newProp.Deserialized = false;
                newProp.SerializedValue = value;
                spvc.Add(newProp);
            }

            return spvc;
        }

        /// <summary>
        /// The set property values.
        /// </summary>
        /// <param name="context">
        /// The context.
        /// </param>
        /// <param name="collection">
        /// The collection.
        /// </param>
        /// <exception cref="Exception">
        /// <c>Exception</c>.
        /// </exception>
        /// <exception cref="ProviderException">
        /// <c>ProviderException</c>.
        /// </exception>
        public override void SetPropertyValues(System.Configuration.SettingsContext context, SettingsPropertyValueCollection collection)
        {
            // The application must pass in the user name of the profile to be stored by using the UserName key in the SettingsContext.
            var username = (string)context["UserName"];

            // The application must pass in a value of true or false by using the IsAuthenticated key in the SettingsContext.
            var isAuthenticated = (bool)context["IsAuthenticated"];

            // Only save profile data for authenticated users
            if (!isAuthenticated)
            {
                throw new Exception("not implemented");
            }

            var kvp = new System.Collections.Generic.Dictionary<string, string>();
            foreach (SettingsPropertyValue value in collection)
            {
                // SerializeAs is set before SerializedValue is read, so the value is produced as
                // XML text. Under binary serialization SerializedValue would be a byte array, and
                // "as string" would turn it into null.
                value.Property.SerializeAs = System.Configuration.SettingsSerializeAs.Xml;
                // Dictionary.Add throws on a repeated property name instead of keeping the last
                // value.
                kvp.Add(value.Property.Name, value.SerializedValue as string);
            }

            // A false return means setProfileData has already logged the cause. Only a generic
            // message reaches the caller.
            if (!this.setProfileData(username, kvp))
            {
                throw new ProviderException("Saving Profile failed.");
            }
        }

        /// <summary>
        /// The find profiles by user name.
        /// </summary>
        /// <param name="authenticationOption">
        /// The authentication option.
        /// </param>
        /// <param name="usernameToMatch">
        /// The username to match.
        /// </param>
        /// <param name="pageIndex">
        /// The page index.
        /// </param>
        /// <param name="pageSize">
        /// The page size.
        /// </param>
        /// <param name="totalRecords">
        /// The total records.
        /// </param>
        /// <returns>
        /// The <see cref="ProfileInfoCollection"/>.
        /// </returns>
        /// <exception cref="Exception">
        /// <c>Exception</c>.
        /// </exception>
        public override ProfileInfoCollection FindProfilesByUserName(ProfileAuthenticationOption authenticationOption, string usernameToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            throw new Exception("not implemented");
        }

        /// <summary>
        /// The delete inactive profiles.
        /// </summary>
        /// <param name="authenticationOption">
        /// The authentication option.
        /// </param>
        /// <param name="userInactiveSinceDate">
        /// The user inactive since date.
        /// </param>
        /// <returns>
        /// The <see cref="int"/>.
        /// </returns>
        /// <exception cref="Exception">
        /// <c>Exception</c>.
        /// </exception>
        public override int DeleteInactiveProfiles(ProfileAuthenticationOption authenticationOption, System.DateTime userInactiveSinceDate)
        {
            throw new Exception("not implemented");
        }

        /// <summary>
        /// The delete profiles.
        /// </summary>
        /// <param name="profiles">
        /// The profiles.
        /// </param>
        /// <returns>
        /// The <see cref="int"/>.
        /// </returns>
        /// <exception cref="Exception">
        /// <c>Exception</c>.
        /// </exception>
        public override int DeleteProfiles(ProfileInfoCollection profiles)
        {
            throw new Exception("not implemented");
        }

        /// <summary>
        /// The delete profiles.
        /// </summary>
        /// <param name="usernames">
        /// The usernames.
        /// </param>
        /// <returns>
        /// The <see cref="int"/>.
        /// </returns>
        /// <exception cref="Exception">
        /// <c>Exception</c>.
        /// </exception>
        public override int DeleteProfiles(string[] usernames)
        {
            throw new Exception("not implemented");
        }

        /// <summary>
        /// The find inactive profiles by user name.
        /// </summary>
        /// <param name="authenticationOption">
        /// The authentication option.
        /// </param>
        /// <param name="usernameToMatch">
        /// The username to match.
        /// </param>
        /// <param name="userInactiveSinceDate">
        /// The user inactive since date.
        /// </param>
        /// <param name="pageIndex">
        /// The page index.
        /// </param>
        /// <param name="pageSize">
        /// The page size.
        /// </param>
        /// <param name="totalRecords">
        /// The total records.
        /// </param>
        /// <returns>
        /// The <see cref="ProfileInfoCollection"/>.
        /// </returns>
        /// <exception cref="Exception">
        /// <c>Exception</c>.
        /// </exception>
        public override ProfileInfoCollection FindInactiveProfilesByUserName(ProfileAuthenticationOption authenticationOption, string usernameToMatch, System.DateTime userInactiveSinceDate, int pageIndex, int pageSize, out int totalRecords)
        {
            throw new Exception("not implemented");
        }

        /// <summary>
        /// The get all inactive profiles.
        /// </summary>
        /// <param name="authenticationOption">
        /// The authentication option.
        /// </param>
        /// <param name="userInactiveSinceDate">
        /// The user inactive since date.
        /// </param>
        /// <param name="pageIndex">
        /// The page index.
        /// </param>
        /// <param name="pageSize">
        /// The page size.
        /// </param>
        /// <param name="totalRecords">
        /// The total records.
        /// </param>
        /// <returns>
        /// The <see cref="ProfileInfoCollection"/>.
        /// </returns>
        /// <exception cref="Exception">
        /// <c>Exception</c>.
        /// </exception>
        public override ProfileInfoCollection GetAllInactiveProfiles(ProfileAuthenticationOption authenticationOption, System.DateTime userInactiveSinceDate, int pageIndex, int pageSize, out int totalRecords)
        {
            throw new Exception("not implemented");
        }

        /// <summary>
        /// The get all profiles.
        /// </summary>
        /// <param name="authenticationOption">
        /// The authentication option.
        /// </param>
        /// <param name="pageIndex">
        /// The page index.
        /// </param>
        /// <param name="pageSize">
        /// The page size.
        /// </param>
        /// <param name="totalRecords">
        /// The total records.
        /// </param>
        /// <returns>
        /// The <see cref="ProfileInfoCollection"/>.
        /// </returns>
        /// <exception cref="Exception">
        /// <c>Exception</c>.
        /// </exception>
        public override ProfileInfoCollection GetAllProfiles(ProfileAuthenticationOption authenticationOption, int pageIndex, int pageSize, out int totalRecords)
        {
            throw new Exception("not implemented");
        }

        /// <summary>
        /// The get number of inactive profiles.
        /// </summary>
        /// <param name="authenticationOption">
        /// The authentication option.
        /// </param>
        /// <param name="userInactiveSinceDate">
        /// The user inactive since date.
        /// </param>
        /// <returns>
        /// The <see cref="int"/>.
        /// </returns>
        /// <exception cref="Exception">
        /// <c>Exception</c>.
        /// </exception>
        public override int GetNumberOfInactiveProfiles(ProfileAuthenticationOption authenticationOption, System.DateTime userInactiveSinceDate)
        {
            throw new Exception("not implemented");
        }

        #endregion

        #region Methods

        /// <summary>
        /// The get profile data.
        /// </summary>
        /// <param name="username">
        /// The username.
        /// </param>
        /// <returns>
        /// The <see cref="Dictionary"/>.
        /// </returns>
        private System.Collections.Generic.Dictionary<string, string> getProfileData(string username)
        {
            var kvp = new System.Collections.Generic.Dictionary<string, string>();
            try
            {
                var doc = new XPathStore(this.getProfileFile(username).FullName);
                // Nodes are selected by the username attribute, not by file name. A file holding a
                // profile element for another user yields no values.
                var nodes = doc.QuerySelectNode(string.Format("profile[@username={0}]/*", toXPathLiteral(username)));
                foreach (XmlNode kvpnode in nodes)
                {
                    // Two child elements with the same name make Add throw. That surfaces as
                    // "Error reading profile", not as a duplicate-key error.
                    kvp.Add(kvpnode.Name, kvpnode.InnerText);
                }
            }
            catch
            {
                // Every failure in this block ends up as this ProviderException. That includes the
                // path check and file creation in getProfileFile, the XML load and the query.
                throw new ProviderException("Error reading profile");
            }

            return kvp;
        }

        /// <summary>
        /// The set profile data.
        /// </summary>
        /// <param name="username">
        /// The username.
        /// </param>
        /// <param name="values">
        /// The values.
        /// </param>
        /// <returns>
        /// if succeded true, else false.
        /// </returns>
        private bool setProfileData(string username, System.Collections.Generic.Dictionary<string, string> values)
        {
            try
            {
                var doc = new XPathStore(this.getProfileFile(username).FullName);
                foreach (var key in values.Keys)
                {
                    // Null values are written as empty elements. On the next read they come back
                    // as "", not null.
                    string v = values[key] ?? string.Empty; // use an empty string instead of null
                    // The property name goes into the path unquoted, as an element name. It must
                    // therefore be a valid XML name, or the call fails and the save returns false.
                    var el = doc.QueryCreatNode(string.Format("profile[@username={0}]/{1}", toXPathLiteral(username), key));
                    el.InnerText = v;
                }

                // The file is saved once, after every value is in place. A failure partway through
                // leaves the file on disk unchanged.
                doc.SaveSettings();
                return true;
            }
            catch (Exception ex)
            {
                log.Error("error saving profile", ex);
                return false;
            }
        }

        /// <summary>
        /// Builds a quoted XPath string literal for the given value.
        /// </summary>
        /// <param name="value">
        /// The value.
        /// </param>
        /// <returns>
        /// The XPath literal.
        /// </returns>
        private static string toXPathLiteral(string value)
        {
            // XPath 1.0 string literals have no escape character, so the quote type is chosen to
            // fit the value. A null value becomes the empty literal "".
            if (value == null)
            {
                value = string.Empty;
            }

            if (!value.Contains("\""))
            {
                return "\"" + value + "\"";
            }

            // This point is reached only when the value contains a double quote. Single quotes are
            // used if the value has none of those.
            if (!value.Contains("'"))
            {
                return "'" + value + "'";
            }

            // When the value holds both quote types, it is split at each double quote and rebuilt
            // with concat(). For example, a"b'c becomes concat("a", '"', "b'c").
            return "concat(\"" + value.Replace("\"", "\", '\"', \"") + "\")";
        }

        /// <summary>
        /// The get profile file.
        /// </summary>
        /// <param name="username">
        /// The username.
        /// </param>
        /// <returns>
        /// The <see cref="FileInfo"/>.
        /// </returns>
        private FileInfo getProfileFile(string username)
        {
            var baseDir = Path.GetFullPath(this._dirPath.FullName);
            // The trailing separator makes the prefix check below exact. Without it, a base of
            // C:\p would also accept C:\p2\x.config.
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseDir += Path.DirectorySeparatorChar;
            }

            // GetFullPath resolves ".." and rooted names. A username such as ..\other or C:\x
            // lands outside baseDir and is rejected below.
            var fullPath = Path.GetFullPath(Path.Combine(baseDir, username + ".config"));
            // The comparison ignores case, matching how Windows treats paths.
            if (!fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
            {
                throw new ProviderException("Invalid user name for profile file.");
            }

            var file = new FileInfo(fullPath);
            if (!file.Exists)
            {
                // A missing file is created empty and its handle is released at once, so
                // XPathStore always finds the file present. Reading a profile therefore also
                // creates its file.
                file.Create().Dispose();
            }

            return file;
        }

        #endregion
    }
}
