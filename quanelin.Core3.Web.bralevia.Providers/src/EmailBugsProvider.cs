/*
 * Sends each bug report as a plain-text email instead of storing it. Initialize, called by the
 * provider framework, reads the subject, body template, recipient list and application name from
 * configuration, keeps the built-in defaults for absent attributes, and rejects any other
 * attribute. AddBug then fills the body template by replacing the {sendername}, {senderemail},
 * {appname}, {description}, {newline} and {exception} placeholders and hands the message to a
 * default SmtpClient. Listing bugs is not supported and throws.
 */
namespace quanelin.Core3.Web.bralevia.Providers
{
    using quanelin.Core3.Web.bralevia.CoreServices.Metadata;
    using quanelin.Core3.Web.bralevia.CoreServices.Models;
    using quanelin.Core3.Web.Providers;
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Configuration.Provider;
    using System.Net.Mail;
    using System.Runtime.CompilerServices;

    public class EmailBugsProvider : BugsProvider
    {
        private string _AppName;
        /// <summary>
        /// Body template; any placeholder that AddBug knows may appear in it, and {newline} lets a
        /// configured one-line value contain line breaks.
        /// </summary>
        private string _mailbody = "Bug von {sendername} ({senderemail}): \n\n Applikation {appname}: {description} \n\n Exception: {exception}";
        private string _mailsubject = "New Bralevia Bug";
        /// <summary>
        /// The mailto attribute replaces this recipient list, addresses separated by commas.
        /// </summary>
        private string _mailto = "developer.one@company.example,developer.two@company.example";

        public override bool AddBug(BugModel bug)
        {
            MailMessage message = new MailMessage();
            message.To.Add(_mailto);
            message.Subject = _mailsubject;
            message.Body = _mailbody;
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            dictionary.Add("{sendername}", bug.SenderName);
            dictionary.Add("{senderemail}", bug.SenderEmail);
            dictionary.Add("{appname}", bug.AppName);
            dictionary.Add("{description}", bug.Description);
            dictionary.Add("{newline}", "\r\n");
            string exceptionText = "no exception available";
            if (bug.Exception != null)
            {
                exceptionText = string.Empty;
                // With errors "A" and "B" the text becomes a line break, A, a line break, B; an
                // empty error list leaves it empty rather than the no-exception text.
                foreach (ErrorModel model in bug.Exception.Errors)
                {
                    exceptionText = exceptionText + Environment.NewLine + model.Message;
                }
            }
            dictionary.Add("{exception}", exceptionText);
            // Each placeholder is replaced in turn across the whole current body, so a bug value
            // that itself contains placeholder text may be replaced again by a later pass.
            foreach (string placeholder in dictionary.Keys)
            {
                message.Body = message.Body.Replace(placeholder, dictionary[placeholder]);
            }
            message.IsBodyHtml = false;
            // The parameterless SmtpClient takes its host and port from the application's mail
            // settings configuration.
            new SmtpClient().Send(message);
            return true;
        }

        public override List<BugModel> GetBugs()
        {
            throw new NotSupportedException();
        }

        public override void Initialize(string name, NameValueCollection config)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }
            if (string.IsNullOrEmpty(name))
            {
                name = "EmailBugsProvider";
            }
            if (string.IsNullOrEmpty(config["description"]))
            {
                config.Remove("description");
                config.Add("description", ConfigUtility.GetString("EmailBugsProvider_description"));
            }
            base.Initialize(name, config);
            // The ?? fallback applies only when the attribute is absent; mailsubject="" yields an
            // empty subject, not the default.
            this._mailsubject = config["mailsubject"] ?? this._mailsubject;
            this._mailbody = config["mailbody"] ?? this._mailbody;
            this._mailto = config["mailto"] ?? this._mailto;
            this._AppName = config["applicationName"];
            if (string.IsNullOrEmpty(this._AppName))
            {
                this._AppName = ConfigUtility.GetDefaultAppName();
            }
            // Names longer than 256 characters are rejected, including a default name that is too
            // long.
            if (this._AppName.Length > 256)
            {
                throw new ProviderException(ErrorMessages.GetString("Provider_application_name_too_long"));
            }
            config.Remove("name");
            config.Remove("applicationName");
            config.Remove("mailsubject");
            config.Remove("mailbody");
            config.Remove("mailto");
            // All recognised attributes have been removed by now, description by the base
            // Initialize, so any key still left is reported as unrecognised.
            if (config.Count > 0)
            {
                string key = config.GetKey(0);
                if (!string.IsNullOrEmpty(key))
                {
                    throw new ProviderException(ErrorMessages.GetString("Provider_unrecognized_attribute", new object[] { key }));
                }
            }
        }

        public override string ApplicationName { get { return _AppName; } set { _AppName = value; } }
    }
}
