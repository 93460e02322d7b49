using System;
using System.Collections.Generic;
using System.Data;
using quanelin.Core3.Web.MapResources;

namespace quanelin.Core3.Web.bralevia.CoreServices.Models
{
    /// <summary>
    /// A feature as the client sends and receives it: the geometry as WKT, its attributes and ids.
    /// </summary>
    public class MapFeatureModel
    {
        public string Geometry { get; set; }
        public Dictionary<string, object> Attributes { get; set; }
        public Dictionary<string, object> IDs { get; set; }
        public string FGuid { get; set; }

        public MapFeatureModel()
        {
            Attributes = new Dictionary<string, object>();
            IDs = new Dictionary<string, object>();
        }

        public MapFeature ToMapFeature()
        {
            return new MapFeature() { Geometry = Geometry, Attributes = Attributes, IDs = IDs, FGuid = FGuid };
        }
    }

    /// <summary>
    /// The features of one layer of a map resource, as the client sends and receives them.
    /// </summary>
    public class DataResultModel
    {
        public string MapResourceName { get; set; }
        public string LayerName { get; set; }
        public string SrsDefinition { get; set; }
        public List<MapFeatureModel> Results { get; set; }

        public DataResultModel()
        {
            Results = new List<MapFeatureModel>();
        }

        /// <summary>
        /// The table DataResult makes of the same features: a column per attribute, ID_ per id and
        /// the geometry as text, named mapresource_layer.
        /// </summary>
        public DataTable ToDataTable()
        {
            DataResult result = new DataResult() { MapResourceName = MapResourceName, LayerName = LayerName, SrsDefinition = SrsDefinition };
            foreach (MapFeatureModel feature in Results)
            {
                result.Results.Add(feature.ToMapFeature());
            }
            return result.ToDataTable();
        }
    }

    /// <summary>
    /// A table as the client sends and receives it: its name, column names and rows.
    /// </summary>
    public class DataTableModel
    {
        public string Name { get; set; }
        public List<string> Columns { get; set; }
        public List<DataRowModel> Rows { get; set; }

        public DataTableModel()
        {
            Columns = new List<string>();
            Rows = new List<DataRowModel>();
        }

        public DataTableModel(DataTable table)
            : this()
        {
            Name = table.TableName;
            foreach (DataColumn column in table.Columns)
            {
                Columns.Add(column.ColumnName);
            }
            foreach (DataRow row in table.Rows)
            {
                DataRowModel rowmodel = new DataRowModel();
                foreach (object value in row.ItemArray)
                {
                    rowmodel.Add(value == DBNull.Value ? null : value);
                }
                Rows.Add(rowmodel);
            }
        }

        public DataTable ToDataTable()
        {
            DataTable table = new DataTable(Name);
            foreach (string column in Columns)
            {
                table.Columns.Add(column);
            }
            foreach (DataRowModel row in Rows)
            {
                DataRow datarow = table.NewRow();
                for (int i = 0; i < row.Count && i < Columns.Count; i++)
                {
                    // The default binder gives a posted form value as the string[] of the request.
                    object value = row[i] is string[] ? string.Join(",", (string[])row[i]) : row[i];
                    datarow[i] = value == null ? (object)DBNull.Value : value.ToString();
                }
                table.Rows.Add(datarow);
            }
            return table;
        }
    }

    /// <summary>
    /// Tables as the client posts them (Tables[0].Name, Tables[0].Columns[0], Tables[0].Rows[0][0], ...).
    /// </summary>
    public class DataSetModel
    {
        public string Name { get; set; }
        public List<DataTableModel> Tables { get; set; }

        public DataSetModel()
        {
            Tables = new List<DataTableModel>();
        }

        public DataSet ToDataSet()
        {
            DataSet dataset = string.IsNullOrEmpty(Name) ? new DataSet() : new DataSet(Name);
            foreach (DataTableModel table in Tables)
            {
                dataset.Tables.Add(table.ToDataTable());
            }
            return dataset;
        }
    }
}
