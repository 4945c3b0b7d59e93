// Part of the stand-in for SQL Server: turns the T-SQL constructs that Kingshop's statements use into
// PostgreSQL, never inside a string literal. Only that list: it is not a general translator.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Microsoft.Practices.EnterpriseLibrary.Data.Sql
{
    internal static class TSqlTranslator
    {
        private const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        // a string literal, masked while the statement is translated
        private const string Lit = "\u0001\\d+\u0002";

        public static string Translate(string sql)
        {
            List<string> literals = new List<string>();
            string masked = Regex.Replace(sql, "'(?:[^']|'')*'", m =>
            {
                literals.Add(m.Value);
                return "\u0001" + (literals.Count - 1) + "\u0002";
            });

            // two statements with no ';' between: split before an UPDATE/INSERT/DELETE starting a line at depth 0
            masked = Regex.Replace(masked, @"(?<=\n)[ \t]*(?=(UPDATE|INSERT|DELETE)\b)",
                m => Depth(masked, m.Index) == 0 ? ";" : m.Value, I);

            string[] statements = masked.Split(';');
            for (int i = 0; i < statements.Length; i++)
                statements[i] = Statement(statements[i], literals);
            return Regex.Replace(string.Join(";", statements), "\u0001(\\d+)\u0002", m => literals[int.Parse(m.Groups[1].Value)]);
        }

        private static string Statement(string s, List<string> literals)
        {
            // exec p 'a', 'b'
            s = Regex.Replace(s, @"^\s*exec\s+(\w+)\s+(.*?)\s*$", "CALL $1($2)", I);

            // IF NOT EXISTS (q) INSERT INTO T(c) VALUES (v): the condition stands in FROM, so that PostgreSQL
            // types the parameters from q before it meets them in v
            Match m = Regex.Match(s, @"^\s*IF\s+NOT\s+EXISTS\s*(\()", I);
            if (m.Success)
            {
                int open = m.Groups[1].Index, close = Close(s, open);
                Match insert = Regex.Match(s.Substring(close + 1), @"^\s*(INSERT\s+INTO\s+\w+\s*\([^)]*\))\s*VALUES\s*\((.*)\)\s*$", I);
                s = insert.Groups[1].Value + " SELECT " + insert.Groups[2].Value
                    + " FROM (SELECT 1 AS n WHERE NOT EXISTS " + s.Substring(open, close - open + 1) + ") IfNotExists";
            }

            // dbo.; sysobjects … id=object_id('x') AND xtype='U'
            s = Regex.Replace(s, @"\bdbo\.", "", I);
            s = Regex.Replace(s, @"\bsysobjects\s+WHERE\s+id\s*=\s*object_id\(\s*\u0001(\d+)\u0002\s*\)\s+AND\s+xtype\s*=\s*" + Lit,
                x => "pg_class WHERE relkind = 'r' AND relname = '"
                     + literals[int.Parse(x.Groups[1].Value)].Trim('\'').Replace("dbo.", "").ToLowerInvariant() + "'", I);

            // [#T…], #T… -> "#T…"; [name] -> name; SELECT … INTO #T, CREATE TABLE #T -> temporary tables
            s = Regex.Replace(s, @"\[(#T\w+)\]|(?<![""\w])(#T\w+)", "\"$1$2\"");
            s = Regex.Replace(s, @"\[(\w+)\]", "$1");
            s = Regex.Replace(s, @"(?<!\bINSERT\s+)\bINTO(\s+"")", "INTO TEMP$1", I);
            s = Regex.Replace(s, @"\bCREATE\s+TABLE(\s+"")", "CREATE TEMP TABLE$1", I);

            // TOP n, TOP (n) -> LIMIT n at the end of that select
            while ((m = Regex.Match(s, @"\bTOP\s*(?:\(\s*(\d+)\s*\)|(\d+))\s*", I)).Success)
            {
                s = s.Remove(m.Index, m.Length);
                int end = m.Index, depth = 0;
                for (; end < s.Length; end++)
                {
                    if (s[end] == '(') depth++;
                    else if (s[end] == ')' && depth-- == 0) break;
                }
                s = s.Insert(end, " LIMIT " + m.Groups[1].Value + m.Groups[2].Value + " ");
            }

            s = Regex.Replace(s, @"\bISNULL\s*\(", "COALESCE(", I);
            s = Regex.Replace(s, @"\bGETDATE\s*\(\s*\)", "LOCALTIMESTAMP", I);
            s = Regex.Replace(s, @"\bnewID\s*\(\s*\)", "gen_random_uuid()", I);
            s = Regex.Replace(s, @"\bCONVERT\s*\(\s*VARCHAR\s*\(\s*\d+\s*\)\s*,\s*([^,()]+?)\s*,\s*(20|23)\s*\)",
                x => "to_char(" + x.Groups[1].Value + (x.Groups[2].Value == "20" ? ", 'YYYY-MM-DD HH24:MI:SS')" : ", 'YYYY-MM-DD')"), I);

            // name = stuff((SELECT ',' + c FROM … FOR XML PATH('')),1,1,'')
            s = Regex.Replace(s, @"(\w+)\s*=\s*stuff\s*\(\s*\(\s*SELECT\s+(" + Lit + @")\s*\+\s*(\w+)\s+(FROM\s.+?)\s+FOR\s+XML\s+PATH\s*\(\s*"
                + Lit + @"\s*\)\s*\)\s*,\s*1\s*,\s*1\s*,\s*" + Lit + @"\s*\)",
                "(SELECT string_agg($3, $2 ORDER BY $3) FROM (SELECT $3 $4) StuffRows) AS $1", I);

            // + beside a string literal
            s = Regex.Replace(s, "\\s*\\+\\s*(?=\u0001)|(?<=\u0002)\\s*\\+", "||");

            // UPDATE X SET A.c = … FROM T A INNER JOIN U B ON … [WHERE w]
            m = Regex.Match(s, @"^\s*UPDATE\s+\S+\s+SET\s+(.+?)\s+FROM\s+(\S+\s+\w+)\s+(INNER\s+JOIN\s.+?)(?:\s+WHERE\s+(.+?))?\s*$", I);
            if (m.Success)
            {
                List<string> from = new List<string>(), where = new List<string>();
                foreach (string join in Regex.Split(m.Groups[3].Value, @"\bINNER\s+JOIN\s+", I))
                {
                    if (join.Trim().Length == 0) continue;
                    Match on = Regex.Match(join, @"^(\S+\s+\w+)\s+ON\s+(.+?)\s*$", I);
                    from.Add(on.Groups[1].Value);
                    where.Add("(" + on.Groups[2].Value + ")");
                }
                if (m.Groups[4].Success) where.Add("(" + m.Groups[4].Value + ")");
                s = "UPDATE " + m.Groups[2].Value + " SET " + Regex.Replace(m.Groups[1].Value, @"(^|,)(\s*)\w+\.(?=\w+\s*=)", "$1$2")
                    + " FROM " + string.Join(", ", from) + " WHERE " + string.Join(" AND ", where);
            }

            s = Regex.Replace(s, @"\bDELETE(?!\s+FROM\b)\s+", "DELETE FROM ", I);
            s = Regex.Replace(s, @"\bINSERT(?!\s+INTO\b)\s+", "INSERT INTO ", I);
            s = Regex.Replace(s, @"\bCREATE\s+CLUSTERED\s+INDEX\b", "CREATE INDEX", I);
            s = Regex.Replace(s, @"\bN?VARCHAR\s*\(\s*MAX\s*\)", "text", I);
            s = Regex.Replace(s, @"\bDATETIME\b", "timestamp", I);
            return Regex.Replace(s, @"\bBIT\b", "int", I);
        }

        /// <summary>
        /// The spelling of a result column in the statement: where it stands as a name or alias at the end of a
        /// select item, else where it first stands.
        /// </summary>
        public static string Spelling(string sql, string column)
        {
            string name = Regex.Escape(column);
            Match m = Regex.Match(sql, @"(?<![\w.@#""])" + name + @"(?=\s*(,|$|\bFROM\b|\bINTO\b))", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            if (!m.Success) m = Regex.Match(sql, @"(?<![\w@#""])" + name + @"(?!\w)", RegexOptions.IgnoreCase);
            return m.Success ? m.Value : column;
        }

        private static int Depth(string s, int index)
        {
            int depth = 0;
            for (int i = 0; i < index; i++)
            {
                if (s[i] == '(') depth++;
                else if (s[i] == ')') depth--;
            }
            return depth;
        }

        private static int Close(string s, int open)
        {
            int depth = 0;
            for (int i = open; i < s.Length; i++)
            {
                if (s[i] == '(') depth++;
                else if (s[i] == ')' && --depth == 0) return i;
            }
            return s.Length - 1;
        }
    }
}
