/*
 * Adds paging totals to a model list, as TableInfo implements, and names the two sort directions.
 */
using System.Collections.Generic;

namespace quaneLin.Core3.Data.DbHelpers
{
    public interface IDbModelList<T> : IList<T>
    {
        int TotalRecords { get; set; }
        int CurrentPage { get; set; }
        int TotalPages { get; set; }
        int PageSize { get; set; }
    }

    public enum SortDir { ASC, DESC }
}
