/*
 * Checks how Helper_Layer finds layers and tables by name and by metadata tag, caches tag lookups,
 * sets visibility and checks fields. Each test builds a fresh ProHost, whose constructor resets
 * the static active map view; the shared ArcGISPro collection stops these static changes from
 * overlapping with the other classes.
 */
using System.Threading.Tasks;
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Mapping;
using quaneLin.ProApp_Common;
using Xunit;

namespace quaneLin.Tests.ProAppCommon
{
    [Collection("ArcGISPro")]
    public class LayerTests
    {
        readonly ProHost host = new ProHost();
        Helper_Layer NewHelper() => new Helper_Layer(host.Global, host.Messages, host.General, host.Framework);

        [Fact]
        public async Task LayerByNameFindsNestedLayersAndTheFirstOfTwins()
        {
            var helper = NewHelper();
            // Parcels sits inside Group, so a name search has to descend into group layers.
            Assert.Same(host.Parcels, await helper.GetLayerByNameAsync("Parcels"));
            Assert.Null(await helper.GetLayerByNameAsync("Missing"));
            var twin = host.Map.AddLayer(new FeatureLayer("Parcels", host.ParcelsTable));
            // The twin is added later at the top level, and the search still returns the nested
            // layer found first.
            Assert.Same(host.Parcels, await helper.GetLayerByNameAsync("Parcels"));
            MapView.Active = null;
            // Lookups go through MapView.Active, so with no active view nothing is found.
            Assert.Null(await helper.GetLayerByNameAsync("Parcels"));
        }

        [Fact]
        public async Task LookupByTagUsesTheCacheUntilCleanedAndShowsProgress()
        {
            var helper = NewHelper();
            Assert.Same(host.Parcels, await helper.GetLayerByTagAsync("PARCELS", false));
            Assert.Same(host.Labels, await helper.GetLayerByTagAsync("LABELS", true));
            Assert.Same(host.Owners, await helper.GetSaTableByTagAsync("OWNERS", true));
            // OWNERS tags a standalone table, not a layer, so the layer search does not find it.
            Assert.Null(await helper.GetLayerByTagAsync("OWNERS", false));
            // the progress turned the "in progress" state on and off again
            Assert.False(FrameworkApplication.State.Contains(host.Global.m_StateID_IsInProgress));

            host.Dims.Metadata = ProHost.Tag("DIMS");
            host.Labels.Metadata = ProHost.Tag("NEWLABELS");
            // Labels was retagged, yet the old tag still finds it: tag results are cached by the
            // helper.
            Assert.Same(host.Labels, await helper.GetLayerByTagAsync("LABELS", false));
            await helper.CleanOneTimeRefs();
            // After CleanOneTimeRefs the cache is gone, so the metadata is read again and only the
            // new tag matches.
            Assert.Null(await helper.GetLayerByTagAsync("LABELS", false));
            Assert.Same(host.Labels, await helper.GetLayerByTagAsync("NEWLABELS", false));
            // only feature and annotation layers are tagged
            Assert.Null(await helper.GetLayerByTagAsync("DIMS", false));
        }

        [Fact]
        public async Task TagSharedByTwoLayersOrMissingMapFailsTheLookup()
        {
            host.Labels.Metadata = ProHost.Tag("PARCELS");
            // Labels now carries PARCELS too, so two layers match and the lookup gives null
            // instead of picking one.
            Assert.Null(await NewHelper().GetLayerByTagAsync("PARCELS", false));

            host.Global.m_IsProjectFitting = false;
            // With m_IsProjectFitting false, even the single table tagged OWNERS is not returned.
            Assert.Null(await NewHelper().GetSaTableByTagAsync("OWNERS", false));
        }

        [Fact]
        public async Task ShowingALayerCanTurnOnItsGroup()
        {
            var helper = NewHelper();
            host.Group.SetVisibility(false);
            host.Parcels.SetVisibility(false);
            await helper.SetLayerVisAsync(host.Parcels, true);
            Assert.True(host.Parcels.IsVisible);
            // Without the third argument only the layer is shown; its hidden group stays hidden.
            Assert.False(host.Group.IsVisible);
            await helper.SetLayerVisAsync(host.Parcels, true, true);
            Assert.True(host.Group.IsVisible);
            await helper.SetLayerVisAsync(host.Parcels, false, true);
            Assert.False(host.Parcels.IsVisible);
            // With the third argument set, hiding the layer still leaves its group visible: the
            // flag only acts when showing.
            Assert.True(host.Group.IsVisible);
        }

        [Fact]
        public async Task FieldCheckWantsNameAndType()
        {
            var helper = NewHelper();
            Assert.True(await helper.HasLayerFieldAsync(host.Parcels, "OBJECTID", FieldType.OID));
            // NAME exists but is a String, so asking for Double fails: name and type must both
            // match.
            Assert.False(await helper.HasLayerFieldAsync(host.Parcels, "NAME", FieldType.Double));
            Assert.False(await helper.HasLayerFieldAsync(host.Parcels, "MISSING", FieldType.String));
            // Group layer has no fields of its own, so the check is false.
            Assert.False(await helper.HasLayerFieldAsync(host.Group, "NAME", FieldType.String));
            // The lower-case "owner" matches the field OWNER, so the table field name is matched
            // regardless of case.
            Assert.True(await helper.HasTableFieldAsync(host.Owners, "owner", FieldType.String));
        }
    }
}
