// Stand-in for ArcGIS Pro's ArcGIS.Desktop.Mapping, which can't be had outside ArcGIS Pro: the active map
// view with its map, layers (feature, annotation, dimension, group) and standalone tables over the
// in-memory tables of ArcGIS.Core.cs, with metadata strings, visibility, selections, definition queries,
// editing templates, camera and zoom, and popups (kept in lists, not drawn).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Editing.Templates;

namespace ArcGIS.Desktop.Mapping
{
    public enum SelectionCombinationMethod { New }

    public interface ILayerContainer
    {
        IReadOnlyList<Layer> Layers { get; }
    }

    public abstract class MapMember
    {
        protected MapMember(string name) { Name = name; }
        public string Name { get; set; }
        public string Metadata { get; set; }
        public bool SupportsMetadata { get; set; } = true;
        public string GetMetadata() => Metadata;
        /// <summary>The table edit operations write to.</summary>
        internal abstract Table EditTable { get; }
    }

    public abstract class Layer : MapMember
    {
        protected Layer(string name) : base(name) { }
        public bool IsVisible { get; private set; } = true;
        public ILayerContainer Parent { get; internal set; }
        public List<EditingTemplate> Templates { get; } = new List<EditingTemplate>();
        public void SetVisibility(bool isVisible) => IsVisible = isVisible;
        public IEnumerable<EditingTemplate> GetTemplates() => Templates;
        internal override Table EditTable => null;
    }

    public class GroupLayer : Layer, ILayerContainer
    {
        private readonly List<Layer> m_Layers = new List<Layer>();
        public GroupLayer(string name) : base(name) { }
        public IReadOnlyList<Layer> Layers => m_Layers;
        public T AddLayer<T>(T layer) where T : Layer { layer.Parent = this; m_Layers.Add(layer); return layer; }
    }

    public abstract class BasicFeatureLayer : Layer
    {
        private readonly Table m_Table;
        private List<long> m_Selection = new List<long>();
        protected BasicFeatureLayer(string name, Table table) : base(name) { m_Table = table; }
        public Table GetTable() => m_Table;
        internal override Table EditTable => m_Table;
        public bool IsSelectable { get; set; } = true;
        public string DefinitionQuery { get; private set; } = "";
        public void SetDefinitionQuery(string definitionQuery) => DefinitionQuery = definitionQuery ?? "";
        public void RemoveAllDefinitionQueries() => DefinitionQuery = "";
        public Selection GetSelection() => new Selection(m_Selection);
        public void ClearSelection() => m_Selection = new List<long>();

        /// <summary>Selects the rows that match the filter's where clause and the definition query.</summary>
        public Selection Select(QueryFilter queryFilter, SelectionCombinationMethod method)
        {
            int oid = m_Table.ObjectIDIndex;
            var found = m_Table.Where(queryFilter?.WhereClause).Where(r => m_Table.Matches(r, DefinitionQuery))
                .Select(r => Convert.ToInt64(r[oid])).ToList();
            m_Selection = found;
            return new Selection(found);
        }
    }

    public class FeatureLayer : BasicFeatureLayer { public FeatureLayer(string name, Table table) : base(name, table) { } }
    public class AnnotationLayer : BasicFeatureLayer { public AnnotationLayer(string name, Table table) : base(name, table) { } }
    public class DimensionLayer : BasicFeatureLayer { public DimensionLayer(string name, Table table) : base(name, table) { } }

    public class StandaloneTable : MapMember
    {
        private readonly Table m_Table;
        public StandaloneTable(string name, Table table) : base(name) { m_Table = table; }
        public Table GetTable() => m_Table;
        internal override Table EditTable => m_Table;
    }

    public class Map : ILayerContainer
    {
        private readonly List<Layer> m_Layers = new List<Layer>();
        public Map(string name) { Name = name; }
        public string Name { get; set; }
        public string Metadata { get; set; }
        public IReadOnlyList<Layer> Layers => m_Layers;
        public List<StandaloneTable> StandaloneTables { get; } = new List<StandaloneTable>();
        public T AddLayer<T>(T layer) where T : Layer { layer.Parent = this; m_Layers.Add(layer); return layer; }
        public string GetMetadata() => Metadata;

        public IReadOnlyList<Layer> GetLayersAsFlattenedList() => Flatten(m_Layers).ToList();
        public IReadOnlyList<Layer> FindLayers(string name, bool recursive)
            => (recursive ? Flatten(m_Layers) : m_Layers).Where(l => l.Name == name).ToList();
        public IReadOnlyList<StandaloneTable> GetStandaloneTablesAsFlattenedList() => StandaloneTables.ToList();
        public IReadOnlyList<StandaloneTable> FindStandaloneTables(string name) => StandaloneTables.Where(t => t.Name == name).ToList();

        private static IEnumerable<Layer> Flatten(IEnumerable<Layer> layers)
            => layers.SelectMany(l => new[] { l }.Concat(l is GroupLayer g ? Flatten(g.Layers) : Enumerable.Empty<Layer>()));
    }

    public class Camera
    {
        public double Scale { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    public class PopupContent
    {
        public string HtmlContent { get; set; }
        public string Title { get; set; }
        public bool IsDynamicContent { get; set; }
        protected virtual Task<string> OnCreateHtmlContent() => Task.FromResult(HtmlContent);
    }
    public class PopupCommand { }
    public class PopupDefinition
    {
        public bool Append { get; set; }
        public bool Dockable { get; set; }
        public Point? Position { get; set; }
        public Size Size { get; set; }
    }

    public class MapView
    {
        private Camera m_Camera = new Camera();
        public MapView(Map map) { Map = map; }
        public static MapView Active { get; set; }
        public Map Map { get; }
        public bool IsReady { get; set; } = true;
        /// <summary>A copy of the view's camera; ZoomToAsync applies one.</summary>
        public Camera Camera => new Camera { Scale = m_Camera.Scale, X = m_Camera.X, Y = m_Camera.Y };
        /// <summary>The object IDs of the last zoom to features.</summary>
        public List<long> ZoomedObjectIDs { get; private set; } = new List<long>();
        public List<PopupContent> Popups { get; } = new List<PopupContent>();

        /// <summary>
        /// The duration is ignored and the camera changes at once, where ArcGIS Pro animates the
        /// move over the given duration.
        /// </summary>
        public Task<bool> ZoomToAsync(Camera camera, TimeSpan? duration)
        {
            m_Camera = new Camera { Scale = camera.Scale, X = camera.X, Y = camera.Y };
            return Task.FromResult(true);
        }
        /// <summary>
        /// The camera is left as it is and only the IDs are recorded, where ArcGIS Pro moves the
        /// view to the features' extent. The result is true whenever any ID is given, whether or
        /// not the layer's table holds such a row.
        /// </summary>
        public Task<bool> ZoomToAsync(BasicFeatureLayer layer, IEnumerable<long> objectIDs, TimeSpan? duration)
        {
            ZoomedObjectIDs = objectIDs.ToList();
            return Task.FromResult(ZoomedObjectIDs.Count > 0);
        }
        /// <summary>
        /// Nothing is shown: the commands, includeDefaultCommands and popupDefinition are ignored,
        /// and contents already in Popups are not added twice, where ArcGIS Pro opens a popup
        /// window.
        /// </summary>
        public void ShowCustomPopup(IEnumerable<PopupContent> popupContent, IEnumerable<PopupCommand> commands, bool includeDefaultCommands, PopupDefinition popupDefinition)
            => Popups.AddRange(popupContent.Except(Popups).ToList());
        public void ClosePopups(IEnumerable<PopupContent> popupContent)
        {
            foreach (PopupContent popup in popupContent.ToList()) Popups.Remove(popup);
        }
    }
}
