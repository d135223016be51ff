using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using UnityEngine;

namespace weldetro
{
	/// <summary>
	/// The game's SQLite database: the user database at m_DatabasePath with the reference database
	/// at m_ReferenceDatabasePath attached as refdb on the same connection. The connection opens on
	/// first use and both files are brought to the schema level (Data/schema.sql) then.
	/// </summary>
	public class DatabaseManager : MonoBehaviour
	{
		private const int k_DatabaseLevel = 1;

		private class PendingQuery
		{
			public int frame;
			public string tag;
			public string sql;
			public Action<string, string> onResult;
		}

		private static DatabaseManager _instance;
		public static DatabaseManager instance { get { if (_instance == null) _instance = FindObjectOfType<DatabaseManager>(); return _instance; } }

		[SerializeField]
		private string m_DatabasePath = "User/weldetro.db";
		public string databasePath { get { return m_DatabasePath; } set { m_DatabasePath = value; } }

		[SerializeField]
		private string m_ReferenceDatabasePath = "User/weldetro_ref.db";
		public string referenceDatabasePath { get { return m_ReferenceDatabasePath; } set { m_ReferenceDatabasePath = value; } }

		private SqliteConnection m_Connection;
		private readonly List<PendingQuery> m_PendingQueries = new List<PendingQuery>();

		private SqliteConnection connection
		{
			get
			{
				if (m_Connection == null)
				{
					OpenConnection();
				}
				return m_Connection;
			}
		}

		private void Update()
		{
			// Only queries queued before this frame run, so each one runs on the frame after it
			// was queued, in the order queued.
			while (m_PendingQueries.Count > 0 && m_PendingQueries[0].frame < Time.frameCount)
			{
				PendingQuery pending = m_PendingQueries[0];
				m_PendingQueries.RemoveAt(0);
				try
				{
					json.query result = RunQuery(pending.sql);
					if (pending.onResult != null)
					{
						pending.onResult(pending.tag, JsonUtility.ToJson(result));
					}
				}
				catch (Exception e)
				{
					Debug.LogException(e);
				}
			}
		}

		private void OnApplicationQuit()
		{
			CloseConnection();
		}

		private void OnDestroy()
		{
			CloseConnection();
			m_PendingQueries.Clear();
			if (_instance == this)
			{
				_instance = null;
			}
		}

		private void OpenConnection()
		{
			string path = Path.GetFullPath(m_DatabasePath);
			string referencePath = Path.GetFullPath(m_ReferenceDatabasePath);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			Directory.CreateDirectory(Path.GetDirectoryName(referencePath));

			// Without pooling, closing the connection releases the files.
			var builder = new SqliteConnectionStringBuilder();
			builder.DataSource = path;
			builder.Pooling = false;
			var newConnection = new SqliteConnection(builder.ToString());
			try
			{
				newConnection.Open();
				using (var command = newConnection.CreateCommand())
				{
					command.CommandText = "ATTACH DATABASE $path AS refdb";
					command.Parameters.AddWithValue("$path", referencePath);
					command.ExecuteNonQuery();
				}
				BringToLevel(newConnection);
			}
			catch
			{
				newConnection.Dispose();
				throw;
			}
			m_Connection = newConnection;
		}

		private void CloseConnection()
		{
			if (m_Connection != null)
			{
				m_Connection.Dispose();
				m_Connection = null;
			}
		}

		/// <summary>
		/// Runs the schema when either database's user_version is below k_DatabaseLevel (a new file
		/// is at 0), then sets both to the level. The schema only creates what is missing.
		/// </summary>
		private static void BringToLevel(SqliteConnection db)
		{
			long mainLevel = Convert.ToInt64(ExecuteScalar(db, "PRAGMA main.user_version"), CultureInfo.InvariantCulture);
			long referenceLevel = Convert.ToInt64(ExecuteScalar(db, "PRAGMA refdb.user_version"), CultureInfo.InvariantCulture);
			if (mainLevel >= k_DatabaseLevel && referenceLevel >= k_DatabaseLevel)
			{
				return;
			}

			string schemaPath = Path.Combine(AppContext.BaseDirectory, "Data", "schema.sql");
			string schema = File.ReadAllText(schemaPath);
			using (var transaction = db.BeginTransaction())
			{
				using (var command = db.CreateCommand())
				{
					command.Transaction = transaction;
					command.CommandText = schema;
					command.ExecuteNonQuery();
				}
				// PRAGMA takes no parameters; the level is this class's constant.
				using (var command = db.CreateCommand())
				{
					command.Transaction = transaction;
					command.CommandText = "PRAGMA main.user_version = " + k_DatabaseLevel + "; PRAGMA refdb.user_version = " + k_DatabaseLevel + ";";
					command.ExecuteNonQuery();
				}
				transaction.Commit();
			}
		}

		/// <summary>A command for the SQL with the parameters bound as $p0, $p1, ...</summary>
		private static SqliteCommand CreateCommand(SqliteConnection db, string sql, object[] parameters)
		{
			var command = db.CreateCommand();
			command.CommandText = sql;
			for (int i = 0; i < parameters.Length; i++)
			{
				command.Parameters.AddWithValue("$p" + i, parameters[i] ?? DBNull.Value);
			}
			return command;
		}

		private static object ExecuteScalar(SqliteConnection db, string sql, params object[] parameters)
		{
			using (var command = CreateCommand(db, sql, parameters))
			{
				object value = command.ExecuteScalar();
				return value is DBNull ? null : value;
			}
		}

		private static void ExecuteNonQuery(SqliteConnection db, string sql, params object[] parameters)
		{
			using (var command = CreateCommand(db, sql, parameters))
			{
				command.ExecuteNonQuery();
			}
		}

		/// <summary>The first value the SQL gives on this database; null when there is none or it fails (logged).</summary>
		private object Scalar(string sql, params object[] parameters)
		{
			try
			{
				return ExecuteScalar(connection, sql, parameters);
			}
			catch (Exception e)
			{
				Debug.LogException(e);
				return null;
			}
		}

		private static string ValueAsText(object value)
		{
			if (value == null || value is DBNull)
			{
				return null;
			}
			if (value is byte[] bytes)
			{
				return Convert.ToBase64String(bytes);
			}
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		private static int ValueAsInt(object value)
		{
			string text = ValueAsText(value);
			if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long result))
			{
				return (int)result;
			}
			return 0;
		}

		/// <summary>
		/// Runs the SQL as written and returns the rows of every statement in it, each column as a
		/// name/value pair (NULL as null, numbers as invariant-culture text). Errors give null.
		/// </summary>
		public json.query ExecuteQuery(string sql)
		{
			// The writes queued by ExecuteQueryAsync run first, in order, so a read straight after a
			// write sees it (the panels write with updateAttribs and then read back).
			for (int i = 0; i < m_PendingQueries.Count; )
			{
				PendingQuery pending = m_PendingQueries[i];
				if (pending.onResult != null)
				{
					i++;
					continue;
				}
				m_PendingQueries.RemoveAt(i);
				RunQuery(pending.sql);
			}
			return RunQuery(sql);
		}

		private json.query RunQuery(string sql)
		{
			try
			{
				var result = new json.query();
				using (var command = connection.CreateCommand())
				{
					command.CommandText = sql;
					using (var reader = command.ExecuteReader())
					{
						do
						{
							while (reader.Read())
							{
								var row = new json.rows();
								for (int i = 0; i < reader.FieldCount; i++)
								{
									var pair = new json.fieldPair();
									pair.name = reader.GetName(i);
									pair.value = ValueAsText(reader.GetValue(i));
									row.fieldPairs.Add(pair);
								}
								result.rows.Add(row);
							}
						}
						while (reader.NextResult());
					}
				}
				return result;
			}
			catch (Exception e)
			{
				Debug.LogException(e);
				return null;
			}
		}

		/// <summary>
		/// Runs the SQL on the next frame and gives onResult the tag and the query as JSON (empty
		/// text when the query failed).
		/// </summary>
		public void ExecuteQuery(string tag, string sql, Action<string, string> onResult)
		{
			var pending = new PendingQuery();
			pending.frame = Time.frameCount;
			pending.tag = tag;
			pending.sql = sql;
			pending.onResult = onResult;
			m_PendingQueries.Add(pending);
		}

		/// <summary>Runs the SQL on the next frame; the result is dropped.</summary>
		public void ExecuteQueryAsync(string sql)
		{
			ExecuteQuery(null, sql, null);
		}

		/// <summary>
		/// Runs every statement in the SQL (for example several ";\n"-separated updates) now; the
		/// parameters are bound as $p0, $p1, ...
		/// </summary>
		public void ExecuteQueryDML(string sql, params object[] parameters)
		{
			try
			{
				if (string.IsNullOrWhiteSpace(sql))
				{
					return;
				}
				ExecuteNonQuery(connection, sql, parameters);
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}

		/// <summary>Brings both databases to the schema level.</summary>
		public void UpdateDatabaseLevel()
		{
			try
			{
				BringToLevel(connection);
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}

		/// <summary>
		/// Marks each user and reference model enabled when its bundle (file name of the resource,
		/// lower case, with the bundle extension) is in StreamingAssets, and disabled otherwise.
		/// </summary>
		public void SetupEnabledModels()
		{
			try
			{
				SetupEnabledModels("SELECT id, resource FROM models", "UPDATE models SET enabled = $p0 WHERE id = $p1");
				SetupEnabledModels("SELECT id, resource FROM refdb.models", "UPDATE refdb.models SET enabled = $p0 WHERE id = $p1");
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}

		private void SetupEnabledModels(string selectSql, string updateSql)
		{
			var enabledById = new List<KeyValuePair<long, int>>();
			using (var command = connection.CreateCommand())
			{
				command.CommandText = selectSql;
				using (var reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						string resource = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
						string bundleName = Path.GetFileName(resource).ToLower() + "." + Util.GetBundleExtension();
						bool exists = resource.Length > 0 && File.Exists(Path.Combine(Application.streamingAssetsPath, bundleName));
						enabledById.Add(new KeyValuePair<long, int>(reader.GetInt64(0), exists ? 1 : 0));
					}
				}
			}
			foreach (var entry in enabledById)
			{
				ExecuteNonQuery(connection, updateSql, entry.Value, entry.Key);
			}
		}

		/// <summary>The setting's value, or defaultValue when it is missing or NULL.</summary>
		public string GetSetting(string name, string defaultValue)
		{
			return ValueAsText(Scalar("SELECT value FROM settings WHERE param = $p0", name)) ?? defaultValue;
		}

		public bool GetSettingAsBool(string name)
		{
			return GetSettingAsBool(name, false);
		}

		/// <summary>True for "true", "1", "yes" or "on" (any case); defaultValue when the setting is missing.</summary>
		public bool GetSettingAsBool(string name, bool defaultValue)
		{
			string value = GetSetting(name, null);
			if (value == null)
			{
				return defaultValue;
			}
			switch (value.Trim().ToLowerInvariant())
			{
				case "true":
				case "1":
				case "yes":
				case "on":
					return true;
				default:
					return false;
			}
		}

		/// <summary>Inserts the setting or updates its value.</summary>
		public void SetSetting(string name, string value)
		{
			ExecuteQueryDML("INSERT INTO settings (param, value) VALUES ($p0, $p1) ON CONFLICT(param) DO UPDATE SET value = excluded.value", name, value);
		}

		public bool HasSetting(string name)
		{
			return Scalar("SELECT 1 FROM settings WHERE param = $p0", name) != null;
		}

		/// <summary>The current scene id from sim_states; 0 when unset.</summary>
		public int GetCurrentSceneId()
		{
			return ValueAsInt(Scalar("SELECT value FROM sim_states WHERE param = 'scene_id'"));
		}

		/// <summary>The current model id from sim_states; 0 when unset.</summary>
		public int GetCurrentModelId()
		{
			return ValueAsInt(Scalar("SELECT value FROM sim_states WHERE param = 'model_id'"));
		}

		public void SetCurrentSceneId(int id)
		{
			ExecuteQueryDML("INSERT INTO sim_states (param, value) VALUES ('scene_id', $p0) ON CONFLICT(param) DO UPDATE SET value = excluded.value", id);
		}

		/// <summary>Name of the scenery row of the current scene id; empty when unset or unknown.</summary>
		public string GetCurrentSceneName()
		{
			return GetSceneNameFromId(GetCurrentSceneId());
		}

		/// <summary>Name of the scenery row with this id; empty when there is none.</summary>
		public string GetSceneNameFromId(int sceneId)
		{
			return ValueAsText(Scalar("SELECT name FROM sceneries WHERE id = $p0", sceneId)) ?? string.Empty;
		}

		/// <summary>Resource of the current user model; empty when there is none.</summary>
		public string GetCurrentModelResource()
		{
			return GetModelResource(GetCurrentModelId());
		}

		/// <summary>Resource path of a user model (its file name is the bundle name); empty when there is none.</summary>
		public string GetModelResource(int id)
		{
			return ValueAsText(Scalar("SELECT resource FROM models WHERE id = $p0", id)) ?? string.Empty;
		}

		/// <summary>Resource path of a reference model in refdb; empty when there is none.</summary>
		public string GetReferenceModelResource(int id)
		{
			return ValueAsText(Scalar("SELECT resource FROM refdb.models WHERE id = $p0", id)) ?? string.Empty;
		}
	}
}
