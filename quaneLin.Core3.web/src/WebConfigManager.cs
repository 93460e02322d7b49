using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Configuration;
using System.Web.Configuration;
using System.Xml;

namespace quaneLin.Core3.web
{
    /// <summary>
    /// Opening a configuration decrypts every protected section in memory so it can be edited; Save
    /// encrypts the listed sections again before writing.
    /// </summary>
    public class WebConfigManager
    {
        protected Configuration webConfig;
        /// <summary>
        /// Holds the names of the sections that must be encrypted on save; starts from the sections
        /// found protected on open.
        /// </summary>
        private List<String> sections2protect = new List<String>();
        private string protectionProvider = "DataProtectionConfigurationProvider";

        /// <summary>
        /// the web.confi file manager class constructor
        /// </summary>
        /// <param name="host"></param>
        /// <param name="website"></param>
        /// <param name="virtDir"></param>
        public WebConfigManager(string host, string website, string virtDir)
        {
            // In every constructor the protected list has to be captured before decrypting,
            // because IsProtected is false once a section is unprotected.
            webConfig = WebConfigurationManager.OpenWebConfiguration(virtDir, website, "", host);
            sections2protect = getProtectedSections();
            unProtectAllSections();
        }

        /// <summary>
        /// the web config file manager class constructor
        /// </summary>
        /// <param name="virtDir"></param>
        public WebConfigManager(string virtDir)
        {
            webConfig = WebConfigurationManager.OpenWebConfiguration(virtDir);
            sections2protect = getProtectedSections();
            unProtectAllSections();
        }

        /// <summary>
        /// the web config file manager class constructor
        /// </summary>
        public WebConfigManager()
        {
            webConfig = WebConfigurationManager.OpenWebConfiguration("~");
            sections2protect = getProtectedSections();
            unProtectAllSections();
        }

        /// <summary>
        /// the web config file manager class constructor
        /// </summary>
        /// <param name="config"></param>
        public WebConfigManager(Configuration config)
        {
            webConfig = config;
            sections2protect = getProtectedSections();
            unProtectAllSections();
        }

        /// <summary>
        /// opens the specified web.config file
        /// </summary>
        /// <param name="webConfigFilePath"></param>
        /// <returns></returns>
        public static Configuration OpenWebConfigFile(string webConfigFilePath)
        {
            VirtualDirectoryMapping vdm = new VirtualDirectoryMapping(Path.GetDirectoryName(webConfigFilePath), true);
            WebConfigurationFileMap fileMap = new WebConfigurationFileMap();
            fileMap.VirtualDirectories.Add("/", vdm);
            // Maps the file's folder as the root virtual directory of a localhost site, so any
            // web.config path on disk can be opened.
            return WebConfigurationManager.OpenMappedWebConfiguration(fileMap, "/", "localhost");
        }

        /// <summary>
        /// creates a list of the configuration files contained in web.config files
        /// that we would like to have protected
        /// </summary>
        /// <returns></returns>
        private List<String> getProtectedSections()
        {
            List<String> list = new List<String>();
            // for File System web applications
            if (AppSettings.SectionInformation.IsProtected)
                list.Add(AppSettings.SectionInformation.SectionName);
            // Only appSettings, connectionStrings and identity are checked here; other sections
            // that were encrypted are left as they are.
            if (ConnectionStrings.SectionInformation.IsProtected)
                list.Add(ConnectionStrings.SectionInformation.SectionName);
            if (Identity.SectionInformation.IsProtected)
                list.Add(Identity.SectionInformation.SectionName);

            return list;
        }

        /// <summary>
        /// unprotects all the file system web app configuration settings 
        /// </summary>
        private void unProtectAllSections()
        {
            foreach (String sectionName in sections2protect)
                unProtectSection(sectionName);
        }

        /// <summary>
        /// protects all the file system web app configuration settings
        /// </summary>
        private void protectAllSections()
        {
            foreach (String sectionName in sections2protect)
                protectSection(sectionName);
        }

        /// <summary>
        /// return true if the specified section needs/is protected
        /// </summary>
        /// <param name="sectionName"></param>
        /// <returns></returns>
        public bool IsSectionProtected(string sectionName)
        {
            // Reflects the save-time list, not the current in-memory state, which is decrypted
            // after construction.
            return (sections2protect.Contains(sectionName));
        }

        /// <summary>
        /// adds the web.coni section to the list of the sections
        /// that need to be stored protected
        /// Note! only works for File System WebApps
        /// </summary>
        /// <param name="sectioName"></param>
        public void ProtectSection(String sectioName)
        {
            // Only changes the list; encryption happens at the next Save, and no duplicate names
            // are added.
            if (!sections2protect.Contains(sectioName))
                sections2protect.Add(sectioName);
        }

        /// <summary>
        /// removes the web.config section from the list of the sections 
        /// that need to be protected
        /// Note! only works for File System WebApps
        /// </summary>
        /// <param name="sectioName"></param>
        public void UnProtectSection(String sectioName)
        {
            if (sections2protect.Contains(sectioName))
                sections2protect.Remove(sectioName);
        }

        /// <summary>
        /// Gets the web.config session section
        /// </summary>
        public SessionStateSection Session
        {
            get
            {
                return this.webConfig.GetSection("system.web/sessionState") as SessionStateSection;
            }
        }

        /// <summary>
        /// Gets the web.config globalization section
        /// </summary>
        public GlobalizationSection Globalization
        {
            get
            {
                return this.webConfig.GetSection("system.web/globalization") as GlobalizationSection;
            }
        }

        /// <summary>
        /// returns the log4net configuration section
        /// </summary>
        public ConfigurationSection Log
        {
            get
            {
                return webConfig.GetSection("log4net");
            }
        }

        /// <summary>
        /// returns the file name of the logfile if logging is set to a local file
        /// </summary>
        /// <returns></returns>
        public string LogFile()
        {
            ConfigurationSection section = Log;
            // No log4net section: no local log file.
            if (section == null)
                return string.Empty;
            // Starts from the web.config path so that a relative configSource resolves against its
            // folder.
            string log4netFile = webConfig.FilePath;

            // see if the logggin properties/configuration is defined in an external file
            if (!string.IsNullOrEmpty(section.SectionInformation.ConfigSource))
                log4netFile = Path.Combine(Path.GetDirectoryName(log4netFile), section.SectionInformation.ConfigSource);

            // load the configuration file
            XmlDocument doc = new XmlDocument();
            // Turns off the XmlResolver so loading never fetches external DTDs or entities.
            doc.XmlResolver = null;
            doc.Load(log4netFile);

            // Only the first plain FileAppender counts; appenders of any other type are ignored.
            XmlNodeList list = doc.SelectNodes("//log4net/appender[@type=\"log4net.Appender.FileAppender\"]/file");
            if (list.Count > 0)
            {
                // substitute the the %env{TEMP} in with the temp location
                return list[0].Attributes["value"].Value.Replace("%env{TEMP}", Environment.GetEnvironmentVariable("TEMP"));
            }
            else
            {
                // An empty string means no local log file was found.
                return string.Empty;
            }

        }

        /// <summary>
        /// Gets the web.config connection strings section
        /// </summary>
        public ConnectionStringsSection ConnectionStrings
        {
            get
            {
                return webConfig.ConnectionStrings;
            }
        }

        /// <summary>
        /// Gets the web.config appsettings section
        /// </summary>
        public AppSettingsSection AppSettings
        {
            get
            {
                return webConfig.AppSettings;
            }
        }

        /// <summary>
        /// Gets the web.config identity setting section
        /// </summary>
        /// <returns></returns>
        public IdentitySection  Identity
        {
            get
            {
                return this.webConfig.GetSection("system.web/identity") as IdentitySection;
            }
        } 

        /// <summary>
        /// Gets the web.config httpRuntime section
        /// </summary>
        public HttpRuntimeSection HttpRuntime
        {
            get
            {
                return this.webConfig.GetSection("system.web/httpRuntime") as HttpRuntimeSection;
            }
        }

        /// <summary>
        /// Gets the web.config mail settings section
        /// </summary>
        /// <returns></returns>
        public MailSettingsSectionGroup MailSettings
        {
            get
            {
                return this.webConfig.GetSectionGroup("system.net/mailSettings") as MailSettingsSectionGroup;
            }
        }

        /// <summary>
        /// Gets the file path for this web.config file
        /// </summary>
        public String FilePath
        {
            get { return webConfig.FilePath; }
        }

        /// <summary>
        /// Gets the password for the specified connection string
        /// </summary>
        /// <param name="connString"></param>
        /// <returns></returns>
        public String ConnectionStringPasswd(string connString)
        {
            return connectionStringSetting(connString, "Password");
        }

        /// <summary>
        /// Gets the user name for the specified connection string
        /// </summary>
        /// <param name="connString"></param>
        /// <returns></returns>
        public String ConnectionStringUser(string connString)
        {
            return connectionStringSetting(connString, "User ID");
        }

        /// <summary>
        /// returns the setting value for the specified setting name
        /// </summary>
        /// <param name="connString"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        private string connectionStringSetting(string connString, string key)
        {

            // A connection string such as "User ID=u; Password = p" yields "p" for the key Password;
            // key matching ignores case and surrounding spaces, and the value runs to the next ';'.
            foreach (string keyvalue in connString.Split(";".ToCharArray()))
            {
                string[] parm = keyvalue.Split("=".ToCharArray(), 2);
                if (string.Compare(parm[0].Trim(), key, true) == 0)
                    return parm[1].Trim();
            }

            // Null means the key does not appear in the connection string.
            return null;
        }

        /// <summary>
        /// updates the configuration file on the disk
        /// </summary>
        public virtual void Save()
        {
            // Mono's Save drops what was read but not changed (sections, child elements) and never
            // writes provider parameters: they are put back from the file as it was and from the
            // sections in memory.
            XmlDocument before = new XmlDocument();
            before.Load(webConfig.FilePath);
            // Encrypting right before the write keeps the listed sections from being stored in
            // plain text.
            protectAllSections();
            this.webConfig.Save();
            XmlDocument after = new XmlDocument();
            after.Load(webConfig.FilePath);
            restoreDropped(before.DocumentElement, after.DocumentElement);
            writeProviderParameters(after.DocumentElement, null);
            after.Save(webConfig.FilePath);
        }

        /// <summary>
        /// Puts back the elements of the file as it was that the save left out; collection items
        /// (add, remove, clear) are as saved.
        /// </summary>
        private static void restoreDropped(XmlElement before, XmlElement after)
        {
            foreach (XmlNode node in before.ChildNodes)
            {
                XmlElement element = node as XmlElement;
                if (element == null || element.Name == "add" || element.Name == "remove" || element.Name == "clear")
                    continue;
                if (after[element.Name] == null)
                    after.AppendChild(after.OwnerDocument.ImportNode(element, true));
                else
                    restoreDropped(element, after[element.Name]);
            }
        }

        /// <summary>
        /// Writes the providers (the providers or extensions collection of a section) as they are in
        /// memory: an add element of a provider the collection no longer holds is removed, the
        /// parameters are written as attributes. A section attribute that is null in memory is removed.
        /// </summary>
        private void writeProviderParameters(XmlElement element, string path)
        {
            foreach (XmlNode node in element.ChildNodes)
            {
                XmlElement child = node as XmlElement;
                if (child == null || child.HasAttribute("configProtectionProvider"))
                    continue;
                string childPath = path == null ? child.Name : path + "/" + child.Name;
                ConfigurationSection section = null;
                if (child["providers"] != null || child["extensions"] != null)
                    section = webConfig.GetSection(childPath);
                if (section == null)
                {
                    writeProviderParameters(child, childPath);
                    continue;
                }
                foreach (PropertyInformation property in section.ElementInformation.Properties)
                {
                    ProviderSettingsCollection providers = property.Value as ProviderSettingsCollection;
                    if (providers == null)
                    {
                        if (property.Value == null)
                            child.RemoveAttribute(property.Name);
                        continue;
                    }
                    if (child[property.Name] == null)
                        continue;
                    foreach (XmlElement add in child[property.Name].SelectNodes("add").Cast<XmlElement>().ToList())
                    {
                        ProviderSettings provider = providers[add.GetAttribute("name")];
                        if (provider == null)
                        {
                            child[property.Name].RemoveChild(add);
                            continue;
                        }
                        foreach (string key in provider.Parameters.AllKeys)
                        {
                            add.SetAttribute(key, provider.Parameters[key]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Protects the specified configuration section
        /// </summary>
        /// <param name="sectionName"></param>
        /// <returns></returns>
        private bool protectSection(string sectionName)
        {
            ConfigurationSection configSection = this.webConfig.GetSection(sectionName);
            // Returns whether the section was already protected, not whether this call protected
            // it.
            bool retVal = configSection != null && configSection.SectionInformation.IsProtected;

            // Sections that are already protected are not encrypted a second time.
            if (configSection != null && retVal == false)
                configSection.SectionInformation.ProtectSection(protectionProvider);

            return retVal;
        }

        /// <summary>
        /// UnProtects the specified configuration section
        /// </summary>
        /// <param name="sectionName"></param>
        /// <returns></returns>
        private bool unProtectSection(string sectionName)
        {
            ConfigurationSection configSection = this.webConfig.GetSection(sectionName);
            bool retVal = configSection != null && configSection.SectionInformation.IsProtected;

            if (configSection != null & retVal == true)
                configSection.SectionInformation.UnprotectSection();

            return retVal;
        }

        /// <summary>
        /// returns the lits of known cultures
        /// </summary>
        /// <returns></returns>
        public static List<string> GetCultureList()
        {

            List<string> cultures = new List<string>();

            // Each culture is reduced to language plus region, for example "en-US"; names that
            // collapse to the same pair show up only once.
            foreach (CultureInfo culture in CultureInfo.GetCultures(CultureTypes.SpecificCultures | CultureTypes.InstalledWin32Cultures))
            {
                if (string.IsNullOrEmpty(culture.Name))
                    continue;
                string locale = culture.TwoLetterISOLanguageName;
                if (!culture.IsNeutralCulture)
                {
                    // The region comes from the culture name, and only cultures that are not neutral
                    // get a region suffix.
                    RegionInfo ri = new RegionInfo(culture.Name);
                    locale = locale + "-" + ri.TwoLetterISORegionName;
                }
                if (!cultures.Contains(locale))
                    cultures.Add(locale);
            }
            cultures.Sort();

            return cultures;

        }

        /// <summary>
        /// returns the list of the supported connection provider strings
        /// </summary>
        /// <returns></returns>
        public static List<string> GetConnectionStringProviderList()
        {
            // The list of providers is fixed and sorted alphabetically for display.
            List<string> list = new List<string>() { "OraOLEDB.Oracle", "System.Data.SqlClient", "Oracle.DataAccess.Client.OracleConnection" };
            list.Sort();
            return list;
        }


    }

}
