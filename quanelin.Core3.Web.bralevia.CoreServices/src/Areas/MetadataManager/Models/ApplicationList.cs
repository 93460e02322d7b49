/*
 * Wraps applications for the list view, built either from a dictionary keyed by name or from an
 * exception shown instead of the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

using quaneLin.Core3.Mvc;
using quanelin.Core3.Web.bralevia.CoreServices.Metadata;

namespace quanelin.Core3.Web.bralevia.CoreServices.Areas.MetadataManager.Models
{
    public class ApplicationList : ListResponse<Application>
    {
        public ApplicationList(Exception ex) : base(ex) { }

        /// <summary>
        /// The dictionary's values become the list, in its enumeration order, and its count goes to
        /// the base as the second argument.
        /// </summary>
        public ApplicationList(Dictionary<string, Application> applications) : base(DictToList(applications), applications.Count) { }

        private static List<Application> DictToList (Dictionary<string, Application> applications)
        {
            var appslist = new List<Application>(applications.Count);
            foreach (var item in applications.Values)
            {
                appslist.Add(item);
            }
            return appslist;
        }
    }
}
