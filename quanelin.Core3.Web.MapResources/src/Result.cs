using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;

namespace quanelin.Core3.Web.MapResources
{
    /// <summary>
    /// A class for holding the information of one field of a MapFeature.
    /// </summary>
    public class MapFeatureField
    {
        /// <summary>
        /// The name of the field.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The Type of the field.
        /// </summary>
        public Type Type { get; set; }
    }

    /// <summary>
    /// A class for holding information to be able to generate a DataTable
    /// from the informations.
    /// </summary>
    public class DataResult
    {
        public string MapResourceName { get; set; }
        public string LayerName { get; set; }
        public string SrsDefinition { get; set; }

        public List<MapFeature> Results { get; set; }
        public List<MapFeatureField> Fields { get; set; }

        public DataResult()
        {
            Results = new List<MapFeature>();
            Fields = new List<MapFeatureField>();
        }

        /// <summary>
        /// Adds the data from another DataResult object.
        /// The SrsDefinition have to be identical.
        /// </summary>
        /// <param name="source">The DataResult which is added.</param>
        public void AddDataResult(DataResult source)
        {
            // Check if SrsDefinition is identical
            if (this.SrsDefinition == null)
            {
                this.SrsDefinition = source.SrsDefinition;
            }
            else if (this.SrsDefinition != source.SrsDefinition)
            {
                throw new Exception("SrsDefinition do not match");
            }

            // Fields are not merged, only the features.
            Results.AddRange(source.Results);
        }

        /// <summary>
        /// Returns the type of the first non-null, non-Int32 value. Int32 is chosen only if every
        /// non-null value is Int32, and null means no non-null value was found.
        /// </summary>
        private Type guessAttributeType(List<MapFeature> features, string attname)
        {
            bool hasInt32Value = false;
            foreach (var f in features)
            {
                if (f.Attributes.ContainsKey(attname) && f.Attributes[attname] != null)
                {
                    if (f.Attributes[attname] is Int32)
                    {
                        hasInt32Value = true;
                    }
                    else
                    {
                        return f.Attributes[attname].GetType();
                    }
                }
            }

            if (!hasInt32Value)
            {
                return null;
            }

            return typeof(System.Int32);

        }

        private void createDtColumns(DataTable dt)
        {
            // If the Fields are not empty, use them for getting
            // the columns for the DataTable
            if(Fields.Count > 0)
            {
                foreach(var field in Fields)
                {
                    dt.Columns.Add(field.Name, field.Type);
                }
            }
            // If the Fields are empty, use the Results
            else if(Results.Count > 0)
            {
                var result = Results[0];
                if (result.Attributes != null)
                {
                    foreach (var a in result.Attributes)
                    {
                        var t = guessAttributeType(Results, a.Key);
                        if (t == null)
                        {
                            t = typeof(object);
                        }
                        dt.Columns.Add(a.Key, t);
                    }
                }
                if (result.IDs != null)
                {
                    foreach (var id in result.IDs)
                    {
                        // ID columns use the prefix "ID_", e.g. key "oid" becomes "ID_oid", and
                        // are typed as object.
                        dt.Columns.Add("ID_" + id.Key, typeof(object));
                    }
                }
            }
        }

        /// <summary>
        /// Create a DataTable from the data in this DataResult.
        /// </summary>
        /// <returns>The created DataTable.</returns>
        public DataTable ToDataTable()
        {
            string geomfield = "Geometry";
            var dt = new DataTable(
                String.Format(@"{0}_{1}", this.MapResourceName, this.LayerName));

            if (Results.Count > 0)
            {
                createDtColumns(dt);
                // The geometry column is added after the others and typed string, so the geometry
                // is stored as its string form.
                dt.Columns.Add(geomfield, typeof(string));
                foreach(var feature in Results)
                {
                    var row = dt.NewRow();
                    row[geomfield] = feature.Geometry;
                    if (feature.Attributes != null)
                    {
                        foreach (var attribute in feature.Attributes)
                        {
                            // Attributes without a matching column are dropped silently.
                            if (dt.Columns.Contains(attribute.Key))
                            {
                                row[attribute.Key] = attribute.Value ?? DBNull.Value;
                            }
                        }
                    }
                    if (feature.IDs != null)
                    {
                        foreach (var id in feature.IDs)
                        {
                            if (dt.Columns.Contains(@"ID_" + id.Key))
                            {
                                row[@"ID_" + id.Key] = id.Value;
                            }
                        }
                    }
                    dt.Rows.Add(row);
                }
            }

            return dt;
        }
    }
}
