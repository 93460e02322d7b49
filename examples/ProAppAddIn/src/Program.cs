using ArcGIS.Core.Data;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Mapping;
using System;
using System.Collections.Generic;

namespace ProAppAddIn
{
    /// <summary>
    /// Runs the example on the ArcGIS Pro stand-in (stubs/ArcGISPro): ArcGIS Pro's part first (the current project,
    /// this add-in in the add-in list, the active map with a layer tagged PARCELS over a few parcels), then the
    /// add-in's. Usage: ProAppAddIn.exe [where clause]
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            Project.Current = new Project { Name = "Parcels", HomeFolderPath = Environment.CurrentDirectory };
            FrameworkApplication.AddInInfos.Add(new AddInInfo { Name = "ProAppAddIn", Version = "1.0" });
            var parcels = new Table("PARCELS", new Field("OBJECTID", FieldType.OID), new Field("NAME", FieldType.String));
            foreach (string name in new[] { "Meadow", "Mill", "Orchard" })
                parcels.AddRow(new Dictionary<string, object> { { "NAME", name } });
            var map = new Map("Main");
            map.AddLayer(new FeatureLayer("Parcels", parcels) { Metadata = "<metadata><dataIdInfo><searchKeys><keyword>PARCELS</keyword></searchKeys></dataIdInfo></metadata>" });
            MapView.Active = new MapView(map);

            var addIn = new ParcelsAddIn();
            Console.WriteLine(addIn.InitializeAsync().Result);
            List<object> names = addIn.GetParcelNamesAsync(args.Length > 0 ? args[0] : "").Result;
            Console.WriteLine("Parcels: " + (names == null ? "none" : string.Join(", ", names)));
        }
    }
}
