/*
 * Runs every SQL condition from every XML rule file under the given rule folders against the
 * loaded extract. It gathers one result row per failing condition into a single DataTable and
 * returns condition and error totals through out parameters.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;

namespace RSA911EditCheckerLib
{
    public class RulesEngine
    {
        public static DataTable ProcessRules(List<string> rsaRulesFolders, out int ruleCount, DataTable csvData, out int totalErrorCount, SqlConnection dbConnection, bool showAllErrors)
        {
            var results = Sql.CreateResults();
            ruleCount = 0;
            totalErrorCount = 0;
            int thisTotalErrorCount = 0;
            foreach (var rsaRulesFolder in rsaRulesFolders)
            {
                var rsaRulesFiles = Files.GetRsaEditCheckFiles(rsaRulesFolder);
                foreach (var rsaRulesFile in rsaRulesFiles)
                {
                    var rules = RulesXml.ReadRuleXml(rsaRulesFile, false);
                    foreach (var condition in rules.Rule.Conditions)
                    {
                        // The folder's own name, not its full path, becomes the Edit Type of any
                        // row added.
                        results = Sql.RunSql(rules.Rule.DataElement, results, rules.Rule.ElementNumber, condition.ErrorMessage, condition.Sql, csvData, out thisTotalErrorCount, dbConnection, new DirectoryInfo(rsaRulesFolder).Name, showAllErrors);
                        // Counts conditions, including ones whose SQL is empty and therefore runs
                        // nothing.
                        ruleCount = ruleCount + 1;
                        totalErrorCount = totalErrorCount + thisTotalErrorCount;
                    }
                }
            }
            return results;
        }

        public static void ReadFirstRule(string rsaRulesFile)
        {
            RulesXml.ReadRuleXml(rsaRulesFile, true);
        }

        /// <summary>
        /// Unlike ReadFirstRule, this leaves the static version and modified date untouched.
        /// </summary>
        public static RulesXml.RsaRules ReadServerFirstRule(string rsaRulesFile)
        {

           return RulesXml.ReadServerRuleXml(rsaRulesFile, true);
        }
    }
}
