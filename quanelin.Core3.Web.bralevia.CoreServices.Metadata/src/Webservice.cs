/*
 * Holds a webservice's name, URL and type, fixed at construction, with only the proxy flag
 * changeable afterwards. Application keys it by Name, so the name must be unique within one
 * application.
 */
using System;
using quanelin.Core3.Web.MapResources.Formats;
namespace quanelin.Core3.Web.bralevia.CoreServices.Metadata{
    public class Webservice{
        private string name = null;

        private string url = null;

        private WebserviceType type = WebserviceType.None;

        /// <summary>
        /// Starts true, so a service uses the proxy unless a caller turns it off.
        /// </summary>
        private bool useproxy = true;

        public String Name { get { return this.name; } }
        public String Url { get { return this.url; } }
        public WebserviceType Type { get { return this.type; } }
        public bool UseProxy { get { return this.useproxy; } set { this.useproxy = value; } }
        public Webservice(String name, String url, WebserviceType type)
        {
            this.name = name;
            this.url = url;
            // Checked after assignment, but a throw means no instance is ever returned.
            if (String.IsNullOrEmpty(name)) throw new Exception("name is null or empty");
            if (String.IsNullOrEmpty(url)) throw new Exception("url is null or empty");
            this.type = type;
        }

    }
}
