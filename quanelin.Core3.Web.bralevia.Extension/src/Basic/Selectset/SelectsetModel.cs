using System.Collections.Generic;
using System.Data;
using quanelin.Core3.Web.bralevia.CoreServices.Models;

namespace quanelin.Core3.Web.bralevia.Extension.Basic.Selectset
{
    /// <summary>
    /// Selectset Model.
    /// </summary>
    public class SelectsetModel
    {
        /// <summary>
        /// Selectset identifier.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Selectset name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Selectset description
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Selected features, one per layer.
        /// </summary>
        public List<DataResultModel> Data { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name"></param>
        /// <param name="description"></param>
        public SelectsetModel(string name, string description)
        {
            this.Name = name;
            this.Description = description;
            this.Data = new List<DataResultModel>();
            // -1 marks a selectset that has not been stored; stored rows receive their identity
            // from the database.
            this.Id = -1;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public SelectsetModel()
        {
            // Data always starts as an empty list, so callers can add layers straight away and
            // loops never see null.
            this.Data = new List<DataResultModel>();
            this.Id = -1;
        }

        /// <summary>
        /// Creates a dataset of this selectset.
        /// </summary>
        /// <returns></returns>
        public DataSet ToDataSet()
        {
            DataSet result = new DataSet(this.Name);

            foreach (DataResultModel drm in this.Data)
            {
                // A DataSet rejects two tables with the same name, so layers whose tables share a
                // name make this throw.
                result.Tables.Add(drm.ToDataTable());
            }

            return result;
        }
    }
}
