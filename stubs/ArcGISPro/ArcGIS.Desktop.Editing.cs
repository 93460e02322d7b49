// Stand-in for ArcGIS Pro's ArcGIS.Desktop.Editing, which can't be had outside ArcGIS Pro: an edit
// operation that queues creates, modifies and deletes and applies them to the in-memory tables of
// ArcGIS.Core.cs, and the editing template.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Mapping;

namespace ArcGIS.Desktop.Editing
{
    public class EditOperation
    {
        private readonly List<Action> m_Actions = new List<Action>();

        public string Name { get; set; }
        public bool SelectNewFeatures { get; set; }
        public bool ShowProgressor { get; set; }
        public string ProgressMessage { get; set; }
        public string ErrorMessage { get; private set; }
        public bool IsEmpty => m_Actions.Count == 0;

        public void Create(MapMember mapMember, Dictionary<string, object> attributes)
            => m_Actions.Add(() => mapMember.EditTable.AddRow(attributes));

        public void Modify(MapMember mapMember, long oid, Dictionary<string, object> attributes)
            => m_Actions.Add(() => mapMember.EditTable.SetValues(Find(mapMember.EditTable, oid), attributes));

        public void Delete(MapMember mapMember, IEnumerable<long> oids)
            => m_Actions.Add(() =>
            {
                List<Row> rows = oids.Select(oid => Find(mapMember.EditTable, oid)).ToList();
                mapMember.EditTable.m_Rows.RemoveAll(rows.Contains);
            });

        private static Row Find(Table table, long oid)
            => table.FindRow(oid) ?? throw new ArgumentException($"Row {oid} not found in {table.GetName()}!");

        /// <summary>Applies the queued edits in order; a failing edit stops there and gives false.</summary>
        public Task<bool> ExecuteAsync()
        {
            try
            {
                foreach (Action action in m_Actions) action();
                return Task.FromResult(true);
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                return Task.FromResult(false);
            }
        }
    }
}

namespace ArcGIS.Desktop.Editing.Templates
{
    public class EditingTemplate
    {
        public EditingTemplate(string name) { Name = name; }
        public string Name { get; }
    }
}

namespace ArcGIS.Desktop.Editing.Attributes
{
    internal class NamespaceOnly { }
}
