/*
 * Holds what map resources share. The constructor fixes the name, title, URL and MapResourceType.
 * Callers set the display flags, layer list, roles and ordering choices afterwards, while image
 * format and DPI are read-only. The Google and OSM resources pass a null URL.
 */
using System;
using System.Collections.Generic;

namespace quanelin.Core3.Web.MapResources
{
    public class MapResource
    {
        bool displayInToc = true;
        bool defaultVisible = true;
        List<LayerResource> layers = new List<LayerResource>();
        /// <summary>
        /// ImgFormat always returns "JPEG", the value the constructor writes here, since no setter
        /// changes it.
        /// </summary>
        string imgFormat = "jpeg";
        int imgDpi = 96;
        string name;
        string title;
        string url;
        MapResourceType type;

        public string Name
        {
            get { return name; }
        }
        public string Title
        {
            get { return title; }
        }
        public string Url
        {
            get { return url; }
        }
        public bool DisplayInToc
        {
            get { return displayInToc; }
            set { displayInToc = value; }
        }
        public string ImgFormat
        {
            get { return imgFormat; }
        }
        public int ImgDpi
        {
            get { return imgDpi; }
        }
        public MapResourceType Type
        {
            get { return type; }
        }
        public bool DefaultVisible
        {
            get { return defaultVisible; }
            set { defaultVisible = value; }
        }
        public List<LayerResource> Layers
        {
            get { return layers; }
            // The list starts empty, and the setter accepts null.
            set { layers = value; }
        }
        public MapResourceRole[] MapRoles
        {
            get;
            set;
        }
        /// <summary>
        /// Unset, this is Service, the first member of LayersRenderOrder. LayersTocOrder likewise
        /// starts at Service, and MapRoles at null.
        /// </summary>
        public LayersRenderOrder LayersRenderOrder
        {
            get;
            set;
        }
        public LayersTocOrder LayersTocOrder
        {
            get;
            set;
        }

        public MapResource(string name, string title, string url, MapResourceType type)
        {
            this.name = name;
            this.title = title;
            this.url = url;
            this.displayInToc = true;
            this.imgFormat = "JPEG";
            this.imgDpi = 96;
            // Only name and title are checked, and a null or empty one throws a plain Exception;
            // url may be null or empty.
            if (string.IsNullOrEmpty(name))
            {
                throw new Exception("name is null or empty");
            }
            if (string.IsNullOrEmpty(title))
            {
                throw new Exception("title is null or empty");
            }
            this.type = type;
        }
    }
}
