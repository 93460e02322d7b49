/*
 * Before the application starts, WebActivator calls Start, which adds TouchUserOnEachVisitFilter
 * to the global MVC filters so it runs for every action.
 */
using System.Web.Mvc;
using MvcMembership;

[assembly: WebActivator.PreApplicationStartMethod(typeof(quanelin.Core3.Web.bralevia.CoreServices.App_Start.MvcMembership), "Start")] 
namespace quanelin.Core3.Web.bralevia.CoreServices.App_Start
{
    public static class MvcMembership
    {
        public static void Start()
        {
            GlobalFilters.Filters.Add(new TouchUserOnEachVisitFilter());
        }
    }
}
