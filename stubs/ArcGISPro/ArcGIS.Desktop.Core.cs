// Stand-in for ArcGIS Pro's ArcGIS.Desktop.Core, Layouts and GeoProcessing, which can't be had outside
// ArcGIS Pro: the current project with its folder and items, and the active layout view.
using System.Collections.Generic;
using System.Linq;

namespace ArcGIS.Desktop.Core
{
    public class Item
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Metadata { get; set; }
        public string Tags { get; set; }
        public List<Item> Items { get; } = new List<Item>();
        public string GetMetadata() => Metadata;
        public IEnumerable<Item> GetItems() => Items;
    }

    public class Project
    {
        public static Project Current { get; set; }
        public string Name { get; set; }
        public string HomeFolderPath { get; set; }
        public List<Item> Items { get; } = new List<Item>();
        public IEnumerable<T> GetItems<T>() where T : Item => Items.OfType<T>();
    }
}

namespace ArcGIS.Desktop.GeoProcessing
{
    public class GeoprocessingProjectItem : ArcGIS.Desktop.Core.Item
    {
        public GeoprocessingProjectItem() { Type = "GP"; }
    }
}

namespace ArcGIS.Desktop.Layouts
{
    public class LayoutView
    {
        public static LayoutView Active { get; set; }
    }
}

namespace ArcGIS.Desktop.Internal.Mapping
{
    internal class NamespaceOnly { }
}
