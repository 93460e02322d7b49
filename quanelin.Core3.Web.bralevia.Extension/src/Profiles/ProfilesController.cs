/*
 * Lets a signed-in user list, view, save and delete named profiles, and stores each profile's
 * WebClientSetting as XML text in a SQL table. Initialize fills static configuration that every
 * controller instance shares, and it must run before any action, because Dbrep builds its
 * repository from that connection string on first use. Each action takes the user name from
 * User.Identity, calls SqlProfilesRepository with it, and passes either the data or a MessageModel
 * to ModelToView in the requested format. ProfileModel converts its setting to and from XML for
 * the insert, update and single-read queries. The list query reads only ID and NAME, so listed
 * profiles have no setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Collections.Specialized;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.ComponentModel.DataAnnotations;

using quaneLin.Core3.Data.SqlDbHelpers;
using quaneLin.Core3.Data.DbHelpers;
using quanelin.Core3.Web.bralevia.CoreServices.Controllers;
using quanelin.Core3.Web.bralevia.CoreServices.Extension;
using quanelin.Core3.Web.bralevia.CoreServices.Metadata;
using quanelin.Core3.Web.bralevia.CoreServices.Models;
using quanelin.Core3.Web.Providers;
using System.Web.Mvc;


namespace quanelin.Core3.Web.bralevia.Extension.Profiles
{
	public class ProfilesController : ApplicationExtensionController
	{
		#region Initialisierung und Routenhandling

		/// <summary>
		/// Initialize writes these static fields, and the instance properties below read them, so
		/// all controller instances see the same values.
		/// </summary>
		private static string configName;
		private static string configConnectionString;
		private static int configConnectionTimeout;
		private static bool configEnabled;

		/// <summary>
		/// Created on the first access to Dbrep and kept for the life of this controller instance.
		/// </summary>
		private SqlProfilesRepository _dbrep;

		public override string Name
		{
			get
			{
				return configName;
			}
		}

		public string ConnectionString
		{
			get
			{
				return configConnectionString;
			}
		}

		public int ConnectionTimeout
		{
			get
			{
				return configConnectionTimeout;
			}
		}

		public bool Enabled
		{
			get
			{
				return configEnabled;
			}
		}

		public SqlProfilesRepository Dbrep
		{
			get
			{
				// Built on first access from the static connection string, so Initialize must
				// already have run.
				if (_dbrep == null)
				{
					_dbrep = new SqlProfilesRepository(this.ConnectionString);
				}

				return _dbrep;
			}
		}

		public static void Initialize(string name, NameValueCollection config)
		{
			configName = name;

			// An empty result here makes the check at the end of this method throw.
			configConnectionString = (ConfigUtility.GetConnectionString(config, false));
			configConnectionTimeout = ConfigUtility.GetIntValue(config, "commandTimeout", 30, true, 0);
			configEnabled = ConfigUtility.GetBooleanValue(config, "enabled", false);

			// ClearAndCheckConfig gets the full list of accepted keys, which includes
			// connectionStringName as well as the keys read above.
			ConfigUtility.ClearAndCheckConfig(config, new[] {
				  "commandTimeout"
				, "connectionString"
				, "connectionStringName"
				, "enabled"			
			});

			// The check runs after the config has been processed, so a missing or empty connection
			// string stops initialisation with an exception.
			if (string.IsNullOrEmpty(configConnectionString))
			{
				throw new Exception("no database configured. Specify either connectionString or connectionStringName");
			}
		}

		protected override void fillRoutes()
		{

			// Strips "Controller" from the type name for the route defaults; for example,
			// ProfilesController gives Profiles.
			var controllername = this.GetType().Name.Replace("Controller", "");

			// There are four routes. The bare path and ".{format}" go to List, and "/{action}" and
			// "/{action}.{format}" pick any action by name; when no format is given, it defaults
			// to html.
			this.routes.Add(new ExtensionRoute(
				".{format}",
				new { controller = controllername, action = "List" }
			));
			
			this.routes.Add(new ExtensionRoute(
				"",
				new { controller = controllername, action = "List", format = "html" }
			));

			this.routes.Add(new ExtensionRoute(
				 "/{action}.{format}"
				 ,new { controller = controllername }
			));

			this.routes.Add(new ExtensionRoute(
				 "/{action}"
				 , new { controller = controllername, format = "html" }
			));
		}
		#endregion

		public ActionResult List(string applicationname, string format)
		{
			// Lists only the signed-in user's profiles; each has Id and Name but a null
			// WebClientSetting.
			return ModelToView(format, Dbrep.GetAll(User.Identity.Name));
		}

		public ActionResult Delete(string applicationname, string format)
		{
			// The id comes from the query string rather than the route, and int.Parse throws when
			// it is missing or not a number.
			int id = int.Parse(Request.QueryString["id"]);
			// The delete filters on user name as well as id, and the success message is returned
			// whether or not a row matched.
			Dbrep.Delete(User.Identity.Name, id);

			return ModelToView(format, new MessageModel() { Message = "Delete successfull", Type = MessageType.Info });
		}

		public ActionResult Details(string applicationname, string format)
		{
			int id = int.Parse(Request.QueryString["id"]);
			// Get throws HttpException 404 when no row matches both the user and the id.
			return ModelToView(format, Dbrep.Get(User.Identity.Name, id));
		}

		public ActionResult Save(string applicationname, string format, ProfileModel profile)
		{
			// MVC binds profile from the request; a null profile produces an error message instead
			// of an exception.
			if (profile == null)
			{
                return ModelToView(format, new MessageModel() { Message = "profile is null", Type = MessageType.Error });
			}

			// Both ProfileModel constructors set Id to -1, so an id above -1 means an existing
			// profile to update and any other value means a new one to insert.
			if (profile.Id > -1)
			{
				// The repository's update filters only by id, so the id must first be found among
				// the current user's profiles; for example, an id owned by another user gets
				// "profile not found".
				if (!Dbrep.GetAll(User.Identity.Name).Any(p => p.Id == profile.Id))
				{
					return ModelToView(format, new MessageModel() { Message = "profile not found", Type = MessageType.Error });
				}

				Dbrep.Update(profile);
				return ModelToView(format, new MessageModel() { Message = "Update successfull", Type = MessageType.Info });
			}
			else
			{
				// The insert links the new row to the current user; the new id the repository
				// returns is not passed back to the caller.
				Dbrep.Add(User.Identity.Name, profile);
				return ModelToView(format, new MessageModel() { Message = "Save successfull", Type = MessageType.Info });
			}

		}

	}

	#region Datenklassen
	/// <summary>
	/// Profile data mapped to the columns ID, NAME and WEBCLIENTSETTING; the two methods below
	/// convert the setting object to and from XML text.
	/// </summary>
	public class ProfileModel
	{
		public ProfileModel(string name, WebClientSetting webClientSetting)
		{
			// -1 marks a profile that has not been stored yet, which is how Save chooses between
			// insert and update.
			Id = -1;
			Name = name;
			WebClientSetting = webClientSetting;
		}

		/// <summary>
		/// brauchen wir zwar nicht aber dann können wir das Objekt
		/// holen ohne zu wissen dass es von uns erzeugt wurde
		/// </summary>
		public ProfileModel()
		{
			Id = -1;
		}

		[Column("ID")]
		public int Id { get; set; }

		[Column("NAME")]
		public string Name { get; set; }

		[Column("WEBCLIENTSETTING")]
		[Display(Name = @"WebClientSetting")]
		public WebClientSetting WebClientSetting { get; set; }

		/// <summary>
		/// liefert die xml-Repräsentation von WebClientSetting als String
		/// </summary>
		/// <returns></returns>
		public string SerializeWebClientSetting()
		{
			// The XmlWriter writes into the StringWriter, and that text is the value stored in
			// WEBCLIENTSETTING by insert and update.
			var xs = new XmlSerializer(typeof(WebClientSetting));
			using (var writer = new StringWriter())
			{
				using (XmlWriter wrapper = XmlWriter.Create(writer))
				{
					xs.Serialize(wrapper, WebClientSetting);
					return writer.ToString();
				}
			}
		}

		/// <summary>
		/// deserialisiert einen String in WebClientSetting
		/// </summary>
		/// <param name="value"></param>
		public void DeserializeWebClientSetting(string value)
		{
			var xs = new XmlSerializer(typeof(WebClientSetting));
			using (TextReader reader = new StringReader(value))
			{
				// The "as" cast leaves WebClientSetting null if the result is of another type, and
				// malformed XML makes Deserialize throw InvalidOperationException.
				WebClientSetting = xs.Deserialize(reader) as WebClientSetting;
			}
		}
	}
	#endregion

	#region Datenbankzugriff
	/// <summary>
	/// Data access for CLIENT_USER_PROFILES. The public methods hand off to private ones, and each
	/// sends parameterised SQL through SqlDbUtility using the base connection and command timeout.
	/// </summary>
	public class SqlProfilesRepository : SqlDbRepository
	{
		/// <summary>
		/// Each repository wraps its own new SqlConnection built from the given string.
		/// </summary>
		public SqlProfilesRepository(string connectionstring)
			: base(new SqlConnection(connectionstring))
		{ }

		public List<ProfileModel> GetAll(string username)
		{
			return getProfiles(username);
		}

		public ProfileModel Get(string username,int id)
		{
            return getProfile(username, id);
		}

		public void Delete(string username, int id)
		{
            // Both user name and id must match, so a call removes only rows belonging to that
            // user.
            string sql = "delete from selviza.[CLIENT_USER_PROFILES] where username = @username and id = @id";

            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(SqlDbUtility.CreateInputParam("@username", System.Data.SqlDbType.NVarChar, username));
            parameters.Add(SqlDbUtility.CreateInputParam("@id", System.Data.SqlDbType.Int, id));

            SqlDbUtility.ExecuteSql(base.Connection, base.CommandTimeout, sql, parameters, true, false);
		}

		public void Add(string username, ProfileModel profile)
		{
			insertProfile(username, profile);
		}

		public void Update(ProfileModel profile)
		{
			updateProfile(profile);
		}

		#region private methods

        /// <summary>
        /// schreibt ein neues Profile und liefert die ID
        /// </summary>
        /// <param name="username"></param>
        /// <param name="profile"></param>
        /// <returns></returns>
        private int insertProfile(string username, ProfileModel profile)
		{
            // The OUTPUT clause returns the new identity value as a one-row result, which is read
            // below as the new id.
            string sql = "insert into selviza.[CLIENT_USER_PROFILES] (username,name,webclientsetting) output INSERTED.id as profile_id values (@username,@name,@webclientsetting)";

            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(SqlDbUtility.CreateInputParam("@username", System.Data.SqlDbType.NVarChar, username));
            parameters.Add(SqlDbUtility.CreateInputParam("@name", System.Data.SqlDbType.NVarChar, profile.Name));
            parameters.Add(SqlDbUtility.CreateInputParam("@webclientsetting", System.Data.SqlDbType.Text, profile.SerializeWebClientSetting()));

            var result = SqlDbUtility.ExecuteSql(base.Connection, base.CommandTimeout, sql, parameters, false, false);

            // The first column of the first row of the first table holds INSERTED.id; an empty
            // result would throw here.
            return DbUtility.Convert.ToInt32(result.Tables[0].Rows[0][0]);
		}

        /// <summary>
        /// ändert die Daten eines Profiles und liefert die ID 
        /// des geänderten Wertes
        /// </summary>
        /// <param name="profile"></param>
        /// <returns></returns>
        private int updateProfile(ProfileModel profile)
		{
            // Update setzen
            string sql = "update selviza.[CLIENT_USER_PROFILES] set name = @name, webclientsetting = @webclientsetting where id = @id";

            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(SqlDbUtility.CreateInputParam("@name", System.Data.SqlDbType.NVarChar, profile.Name));
            parameters.Add(SqlDbUtility.CreateInputParam("@webclientsetting", System.Data.SqlDbType.Text, profile.SerializeWebClientSetting()));
            parameters.Add(SqlDbUtility.CreateInputParam("@id", System.Data.SqlDbType.Int, profile.Id));

            // The WHERE clause has no user filter, which is why Save checks ownership before
            // calling this.
            SqlDbUtility.ExecuteSql(base.Connection, base.CommandTimeout, sql, parameters, false, false);

            // Returns the id it was given, not a value read back from the database.
            return profile.Id;
		}

        /// <summary>
        /// liest alle Profile
        /// </summary>
        /// <param name="username"></param>
        /// <returns></returns>
        private List<ProfileModel> getProfiles(string username)
		{
            // Reads only ID and NAME, ordered by id, so the models built below keep a null
            // WebClientSetting.
            string sql = "select ID,NAME from selviza.[CLIENT_USER_PROFILES] where username = @username order by id";

            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(SqlDbUtility.CreateInputParam("@username", System.Data.SqlDbType.NVarChar, username));
            
            var result = SqlDbUtility.ExecuteSql(base.Connection, base.CommandTimeout, sql, parameters, false, false); 

            var retList = new List<ProfileModel>();

            // When there is no result table, the method returns an empty list rather than null.
            if (result.Tables.Count > 0)
            {
                foreach (System.Data.DataRow row in result.Tables[0].Rows)
                {
                    // The direct casts expect ID to be an int and NAME to be non-null; a DBNull
                    // name throws InvalidCastException.
                    var singleResult = new ProfileModel()
                    {
                        Id = (int) row["ID"],
                        Name = (string) row["NAME"]
                    };

                    retList.Add(singleResult);
                }
            }

            return retList;
		}

        /// <summary>
        /// liest 1 Profile
        /// </summary>
        /// <param name="username"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        private ProfileModel getProfile(string username, int id)
		{
            string sql = "select ID,NAME,WEBCLIENTSETTING from selviza.[CLIENT_USER_PROFILES] where username = @username and id = @id";

            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(SqlDbUtility.CreateInputParam("@username", System.Data.SqlDbType.NVarChar, username));
            parameters.Add(SqlDbUtility.CreateInputParam("@id", System.Data.SqlDbType.Int, id));
            
            var result = SqlDbUtility.ExecuteSql(base.Connection, base.CommandTimeout,sql,parameters, false, false);
            // When no row matches this user and id, the method throws HttpException 404 instead of
            // returning null.
            if (result.Tables[0].Rows.Count == 0) throw new System.Web.HttpException(404, "profile not found");

            var retProfile = new ProfileModel()
            {
                Id = (int) result.Tables[0].Rows[0]["ID"],
                Name = (string) result.Tables[0].Rows[0]["NAME"],
            };
            
            // Turns the stored XML back into a WebClientSetting; a DBNull value would make the
            // string cast fail.
            retProfile.DeserializeWebClientSetting((string)result.Tables[0].Rows[0]["WEBCLIENTSETTING"]);

            return retProfile;
		}
		#endregion


	}
	#endregion
}
