// Stand-in for SQL Server: bulk copy as parameterised INSERTs in one SQLite transaction.
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public class SqlBulkCopy : IDisposable
    {
        private readonly SqlConnection connection;

        public SqlBulkCopy(SqlConnection connection)
        {
            this.connection = connection;
        }

        public string DestinationTableName { get; set; }

        /// <summary>
        /// BulkCopyTimeout is never read here, unlike SqlClient, where it limits the copy.
        /// </summary>
        public int BulkCopyTimeout { get; set; }

        public SqlBulkCopyColumnMappingCollection ColumnMappings { get; } = new SqlBulkCopyColumnMappingCollection();

        public void WriteToServer(DataTable table)
        {
            // With no mappings added, this builds an insert with no columns; SqlClient then maps
            // the columns by position.
            List<(string Source, string Destination)> mappings = ColumnMappings.Mappings;
            string destination = DestinationTableName.StartsWith("[") ? DestinationTableName : "[" + DestinationTableName.Replace("]", "]]") + "]";
            using (SqliteTransaction transaction = connection.Sqlite.BeginTransaction())
            using (SqliteCommand insert = connection.Sqlite.CreateCommand())
            {
                insert.Transaction = transaction;
                insert.CommandText = "INSERT INTO " + destination
                    + " (" + string.Join(", ", mappings.Select(m => "[" + m.Destination.Replace("]", "]]") + "]")) + ")"
                    + " VALUES (" + string.Join(", ", mappings.Select((m, i) => "@p" + i)) + ")";
                for (int i = 0; i < mappings.Count; i++)
                {
                    insert.Parameters.Add(new SqliteParameter("@p" + i, DBNull.Value));
                }
                foreach (DataRow row in table.Rows)
                {
                    for (int i = 0; i < mappings.Count; i++)
                    {
                        insert.Parameters[i].Value = row[mappings[i].Source];
                    }
                    insert.ExecuteNonQuery();
                }
                transaction.Commit();
            }
        }

        public void Dispose()
        {
        }
    }

    public class SqlBulkCopyColumnMappingCollection
    {
        internal List<(string Source, string Destination)> Mappings { get; } = new List<(string Source, string Destination)>();

        public void Add(string sourceColumn, string destinationColumn) => Mappings.Add((sourceColumn, destinationColumn));
    }
}
