/*
 * Checks how Helper_Search reads field values, lists, dictionaries and search items from the
 * ProHost layers and tables, and how Helper_Selection and Helper_Zoom use where clauses. Each test
 * builds a fresh ProHost, so selection, visibility and camera changes do not carry over. The
 * expected values are traced from the rows ProHost inserts.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using quaneLin.ProApp_Common;
using Xunit;

namespace quaneLin.Tests.ProAppCommon
{
    [Collection("ArcGISPro")]
    public class SearchTests
    {
        readonly ProHost host = new ProHost();
        Helper_Search NewSearch() => new Helper_Search(host.Messages);

        [Fact]
        public async Task FieldValuesFollowTheWhereClauseAndTheDistinctRule()
        {
            var search = NewSearch();
            // AREA > 2 keeps the rows with 2.5, 3.0, 4.0 and 5.0, so the names are B, O'Brien, B
            // and null; false as the last argument lets the repeated B through.
            Assert.Equal(new object[] { "B", "O'Brien", "B", null }, await search.GetLayerFieldValuesAsync(host.Parcels, "NAME", "OBJECTID,NAME", "AREA > 2", "", "", false));
            // a repeated value with isDistinct gives null instead of a partial list
            Assert.Null(await search.GetLayerFieldValuesAsync(host.Parcels, "NAME", "NAME"));
            Assert.Equal(new object[] { "Meier", "", null, "Huber" }, await search.GetTableFieldValuesAsync(host.Owners, "OWNER", "OWNER"));
            // fieldId must be among the subfields, and the layer must be a basic feature layer
            Assert.Null(await search.GetLayerFieldValuesAsync(host.Parcels, "AREA", "NAME"));
            Assert.Null(await search.GetLayerFieldValuesAsync(host.Group, "NAME", "NAME"));
        }

        [Fact]
        public async Task ListsAndDictionariesKeepTheFieldOrder()
        {
            var search = NewSearch();
            // The empty entry between the commas is skipped, the values follow the field order
            // AREA then NAME, and the doubled quote finds O'Brien.
            var lists = await search.GetLayerFieldsValuesAsync(host.Parcels, "AREA,,NAME", "NAME = 'O''Brien'", "", "");
            Assert.Equal(new object[] { 3.0, "O'Brien" }, Assert.Single(lists));
            var dicts = await search.GetTableFieldsDictAsync(host.Owners, "OBJECTID,OWNER", "OWNER IS NOT NULL", "", "");
            Assert.Equal(new[] { "Meier", "", "Huber" }, dicts.Select(d => (string)d["OWNER"]));
            // IS NOT NULL drops only the null owner, so Huber is the third dictionary and keeps
            // its id 4 as a long.
            Assert.Equal(4L, dicts[2]["OBJECTID"]);
            // a field listed twice or a missing field fails the read
            Assert.Null(await search.GetTableFieldsDictAsync(host.Owners, "OWNER,OWNER", "", "", ""));
            Assert.Null(await search.GetLayerFieldsValuesAsync(host.Parcels, "NAME,MISSING", "", "", ""));
        }

        [Fact]
        public async Task SearchItemsSkipNullAndEmptyIds()
        {
            var search = NewSearch();
            var result = await search.GetTableSItemsAsync(host.Owners, "OWNER", "OBJECTID,OWNER", "", "", "", true, true, new object());
            var ids = result.Item1; var items = result.Item2;
            // The null and empty owners are left out, so only Meier and Huber become items.
            Assert.Equal(new object[] { "Meier", "Huber" }, ids);
            // itemInd counts the kept items from 0, not the table rows: Huber gets 1 though its id
            // is 4.
            Assert.Equal(new[] { 0, 1 }, items.Select(i => i.itemInd));
            Assert.Equal(4L, items[1].dictSearchAttrs["OBJECTID"]);

            var withEmpty = await search.GetTableSItemsAsync(host.Owners, "OWNER", "OWNER", "", "", "", true, false, new object());
            // With false as the second flag the empty owner is kept, but the null owner still is
            // not.
            Assert.Equal(new object[] { "Meier", "", "Huber" }, withEmpty.Item1);
            // The repeated B makes the distinct read give null; without distinct the four non-null
            // names give four items.
            Assert.Null(await search.GetLayerSItemsAsync(host.Parcels, "NAME", "NAME", "", "", "", true, true, new object()));
            Assert.Equal(4, (await search.GetLayerSItemsAsync(host.Parcels, "NAME", "NAME", "", "", "", false, true, new object())).Item2.Count);
        }

        [Fact]
        public async Task SelectionByWhereClauseCountsAndClears()
        {
            var selection = new Helper_Selection(host.Messages);
            await selection.SelectFeaturesAsync(host.Parcels, "NAME = 'B'", "test");
            // NAME = 'B' matches two rows, the ones with 2.5 and 4.0.
            Assert.Equal(2, await selection.GetLayerSelectionCountAsync(host.Parcels));
            await selection.SelectFeaturesAsync(host.Labels, "AREA >= 3", "test");
            // Labels reads the Parcels table: AREA >= 3 matches the rows with 3.0, 4.0 and 5.0.
            Assert.Equal(3, await selection.GetLayerSelectionCountAsync(host.Labels));
            await selection.ClearLayerSelectionAsync(host.Labels, "test");
            Assert.Equal(0, await selection.GetLayerSelectionCountAsync(host.Labels));
            // an empty where clause only clears; a layer that is not selectable stays empty
            await selection.SelectFeaturesAsync(host.Parcels, "", "test");
            Assert.Equal(0, await selection.GetLayerSelectionCountAsync(host.Parcels));
            host.Parcels.IsSelectable = false;
            await selection.SelectFeaturesAsync(host.Parcels, "NAME = 'B'", "test");
            Assert.Equal(0, await selection.GetLayerSelectionCountAsync(host.Parcels));
            // dimension layers are not selected through the helper
            Assert.Equal(0, await selection.GetLayerSelectionCountAsync(host.Dims));
        }

        [Fact]
        public async Task ZoomBuildsTheWhereClauseFromAFieldValue()
        {
            var zoom = new Helper_Zoom(host.Messages, new Helper_Layer(host.Global, host.Messages, host.General, host.Framework), NewSearch());
            // The value is quoted with its apostrophe doubled, so O'Brien matches and the view
            // zooms to its id 3.
            Assert.True(await zoom.ZoomToFeaturesAsync(host.Parcels, "OBJECTID", "NAME", "O'Brien", false));
            Assert.Equal(new List<long> { 3 }, MapView.Active.ZoomedObjectIDs);
            // With true as the last argument the text "2.5" is matched against the AREA value and
            // finds id 2.
            Assert.True(await zoom.ZoomToFeaturesAsync(host.Parcels, "OBJECTID", "AREA", "2.5", true));
            Assert.Equal(new List<long> { 2 }, MapView.Active.ZoomedObjectIDs);
            // A value that matches no row gives false.
            Assert.False(await zoom.ZoomToFeaturesAsync(host.Parcels, "OBJECTID", "NAME", "none", false));
            // the id field must be of type OID
            Assert.False(await zoom.ZoomToFeaturesAsync(host.Parcels, "AREA", "NAME", "A", false));

            // The camera takes the scale, and the Y value comes from the last argument.
            Assert.True(await zoom.ZoomToScaleAsync(5000, true, 10, 20));
            Assert.Equal(5000, MapView.Active.Camera.Scale);
            Assert.Equal(20, MapView.Active.Camera.Y);
            // A scale of 0 is refused.
            Assert.False(await zoom.ZoomToScaleAsync(0, false, 0, 0));
        }
    }
}
