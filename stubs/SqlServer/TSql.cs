// Stand-in for SQL Server: turns the T-SQL forms that the program sends into SQLite's.
using System.Text.RegularExpressions;

namespace System.Data.SqlClient
{
    /// <summary>
    /// Only the forms that the program sends are turned; a rule's own SQL is written so that both
    /// servers run it, and passes through unchanged.
    /// </summary>
    internal static class TSql
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        private static readonly (Regex Form, string Sqlite)[] Forms =
        {
            // The database is the file that opening the connection made: nothing is left to create.
            (new Regex(@"^\s*IF\s+NOT\s+EXISTS\s*\(\s*SELECT\s+NAME\s+FROM\s+SYS\.DATABASES\b.*\bEND\s*;?\s*$", Options), ""),
            (new Regex(@"IF\s+OBJECT_ID\s*\(\s*'(?:[^']|'')*'\s*,\s*'U'\s*\)\s+IS\s+NOT\s+NULL\s+DROP\s+TABLE\s+", Options), "DROP TABLE IF EXISTS "),
            // SQLite cannot alter a column's type or nullability.
            (new Regex(@"ALTER\s+TABLE\s+[^;]+?\s+ALTER\s+COLUMN\s+[^;]*;?", Options), ""),
            (new Regex(@"(?:\[dbo\]|\bdbo)\.", Options), ""),
            (new Regex(@"\[NVARCHAR\]\s*\(\s*MAX\s*\)", Options), "[NVARCHAR]"),
            (new Regex(@"(?<![\[\w'])#(\w+)", Options), "[#$1]"),
            (new Regex(@"CREATE\s+TABLE\s+\[#", Options), "CREATE TEMP TABLE [#"),
            // SQLite adds + as numbers; || joins the strings as SQL Server's + does.
            (new Regex(@"\bADD\s+(\w+)\s+AS\s*\(\s*(\w+)\s*\+\s*(\w+)\s*\)\s*PERSISTED", Options), "ADD COLUMN $1 AS ($2 || $3)"),
            (new Regex(@"^\s*SELECT\s+TOP\s+(\d+)\s+(.*?);?\s*$", Options), "SELECT $2 LIMIT $1"),
        };

        public static string ToSqlite(string sql)
        {
            foreach ((Regex form, string sqlite) in Forms)
            {
                sql = form.Replace(sql, sqlite);
            }
            return sql;
        }
    }
}
