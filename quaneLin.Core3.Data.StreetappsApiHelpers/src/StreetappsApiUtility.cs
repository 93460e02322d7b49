using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using log4net;
using quaneLin.Core3.Data.DbHelpers;
using Newtonsoft.Json;

namespace quaneLin.Core3.Data.StreetappsApiHelpers
{
	#region Utility class

	/// <summary>
	///   Utility Klasse zum
	///   <list type="bullet">
	///     <item>Abfragen von Login-Daten</item>
	///     <item>Upload von Fotos</item>
	///   </list>
	/// </summary>
	public static class StreetappsApiUtility
	{
		private class Folders
		{
			public string Source { get; private set; }
			public string Target { get; private set; }

			public Folders(string source, string target)
			{
				Source = source;
				Target = target;
			}
		}

		/// <summary>
		///   Http-Request durchführen und prüfen, ob Anfrage von server erfolgreich beantwortet wurde
		/// </summary>
		/// <param name="method">Http-Methode ("GET" oder "POST")</param>
		/// <param name="url">Aufzurufende Url</param>
		/// <param name="apiToken">API-Token (optional)</param>
		/// <param name="json">zu übertragenden JSON-Body (optional)</param>
		/// <returns>Response des Http-Requests</returns>
		private static string httpRequest(string method, string url, string apiToken = null, string json = null)
		{
			var wc = new WebClient();
			wc.Encoding = Encoding.UTF8;
			if (!string.IsNullOrWhiteSpace(apiToken))
			{
				wc.Headers[HttpRequestHeader.Authorization] = string.Format("Bearer {0}", apiToken);
			}
			if (!string.IsNullOrWhiteSpace(json))
			{
				// The JSON content type is set only when there is a body; a POST without one sends
				// an empty string.
				wc.Headers[HttpRequestHeader.ContentType] = "application/json";
			}
			// response mit initial leerem string definieren, um im catch-block ein result zuzugreifen
			string response = null;
			try
			{
				// Any method other than "POST" is sent as a GET.
				if (method == "POST")
				{
					response = wc.UploadString(url, "POST", (json ?? string.Empty));
				}
				else
				{
					response = wc.DownloadString(url);
				}
				if (string.IsNullOrEmpty(response))
				{
					throw new StreetappsApiException("Empty response");
				}
				return response;
			}
			catch (WebException wex)
			{
				if (wex.Response == null)
				{
					throw new Exception("Connection error");
				}
				var errorResponse = (HttpWebResponse) wex.Response;
				response = new StreamReader(errorResponse.GetResponseStream(), Encoding.UTF8).ReadToEnd();

				// versuchen Info aus Fehler-response herauszuholen
				string message = null;
				if (!string.IsNullOrWhiteSpace(response))
				{
					try
					{
						dynamic parsed = JsonConvert.DeserializeObject(response);
						message = parsed.error.name + "(" + parsed.error.message + ")";
					}
					catch
					{
						message = null;
					}
				}
				throw new StreetappsApiException(string.Format("Response was {0} ({1}): {2}",
				                                               errorResponse.StatusCode, errorResponse.StatusDescription,
				                                               message));
			}
			catch (Exception ex)
			{
				// This also catches the "Empty response" exception thrown above, so an empty body
				// reaches the caller wrapped under this message. The "Connection error" thrown in
				// the WebException handler is not caught here and leaves as a plain Exception.
				throw new StreetappsApiException("HTTP POST failed: " + url, ex);
			}
		}

		/// <summary>
		///   Login in StreetApps
		/// </summary>
		/// <param name="apiUrl">API-Url</param>
		/// <param name="user">Username</param>
		/// <param name="password">Passwort</param>
		/// <returns>API-Token</returns>
		public static string Login(string apiUrl, string user, string password)
		{
			var url = apiUrl + "/auth/login";
			// Login-Daten im JSON-Body übergeben
			var json = "{";
			// The values go through SerializeObject so that quotes and backslashes in user name or
			// password are escaped; null is sent as an empty string.
			json = json + "\"" + "username" + "\":" + JsonConvert.SerializeObject(user ?? string.Empty) + ",";
			json = json + "\"" + "password" + "\":" + JsonConvert.SerializeObject(password ?? string.Empty) + ",";
			json = json + "\"" + "setCookie" + "\":" + "false";
			json += "}";
			var response = httpRequest("POST", url, null, json);

			try
			{
				dynamic parsed = JsonConvert.DeserializeObject(response);
				return parsed.token;
			}
			catch (Exception ex)
			{
				// Fehlerbehandlung
				throw new StreetappsApiException("Error parsing HTTP response", ex);
			}
		}

		/// <summary>
		///   Lädt eine Datei in StreetApps hoch
		/// </summary>
		/// <param name="filePath">Absoluter Dateipfad</param>
		/// <param name="apiUrl">API-Url</param>
		/// <param name="apiToken">API-Token</param>
		public static void UploadFoto(string filePath, string apiUrl, string apiToken = null)
		{
			var url = apiUrl + "/diep/fotos";
			var wc = new WebClient();
			wc.Encoding = Encoding.UTF8;
			if (!string.IsNullOrWhiteSpace(apiToken))
			{
				wc.Headers[HttpRequestHeader.Authorization] = string.Format("Bearer {0}", apiToken);
			}
			// response mit leerem string definieren, um im catch-block ein result zuzugreifen
			string response = null;

			try
			{
				byte[] responseByte = wc.UploadFile(url, "POST", filePath);
				response = Encoding.UTF8.GetString(responseByte, 0, responseByte.Length);
			}
			catch (WebException wex)
			{
				if (wex.Response == null)
				{
					throw new Exception("Connection error");
				}
				var errorResponse = (HttpWebResponse) wex.Response;
				response = new StreamReader(errorResponse.GetResponseStream(), Encoding.UTF8).ReadToEnd();
				// versuchen Info aus Fehler-response herauszuholen
				string message = null;
				if (!string.IsNullOrWhiteSpace(response))
				{
					try
					{
						dynamic parsed = JsonConvert.DeserializeObject(response);
						message = parsed.error.name + "(" + parsed.error.message + ")";
					}
					catch
					{
						message = null;
					}
				}
				throw new StreetappsApiException(string.Format("Response was {0} ({1}): {2}",
				                                               errorResponse.StatusCode, errorResponse.StatusDescription,
				                                               message));
			}
			catch (Exception uex)
			{
				throw new StreetappsApiException("HTTP POST failed: " + url, uex);
			}
		}

		/// <summary>
		///   Lädt den gesamten Inhalt eines Verzeichnisses in StreetApps hoch, inklusive unterverzeichnissen
		/// </summary>
		/// <param name="source">Pfad zum Verzeichnis</param>
		/// <param name="apiUrl">API-Url</param>
		/// <param name="apiToken">API-Token (optional)</param>
		/// <param name="maxSize">maximale Dateigröße der einzelnen Dateien, wird keine angege wird keine Prüfung durchgeführt</param>
		/// <returns>Anzahl hochgeladener Dateien, Anzahl Verzeichnisse</returns>
		/// <exception cref="ArgumentException">Eine Datei ist größer als maxSize</exception>
		public static Tuple<int, int> UploadFotoDirectory(string source, string apiUrl, string apiToken = null,
		                                                  long maxSize = 0)
		{
			int filecount = 0, foldercount = 0;

			var folders = new Stack<Folders>();
			folders.Push(new Folders(source, null));

			while (folders.Count > 0)
			{
				// The stack gives depth-first order. filecount counts every file, including those directly
				// in source; foldercount counts subdirectories only, not source itself.
				Folders folder = folders.Pop();

				string[] files = Directory.GetFiles(folder.Source, "*.*");
				foreach (var file in files)
				{
					filecount++;
					// The size check runs per file just before its upload, so files handled
					// earlier are already sent when an oversized one throws. A maxSize of 0 or
					// less disables the check.
					if (maxSize > 0 && new FileInfo(file).Length > maxSize)
					{
						throw new ArgumentException("Datei " + file + " ist zu groß für einen Upload.", "source");
					}
					UploadFoto(file, apiUrl, apiToken);
				}

				foreach (var subfolder in Directory.GetDirectories(folder.Source))
				{
					foldercount++;
					folders.Push(new Folders(subfolder, null));
				}
			}
			return Tuple.Create(filecount, foldercount);
		}

		/// <summary>
		///   Lädt die Exchange-Konfiguration aus StreetApps herunter und speichert sie in einer temporären Datei
		/// </summary>
		/// <param name="apiUrl">api url</param>
		/// <param name="apiToken">API-Token (optional)</param>
		/// <returns>Pfad der temporären Datei mit der Exchange-Konfiguration</returns>
		public static string DownloadExchangeConfig(string apiUrl, string apiToken = null)
		{
			var url = apiUrl + "/diep/config/exchange";
			string config = httpRequest("GET", url, apiToken);
			try
			{
				// GetTempFileName creates the file; it is not deleted here, so the caller owns it.
				string tmp = Path.GetTempFileName();
				File.WriteAllText(tmp, config);
				return tmp;
			}
			catch (Exception ex)
			{
				throw new StreetappsApiException("Error writing config file", ex);
			}
		}

		public class Erfasser
		{
			public string Label;
			public string Value;

			/// <summary>
			/// Json.NET binds the "value" and "label" properties of each list entry to these
			/// constructor parameters by name.
			/// </summary>
			public Erfasser(string value, string label)
			{
				Label = label;
				Value = value;
			}

			/// <summary>
			/// Lists that display items through ToString show the label.
			/// </summary>
			public override string ToString()
			{
				return Label;
			}
		}

		/// <summary>
		///   Ruft die Erfasser aus StreetAPps ab
		/// </summary>
		/// <param name="apiUrl">API-Url</param>
		/// <param name="apiToken">api-token (optional)</param>
		/// <returns>Erfasser</returns>
		public static List<Erfasser> GetErfasser(string apiUrl, string apiToken = null)
		{
			var url = apiUrl + "/diep/erfasser";
			string response = httpRequest("GET", url, apiToken);
			try
			{
				return JsonConvert.DeserializeObject<List<Erfasser>>(response);
			}
			catch (Exception ex)
			{
				// Fehlerbehandlung
				throw new StreetappsApiException("Error parsing HTTP response", ex);
			}
		}

		public enum AuthType
		{
			/// <summary>
			/// Kein Login notwendig
			/// </summary>
			None,

			/// <summary>
			/// Anmeldung über das aktuelle Windows-Account
			/// </summary>
			WindowsIntegrated,

			/// <summary>
			/// <para><see cref="StreetappsApiUtility.Login(string,string,string)"/> kann mit normalem Benutzername und Password verwendet werden.
			/// Die Methoden können mit dem zurückgelieferten Token verwendet werden</para>
			/// </summary>
			StreetappsDbToken
		}

		/// <summary>
		///   Ruft den Authtype von StreetAPPs ab
		/// </summary>
		/// <param name="apiUrl">api url</param>
		/// <returns>Authtype</returns>
		/// <exception cref="StreetappsApiException">
		///   Der Wert hinter auth ist unbekannt
		/// </exception>
		public static AuthType GetAuthtype(string apiUrl)
		{
			var url = apiUrl + "/env";

			var wc = new WebClient();
			wc.Encoding = Encoding.UTF8;
			// response mit leerem string definieren, um im catch-block auf result zuzugreifen
			string response = null;

			try
			{
				response = wc.DownloadString(url);
			}
			catch (WebException wex)
			{
				// Netzwerkfehler?
				if (wex.Response == null)
				{
					throw new Exception("Connection error");
				} 
				var errorResponse = (HttpWebResponse) wex.Response;
				// Without credentials the server answers 401, and the WWW-Authenticate header
				// decides the login method; this is a normal return path.
				if (errorResponse.StatusCode == HttpStatusCode.Unauthorized)
				{
					// Windows integrated?
					string responseStr = errorResponse.Headers[HttpResponseHeader.WwwAuthenticate];
					if (responseStr == "Bearer realm=\"streetapps-api\"")
					{
						return AuthType.StreetappsDbToken;
					}
					if (responseStr == "NTLM")
					{
						return AuthType.WindowsIntegrated;
					}
					throw new Exception("Unkown authentication type " + responseStr);
				}
				response = new StreamReader(errorResponse.GetResponseStream(), Encoding.UTF8).ReadToEnd();
				// versuchen Info aus Fehler-response herauszuholen
				string message = null;
				if (!string.IsNullOrWhiteSpace(response))
				{
					try
					{
						dynamic parsed = JsonConvert.DeserializeObject(response);
						message = parsed.error.name + "(" + parsed.error.message + ")";
					}
					catch
					{
						message = null;
					}
				}
				throw new StreetappsApiException(string.Format("Response was {0} ({1}): {2}",
				                                               errorResponse.StatusCode, errorResponse.StatusDescription,
				                                               message));
			}
			catch (Exception ex)
			{
				throw new StreetappsApiException("HTTP POST failed: " + url, ex);
			}

			if (!string.IsNullOrWhiteSpace(response))
			{
				try
				{
					dynamic env = JsonConvert.DeserializeObject(response);
					if (env.auth.type == "streetappsdb-token")
					{
						return AuthType.StreetappsDbToken;
					}
					if (env.auth.type == "windows-integrated")
					{
						return AuthType.WindowsIntegrated;
					}
					if (env.auth.type == "none")
					{
						return AuthType.None;
					}

					throw new Exception("Unkown authentication type " + env.auth.type);
				}
				catch (Exception ex)
				{
					// Fehlerbehandlung
					throw new StreetappsApiException(string.Format("Getting Authtype failed with {0}", ex.Message));
				}
			}
			// A successful response with an empty body counts as no login required.
			return AuthType.None;
		}

		#region Json-Funktionen

		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private class JsonDataTable
		{
			public Dictionary<string, string> columns { get; set; }
			public DataTable rows { get; set; }

			public JsonDataTable()
			{
			}
		}

		public static string DataColumnsToJson(DataColumnCollection columns)
		{
			var json = "{";
			foreach (DataColumn column in columns)
			{
				DbType dbType = DbUtility.GetDbType(column.DataType);
				// A column whose type maps only to DbType.Object is rejected, so every entry
				// written names a concrete DbType.
				if (dbType == DbType.Object)
				{
					throw new InvalidDataException("DbType of Column \"" + column.ColumnName +
					                               "\" is not supported");
				}

				json = json + "\"" + column.ColumnName + "\":";
				json = json + "\"" + dbType + "\",";
			}
			// An empty column collection yields "{}".
			if (json.EndsWith(","))
			{
				json = json.TrimEnd(',');
			}
			json += "}";

			return json;
		}

		public static string DataTableToJson(DataTable dt, Dictionary<string, object> queryParams = null)
		{
			// Keys are written in the order columns, optional queryParams, rows; the rows array is
			// the table as serialized by Json.NET.
			return "{" +
			       "\"columns\":" + DataColumnsToJson(dt.Columns) + "," +
			       ((queryParams != null) ? "\"queryParams\":" + JsonConvert.SerializeObject(queryParams) + "," : "") +
			       "\"rows\":" + JsonConvert.SerializeObject(dt) +
			       "}";
		}

		public static string DataRowToJson(DataRow row)
		{
			var json = "{";
			foreach (DataColumn column in row.Table.Columns)
			{
				json += "\"" + column.ColumnName + "\":" + JsonConvert.SerializeObject(row[column]) + ",";
			}
			json = json.TrimEnd(',');
			json += "}";
			return json;
		}

		/// <summary>
		/// Every chunk repeats the columns and queryParams header, so each one can be read back on
		/// its own by JsonToDataTable.
		/// </summary>
		public static string[] DataTableToJson(DataTable dt, long uploadMaxSize,
		                                       Dictionary<string, object> queryParams = null)
		{
			var json = new List<string>();
			var startstring = "{" +
			                  "\"columns\":" + DataColumnsToJson(dt.Columns) + "," +
			                  ((queryParams != null) ? "\"queryParams\":" + JsonConvert.SerializeObject(queryParams) + "," : "") +
			                  "\"rows\":[";
			var currjson = startstring;
			int n = 0;
			for (int i = 0; i < dt.Rows.Count; i++)
			{
				string rowjson = ((n > 0) ? "," : "") + DataRowToJson(dt.Rows[i]);
				// The closing "]}" is counted, so each finished chunk is a complete JSON document
				// of at most uploadMaxSize UTF-8 bytes. Example: with a 40-byte start string,
				// 25-byte rows and a limit of 100, the first row gives 67 bytes and the second,
				// with its comma, gives 93. A third would reach 119, so the chunk closes with two
				// rows.
				if (Encoding.UTF8.GetByteCount(currjson + rowjson + "]}") <= uploadMaxSize)
				{
					n++;
					currjson += rowjson;
				}
				else
				{
					// Stepping i back by one makes the loop's increment revisit the row that did
					// not fit, so that row starts the next chunk. At i = 0 no row has been added
					// yet, so the branch below always throws.
					i = ((i < 1) ? 0 : i - 1);
					// A row that does not fit even into an empty chunk can never be sent; the
					// message reports the size that this one row needs.
					if (n < 1)
					{
						long min = Encoding.UTF8.GetByteCount(currjson + rowjson + "]}");
						throw new ArgumentException(
							"uploadMaxSize is too low, is has to be at least " + min + " byte",
							"uploadMaxSize");
					}
					currjson += "]}"; //JSON Data abschließen
					json.Add(currjson);
					currjson = startstring;
					n = 0;
				}
			}
			// An empty table still yields one chunk with an empty rows array, so the result always
			// has at least one element.
			if (n > 0 || (dt.Rows.Count < 1))
			{
				currjson += "]}"; //JSON Data abschließen
				json.Add(currjson);
			}

			return json.ToArray();
		}

		public static string DataTableToJson(IEnumerable<DataTable> tables,
		                                     Dictionary<string, object> queryParams = null)
		{
			var json = "[";
			foreach (var dt in tables)
			{
				json = json + DataTableToJson(dt, queryParams) + ",";
			}

			if (json.EndsWith(","))
			{
				json = json.TrimEnd(',');
			}

			json += "]";

			return json;
		}

		private static DataTable JsonDataTableToDataTable(JsonDataTable json)
		{
			var dt = new DataTable();

			foreach (string column in json.columns.Keys)
			{
				// Column types are rebuilt from the DbType names written by DataColumnsToJson, so
				// both directions depend on the same DbUtility mapping.
				Type typ = DbUtility.GetType(json.columns[column]);
				dt.Columns.Add(column, typ);
			}
			foreach (DataRow row in json.rows.Rows)
			{
				DataRow newrow = dt.NewRow();
				foreach (DataColumn column in row.Table.Columns)
				{
					// Row values come back from Json.NET with types inferred from the JSON, so
					// each one is converted to the type declared in the columns map. Only columns
					// present in the rows are copied; the others stay unset.
					newrow[column.ColumnName] = DbUtility.Convert.To(dt.Columns[column.ColumnName].DataType,
					                                                row[column.ColumnName]);
				}
				dt.Rows.Add(newrow);
			}
			return dt;
		}

		public static DataTable JsonToDataTable(string jsonString)
		{
			// The lowercase property names of JsonDataTable match the "columns" and "rows" keys
			// written by DataTableToJson; a queryParams entry is ignored when reading.
			var json = JsonConvert.DeserializeObject<JsonDataTable>(jsonString);
			return JsonDataTableToDataTable(json);
		}

		public static DataTable[] JsonToDataTableArray(string jsonString)
		{
			var data = JsonConvert.DeserializeObject<List<JsonDataTable>>(jsonString);
			var dts = new List<DataTable>();

			foreach (var el in data)
			{
				dts.Add(JsonDataTableToDataTable(el));
			}

			return dts.ToArray();
		}

		#endregion
	}

	#endregion
}
