using System.Text.RegularExpressions;

namespace ZENTATIX.Stubs;

/// <summary>
/// Turns the T-SQL that this program and its tests send into PostgreSQL's dialect. Only what they
/// use is translated; parameters keep their @names, which Npgsql binds by name.
/// </summary>
internal static class SqlTranslator
{
    public static string Translate(string sql)
    {
        // N'...' literals are plain literals: PostgreSQL's text is Unicode already.
        sql = Regex.Replace(sql, @"(?<![\w'])N'", "'");
        sql = Regex.Replace(sql, @"\bnvarchar\b", "varchar", RegexOptions.IgnoreCase);
        // datetime keeps milliseconds, as SQL Server's does to a 1/300 second.
        sql = Regex.Replace(sql, @"\bdatetime\b", "timestamp(3)", RegexOptions.IgnoreCase);
        // bit is a number in T-SQL (GDN = 1), which PostgreSQL's boolean is not.
        return Regex.Replace(sql, @"\bbit\b", "smallint", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// PostgreSQL folds unquoted names to lower case; SQL Server gives them back as written, so
    /// each column name is looked up among the words of the statement.
    /// </summary>
    public static Dictionary<string, string> GetNamesAsWritten(string sql)
    {
        var names = new Dictionary<string, string>();
        foreach (Match word in Regex.Matches(sql, @"[A-Za-z_]\w*"))
        {
            names.TryAdd(word.Value.ToLowerInvariant(), word.Value);
        }

        return names;
    }
}
