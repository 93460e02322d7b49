/*
 * Base class for controllers that query map features from a database and suggest values for a
 * field. The bare path and ".{format}" go to Query, and "/{fieldname}" goes to Suggestion. Both
 * pass Request.Params to the abstract getQuery and getSuggestion, which subclasses implement.
 * Subclasses can build their models with the two helpers here. Each helper opens the given
 * connection, runs the command and maps every row to a SuggestionModelItem or a MapFeatureModel,
 * and it closes the reader and connection whether reading succeeds or throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Data.Common;
using System.Collections.Specialized;

using quanelin.Core3.Web.bralevia.CoreServices.Controllers;
using quanelin.Core3.Web.bralevia.Extension.QueryBase.Models;
using quanelin.Core3.Web.bralevia.CoreServices.Models;
using quanelin.Core3.Web.bralevia.CoreServices.Metadata;
using System.Web.Mvc;
namespace quanelin.Core3.Web.bralevia.Extension.QueryBase.Controllers
{
	/// <summary>
	/// <para>Basis-Controller für die Abfrage nach MapFeatures</para>
	/// </summary>
	public abstract class QueryBaseController : MapResourceExtensionController
	{
		#region abstract
		public abstract string LayerName { get; }
		public abstract string MapresourceName { get; }

		/// <summary>
		/// Subclasses receive Request.Params, which merges query string, form, cookie and server
		/// variables.
		/// </summary>
		protected abstract SuggestionModel getSuggestion(string fieldname, NameValueCollection parameters);
		protected abstract DataResultModel getQuery(NameValueCollection parameters);
		#endregion

		#region Initalisierung und Routenhandling
		protected override void fillRoutes()
		{
			var controllername = this.GetType().Name.Replace("Controller", "");

			this.routes.Add(new CoreServices.Extension.ExtensionRoute(
				".{format}",
				new { controller = controllername, action = "Query" }
			));

			this.routes.Add(new CoreServices.Extension.ExtensionRoute(
				"",
				new { controller = controllername, action = "Query", format = "html" }
			));

			this.routes.Add(new CoreServices.Extension.ExtensionRoute(
				"/{fieldname}.{format}",
				new { controller = controllername, action = "Suggestion" }
			));

			this.routes.Add(new CoreServices.Extension.ExtensionRoute(
				"/{fieldname}",
				new { controller = controllername, action = "Suggestion", format = "html" }
			));

		}
		#endregion

		public virtual ActionResult Query(string applicationname, string mapresourcename, string format)
		{
			return ModelToView(format, getQuery(Request.Params));
		}

		public virtual ActionResult Suggestion(string applicationname, string mapresourcename, string fieldname, string format)
		{
			return ModelToView(format, getSuggestion(fieldname, Request.Params));
		}



		/// <summary>
		/// Column 0 is the display text, and every later column becomes an ID entry keyed by its
		/// column name. For example, a row ("Main St", 12) with columns NAME and ID gives
		/// DisplayString "Main St" and IDs {ID: 12}.
		/// </summary>
		protected SuggestionModel createSuggestionModel(DbConnection connection, DbCommand cmd)
		{
			var model = new SuggestionModel();

			try
			{
				try
				{
					DbDataReader reader = null;

					try
					{
						// The caller must pass a connection that is not yet open; it is opened
						// here and closed in the outer finally.
						connection.Open();
						reader = cmd.ExecuteReader();

						while (reader.Read())
						{
							var ids = new Dictionary<string, object>();

							// Schlüsselattribute und Text holen
							for (int i = 1; i < reader.FieldCount; i++)
							{
								// Duplicate column names make Dictionary.Add throw
								// ArgumentException.
								ids.Add(
									reader.GetName(i),
									reader[i]
								);

							}

							var value = reader[0];
							
							model.Add(new SuggestionModelItem(value, ids));
						}

					}
					catch
					{
						throw;
					}
					finally
					{
						if (reader != null)
						{
							reader.Close();
						}
					}

				}
				finally
				{
					if (connection != null)
					{
						connection.Close();
					}
				}
			}
			catch
			{
				throw;
			}
			return model;
		
		}


		/// <summary>
		/// Each row becomes a MapFeatureModel. The wktfield column supplies the geometry string,
		/// columns named in idfields go into both IDs and Attributes, and all other columns go only
		/// into Attributes.
		/// </summary>
		protected DataResultModel createQueryModel(DbConnection connection, DbCommand cmd, string[] idfields , string wktfield, string srsdefinition)
		{
			var model = new DataResultModel()
			{
				LayerName = LayerName,
				MapResourceName = MapresourceName,
				SrsDefinition = srsdefinition
			};

			try
			{
				try
				{
					DbDataReader reader = null;

					try
					{
						connection.Open();
						reader = cmd.ExecuteReader();

						while (reader.Read())
						{
							var ids = new Dictionary<string, object>();
							var attributes = new Dictionary<string,object>();
							
							string wkt = null;
							
							for (int i = 0; i < reader.FieldCount; i++)
							{
								string fieldname = reader.GetName(i);

								if (fieldname == wktfield)
								{
									// The "as string" cast gives null for DBNull or a non-string
									// geometry value.
									wkt = reader[fieldname] as string;
								}
								else
								{
									if (idfields.Contains(fieldname))
									{
										// Schlüsselattribute
										ids.Add(
											fieldname,
											reader[i]
										);
									}
									attributes.Add(fieldname, reader[i]);
								}
							}

							model.Results.Add(new MapFeatureModel()
							{
								 Attributes = attributes
								,IDs = ids
								,Geometry = wkt
							});

						}

					}
					catch
					{
						throw;
					}
					finally
					{
						if (reader != null)
						{
							reader.Close();
						}
					}

				}
				finally
				{
					if (connection != null)
					{
						connection.Close();
					}
				}
			}
			catch
			{
				throw;
			}
			return model;		
		}

		/// <summary>
		/// Joins every parameter as key=value, each followed by a semicolon and without encoding;
		/// for example, "a=1;b=2;".
		/// </summary>
		protected string parameters2string(NameValueCollection parameters)
		{
			string retval = string.Empty;

			foreach (var key in parameters.Keys)
			{
				retval += string.Format("{0}={1};", key, parameters[key as string]);
			}

			return retval;

		}

	}
}
