/*
 * Maps the connection strings section of the web configuration to and from the ConnSetting view
 * model. It holds one WebConfigManager, and each write method edits its loaded section and then
 * calls Save. GetAll and Get attach the full provider name list to every ConnSetting so edit views
 * can offer a choice.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Configuration;
using System.Web;
using System.Web.Configuration;
using quaneLin.Core3.web;

namespace quanelin.Core3.Web.bralevia.CoreServices.Areas.ConfigManager.Models
{
    /// <summary>
    /// View model for one connection string, plus the provider names an edit form may choose from.
    /// </summary>
    public class ConnSetting
    {
        [Display(Name = "Name")]
        public string Name { get; set; }

        [Display(Name = "Provider")]
        public string Provider { get; set; }

        [Display(Name = "Connection string")]
        public string ConnectionString { get; set; }

        [Display(Name = "Available Providers")]
        public List<string> ProviderList { get; set; }
    }

    /// <summary>
    /// Named list type for views that take a whole set of connection strings.
    /// </summary>
    public class ConnSettingList : List<ConnSetting>
    {
        public ConnSettingList():base()
        {
        }
    }

    public class ConnSettingsRepository
    {
        /// <summary>
        /// Loaded configuration that collects edits until Save writes them.
        /// </summary>
        private WebConfigManager webConfigManager;

        public ConnSettingsRepository()
        {
            webConfigManager = new WebConfigManager();
        }
        
        public ConnSettingList GetAll()
        {
            var setlist = webConfigManager.ConnectionStrings;
            var result = new ConnSettingList();
            // One ConnSetting per configured entry, each carrying its own copy of the provider
            // list from the static helper.
            foreach (ConnectionStringSettings prov in setlist.ConnectionStrings)
            {
                result.Add(new ConnSetting
                {
                    ConnectionString = prov.ConnectionString,
                    Name = prov.Name,
                    Provider = prov.ProviderName,
                    ProviderList = WebConfigManager.GetConnectionStringProviderList()
                });
            }
            return result;
        }

        public ConnSetting Get(string name)
        {
            var setlist = webConfigManager.ConnectionStrings;
            // The collection's string indexer returns null for an unknown name, and the property
            // reads below then throw NullReferenceException.
            var listprov = setlist.ConnectionStrings[name];
            var result = new ConnSetting
                             {
                                 ConnectionString = listprov.ConnectionString,
                                 Name = listprov.Name,
                                 Provider = listprov.ProviderName,
                                 ProviderList = WebConfigManager.GetConnectionStringProviderList()
                             };
            return result;
        }

        public void Update(ConnSetting set)
        {
            var cfgset = webConfigManager.ConnectionStrings;
            // Name is the lookup key, so this method cannot rename an entry. An unknown name gives
            // null here, and the assignments below throw.
            var listprov = cfgset.ConnectionStrings[set.Name];
            // Only the provider and the connection string change.
            listprov.ProviderName = set.Provider;
            listprov.ConnectionString = set.ConnectionString;
            webConfigManager.Save();
        }

        public void Delete(string name)
        {
            var cfgset = webConfigManager.ConnectionStrings;
            cfgset.ConnectionStrings.Remove(name);
            webConfigManager.Save();
        }

        public void Create(ConnSetting set)
        {
            var cfgset = webConfigManager.ConnectionStrings;
            // The new entry is built from the posted Name, Provider and ConnectionString.
            // ProviderList is view data only and is not stored.
            cfgset.ConnectionStrings.Add(new ConnectionStringSettings
                                             {
                                                 ConnectionString = set.ConnectionString,
                                                 Name = set.Name,
                                                 ProviderName = set.Provider
                                             });
            webConfigManager.Save();
        }

        public void Save(ConnSettingList set)
        {
            webConfigManager.Save();
        }

        /// <summary>
        /// Same list the static helper supplies to GetAll and Get, for blank Create forms.
        /// </summary>
        public  List<string> GetProviderList()
        {
            return WebConfigManager.GetConnectionStringProviderList();
        }

    }
}
