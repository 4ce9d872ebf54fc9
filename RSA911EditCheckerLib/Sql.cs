/*
 * Loads the parsed extract and the FIPS lookup into SQL Server and runs rule queries against the
 * loaded table. InsertDataIntoSql must run first. It creates the database if absent, builds and
 * fills the #luFIPS temporary table, then drops, recreates and fills the extract table named by
 * SqlTableName. RunSql then executes one rule query at a time, replacing {table} with that name,
 * and folds the returned rows into one summary row of the results table built by CreateResults.
 * The instance, database and table names are static and shared by all these calls, and every
 * method runs its commands on the connection the caller passes in.
 */
using System.Data;
using System.Data.SqlClient;
using NLog;

namespace RSA911EditCheckerLib
{
    public class Sql
    {
        /// <summary>
        /// Caps how many identifiers are listed per error when showAllErrors is false.
        /// </summary>
        private static readonly int errorRowExamples = 30;
        /// <summary>
        /// RunSql reads this column and the Row column from every row a rule query returns, so each
        /// rule query must select both.
        /// </summary>
        public static readonly string elementUniqueIdentifierColumn = "Element5";
        public static readonly string elementSSNColumn = "Element6";
        public static readonly string elementDateofBirthColumn = "Element8";
        public static readonly string elementUniqueIdentifierColumnCleaned = "Row";
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private static string sqlExpressInstance;
        private static string sqlDatabaseName;
        private static string sqlTableName;

        public static string SqlExpressInstance
        {
            get { return sqlExpressInstance; }
            set { sqlExpressInstance = value; }
        }

        public static string SqlDatabaseName
        {
            get { return sqlDatabaseName; }
            set { sqlDatabaseName = value; }
        }

        public static string SqlTableName
        {
            get { return sqlTableName; }
            set { sqlTableName = value; }
        }


        /// <summary>
        /// Each table is created before its bulk copy. Both copies map columns by name, so
        /// DataTable columns must be named Element1 to ElementN to match the created tables.
        /// </summary>
        public static void InsertDataIntoSql(DataTable csvFileData, DataTable csvFIPSCodeData, SqlConnection dbConnection)
        {
            CreateDatabase(dbConnection);

            // A name starting with # is a SQL Server temporary table that exists only in this
            // connection's session, so queries that use it must run on the same connection.
            CreateFIPSCodeTable(dbConnection, csvFIPSCodeData, "#luFIPS");
            using (SqlBulkCopy sqlBulkCopy = new SqlBulkCopy(dbConnection))
            {
                // Set the database table name
                sqlBulkCopy.DestinationTableName = "#luFIPS";
                foreach (var column in csvFIPSCodeData.Columns)
                {
                    sqlBulkCopy.ColumnMappings.Add(column.ToString(), column.ToString());
                }
                sqlBulkCopy.WriteToServer(csvFIPSCodeData);
            }

            CreateTable(dbConnection, csvFileData);
            using (SqlBulkCopy sqlBulkCopy = new SqlBulkCopy(dbConnection))
            {
                // Zero removes the time limit, so a large extract is not cut off partway through
                // the copy.
                sqlBulkCopy.BulkCopyTimeout = 0;
                // Set the database table name
                sqlBulkCopy.DestinationTableName = sqlTableName;
                foreach (var column in csvFileData.Columns)
                {
                    sqlBulkCopy.ColumnMappings.Add(column.ToString(), column.ToString());
                }
                sqlBulkCopy.WriteToServer(csvFileData);
            }
        }

        /// <summary>
        /// CREATE DATABASE cannot take a parameter directly, so the name is passed as a parameter
        /// and wrapped with QUOTENAME inside dynamic SQL. A null name is sent as DBNull.
        /// </summary>
        public static void CreateDatabase(SqlConnection dbConnection)
        {
            try
            {
                SqlCommand command = dbConnection.CreateCommand();
                command.CommandText = "IF NOT EXISTS (SELECT NAME FROM SYS.DATABASES WHERE NAME=@databaseName) BEGIN DECLARE @createSql NVARCHAR(MAX) = N'CREATE DATABASE ' + QUOTENAME(@databaseName); EXEC(@createSql) END";
                command.Parameters.AddWithValue("@databaseName", (object)SqlDatabaseName ?? System.DBNull.Value);
                command.ExecuteNonQuery();
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Builds an INT Row column followed by one NVARCHAR(MAX) column per DataTable column;
        /// three columns give [Row], [Element1], [Element2] and [Element3]. Failures are logged and
        /// rethrown.
        /// </summary>
        public static void CreateTable(SqlConnection dbConnection, DataTable csvFileData)
        {
            try
            {
                // Drops and recreates the table, so every load replaces the previous extract. The
                // caller adds and numbers the Row column, so the bulk copy fills it.
                string sql = "IF OBJECT_ID('" + QuoteIdentifier(SqlTableName).Replace("'", "''") + "', 'U') IS NOT NULL DROP TABLE " + QuoteIdentifier(SqlTableName) + "; CREATE TABLE [dbo]." + QuoteIdentifier(SqlTableName) + "([Row] [INT] NULL";
                // Column names come from position, not from the DataTable, so they match the bulk
                // copy mapping only while the loader keeps its Element numbering.
                int i = 1;
                foreach (var column in csvFileData.Columns)
                {
                    sql = sql + ",[Element" + i++ + "] [NVARCHAR](MAX) NULL";
                }
                sql = sql + ")";
                using (SqlCommand command = new SqlCommand(sql, dbConnection))
                {
                    command.ExecuteNonQuery();
                }
            }
            catch
            {
                logger.Error(string.Format("Unable to created {0} table", sqlTableName));
                throw;
            }
        }

        /// <summary>
        /// Creates the lookup table the same way as CreateTable. It then narrows Element2 and
        /// Element3 to two and three characters, NOT NULL, and adds an indexed, persisted FIPS_Code
        /// that joins them, so "06" and "037" give "06037".
        /// </summary>
        public static void CreateFIPSCodeTable(SqlConnection dbConnection, DataTable csvFileData, string FIPSCodeTableName)
        {
            try
            {
                string sql = "IF OBJECT_ID('" + FIPSCodeTableName + "', 'U') IS NOT NULL DROP TABLE " + FIPSCodeTableName + "; CREATE TABLE [dbo].[" + FIPSCodeTableName + "]([Row] [INT] NULL";
                int i = 1;
                foreach (var column in csvFileData.Columns)
                {
                    sql = sql + ",[Element" + i++ + "] [NVARCHAR](MAX) NULL";
                }
                sql = sql + ")";
                using (SqlCommand command = new SqlCommand(sql, dbConnection))
                {
                    command.ExecuteNonQuery();
                }
                // The FIPS reader turns blank fields into nulls, so a blank state or county field
                // breaks this NOT NULL rule and makes the later bulk copy fail, as does a value
                // too long for its column.
                string sql2 = "ALTER TABLE dbo.#luFIPS ALTER COLUMN Element2 varchar(2) NOT NULL;"
               + "ALTER TABLE dbo.#luFIPS ALTER COLUMN Element3 varchar(3) NOT NULL;"
               + "ALTER TABLE dbo.#luFIPS ADD FIPS_Code AS(Element2 +Element3) PERSISTED;"
               + "CREATE INDEX AEix_FIPS_Code ON dbo.#luFIPS(FIPS_Code);";
                using (SqlCommand command = new SqlCommand(sql2, dbConnection))
                {
                    command.ExecuteNonQuery();
                }
            }
            catch
            {
                logger.Error(string.Format("Unable to created {0} table", FIPSCodeTableName));
                throw;
            }
        }

        /// <summary>
        /// These are the columns RunSql fills; Element Number holds an Int32 and the others hold
        /// strings.
        /// </summary>
        public static DataTable CreateResults()
        {
            DataTable dataTable = new DataTable();
            dataTable.Clear();
            dataTable.Columns.Add("Element Number", System.Type.GetType("System.Int32"));
            dataTable.Columns.Add("Element Name");
            dataTable.Columns.Add("Error Message");
            dataTable.Columns.Add("Error Row");
            dataTable.Columns.Add("Cleaned Error Row");
            dataTable.Columns.Add("Edit Type");
            return dataTable;
        }

        /// <summary>
        /// Runs one rule query, where each returned row is one failing record. If rows come back,
        /// it appends one summary row to results and sets totalErrorCount to the row count. Empty
        /// SQL returns results unchanged, and query errors are logged with the SQL text and
        /// rethrown.
        /// </summary>
        public static DataTable RunSql(string DataElement, DataTable results, int elementNumber, string errorMessage, string sql, DataTable csvData, out int totalErrorCount, SqlConnection dbConnection, string ruleFolder, bool showAllErrors)
        {
            totalErrorCount = 0;
            if (string.IsNullOrEmpty(sql))
            {
                return results;
            }
            int errorCount = 0;
            totalErrorCount = 0;
            int currentLowerRow = 0;
            int currentUpperRow = 0;

            try
            {
                // {table} is replaced with the bare table name, without the brackets
                // QuoteIdentifier adds.
                sql = sql.Replace("{table}", SqlTableName);
                SqlCommand command = new SqlCommand
                {
                    CommandText = sql,
                    CommandType = CommandType.Text,
                    Connection = dbConnection
                };
                SqlDataReader reader = command.ExecuteReader();
                // This single row is built up across all returned records and added only if at
                // least one record failed.
                DataRow drSummary = results.NewRow();
                while (reader.Read())
                {
                    // Row is numbered by the caller before the load. The range starts at 0 and is
                    // reset to the first row seen, so the lower bound is the true minimum.
                    int rowNumber = System.Convert.ToInt32(reader["Row"]);
                    if (rowNumber < currentLowerRow)
                    {
                        currentLowerRow = rowNumber;
                    }
                    if (rowNumber > currentUpperRow)
                    {
                        currentUpperRow = rowNumber;
                    }
                    errorCount = errorCount + 1;
                    // The first record fills every column and starts both identifier lists without
                    // a leading comma.
                    if (errorCount == 1)
                    {
                        drSummary["Element Number"] = elementNumber;
                        drSummary["Element Name"] = DataElement;
                        drSummary["Error Message"] = errorMessage;
                        drSummary["Error Row"] = reader[elementUniqueIdentifierColumn];
                        drSummary["Cleaned Error Row"] = reader[elementUniqueIdentifierColumnCleaned];
                        drSummary["Edit Type"] = ruleFolder;
                        currentLowerRow = rowNumber;
                    }
                    else
                    {
                        // Without showAllErrors, identifiers are listed for the first 30 errors,
                        // and ", ..." is added when a 31st error exists.
                        if (errorCount <= errorRowExamples || showAllErrors)
                        {
                            drSummary["Error Row"] = drSummary["Error Row"] + ", " + reader[elementUniqueIdentifierColumn].ToString();
                            drSummary["Cleaned Error Row"] = drSummary["Cleaned Error Row"] + ", " + reader[elementUniqueIdentifierColumnCleaned].ToString();
                        }
                        // With 35 failing records and showAllErrors false, records 1 to 30 are
                        // listed and the 31st appends ", ...". Records 32 to 35 only update the
                        // count and the row range.
                        if (errorCount == errorRowExamples + 1 && !showAllErrors)
                        {
                            drSummary["Error Row"] = drSummary["Error Row"] + ", ...";
                            drSummary["Cleaned Error Row"] = drSummary["Cleaned Error Row"] + ", ...";
                        }
                    }
                }
                // At exactly 30 errors the header still says "thirty examples"; the "..." marker
                // appears only when an error was left out.
                if (errorCount >= errorRowExamples)
                {
                    if (showAllErrors)
                    {
                        drSummary["Error Row"] = string.Format("This error occurs {0} times between rows {1} and {2}. \n", errorCount, currentLowerRow, currentUpperRow) + drSummary["Error Row"];
                        drSummary["Cleaned Error Row"] = string.Format("This error occurs {0} times between rows {1} and {2}. \n", errorCount, currentLowerRow, currentUpperRow) + drSummary["Cleaned Error Row"];
                    }
                    else
                    {
                        drSummary["Error Row"] = string.Format("This error occurs {0} times between rows {1} and {2}. Here are thirty examples: \n", errorCount, currentLowerRow, currentUpperRow) + drSummary["Error Row"];
                        drSummary["Cleaned Error Row"] = string.Format("This error occurs {0} times between rows {1} and {2}. Here are thirty examples: \n", errorCount, currentLowerRow, currentUpperRow) + drSummary["Cleaned Error Row"];
                    }
                }
                else
                {
                    // Below 30 errors no row range is shown; a single error gives "This error
                    // occurs 1 time: " followed by its identifier.
                    string times = "times";
                    if (errorCount == 1)
                    {
                        times = "time";
                    }
                    drSummary["Error Row"] = string.Format("This error occurs {0} {1}: \n", errorCount, times) + drSummary["Error Row"];
                    drSummary["Cleaned Error Row"] = string.Format("This error occurs {0} {1}: \n", errorCount, times) + drSummary["Cleaned Error Row"];
                }
                // With zero rows, results is left unchanged and totalErrorCount stays 0.
                if (errorCount != 0)
                {
                    totalErrorCount = errorCount;
                    results.Rows.Add(drSummary);
                }
                reader.Close();
            }
            catch (System.Exception exception)
            {
                logger.Error("Error Running SQL Statement: " + sql + "\n" + exception.ToString());
                throw;
            }

            return results;
        }

        /// <summary>
        /// Builds a title such as "Importing data for &lt;agency description&gt; for Program Year
        /// 2021 Q3" from Element1, Element2 and Element4 of one extract row. An empty table returns
        /// an empty string.
        /// </summary>
        public static string RetrieveSummaryTitle(SqlConnection dbConnection)
        {
            string title = "";

            // TOP 1 without ORDER BY lets SQL Server return any row, so the title is accurate only
            // when these fields are the same on every row.
            string sql = "SELECT TOP 1 Element1 AS ProgramYear, Element2 AS Quarter, Element4 AS AgencyCode FROM " + QuoteIdentifier(SqlTableName);

            sql = sql.Replace("{table}", SqlTableName);
            SqlCommand command = new SqlCommand
            {
                CommandText = sql,
                CommandType = CommandType.Text,
                Connection = dbConnection
            };
            SqlDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                title = "Importing data for " + Agency.GetAgencyDescriptionFromCode(reader["AgencyCode"].ToString())
                    + " for Program Year " + reader["ProgramYear"].ToString()
                    + " Q" + reader["Quarter"].ToString();
            }
            reader.Close();

            return title;
        }

        /// <summary>
        /// Wraps a name in brackets and doubles any closing bracket, so a]b becomes [a]]b] and null
        /// becomes [].
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
        }


    }
}
