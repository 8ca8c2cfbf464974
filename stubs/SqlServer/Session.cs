// Stand-in for Microsoft SQL Server: one client connection, served on its own thread with its own
// SQLite connection: login, SQL batches, RPCs, transactions and bulk loads.
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlServerStandIn;

class SqlError : Exception
{
  public readonly int Number;
  public SqlError(int number, string message) : base(message) { Number = number; }

  /// <summary>SQL Server's severity: 13 for a deadlock, 14 for a duplicate key, else 16.</summary>
  public int Severity => Number == 1205 ? 13 : Number == 2627 ? 14 : 16;
}

class Session
{
  public static string ConnectionString;
  static long transactionIds;

  readonly NetworkStream stream;
  readonly SqliteConnection connection;
  readonly sqlite3 db;
  readonly TdsWriter w = new();
  int packetSize = 4096;
  byte[] transaction = new byte[8];
  bool inTransaction, noCount, fmtOnly;
  long lastCount;
  string bulkTable;

  public Session(TcpClient client)
  {
    stream = client.GetStream();
    connection = new SqliteConnection(ConnectionString);
    connection.Open();
    db = connection.Handle;
    // A locked database makes SQLite wait up to five seconds, after which Check reports deadlock
    // 1205 and rolls back. SQL Server instead waits on a blocked lock and reports 1205 only for a
    // real deadlock.
    raw.sqlite3_busy_timeout(db, 5000);
  }

  /// <summary>Runs a script's batches at start-up.</summary>
  public static void RunScript(string script)
  {
    using var connection = new SqliteConnection(ConnectionString);
    connection.Open();
    using (var wal = connection.CreateCommand()) { wal.CommandText = "PRAGMA journal_mode=WAL"; wal.ExecuteNonQuery(); }
    foreach (var batch in Sql.Batches(script))
    {
      if (Sql.Define(batch)) continue;
      using var cmd = connection.CreateCommand();
      cmd.CommandText = Sql.Rewrite(batch);
      cmd.ExecuteNonQuery();
    }
  }

  public void Run()
  {
    try
    {
      for (;;)
      {
        var (type, status, message) = Read();
        if (message == null) break;
        // A reset-connection flag only rolls back here; SQL Server also resets session state such
        // as SET options, while noCount and fmtOnly stay as they were.
        if ((status & 0x08) != 0 && inTransaction) { Exec("ROLLBACK"); inTransaction = false; }
        try
        {
          switch (type)
          {
            case 0x12: PreLogin(); break;
            case 0x10: Login(message); break;
            case 0x01: Batch(message); break;
            case 0x03: Rpc(message); break;
            case 0x0E: TransactionRequest(message); break;
            case 0x07: BulkLoad(message); break;
            case 0x06: w.Done(0xFD, 0x20, 0); break;
          }
        }
        catch (Exception e) when (e is not IOException)
        {
          w.Error(50000, 16, e.Message);
          w.Done(0xFD, 0x02, 0, 0);
        }
        if (!w.Empty) w.Send(stream, packetSize);
      }
    }
    catch (IOException) { }
    finally { connection.Dispose(); }
  }

  (byte, byte, byte[]) Read()
  {
    var data = new MemoryStream();
    byte type = 0, status = 0, last;
    do
    {
      var header = new byte[8];
      if (!Fill(header)) return (0, 0, null);
      if (data.Length == 0) { type = header[0]; status = header[1]; }
      last = header[1];
      var body = new byte[(header[2] << 8 | header[3]) - 8];
      if (!Fill(body)) return (0, 0, null);
      data.Write(body);
    }
    while ((last & 0x01) == 0);
    return (type, status, data.ToArray());
  }

  bool Fill(byte[] buffer)
  {
    for (int n = 0, r; n < buffer.Length; n += r)
    {
      if ((r = stream.Read(buffer, n, buffer.Length - n)) == 0) return false;
    }
    return true;
  }

  void PreLogin()
  {
    // VERSION, ENCRYPTION (not supported: no TLS), INSTOPT, THREADID, MARS (off).
    byte[][] options = { new byte[] { 11, 0, 0x0B, 0xB8, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
    int offset = options.Length * 5 + 1;
    for (int i = 0; i < options.Length; i++)
    {
      w.Byte(i); w.Byte(offset >> 8); w.Byte(offset); w.Byte(0); w.Byte(options[i].Length);
      offset += options[i].Length;
    }
    w.Byte(0xFF);
    foreach (var o in options) w.Bytes(o);
  }

  void Login(byte[] message)
  {
    // Only the packet size and database are read, so any user name and password are accepted,
    // unlike SQL Server, which authenticates the login.
    var r = new TdsReader(message, 8);
    int requested = r.Int();
    r.Pos = 68;
    int at = r.UShort(), chars = r.UShort();
    // With no database named, this gives PriceUpdater rather than the login's default database.
    var database = chars > 0 ? new TdsReader(message, at).Unicode(chars) : "PriceUpdater";
    w.EnvChange(1, TdsWriter.BVar(database), TdsWriter.BVar("master"));
    w.EnvChange(7, TdsWriter.BVarBytes(TdsWriter.Collation), TdsWriter.BVarBytes(null));
    // LOGINACK: interface, TDS version 7.4, program name and version (SQL Server 2012).
    var ack = new TdsWriter();
    ack.Byte(1); ack.Bytes(new byte[] { 0x74, 0, 0, 4 }); ack.BVarChar("Microsoft SQL Server"); ack.Bytes(new byte[] { 11, 0, 0x0B, 0xB8 });
    var body = ack.ToArray();
    w.Byte(0xAD); w.UShort(body.Length); w.Bytes(body);
    packetSize = Math.Clamp(requested, 512, 32767);
    w.EnvChange(4, TdsWriter.BVar(packetSize.ToString()), TdsWriter.BVar("4096"));
    w.Done(0xFD, 0, 0, 0);
  }

  void TransactionRequest(byte[] message)
  {
    var r = new TdsReader(message);
    r.SkipAllHeaders();
    int request = r.UShort();
    if (request == 5)
    {
      int isolation = r.Byte();
      // Only isolation level 4 takes SQLite's write lock at once; every other level gets a
      // deferred BEGIN, so SQL Server's levels are not reproduced.
      Exec(isolation == 4 ? "BEGIN IMMEDIATE" : "BEGIN");
      inTransaction = true;
      transaction = BitConverter.GetBytes(Interlocked.Increment(ref transactionIds));
      w.EnvChange(8, TdsWriter.BVarBytes(transaction), TdsWriter.BVarBytes(null));
    }
    else if (request == 7 || request == 8)
    {
      if (inTransaction)
      {
        try { Exec(request == 7 ? "COMMIT" : "ROLLBACK"); }
        catch (SqlError e) { Error(e, 0xFD); return; }
        finally { EndTransaction(request == 7 ? 9 : 10); }
      }
    }
    w.Done(0xFD, 0, 0, 0);
  }

  void EndTransaction(int envChange)
  {
    if (inTransaction && raw.sqlite3_get_autocommit(db) != 0)
    {
      inTransaction = false;
      w.EnvChange(envChange, TdsWriter.BVarBytes(null), TdsWriter.BVarBytes(transaction));
    }
  }

  void Batch(byte[] message)
  {
    var r = new TdsReader(message);
    r.SkipAllHeaders();
    var text = r.Unicode((message.Length - r.Pos) / 2);
    bool ok = Run(text, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase), 0xFD);
    w.Done(0xFD, ok ? 0 : 0x02, 0, 0);
  }

  void Rpc(byte[] message)
  {
    var r = new TdsReader(message);
    r.SkipAllHeaders();
    while (r.More)
    {
      int nameLength = r.UShort();
      string name = nameLength == 0xFFFF ? (r.UShort() == 10 ? "sp_executesql" : "?") : r.Unicode(nameLength);
      r.UShort();
      var names = new List<string>();
      var values = new List<object>();
      var types = new List<Col>();
      while (r.More && r.Buf[r.Pos] != 0xFF && r.Buf[r.Pos] != 0xFE && r.Buf[r.Pos] != 0x80)
      {
        names.Add(r.BVarChar());
        r.Byte();
        var type = r.TypeInfo();
        types.Add(type);
        values.Add(r.Value(type));
      }
      bool ok = Call(name, names, values, types);
      if (r.More) r.Byte();
      w.Byte(0x79); w.Int(ok ? 0 : -6);
      w.Done(0xFE, (ok ? 0 : 0x02) | (r.More ? 0x01 : 0), 0, 0);
    }
  }

  bool Call(string name, List<string> names, List<object> values, List<Col> types)
  {
    var pars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
    if (name == "sp_executesql")
    {
      for (int i = 2; i < values.Count; i++) pars[names[i]] = values[i];
      return Run(values[0] as string ?? "", pars, 0xFF);
    }
    if (!Sql.Procedures.TryGetValue(Sql.Key(name), out var proc))
    {
      Error(new SqlError(2812, $"Could not find stored procedure '{name}'."), 0xFF);
      return false;
    }
    var body = proc.Body;
    var temporary = new List<string>();
    try
    {
      for (int i = 0; i < proc.Params.Count; i++)
      {
        var (parameter, typeName) = proc.Params[i];
        int at = names.FindIndex(n => n.Equals(parameter, StringComparison.OrdinalIgnoreCase));
        at = at < 0 && i < names.Count && names[i] == "" ? i : at;
        object value = at < 0 ? null : values[at];
        if (value is List<object[]> rows)
        {
          // A table-valued parameter becomes a temporary table with its type's columns, by position.
          var columns = Sql.TableTypes[Sql.Key(typeName)];
          var table = "tvp_" + Guid.NewGuid().ToString("N");
          temporary.Add(table);
          Exec($"CREATE TEMP TABLE {table} ({string.Join(", ", columns)})");
          Insert(table, columns.Count, rows);
          body = Regex.Replace(body, Regex.Escape(parameter) + @"\b", table, RegexOptions.IgnoreCase);
        }
        else
        {
          pars[parameter] = value;
        }
      }
      body = Regex.Replace(body, @"^\s*BEGIN\b(.*)\bEND\s*;?\s*$", "$1", RegexOptions.IgnoreCase | RegexOptions.Singleline);
      bool saved = noCount;
      bool ok = Run(body, pars, 0xFF);
      noCount = saved;
      return ok;
    }
    finally
    {
      foreach (var table in temporary) Exec("DROP TABLE IF EXISTS temp." + table);
    }
  }

  /// <summary>Runs T-SQL statements, writing their results; false after an error, which is written.</summary>
  bool Run(string sql, Dictionary<string, object> pars, int doneToken)
  {
    foreach (var statement in Sql.Split(sql))
    {
      try
      {
        Statement(statement, pars, doneToken);
      }
      catch (SqlError e)
      {
        Error(e, doneToken);
        return false;
      }
    }
    return true;
  }

  void Error(SqlError e, int doneToken)
  {
    EndTransaction(10);
    w.Error(e.Number, e.Severity, e.Message);
    w.Done(doneToken, 0x02 | 0x01, 0, 0);
  }

  void Statement(string statement, Dictionary<string, object> pars, int doneToken)
  {
    Match m;
    if ((m = Regex.Match(statement, @"^SET\s+(NOCOUNT|FMTONLY)\s+(ON|OFF)", RegexOptions.IgnoreCase)).Success)
    {
      bool on = m.Groups[2].Value.Equals("ON", StringComparison.OrdinalIgnoreCase);
      if (m.Groups[1].Value.Equals("NOCOUNT", StringComparison.OrdinalIgnoreCase)) noCount = on; else fmtOnly = on;
      var rest = statement.Substring(m.Length).Trim();
      if (rest.Length > 0) Statement(rest, pars, doneToken);
      return;
    }
    if ((m = Regex.Match(statement, @"sp_tablecollations_100\s+N?'(.+)'", RegexOptions.IgnoreCase)).Success)
    {
      Collations(Sql.Key(m.Groups[1].Value));
      return;
    }
    if ((m = Regex.Match(statement, @"^insert\s+bulk\s+((?:\[[^\]]+\]|[^\s(])+)", RegexOptions.IgnoreCase)).Success)
    {
      // The INSERT BULK column list and options go unchecked; only the table is kept, and the
      // columns come from the bulk load's COLMETADATA.
      bulkTable = Sql.Key(m.Groups[1].Value);
      w.Done(doneToken, 0x01, 0, 0);
      return;
    }
    // Other SET statements are dropped without effect, unlike SQL Server, which applies them.
    if (Regex.IsMatch(statement, @"^SET\s", RegexOptions.IgnoreCase)) return;

    // @@trancount is only ever 0 or 1 here, unlike SQL Server's count of nesting levels.
    var text = Sql.Rewrite(statement)
      .Replace("@@trancount", inTransaction ? "1" : "0", StringComparison.OrdinalIgnoreCase)
      .Replace("@@ROWCOUNT", lastCount.ToString(), StringComparison.OrdinalIgnoreCase);
    var rows = new List<object[]>();
    var (cols, changes, isQuery) = Exec(text, pars, rows);
    if (isQuery)
    {
      w.ColMetadata(cols);
      if (!fmtOnly) foreach (var row in rows) w.Row(cols, row);
      lastCount = fmtOnly ? 0 : rows.Count;
      w.Done(doneToken, 0x01 | 0x10, lastCount, 0xC1);
    }
    else
    {
      lastCount = changes;
      w.Done(doneToken, 0x01 | (noCount ? 0 : 0x10), changes, 0xC5);
    }
  }

  void Collations(string table)
  {
    var info = new List<object[]>();
    Exec($"PRAGMA table_info([{table}])", null, info);
    var cols = new List<Col> { Col.FromDecl("colid", "int"), Col.FromDecl("name", "nvarchar(128)"), Col.FromDecl("tds_collation", "varbinary(5)"), Col.FromDecl("collation_name", "nvarchar(128)") };
    w.ColMetadata(cols);
    foreach (var c in info)
    {
      bool text = Col.FromDecl("", c[2] as string).IsText;
      // Every text column gets the one fixed collation, whereas SQL Server reports each column's
      // own.
      w.Row(cols, new object[] { (long)c[0] + 1, c[1], text ? TdsWriter.Collation : null, text ? TdsWriter.CollationName : null });
    }
    w.Done(0xFD, 0x11, info.Count, 0xC1);
  }

  void BulkLoad(byte[] message)
  {
    var r = new TdsReader(message);
    var cols = new List<Col>();
    var rows = new List<object[]>();
    while (r.More)
    {
      byte token = r.Byte();
      if (token == 0x81)
      {
        int count = r.UShort();
        for (int i = 0; i < count; i++)
        {
          r.Int(); r.UShort();
          var col = r.TypeInfo();
          col.Name = r.BVarChar();
          cols.Add(col);
        }
      }
      else if (token == 0xD1)
      {
        rows.Add(cols.Select(c => r.Value(c)).ToArray());
      }
      else break;
    }
    try
    {
      Exec("SAVEPOINT bulk");
      try
      {
        Insert($"[{bulkTable}] ({string.Join(", ", cols.Select(c => $"[{c.Name}]"))})", cols.Count, rows);
        Exec("RELEASE bulk");
      }
      catch (SqlError)
      {
        if (raw.sqlite3_get_autocommit(db) == 0) { Exec("ROLLBACK TO bulk"); Exec("RELEASE bulk"); }
        throw;
      }
      w.Done(0xFD, 0x10, rows.Count, 0xC3);
    }
    catch (SqlError e)
    {
      EndTransaction(10);
      w.Error(e.Number, e.Severity, e.Message);
      w.Done(0xFD, 0x02, 0, 0);
    }
  }

  /// <summary>Inserts rows of values, by position, into a table and its optional column list.</summary>
  void Insert(string into, int columns, List<object[]> rows)
  {
    var sql = $"INSERT INTO {into} VALUES ({string.Join(", ", Enumerable.Range(0, columns).Select(i => "@c" + i))})";
    foreach (var row in rows) Exec(sql, row.Select((v, i) => ("@c" + i, v)).ToDictionary(p => p.Item1, p => p.v));
  }

  (List<Col>, long, bool) Exec(string sql, Dictionary<string, object> pars = null, List<object[]> rows = null)
  {
    var cols = new List<Col>();
    long changes = 0;
    bool isQuery = false;
    string tail = sql;
    while (!string.IsNullOrWhiteSpace(tail))
    {
      int rc = raw.sqlite3_prepare_v2(db, tail, out sqlite3_stmt stmt, out tail);
      Check(rc);
      if (stmt == null) continue;
      using (stmt)
      {
        for (int i = 1; i <= raw.sqlite3_bind_parameter_count(stmt); i++)
        {
          var name = raw.sqlite3_bind_parameter_name(stmt, i).utf8_to_string();
          Bind(stmt, i, pars != null && name != null && pars.TryGetValue(name, out var v) ? v : null);
        }
        int count = raw.sqlite3_column_count(stmt);
        bool first = true;
        while ((rc = raw.sqlite3_step(stmt)) == raw.SQLITE_ROW)
        {
          var row = new object[count];
          for (int i = 0; i < count; i++)
          {
            row[i] = raw.sqlite3_column_type(stmt, i) switch
            {
              raw.SQLITE_INTEGER => raw.sqlite3_column_int64(stmt, i),
              raw.SQLITE_FLOAT => raw.sqlite3_column_double(stmt, i),
              raw.SQLITE_TEXT => raw.sqlite3_column_text(stmt, i).utf8_to_string(),
              raw.SQLITE_BLOB => raw.sqlite3_column_blob(stmt, i).ToArray(),
              _ => null,
            };
          }
          if (first) Describe(stmt, cols, row);
          first = false;
          rows?.Add(row);
        }
        if (rc != raw.SQLITE_DONE) Check(rc);
        if (count > 0)
        {
          if (first) Describe(stmt, cols, new object[count]);
          isQuery = true;
        }
        else if (raw.sqlite3_stmt_readonly(stmt) == 0)
        {
          changes = raw.sqlite3_changes(db);
        }
      }
    }
    return (cols, changes, isQuery);
  }

  /// <summary>A table column's type from its declared type; an expression's from its value.</summary>
  static void Describe(sqlite3_stmt stmt, List<Col> cols, object[] row)
  {
    cols.Clear();
    for (int i = 0; i < row.Length; i++)
    {
      var decl = raw.sqlite3_column_decltype(stmt, i).utf8_to_string();
      decl ??= row[i] switch { long l => l is >= int.MinValue and <= int.MaxValue ? "int" : "bigint", double => "float", byte[] => "varbinary", _ => "nvarchar(4000)" };
      cols.Add(Col.FromDecl(raw.sqlite3_column_name(stmt, i).utf8_to_string(), decl));
    }
  }

  static void Bind(sqlite3_stmt stmt, int i, object v)
  {
    switch (v)
    {
      case null: raw.sqlite3_bind_null(stmt, i); break;
      case long l: raw.sqlite3_bind_int64(stmt, i, l); break;
      case double d: raw.sqlite3_bind_double(stmt, i, d); break;
      case float f: raw.sqlite3_bind_double(stmt, i, f); break;
      case decimal m: raw.sqlite3_bind_double(stmt, i, (double)m); break;
      case DateTime t: raw.sqlite3_bind_text(stmt, i, Sql.Canonical(t)); break;
      case Guid g: raw.sqlite3_bind_text(stmt, i, g.ToString().ToUpperInvariant()); break;
      case byte[] b: raw.sqlite3_bind_blob(stmt, i, b); break;
      default: raw.sqlite3_bind_text(stmt, i, v.ToString()); break;
    }
  }

  /// <summary>Turns a failed SQLite call into the SQL Server error number that the client checks.</summary>
  void Check(int rc)
  {
    if (rc == raw.SQLITE_OK || rc == raw.SQLITE_ROW || rc == raw.SQLITE_DONE) return;
    var text = raw.sqlite3_errmsg(db).utf8_to_string();
    int extended = raw.sqlite3_extended_errcode(db);
    if ((rc & 0xFF) is raw.SQLITE_BUSY or raw.SQLITE_LOCKED)
    {
      if (raw.sqlite3_get_autocommit(db) == 0) raw.sqlite3_exec(db, "ROLLBACK");
      throw new SqlError(1205, "Transaction was deadlocked on lock resources with another process and has been chosen as the deadlock victim. Rerun the transaction.");
    }
    if (extended is 1555 or 2067)
    {
      throw new SqlError(2627, "Violation of PRIMARY KEY constraint. Cannot insert duplicate key. " + text);
    }
    // Any other constraint failure becomes 515 and everything else 50000, whereas SQL Server gives
    // each kind its own number, such as 547 for a foreign key conflict.
    throw new SqlError(rc == raw.SQLITE_CONSTRAINT ? 515 : 50000, text);
  }
}
