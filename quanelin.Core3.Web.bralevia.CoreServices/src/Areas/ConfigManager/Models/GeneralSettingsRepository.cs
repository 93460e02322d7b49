/*
 * View models and configuration access for the general settings page. SmtpSettings,
 * GlobalizationSettings and LogSettings are grouped in GeneralSettings. BraleviaWebConfigManager
 * extends WebConfigManager with typed accessors for the bugs, profile, membership, role manager
 * and extensions sections. GeneralSettingsRepository reads all three groups and writes SMTP and
 * culture. The log path is only read, and GetLogFile opens that file for download. Writes edit
 * sections in the manager's loaded configuration, and nothing persists until webConfigManager.Save
 * runs.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Net.Configuration;
using System.Web;
using System.Web.Configuration;
using quanelin.Core3.Web.bralevia.CoreServices.Metadata;
using quaneLin.Core3.web;

namespace quanelin.Core3.Web.bralevia.CoreServices.Areas.ConfigManager.Models
{
    /// <summary>
    /// SMTP sender address, host and port as shown and edited on the settings form.
    /// </summary>
    public class SmtpSettings
    {
        [Display(Name = "From email address")]
        public string From { get; set; }

        [Display(Name = "stmp host")]
        public string Host { get; set; }

        [Display(Name = "stmp port")]
        public int Port { get; set; }
    }

    /// <summary>
    /// Selected culture, plus the cultures the form offers.
    /// </summary>
    public class GlobalizationSettings
    {
        [Display(Name = "Culture and language")]
        public string Culture { get; set; }

        [Display(Name = "Available Cultures")]
        public List<string> CultureList { get; set; }
    }

    /// <summary>
    /// Log file location, shown for reference only, since Save never writes it.
    /// </summary>
    public class LogSettings
    {
        [Display(Name = "Logfile location")]
        public string LogFilePath { get; set; }
    }

    /// <summary>
    /// Aggregate model for the whole page. Get fills all three parts, and Save reads Smtp and
    /// Globalization.
    /// </summary>
    public class GeneralSettings
    {
        public SmtpSettings Smtp { get; set; }
        public GlobalizationSettings Globalization { get; set; }
        public LogSettings Log { get; set; }
    }

    /// <summary>
    /// Each property calls GetSection again on every access. The as cast gives null when the
    /// section is absent or of a different type, so callers receive null rather than an exception.
    /// </summary>
    public class BraleviaWebConfigManager : WebConfigManager
    {
        public BugsSection Bugs
        {
            get
            {
                // Custom section under system.web, read as BugsSection.
                return webConfig.GetSection(@"system.web/bralevia.bugs") as BugsSection;
            }
        }

        public ProfileSection Profile
        {
            get
            {
                return webConfig.GetSection(@"system.web/profile") as ProfileSection;
            }
        }

        public MembershipSection Membership
        {
            get
            {
                return webConfig.GetSection(@"system.web/membership") as MembershipSection;
            }
        }

        public RoleManagerSection RoleManager
        {
            get
            {
                return webConfig.GetSection(@"system.web/roleManager") as RoleManagerSection;
            }
        }

        public ExtensionSection Extension
        {
            get
            {
                // Custom section under system.web, read as ExtensionSection.
                return webConfig.GetSection(@"system.web/bralevia.extensions") as ExtensionSection;
            }
        }

        public BraleviaWebConfigManager()
        {
            
        }

        /// <summary>
        /// Wraps an already opened Configuration supplied by the caller, through the base
        /// constructor.
        /// </summary>
        public BraleviaWebConfigManager(System.Configuration.Configuration config)
            : base(config)
        {
            
        }

    }

    public class GeneralSettingsRepository
    {
        /// <summary>
        /// One manager per repository, so the section objects changed by the setters are the ones
        /// Save writes.
        /// </summary>
        private BraleviaWebConfigManager webConfigManager;

        public GeneralSettingsRepository()
        {
            webConfigManager = new BraleviaWebConfigManager();
        }

        public GeneralSettings Get()
        {
            // Each part is read independently from the current configuration.
            var result = new GeneralSettings {
                Smtp = getSmtpSettings(),
                Globalization = getGlobalizationSettings(),
                Log = getLogSettings()
            };
            return result;
        }

        public void Save(GeneralSettings set)
        {
            // The two setters only change the loaded sections. The Save call after them is what
            // writes the file, so it must come last.
            setSmtpSettings(set.Smtp);
            setGlobalizationSettings(set.Globalization);
            webConfigManager.Save();
        }

        public Stream GetLogFile()
        {
            // A relative log file is relative to the web root, as log4net reads it.
            var logfile = Path.Combine(Path.GetDirectoryName(webConfigManager.FilePath), webConfigManager.LogFile());
            // FileShare.ReadWrite lets the file open while another writer still holds it open.
            // FileMode.Open throws if the file does not exist.
            return new FileStream(logfile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }

        private SmtpSettings getSmtpSettings()
        {
            // From is on the smtp element itself, and Host and Port are on its network child.
            var smtpsec = webConfigManager.MailSettings.Smtp;
            var result = new SmtpSettings
                             {
                                 From = smtpsec.From,
                                 Host = smtpsec.Network.Host,
                                 Port = smtpsec.Network.Port
                             };
            return result;
        }

        private void setSmtpSettings(SmtpSettings set)
        {
            var smtpsec = webConfigManager.MailSettings.Smtp;
            smtpsec.From = set.From;
            smtpsec.Network.Host = set.Host;
            smtpsec.Network.Port = set.Port;
        }

        private GlobalizationSettings getGlobalizationSettings()
        {
            var globsec = webConfigManager.Globalization;
            var result = new GlobalizationSettings
            {
                Culture = globsec.Culture,
                CultureList = WebConfigManager.GetCultureList()
            };
            return result;
        }

        private void setGlobalizationSettings(GlobalizationSettings set)
        {
            var globsec = webConfigManager.Globalization;
            // Culture and UICulture are both set to the chosen value, so formatting and UI
            // resources follow the same culture.
            globsec.Culture = set.Culture;
            globsec.UICulture = set.Culture;
        }

        private LogSettings getLogSettings()
        {
            var result = new LogSettings
                             {
                                 LogFilePath = webConfigManager.LogFile()
                             };
            return result;
        }
    }
}
