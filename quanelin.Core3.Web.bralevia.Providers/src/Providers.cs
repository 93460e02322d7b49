/*
 * Keeps two provider class names usable in this namespace by subclassing the profile and roles
 * providers in quanelin.Core3.Web.Providers unchanged; the Obsolete attributes make any use raise
 * a compiler warning.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Xml.Schema;
using System.Xml.XPath;

namespace quanelin.Core3.Web.bralevia.Providers
{
	[Obsolete("use providers in quanelin.Core3.Web.Providers")]
	public class SimpleXmlProfileProvider : quanelin.Core3.Web.Providers.SimpleXmlProfileProvider
	{
		/// <summary>
		/// Only forwards to the base constructor, so behaviour matches the base provider exactly.
		/// </summary>
		public SimpleXmlProfileProvider()
			: base()
		{
		} 
			
	}
	   
	[Obsolete("use providers in quanelin.Core3.Web.Providers")]	
	public class SimpleXmlRolesProvider : quanelin.Core3.Web.Providers.SimpleXmlRolesProvider
	{
		public SimpleXmlRolesProvider()
			: base()
		{
		}
	}
}
