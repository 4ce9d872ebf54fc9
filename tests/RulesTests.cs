/*
 * Checks how rule files from a server copy relate to the installed ones. One test checks that
 * reading the server's first rule returns its version and date without replacing the installed
 * version held in RulesXml's statics. The other copies a server tree over the installed folder and
 * runs the result, checking which files were replaced, kept or added.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Xunit;

namespace RSA911EditCheckerLib.Tests
{
    public class RulesTests
    {
        [Fact]
        public void OnlyTheInstalledRulesSetTheVersion()
        {
            string folder = Extract.NewFolder();
            string local = Path.Combine(folder, "RSA Edit Checks", "Element1.xml");
            string server = Path.Combine(folder, "Server", "RSA Edit Checks", "Element1.xml");
            Extract.WriteRule(local, "Spec 1", "2026-01-15", 1, "Program Year");
            Extract.WriteRule(server, "Spec 2", "2026-03-01", 1, "Program Year");

            // Reading the local file first and the server file second means the assertion on the
            // statics fails if the server read also sets them.
            RulesEngine.ReadFirstRule(local);
            RulesXml.RsaRules serverRules = RulesEngine.ReadServerFirstRule(server);

            // The returned object carries the server file's own attributes.
            Assert.Equal(("Spec 2", "2026-03-01"), (serverRules.RsaVersion, serverRules.ModifiedDate));
            // Still the local file's values, although the server file was read last.
            Assert.Equal(("Spec 1", "2026-01-15"), (RulesXml.RsaRulesVersion, RulesXml.RSARulesModifiedDate));
        }

        [Fact]
        public void InstalledServerRulesReplaceKeepAndRunNestedFiles()
        {
            string root = Extract.NewFolder();
            // Every condition uses this query, and the one-row extract below has an empty
            // Element3, so each condition yields exactly one issue.
            string blank = "SELECT [Row], Element5 FROM {table} WHERE Element3 IS NULL";
            // Written with no conditions, so until the server copy replaces it, this file adds
            // nothing to the count.
            Extract.WriteRule(Path.Combine(root, "RSA Edit Checks", "Element1.xml"), "Spec 1", "2026-01-15", 1, "Program Year");
            Extract.WriteRule(Path.Combine(root, "RSA Edit Checks", "Element2.xml"), "Spec 1", "2026-01-15", 2, "Quarter", ("kept", blank));
            Extract.WriteRule(Path.Combine(root, "Server", "RSA Edit Checks", "Element1.xml"), "Spec 2", "2026-03-01", 1, "Program Year", ("replaced", blank));
            Extract.WriteRule(Path.Combine(root, "Server", "State Checks", "Nested", "Element3.xml"), "Spec 2", "2026-03-01", 3, "Element3", ("nested", blank));

            // Copies subfolders as well, overwriting Element1.xml, leaving Element2.xml in place
            // and creating State Checks/Nested/Element3.xml.
            Files.DirectoryCopy(Path.Combine(root, "Server"), root, true);

            Assert.Equal("Spec 2", RulesXml.ReadRuleXml(Path.Combine(root, "RSA Edit Checks", "Element1.xml"), false).RsaVersion);
            using (var connection = Extract.Load(root, "2024,1,,001,A1\n", false, out DataTable csvData))
            {
                var folders = new List<string> { Path.Combine(root, "RSA Edit Checks"), Path.Combine(root, "State Checks") };
                DataTable issues = RulesEngine.ProcessRules(folders, out int ruleCount, csvData, out int totalErrors, connection, false);

                // One condition from the replaced Element1, one kept from Element2 and one from
                // the nested Element3; the nested file is found although it sits one folder below
                // State Checks.
                Assert.Equal(3, ruleCount);
                // Sorted because only the set of issues is checked, not their order. The nested
                // rule reports its top folder, "State Checks", as the edit type.
                Assert.Equal(new[] { "kept|RSA Edit Checks", "nested|State Checks", "replaced|RSA Edit Checks" },
                    issues.Rows.Cast<DataRow>().Select(r => r["Error Message"] + "|" + r["Edit Type"]).OrderBy(s => s));
            }
        }
    }
}
