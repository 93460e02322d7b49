using System;
using System.Data;
using System.IO;
using System.Web;
using System.Web.Configuration;

namespace quaneLin.Core3.web
{
    /// <summary>
    /// Extends the web.config manager with the ArcGIS services file, which sits in the config
    /// folder under the web.config directory and is saved alongside it.
    /// </summary>
    public class WebConfigManagerAGS : WebConfigManager
    {

        private DataSet agsServices;
        string agsConfigFile = Path.DirectorySeparatorChar + "config" + Path.DirectorySeparatorChar + "arcgisservices.config";

        /// <summary>
        /// the web.confi file manager class constructor
        /// </summary>
        /// <param name="host"></param>
        /// <param name="website"></param>
        /// <param name="virtDir"></param>
        public WebConfigManagerAGS(string host, string website, string virtDir)
            : base(host, website, virtDir)
        {
            // Always leaves agsServices non-null, so the service properties return null rather
            // than throwing when the file is absent.
            readAGSconfig();
        }

        /// <summary>
        /// the web config file manager class constructor
        /// </summary>
        /// <param name="virtDir"></param>
        public WebConfigManagerAGS(string virtDir)
            : base(virtDir)
        {
            readAGSconfig();
        }
        
        /// <summary>
        /// reads the dataset arcgis service configuration
        /// </summary>
        private void readAGSconfig()
        {
            // A fresh empty DataSet is kept even when either file is missing, and Save then writes
            // that empty set out.
            agsServices = new DataSet();

            // get the web app base path = (application path) - (virtual directory path) = current file path
            FileInfo webConfigFile = new FileInfo(webConfig.FilePath);
            if (!webConfigFile.Exists)
                return;

            // read the ags services
            FileInfo agsFile = new FileInfo(webConfigFile.Directory.FullName + agsConfigFile);
            if (!agsFile.Exists)
                return;
            // The DataSet schema is inferred from the XML; a file without a mapservice table keeps
            // what it holds and gets no defaults.
            agsServices.ReadXml(agsFile.FullName);

            // read the mapservice data table
            DataTable mapss = agsServices.Tables["mapservice"];
            if (mapss == null)
                return;
            // add add/missing columns
            if (!mapss.Columns.Contains("dataframe"))
                mapss.Columns.Add("dataframe", typeof(string));
            // Older files may lack these columns; they are added so the rows can be read and
            // defaulted without column errors.
            if (!mapss.Columns.Contains("displayInTOC"))
                mapss.Columns.Add("displayInTOC", typeof(string));
            if (!mapss.Columns.Contains("imgDPI"))
                mapss.Columns.Add("imgDPI", typeof(string));
            if (!mapss.Columns.Contains("imgFormat"))
                mapss.Columns.Add("imgFormat", typeof(string));

            // Blank or missing values get defaults, for example imgDPI becomes "96" and imgFormat
            // becomes "JPG", so callers always see a value.
            foreach (DataRow row in mapss.Rows)
            {
                if (string.IsNullOrEmpty(row["dataframe"] as string))
                    row["dataframe"] = "(default)";
                if (string.IsNullOrEmpty(row["displayInTOC"] as string))
                    row["displayInTOC"] = "true";
                if (string.IsNullOrEmpty(row["imgDPI"] as string))
                    row["imgDPI"] = "96";
                if (string.IsNullOrEmpty(row["imgFormat"] as string))
                    row["imgFormat"] = "JPG";
            }

            return;

        }
        
        /// <summary>
        /// returns the Map database definition
        /// </summary>
        public DataTable MapServiceConfig
        {
            get
            {
                return (agsServices.Tables.Contains("mapservice")) ? agsServices.Tables["mapservice"] : null;
            }
        }

        /// <summary>
        /// returns the geoprocessing database definition
        /// </summary>
        public DataTable GPServiceConfig
        {
            get
            {
                return (agsServices.Tables.Contains("gpservice")) ? agsServices.Tables["gpservice"] : null;
            }
        }

        /// <summary>
        /// updates the configuration files with the others definitions
        /// </summary>
        override public void Save()
        {
            // The base save runs first so web.config is written before the services file.
            base.Save();
            FileInfo webConfigFile = new FileInfo(webConfig.FilePath);
            // update the ags services configuration
            agsServices.WriteXml(webConfigFile.Directory.FullName + agsConfigFile);
            return;
        }


    }

}
