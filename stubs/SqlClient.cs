/*
 * Stand-in for System.Data.SqlClient, which needs SQL Server and a Windows login: the statements
 * that the program sends are handed on to PostgreSQL through Npgsql. Data Source is the host,
 * the master catalog is the postgres database, and Npgsql reads the login from PGUSER and
 * PGPASSWORD.
 */
namespace System.Data.SqlClient
{
	using System.Data.Common;
	using Npgsql;

	public class SqlConnection
	{
		internal NpgsqlConnection conn;

		public SqlConnection(string connectionString)
		{
			DbConnectionStringBuilder b = new DbConnectionStringBuilder { ConnectionString = connectionString };
			string catalog = (string) b["Initial Catalog"];
			conn = new NpgsqlConnection(new NpgsqlConnectionStringBuilder { Host = (string) b["Data Source"], Database = catalog == "master" ? "postgres" : catalog }.ConnectionString);
		}

		public void Open() { conn.Open(); }

		public void Close() { conn.Close(); }
	}

	public class SqlCommand
	{
		private string text;
		private SqlConnection connection;

		public SqlCommand(string cmdText, SqlConnection connection)
		{
			text = cmdText;
			this.connection = connection;
		}

		public CommandType CommandType { get; set; }

		/// <summary>Runs sp_who, kill and DROP DATABASE [name] as PostgreSQL does them; any other statement throws.</summary>
		public SqlDataReader ExecuteReader()
		{
			NpgsqlCommand cmd = new NpgsqlCommand(null, connection.conn);
			if (text == "sp_who")
				cmd.CommandText = "SELECT pid AS spid, datname AS dbname FROM pg_stat_activity";
			else if (text.StartsWith("kill "))
			{
				cmd.CommandText = "SELECT pg_terminate_backend(@spid)";
				cmd.Parameters.AddWithValue("spid", int.Parse(text.Substring(5)));
			}
			else if (text.StartsWith("DROP DATABASE [") && text.EndsWith("]"))
				cmd.CommandText = "DROP DATABASE \"" + text.Substring(15, text.Length - 16).Replace("]]", "]").Replace("\"", "\"\"") + "\"";
			else
				throw new NotSupportedException("The stand-in does not run: " + text);
			return new SqlDataReader(cmd.ExecuteReader());
		}
	}

	public class SqlDataReader
	{
		private NpgsqlDataReader reader;

		internal SqlDataReader(NpgsqlDataReader reader) { this.reader = reader; }

		public bool Read() { return reader.Read(); }

		public object this[string name] { get { return reader[name]; } }

		public void Close() { reader.Close(); }
	}
}
