// Stand-in for Opmind's MySQL layer, over MySqlConnector
using System.Collections;
using System.Data;
using System.Data.Common;
using MySqlConnector;
using Opmind.Utilities;

namespace Opmind.Databases
{
	public class MDataReader : System.IDisposable
	{
		readonly DbDataReader Reader;

		public MDataReader (DbDataReader reader) {
			Reader = reader;
		}

		public bool Read () {
			return Reader.Read();
		}

		public object this[string column] {
			get { return Reader[column]; }
		}

		public void Dispose () {
			Reader.Dispose();
		}
	}
}

namespace Opmind.Databases.MySql
{
	public class MySqlConnectionString
	{
		public string Server, Database, Username, Password;
	}

	public class MySql
	{
		static string DefaultConnection;
		static readonly Hashtable Connections = new Hashtable();

		public static void AddDefaultConnectionString (MySqlConnectionString connection, string applicationName) {
			DefaultConnection = new MySqlConnectionStringBuilder { Server = connection.Server, Database = connection.Database,
				UserID = connection.Username, Password = connection.Password, ApplicationName = applicationName }.ConnectionString;
		}

		public static void AddConnectionString (MySqlConnectionString connection, string name) {
			Connections[name] = connection;
		}

		public static object ExecuteScalar (string sql) {
			using (MySqlCommand command = Command(sql)) {
				using (command.Connection) {
					return command.ExecuteScalar();
				}
			}
		}

		public static int ExecuteNonQuery (string sql) {
			using (MySqlCommand command = Command(sql)) {
				using (command.Connection) {
					return command.ExecuteNonQuery();
				}
			}
		}

		// Closing the reader closes its connection
		public static MDataReader ExecuteReader (string sql) {
			return new MDataReader(Command(sql).ExecuteReader(CommandBehavior.CloseConnection));
		}

		static MySqlCommand Command (string sql) {
			Log.Sql(sql);
			MySqlConnection connection = new MySqlConnection(DefaultConnection);
			connection.Open();
			return new MySqlCommand(sql, connection);
		}
	}
}
