/*
 * Rewrites SQLite-flavoured SQL for MariaDB/MySQL with regular expressions. Translate splits out
 * quoted literals and backtick identifiers, edits only the text between them, and joins the pieces
 * again. It then applies a final pass over the joined string for inserts that supply their own id.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.IO.Compression;
using Microsoft.Data.Sqlite;
namespace Bravivia.Core;
// Converts the repository's self-contained SQLite SQL to MariaDB/MySQL SQL.
internal static class MySqlDialect
{
    internal static string Translate(string sql)
    {
        // Because the pattern has a capture group, the split keeps the literals: even indexes are
        // plain SQL and odd indexes are the literals, which stay unchanged.
        var chunks = Regex.Split(sql, @"('(?:[^']|'')*'|`[^`]+`)");
        for (var i = 0; i < chunks.Length; i += 2)
        {
            var text = chunks[i];
            text = Regex.Replace(text, @"\$([A-Za-z_][A-Za-z0-9_]*)", "@$1");
            text = Regex.Replace(text, @"\b(key|returns|groups|rank|condition|system|change|cursor)\b", "`$1`");
            // Only two-argument calls with no nested parentheses match, so MAX(a,b) becomes
            // GREATEST(a,b) while the aggregate MAX(x) stays.
            text = Regex.Replace(text, @"\bMAX\(([^(),]+),([^(),]+)\)", "GREATEST($1,$2)", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"\bMIN\(([^(),]+),([^(),]+)\)", "LEAST($1,$2)", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"\bCOLLATE\s+NOCASE\b", "COLLATE utf8mb4_general_ci", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"\bAS\s+REAL\b", "AS DOUBLE", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"\bAS\s+TEXT\b", "AS CHAR", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"\bINSERT\s+OR\s+IGNORE\b", "INSERT IGNORE", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"\bON\s+CONFLICT\s*\([^)]+\)\s+DO\s+UPDATE\s+SET\b", "ON DUPLICATE KEY UPDATE", RegexOptions.IgnoreCase);
            // Rewrites excluded.col as VALUES(col) to match the ON DUPLICATE KEY UPDATE form
            // above.
            text = Regex.Replace(text, @"\bexcluded\.([A-Za-z_][A-Za-z0-9_]*|`[^`]+`)", "VALUES($1)", RegexOptions.IgnoreCase);
            chunks[i] = text;
        }
        // INSERT INTO items (id, name) VALUES (@id, @name) becomes VALUES (LAST_INSERT_ID(@id),
        // @name), so a later LAST_INSERT_ID() returns the supplied id.
        return Regex.Replace(string.Concat(chunks), @"(\bINSERT\s+(?:IGNORE\s+)?INTO\s+(?:\w+|`[^`]+`)\s*\(\s*id\b[^)]*\)\s*VALUES\s*\()(@[A-Za-z_]\w*)", "$1LAST_INSERT_ID($2)", RegexOptions.IgnoreCase);
    }
}
