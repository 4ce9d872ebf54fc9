/*
 * Runs rule sets and single rule queries against small extracts that are written as CSV text and
 * loaded by Extract.Load, then checks the issue rows, error counts and summary titles that come
 * back. Each test gets its own folder and an open connection, which it disposes. Extract.Load also
 * resets Sql's static settings, so these tests depend on the assembly-wide switch that runs tests
 * one at a time.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace RSA911EditCheckerLib.Tests
{
    public class EngineTests
    {
        /// <summary>
        /// Nine names, used only where a test passes true for a header row. The rule SQL still
        /// names fields Element3, Element5 and Element9, and the expected issues take Element5 from
        /// the fifth field (A2, A4).
        /// </summary>
        private const string Header = "ProgramYear,Quarter,Element3,AgencyCode,UniqueId,SSN,Element7,DOB,County\n";

        [Fact]
        public void RunReportsEachConditionsIssuesAndTheTitle()
        {
            string folder = Extract.NewFolder();
            // The folder's own name comes back as the last field of each issue row, "RSA Edit
            // Checks".
            string ruleSet = Path.Combine(folder, "RSA Edit Checks");
            // Both conditions share one file. The FIPS check finds 01001 and 56001 among
            // Extract.FipsCodes but not 01999 or 56999, so it reports rows 2 and 4.
            Extract.WriteRule(Path.Combine(ruleSet, "Element9.xml"), "Spec 1", "2026-01-01", 9, "County",
                ("Element3 is blank", "SELECT [Row], Element5 FROM {table} WHERE Element3 IS NULL ORDER BY [Row]"),
                ("County is not a FIPS code", "SELECT t.[Row], t.Element5 FROM {table} t LEFT JOIN [#luFIPS] f ON f.FIPS_Code = t.Element9 WHERE f.FIPS_Code IS NULL ORDER BY t.[Row]"));
            // The header line is not numbered, so the first data line is row 1 and A2 is row 2.
            string extract = Header
                + "2024,2,x,001,A1,111,x,2000-01-01,01001\n"
                + "2024,2,,001,A2,222,x,2000-01-01,01999\n"
                + "2024,2,x,001,A3,333,x,2000-01-01,56001\n"
                + "2024,2,x,001,A4,444,x,2000-01-01,56999\n";

            using (var connection = Extract.Load(folder, extract, true, out DataTable csvData))
            {
                DataTable issues = RulesEngine.ProcessRules(new List<string> { ruleSet }, out int ruleCount, csvData, out int totalErrors, connection, false);

                // Counts conditions, not files: one file holding two conditions gives 2.
                Assert.Equal(2, ruleCount);
                // One blank Element3 (A2) plus two unknown counties (A2, A4) make 3.
                Assert.Equal(3, totalErrors);
                // Each issue row holds the element number, the data element, the message, the ids,
                // the row numbers and the edit type. The count reads "1 time" for one and "2
                // times" for more.
                Assert.Equal(new[]
                {
                    "9|County|Element3 is blank|This error occurs 1 time: \nA2|This error occurs 1 time: \n2|RSA Edit Checks",
                    "9|County|County is not a FIPS code|This error occurs 2 times: \nA2, A4|This error occurs 2 times: \n2, 4|RSA Edit Checks",
                }, issues.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray)));
                // The title comes from the first data row: year 2024, quarter 2 and agency code
                // 001.
                Assert.Equal("Importing data for Alabama General/Combined for Program Year 2024 Q2", Sql.RetrieveSummaryTitle(connection));
            }
        }

        [Fact]
        public void ExtractIsRefused()
        {
            string folder = Extract.NewFolder();
            string oldYear = Path.Combine(folder, "old.csv");
            // 2019 in the first column is below 2020, so the whole file is refused.
            File.WriteAllText(oldYear, "2019,1,x,001,A1\n");
            Files.ReadCsvFile(oldYear, false, out string errorMessage);
            Assert.Equal("Not a valid RSA-911 Extract File, first column not 2020 or later", errorMessage);

            string extraField = Path.Combine(folder, "extra.csv");
            // The second row has six fields where the first has five.
            File.WriteAllText(extraField, "2024,1,x,001,A1\n2024,1,x,001,A2,extra\n");
            Files.ReadCsvFile(extraField, false, out errorMessage);
            Assert.Equal("RSA-911 Extract File is corrupt", errorMessage);
        }

        [Fact]
        public void RunSqlListsThirtyExamplesAndMarksOnlyWhatIsLeftOut()
        {
            var extract = new StringBuilder();
            // Thirty-one rows, each with an empty third field, so every row qualifies and only the
            // [Row] limit in the query sets the count.
            for (int i = 1; i <= 31; i++)
            {
                extract.Append("2024,3,,001,A" + i + "\n");
            }
            using (var connection = Extract.Load(Extract.NewFolder(), extract.ToString(), false, out DataTable csvData))
            {
                string ErrorRow(int rows, bool showAllErrors)
                {
                    // A fresh results table on each call means Rows[0] is always this call's
                    // issue.
                    DataTable results = Sql.RunSql("Element3", Sql.CreateResults(), 3, "blank", "SELECT [Row], Element5 FROM {table} WHERE [Row] <= " + rows + " ORDER BY [Row]", csvData, out int errors, connection, "RSA Edit Checks", showAllErrors);
                    Assert.Equal(rows, errors);
                    return (string)results.Rows[0]["Error Row"];
                }
                string thirty = string.Join(", ", Enumerable.Range(1, 30).Select(i => "A" + i));

                // At exactly 30 errors every id fits, and no ellipsis follows.
                Assert.Equal("This error occurs 30 times between rows 1 and 30. Here are thirty examples: \n" + thirty, ErrorRow(30, false));
                // With 31 errors and no request for all, the list stops at thirty ids and ", ..."
                // marks the one left out.
                Assert.Equal("This error occurs 31 times between rows 1 and 31. Here are thirty examples: \n" + thirty + ", ...", ErrorRow(31, false));
                // Asking for all errors lists A31 as well and drops the "Here are thirty examples"
                // wording.
                Assert.Equal("This error occurs 31 times between rows 1 and 31. \n" + thirty + ", A31", ErrorRow(31, true));
            }
        }

        [Fact]
        public void TitleNamesABlindAgencyOrAnUnknownCode()
        {
            using (var connection = Extract.Load(Extract.NewFolder(), "2025,4,x,057,A1\n", false, out DataTable csvData))
            {
                // Agency code 057 is expected to name the blind agency.
                Assert.Equal("Importing data for Alabama Blind for Program Year 2025 Q4", Sql.RetrieveSummaryTitle(connection));
            }
            using (var connection = Extract.Load(Extract.NewFolder(), "2025,4,x,VR,A1\n", false, out DataTable csvData))
            {
                // A code that is not found is quoted inside the title rather than causing a
                // failure.
                Assert.Equal("Importing data for Agency Code: 'VR' not found for Program Year 2025 Q4", Sql.RetrieveSummaryTitle(connection));
            }
        }
    }
}
