// Stand-in for SQL Server: a connection to one database, whose Initial Catalog is a SQLite file.
using System.Data.Common;
using System.IO;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    /// <summary>
    /// Each Initial Catalog is one SQLite file in the temp folder, kept between connections as a
    /// SQL Server database is. Pooling is off, so a #temp table lives only as long as its connection.
    /// </summary>
    public class SqlConnection : IDisposable
    {
        private static readonly string DataFolder = Path.Combine(Path.GetTempPath(), "SqlServerStandIn");

        public SqlConnection(string connectionString)
        {
            var settings = new DbConnectionStringBuilder { ConnectionString = connectionString };
            var sqlite = new SqliteConnectionStringBuilder
            {
                DataSource = Path.Combine(DataFolder, settings["Initial Catalog"] + ".sqlite"),
                Pooling = false
            };
            Sqlite = new SqliteConnection(sqlite.ToString());
        }

        internal SqliteConnection Sqlite { get; }

        public void Open()
        {
            Directory.CreateDirectory(DataFolder);
            Sqlite.Open();
        }

        public void Close() => Sqlite.Close();

        public SqlCommand CreateCommand() => new SqlCommand { Connection = this };

        public void Dispose() => Sqlite.Dispose();
    }
}
