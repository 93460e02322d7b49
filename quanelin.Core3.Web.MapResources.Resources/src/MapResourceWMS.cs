/*
 * A WMS MapResource that learns its layers from the service's GetCapabilities document. The first
 * call to GetLayers or either GetLayersInfo downloads and parses the document. It then keeps both
 * the XML and the resulting ILayerInfo array, so later calls make no request. GetXmlCapabilities
 * also builds the namespace manager that GetLayerInfos needs for its XPath queries, so it must run
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml;

namespace quanelin.Core3.Web.MapResources
{
    public class MapResourceWMS : MapResource, IRenderResource
    {
        XmlDocument xmlCapabilities;
        ILayerInfo[] layerinfos;
        XmlNamespaceManager nsmgr;
        /// <summary>
        /// Maps each layer name to its Layer element and is filled by GetLayerInfos.
        /// </summary>
        Dictionary<string, XmlNode> layernodes;
        public MapResourceWMS(string name, string title, string url)
            : base(name, title, url, MapResourceType.WMS) {}

        private XmlDocument GetXmlCapabilities(string url)
        {
            var uriB = new UriBuilder(url);
            if (string.IsNullOrEmpty(uriB.Query))
            {
                uriB.Query = "request=GetCapabilities&service=WMS&version=1.3.0";
            }
            else
            {
                uriB.Query = uriB.Query.Substring(1) + "&request=GetCapabilities&service=WMS&version=1.3.0";
            }
            WebResponse response = HttpUtility.Get(uriB.Uri.AbsoluteUri);
            var xmlDoc = new XmlDocument();
            // With no resolver, external resources such as a DTD named in the document are not
            // fetched while loading.
            xmlDoc.XmlResolver = null;
            // The response is closed also when its XML cannot be loaded.
            try
            {
                xmlDoc.Load(response.GetResponseStream());
            }
            finally
            {
                response.Close();
            }

            nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
            // The prefixes let XPath match elements in the WMS namespace, which an unprefixed name
            // would miss.
            nsmgr.AddNamespace("wms", "http://www.opengis.net/wms");
            nsmgr.AddNamespace("xlink", "http://www.w3.org/1999/xlink");
            return xmlDoc;
        }

        private ILayerInfo[] GetLayerInfos(XmlDocument xmlCapabilities)
        {
            List<ILayerInfo> infos = new List<ILayerInfo>();
            layernodes = new Dictionary<string, XmlNode>();
            // The resource's own MapInfo comes first, so GetLayers returns its Name at index 0,
            // ahead of the service's layers.
            infos.Add(new MapInfo() { Name = this.Name, Title = this.Title, Defaultvisible = this.DefaultVisible, Displayintoc = this.DisplayInToc});
            // "//wms:Layer" finds nested layers at every depth and lists them flat in document
            // order, without parent links.
            foreach (XmlNode layerNode in xmlCapabilities.DocumentElement.SelectNodes("//wms:Layer", nsmgr))
            {
                string name, title; string desc = string.Empty;
                XmlNode nameNode = layerNode.SelectSingleNode("./wms:Name", nsmgr);
                if (nameNode != null)
                {
                    name = nameNode.InnerText.Trim();
                }
                else
                {
                    // The suffix is the count of entries so far, MapInfo included. An unnamed
                    // layer after the map entry and two named ones becomes "noname_3".
                    name = "noname_" + infos.Count.ToString();
                }
                // Dictionary.Add throws ArgumentException when the document holds two layers with
                // the same name.
                this.layernodes.Add(name, layerNode);
                XmlNode abstractNode = layerNode.SelectSingleNode("./wms:Abstract", nsmgr);
                if (abstractNode != null)
                {
                    desc = abstractNode.InnerText.Trim();
                }
                // The title falls back to the name when the layer has no Title element.
                title = name;
                XmlNode titleNode = layerNode.SelectSingleNode("./wms:Title", nsmgr);
                if (titleNode != null)
                {
                    title = titleNode.InnerText.Trim();
                }
                infos.Add(new LayerInfo() { Name = name, Title = title, Description = desc, Defaultvisible = true, Displayintoc = true });
            }
            return infos.ToArray();
        }

        public byte[] RenderMap(MapBounds extent, int width, int height, string srsdefinition = null)
        {
            throw new Exception("not implemented");
        }

        public byte[] RenderLegend(string layername)
        {
            throw new Exception("not implemented");
        }

        public string[] GetLayers()
        {
            GetLayersInfo();
            string[] names = new string[layerinfos.Length];
            for (int i = 0; i < layerinfos.Length; i++)
            {
                names[i] = layerinfos[i].Name;
            }
            return names;
        }

        public ILayerInfo[] GetLayersInfo()
        {
            // A failed download or parse propagates and leaves layerinfos null, so the next call
            // tries again.
            if (layerinfos == null)
            {
                if (xmlCapabilities == null)
                {
                    xmlCapabilities = GetXmlCapabilities(this.Url);
                }
                layerinfos = GetLayerInfos(xmlCapabilities);
            }
            return layerinfos;
        }

        public ILayerInfo[] GetLayersInfo(string[] layernames)
        {
            GetLayersInfo();
            // Results follow capabilities order, not the requested order. Each matched name is
            // removed, so the scan stops early once every requested name is found.
            List<string> allnames = new List<string>(layernames); 
            List<ILayerInfo> alllayers = new List<ILayerInfo>();
            foreach (var info in layerinfos)
            {
                if (allnames.Contains(info.Name))
                {
                    alllayers.Add(info);
                    allnames.Remove(info.Name);
                    if (allnames.Count < 1)
                    {
                        break;
                    }
                }
            }
            return alllayers.ToArray();
        }
    }
}
