// Stand-in for SQL Server: a command, its parameters and its reader, run by SQLite.
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public class SqlCommand : IDisposable
    {
        public SqlCommand()
        {
        }

        public SqlCommand(string commandText, SqlConnection connection)
        {
            CommandText = commandText;
            Connection = connection;
        }

        public string CommandText { get; set; }

        /// <summary>
        /// Never read here, so every command runs as SQL text; SqlClient calls a stored procedure
        /// by name when this is StoredProcedure.
        /// </summary>
        public CommandType CommandType { get; set; }

        public SqlConnection Connection { get; set; }

        public SqlParameterCollection Parameters { get; } = new SqlParameterCollection();

        public int ExecuteNonQuery()
        {
            string sql = TSql.ToSqlite(CommandText);
            if (sql.Trim().Length == 0)
            {
                return -1;
            }
            using (SqliteCommand command = Prepare(sql))
            {
                return command.ExecuteNonQuery();
            }
        }

        public SqlDataReader ExecuteReader() => new SqlDataReader(Prepare(TSql.ToSqlite(CommandText)).ExecuteReader());

        public void Dispose()
        {
        }

        private SqliteCommand Prepare(string sql)
        {
            SqliteCommand command = Connection.Sqlite.CreateCommand();
            command.CommandText = sql;
            foreach (KeyValuePair<string, object> parameter in Parameters.Values)
            {
                command.Parameters.AddWithValue(parameter.Key, parameter.Value);
            }
            return command;
        }
    }

    public class SqlParameterCollection
    {
        internal List<KeyValuePair<string, object>> Values { get; } = new List<KeyValuePair<string, object>>();

        public void AddWithValue(string parameterName, object value) => Values.Add(new KeyValuePair<string, object>(parameterName, value));
    }

    public class SqlDataReader
    {
        private readonly SqliteDataReader reader;

        internal SqlDataReader(SqliteDataReader reader)
        {
            this.reader = reader;
        }

        public object this[string name] => reader[name];

        public bool Read() => reader.Read();

        public void Close() => reader.Close();
    }
}
