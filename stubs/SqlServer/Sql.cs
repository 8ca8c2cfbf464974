// Stand-in for Microsoft SQL Server: turns the T-SQL that the project sends into SQLite's SQL and
// keeps the procedures and table types that the scripts create.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

class Procedure
{
  public List<(string Name, string Type)> Params = new();
  public string Body;
}

static class Sql
{
  public static readonly ConcurrentDictionary<string, Procedure> Procedures = new();
  public static readonly ConcurrentDictionary<string, List<string>> TableTypes = new();

  const RegexOptions Opts = RegexOptions.IgnoreCase | RegexOptions.Singleline;
  const string Name = @"(?:\[[^\]]+\]|[\w$]+)(?:\s*\.\s*(?:\[[^\]]+\]|[\w$]+))?";

  /// <summary>A procedure's or type's name without brackets and dbo schema, in lower case.</summary>
  public static string Key(string name) => Regex.Replace(name.Replace("[", "").Replace("]", "").Trim(), @"^dbo\.", "", Opts).ToLowerInvariant();

  public static string Canonical(DateTime d) => d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);

  public static DateTime ParseDate(object v) => v is string s
    ? DateTime.Parse(s, CultureInfo.InvariantCulture)
    : new DateTime(1900, 1, 1).AddDays(Convert.ToDouble(v, CultureInfo.InvariantCulture));

  /// <summary>Keeps CREATE PROCEDURE and CREATE TYPE ... AS TABLE; true if the batch was one of them.</summary>
  public static bool Define(string batch)
  {
    batch = Regex.Replace(batch, @"^\s*--[^\n]*", "", RegexOptions.Multiline);
    var m = Regex.Match(batch, $@"^\s*CREATE\s+PROC(?:EDURE)?\s+(?<name>{Name})(?<params>.*?)\bAS\b(?<body>.*)$", Opts);
    if (m.Success)
    {
      var proc = new Procedure { Body = m.Groups["body"].Value };
      foreach (Match p in Regex.Matches(m.Groups["params"].Value, $@"(@\w+)\s+({Name}(?:\s*\([^)]*\))?)", Opts))
      {
        proc.Params.Add((p.Groups[1].Value, p.Groups[2].Value));
      }
      Procedures[Key(m.Groups["name"].Value)] = proc;
      return true;
    }
    m = Regex.Match(batch, $@"^\s*CREATE\s+TYPE\s+(?<name>{Name})\s+AS\s+TABLE\s*\((?<cols>.*)\)\s*;?\s*$", Opts);
    if (m.Success)
    {
      TableTypes[Key(m.Groups["name"].Value)] = Split(m.Groups["cols"].Value, ',').ToList();
      return true;
    }
    return Regex.IsMatch(batch, @"^\s*CREATE\s+SCHEMA\b", Opts);
  }

  /// <summary>Rewrites the T-SQL that SQLite does not read.</summary>
  public static string Rewrite(string sql)
  {
    sql = Regex.Replace(sql, @"cast\(\s*('[^']*'|@\w+)\s+as\s+datetime\s*\)", "$1", Opts);
    sql = Regex.Replace(sql, @"getdate\(\s*\)", "'" + Canonical(DateTime.Now) + "'", Opts);
    sql = Regex.Replace(sql, @"(\[dbo\]|\bdbo)\s*\.\s*(?=[\[\w])", "", Opts);
    sql = Regex.Replace(sql, @"(?<![\w\]])N'", "'");
    sql = Regex.Replace(sql, @"\b(NON)?CLUSTERED\b", "", Opts);
    // Date literals take the one stored form of datetimes.
    return Regex.Replace(sql, @"'(\d{4}-\d{2}-\d{2}(?:[ T]\d{2}:\d{2}(?::\d{2}(?:\.\d{1,7})?)?)?)'",
      m => "'" + Canonical(DateTime.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)) + "'");
  }

  /// <summary>Splits T-SQL into statements: at a separator, and before SET and EXEC, outside quotes.</summary>
  public static IEnumerable<string> Split(string sql, char separator = ';')
  {
    var current = new StringBuilder();
    int depth = 0;
    for (int i = 0; i < sql.Length; i++)
    {
      char c = sql[i];
      if (c == '\'' || c == '[')
      {
        char end = c == '\'' ? '\'' : ']';
        int j = sql.IndexOf(end, i + 1);
        j = j < 0 ? sql.Length - 1 : j;
        current.Append(sql, i, j - i + 1);
        i = j;
        continue;
      }
      depth += c == '(' ? 1 : c == ')' ? -1 : 0;
      bool cut = depth == 0 && (c == separator || (separator == ';' && (i == 0 || !char.IsLetterOrDigit(sql[i - 1]))
        && Regex.IsMatch(sql.Substring(i, Math.Min(20, sql.Length - i)), @"^(SET\s+(NOCOUNT|FMTONLY)\b|EXEC(UTE)?\b)", RegexOptions.IgnoreCase)));
      if (cut)
      {
        if (current.ToString().Trim().Length > 0) yield return current.ToString().Trim();
        current.Clear();
        if (c == separator) continue;
      }
      current.Append(c);
    }
    if (current.ToString().Trim().Length > 0) yield return current.ToString().Trim();
  }

  /// <summary>The batches of a script, split on lines that hold only GO.</summary>
  public static IEnumerable<string> Batches(string script) =>
    Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase).Where(b => b.Trim().Length > 0);
}
