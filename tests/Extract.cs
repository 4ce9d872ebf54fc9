/*
 * Helpers shared by the tests. NewFolder gives each test its own temp folder, and WriteRule writes
 * a rule file in the XML shape that the rules readers take. Load writes the FIPS and extract CSVs
 * into that folder and loads them. It leaves the connection open for the caller to query and
 * dispose.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Xml.Linq;
using RSA911EditCheckerLib;
using Xunit;

// Sql's settings are static, so the tests take turns.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RSA911EditCheckerLib.Tests
{
    /// <summary>
    /// Loads an extract as MainWindow.ProcessFile does: FIPS codes and extract read by Files, the
    /// Row column numbered from 1, both loaded on one open connection.
    /// </summary>
    internal static class Extract
    {
        /// <summary>
        /// Three rows of five fields with no header: two Alabama counties (01/001, 01/003) and one
        /// Wyoming county (56/001).
        /// </summary>
        public const string FipsCodes = "AL,01,001,Autauga County,H1\nAL,01,003,Baldwin County,H1\nWY,56,001,Albany County,H1\n";

        public static string NewFolder()
        {
            // A Guid in "N" form gives 32 hex digits without hyphens, so each call gets a new
            // folder; nothing here deletes it.
            string folder = Path.Combine(Path.GetTempPath(), "RSA911EditCheckerTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static SqlConnection Load(string folder, string extract, bool containsHeaderRow, out DataTable csvData)
        {
            File.WriteAllText(Path.Combine(folder, "FIPSCodes.csv"), FipsCodes);
            File.WriteAllText(Path.Combine(folder, "extract.csv"), extract);
            DataTable fipsData = Files.ReadFIPSCodeCsvFile(Path.Combine(folder, "FIPSCodes.csv"), false, out string errorMessage);
            // An empty message is taken as success, so a refused file fails the calling test here
            // rather than later.
            Assert.Equal("", errorMessage);
            csvData = Files.ReadCsvFile(Path.Combine(folder, "extract.csv"), containsHeaderRow, out errorMessage);
            Assert.Equal("", errorMessage);
            // Numbering starts at 1 on the first data row, after any header, matching the [Row]
            // values that rule SQL selects and that the expected issues report.
            csvData.Columns.Add("Row", typeof(int));
            for (int i = 0; i < csvData.Rows.Count; i++)
            {
                csvData.Rows[i]["Row"] = i + 1;
            }
            // These statics outlive the test that sets them, which is why parallel test runs are
            // switched off.
            Sql.SqlExpressInstance = @".\SQLEXPRESS";
            Sql.SqlDatabaseName = "RSA911EditCheckerTests";
            Sql.SqlTableName = "RSA911Extract";
            // Under the SQL Server stub, the Initial Catalog names a SQLite file, so each run
            // reuses the RSA911EditCheckerTests database.
            var connection = new SqlConnection("Data Source=" + Sql.SqlExpressInstance + ";Initial Catalog=" + Sql.SqlDatabaseName + ";Integrated Security=SSPI;Trusted_Connection=Yes;");
            connection.Open();
            // The connection stays open after the load so that what it created, including any
            // #temp table such as [#luFIPS], is still there for the caller's queries.
            Sql.InsertDataIntoSql(csvData, fipsData, connection);
            return connection;
        }

        /// <summary>
        /// Builds Rules (RSAVersion, ModifiedDate) holding one Rule with ElementNumber, DataElement
        /// and a Conditions list of Condition elements, each carrying an ErrorMessage attribute and
        /// a SQL child. With no conditions, the Conditions element is written empty. Missing
        /// folders are created first.
        /// </summary>
        public static void WriteRule(string file, string version, string modifiedDate, int elementNumber, string dataElement, params (string ErrorMessage, string Sql)[] conditions)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            new XElement("Rules",
                new XAttribute("RSAVersion", version),
                new XAttribute("ModifiedDate", modifiedDate),
                new XElement("Rule",
                    new XElement("ElementNumber", elementNumber),
                    new XElement("DataElement", dataElement),
                    new XElement("Conditions", Array.ConvertAll(conditions, c =>
                        new XElement("Condition", new XAttribute("ErrorMessage", c.ErrorMessage), new XElement("SQL", c.Sql))))))
                .Save(file);
        }
    }
}
