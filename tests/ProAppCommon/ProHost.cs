/*
 * Builds one project for the ArcGIS tests: two tables with fixed rows, a map with a group,
 * feature, annotation and dimension layer plus a standalone table, and the library's Global,
 * Messages, General and Helper_Framework objects wired to each other. The constructor also resets
 * the static active map view and add-in list, so every test begins from the same state.
 */
using System.Collections.Generic;
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Mapping;
using quaneLin.ProApp_Common;
using Xunit;

namespace quaneLin.Tests.ProAppCommon
{
    /// <summary>The ArcGIS Pro stand-in's state is static: the tests of this area run one after another.</summary>
    [CollectionDefinition("ArcGISPro")]
    public class ArcGISProCollection { }

    /// <summary>
    /// A project on the stand-in: map "Main" with group "Group" holding feature layer "Parcels" (tag PARCELS),
    /// annotation layer "Labels" (tag LABELS), dimension layer "Dims" and standalone table "Owners" (tag OWNERS);
    /// and the library's shared objects.
    /// </summary>
    public class ProHost
    {
        /// <summary>
        /// m_IsProjectFitting starts true so the lookups are allowed; one test sets it to false to
        /// check the refusal.
        /// </summary>
        public readonly Global Global = new Global { m_IsProjectFitting = true, m_StateID_IsInProgress = "test_inProgress" };
        public readonly Messages Messages;
        public readonly General General;
        public readonly Helper_Framework Framework;
        public readonly Table ParcelsTable = new Table("PARCELS", new Field("OBJECTID", FieldType.OID), new Field("NAME", FieldType.String), new Field("AREA", FieldType.Double));
        public readonly Table OwnersTable = new Table("OWNERS", new Field("OBJECTID", FieldType.OID), new Field("OWNER", FieldType.String));
        public readonly Map Map = new Map("Main");
        public readonly GroupLayer Group;
        public readonly FeatureLayer Parcels;
        public readonly AnnotationLayer Labels;
        public readonly DimensionLayer Dims;
        public readonly StandaloneTable Owners;

        /// <summary>
        /// Builds the metadata XML whose keyword the helpers read as a layer's or table's tag.
        /// </summary>
        public static string Tag(string tag) => $"<metadata><dataIdInfo><searchKeys><keyword>{tag}</keyword></searchKeys></dataIdInfo></metadata>";

        public ProHost()
        {
            Messages = new Messages(Global);
            General = new General(Global, Messages);
            Framework = new Helper_Framework(Global, Messages);
            // The rows take ids 1 to 5 in this order; the other tests depend on B appearing twice,
            // on the apostrophe in O'Brien and on one null name.
            foreach (var (name, area) in new[] { ("A", 1.5), ("B", 2.5), ("O'Brien", 3.0), ("B", 4.0), (null, 5.0) })
                ParcelsTable.AddRow(new Dictionary<string, object> { { "NAME", name }, { "AREA", area } });
            // Owners gets ids 1 to 4; the empty string and the null check how searches treat empty
            // and missing values.
            foreach (var owner in new[] { "Meier", "", null, "Huber" })
                OwnersTable.AddRow(new Dictionary<string, object> { { "OWNER", owner } });
            Group = Map.AddLayer(new GroupLayer("Group"));
            Parcels = Group.AddLayer(new FeatureLayer("Parcels", ParcelsTable) { Metadata = Tag("PARCELS") });
            // Labels reads the same table as Parcels, so selection and field checks see the same
            // five rows.
            Labels = Map.AddLayer(new AnnotationLayer("Labels", ParcelsTable) { Metadata = Tag("LABELS") });
            Dims = Map.AddLayer(new DimensionLayer("Dims", ParcelsTable));
            Owners = new StandaloneTable("Owners", OwnersTable) { Metadata = Tag("OWNERS") };
            Map.StandaloneTables.Add(Owners);
            MapView.Active = new MapView(Map);
            // The add-in list is static; a fresh list keeps entries added by one test out of the
            // next.
            FrameworkApplication.AddInInfos = new List<AddInInfo>();
        }
    }
}
