// Stand-in for Microsoft SQL Server: the TDS 7.4 wire format that the stand-in reads and writes
// (packets, tokens, type infos and values), written from the MS-TDS specification.
using System.Numerics;
using System.Text;

namespace SqlServerStandIn;

/// <summary>A column or parameter type as TDS describes it.</summary>
class Col
{
  public string Name = "";
  public byte Type;
  public int Len;
  public byte Prec, Scale;
  public List<Col> Tvp; // columns of a table-valued parameter
  public bool Default; // a table-valued parameter's column that sends no value

  public bool IsText => Type is 0xA7 or 0xAF or 0xE7 or 0xEF or 0x23 or 0x63;
  public bool IsUnicode => Type is 0xE7 or 0xEF or 0x63;

  /// <summary>The TDS type for a declared SQL type such as varchar(20) or decimal(38,10).</summary>
  public static Col FromDecl(string name, string decl)
  {
    var col = new Col { Name = name };
    var m = System.Text.RegularExpressions.Regex.Match(decl ?? "", @"^\s*(\w+)\s*(?:\(\s*(\w+)\s*(?:,\s*(\d+)\s*)?\))?");
    var args = m.Groups[2].Value;
    // A max length becomes 8000, so varchar(max) and the like are sent as 8000-length types, not
    // as SQL Server's PLP max types.
    int size = int.TryParse(args, out var n) ? n : args.Equals("max", StringComparison.OrdinalIgnoreCase) ? 8000 : 0;
    switch (m.Groups[1].Value.ToLowerInvariant())
    {
      case "tinyint": col.Type = 0x26; col.Len = 1; break;
      case "smallint": col.Type = 0x26; col.Len = 2; break;
      case "int": case "integer": col.Type = 0x26; col.Len = 4; break;
      case "bigint": col.Type = 0x26; col.Len = 8; break;
      case "bit": col.Type = 0x68; col.Len = 1; break;
      case "decimal": case "numeric":
        col.Type = 0x6A; col.Prec = (byte)(size == 0 ? 18 : size);
        col.Scale = (byte)(m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0);
        col.Len = DecimalLength(col.Prec); break;
      // date and smalldatetime are both sent as 8-byte DATETIMEN, unlike SQL Server, which sends
      // date as DATE and smalldatetime in 4 bytes.
      case "datetime": case "smalldatetime": case "date": col.Type = 0x6F; col.Len = 8; break;
      case "uniqueidentifier": col.Type = 0x24; col.Len = 16; break;
      case "float": case "real": case "double": col.Type = 0x6D; col.Len = 8; break;
      case "varchar": case "char": case "text": col.Type = 0xA7; col.Len = Math.Clamp(size == 0 ? 8000 : size, 1, 8000); break;
      case "varbinary": case "binary": case "blob": col.Type = 0xA5; col.Len = Math.Clamp(size == 0 ? 8000 : size, 1, 8000); break;
      default: col.Type = 0xE7; col.Len = Math.Clamp(size == 0 ? 8000 : size * 2, 2, 8000); break;
    }
    return col;
  }

  public static int DecimalLength(int precision) => precision <= 9 ? 5 : precision <= 19 ? 9 : precision <= 28 ? 13 : 17;
}

/// <summary>Reads a client message.</summary>
class TdsReader
{
  public readonly byte[] Buf;
  public int Pos;
  public TdsReader(byte[] buf, int pos = 0) { Buf = buf; Pos = pos; }

  public bool More => Pos < Buf.Length;
  public byte Byte() => Buf[Pos++];
  public ushort UShort() { Pos += 2; return BitConverter.ToUInt16(Buf, Pos - 2); }
  public int Int() { Pos += 4; return BitConverter.ToInt32(Buf, Pos - 4); }
  public long Long() { Pos += 8; return BitConverter.ToInt64(Buf, Pos - 8); }
  public byte[] Bytes(int n) { var b = Buf.AsSpan(Pos, n).ToArray(); Pos += n; return b; }
  public string Unicode(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));
  public string BVarChar() => Unicode(Byte());
  public string UsVarChar() => Unicode(UShort());

  /// <summary>Skips ALL_HEADERS at the start of a batch or RPC message.</summary>
  public void SkipAllHeaders() => Pos += BitConverter.ToInt32(Buf, Pos);

  public Col TypeInfo()
  {
    var col = new Col { Type = Byte() };
    switch (col.Type)
    {
      case 0x30: case 0x32: col.Len = 1; break;
      case 0x34: col.Len = 2; break;
      case 0x38: case 0x3A: case 0x3B: case 0x7A: col.Len = 4; break;
      case 0x3C: case 0x3D: case 0x3E: case 0x7F: col.Len = 8; break;
      case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24: col.Len = Byte(); break;
      case 0x6A: case 0x6C: col.Len = Byte(); col.Prec = Byte(); col.Scale = Byte(); break;
      case 0x28: break;
      case 0x29: case 0x2A: case 0x2B: col.Scale = Byte(); break;
      case 0xA7: case 0xAF: case 0xE7: case 0xEF: col.Len = UShort(); Pos += 5; break;
      case 0xA5: case 0xAD: col.Len = UShort(); break;
      case 0xF3:
        BVarChar(); BVarChar(); col.Name = BVarChar();
        int count = UShort();
        col.Tvp = new List<Col>();
        for (int i = 0; count != 0xFFFF && i < count; i++)
        {
          Int();
          var flags = UShort();
          var c = TypeInfo();
          c.Name = BVarChar();
          c.Default = (flags & 0x200) != 0;
          col.Tvp.Add(c);
        }
        for (byte token; (token = Byte()) != 0;)
        {
          int n = UShort();
          Pos += token == 0x10 ? n * 3 : n * 2;
        }
        break;
      default: throw new NotSupportedException($"TDS type 0x{col.Type:X2} is not supported");
    }
    return col;
  }

  /// <summary>Reads a value of the given type as a CLR value (null for NULL).</summary>
  public object Value(Col c)
  {
    switch (c.Type)
    {
      case 0x30: return (long)Byte();
      case 0x32: return (long)Byte();
      case 0x34: return (long)(short)UShort();
      case 0x38: return (long)Int();
      case 0x7F: return Long();
      case 0x3E: return BitConverter.Int64BitsToDouble(Long());
      case 0x3B: return (double)BitConverter.Int32BitsToSingle(Int());
      case 0x3D: return DateTimeValue(8);
      case 0x3A: return DateTimeValue(4);
      case 0xF3: return TvpRows(c);
    }
    if (c.Type is 0xA7 or 0xAF or 0xE7 or 0xEF or 0xA5 or 0xAD)
    {
      byte[] raw;
      if (c.Len == 0xFFFF)
      {
        if ((ulong)Long() == ulong.MaxValue) return null;
        var ms = new MemoryStream();
        for (int n; (n = Int()) != 0;) ms.Write(Bytes(n));
        raw = ms.ToArray();
      }
      else
      {
        int n = UShort();
        if (n == 0xFFFF) return null;
        raw = Bytes(n);
      }
      if (c.Type is 0xA5 or 0xAD) return raw;
      return c.IsUnicode ? Encoding.Unicode.GetString(raw) : Latin1.GetString(raw);
    }
    int len = Byte();
    if (len == 0) return null;
    switch (c.Type)
    {
      case 0x26: return len switch { 1 => (long)Byte(), 2 => (long)(short)UShort(), 4 => (long)Int(), _ => Long() };
      case 0x68: return (long)Byte();
      case 0x6D: return len == 4 ? BitConverter.Int32BitsToSingle(Int()) : BitConverter.Int64BitsToDouble(Long());
      case 0x6E: return (len == 4 ? Int() : ((long)Int() << 32) | (uint)Int()) / 10000m;
      case 0x6F: return DateTimeValue(len);
      case 0x24: return new Guid(Bytes(16));
      case 0x6A: case 0x6C:
        {
          bool positive = Byte() == 1;
          var magnitude = new BigInteger(Bytes(len - 1), isUnsigned: true);
          var value = (decimal)magnitude / Pow10(c.Scale);
          return positive ? value : -value;
        }
      case 0x28: return DateFromDays();
      case 0x2A:
        {
          var time = new BigInteger(Bytes(len - 3), isUnsigned: true);
          var date = DateFromDays();
          return date.AddTicks((long)(time * BigInteger.Pow(10, 7 - c.Scale)));
        }
      // Types that TypeInfo accepts but this switch does not name, such as time and
      // datetimeoffset, are skipped and read as null, where SQL Server would keep their values.
      default: Pos += len; return null;
    }
  }

  DateTime DateFromDays()
  {
    var b = Bytes(3);
    return new DateTime(1, 1, 1).AddDays(b[0] | b[1] << 8 | b[2] << 16);
  }

  DateTime DateTimeValue(int len)
  {
    if (len == 4) return new DateTime(1900, 1, 1).AddDays(UShort()).AddMinutes(UShort());
    int days = Int();
    uint ticks = (uint)Int();
    return new DateTime(1900, 1, 1).AddDays(days).AddMilliseconds(Math.Round(ticks * 10 / 3.0));
  }

  List<object[]> TvpRows(Col c)
  {
    var rows = new List<object[]>();
    while (Byte() == 0x01)
    {
      var row = new object[c.Tvp.Count];
      for (int i = 0; i < row.Length; i++) row[i] = c.Tvp[i].Default ? null : Value(c.Tvp[i]);
      rows.Add(row);
    }
    return rows;
  }

  public static decimal Pow10(int n) { decimal p = 1; while (n-- > 0) p *= 10; return p; }

  public static readonly Encoding Latin1 = CodePagesEncodingProvider.Instance.GetEncoding(1252);
}

/// <summary>Builds a server message and sends it as packets.</summary>
class TdsWriter
{
  readonly MemoryStream ms = new();
  public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
  public const string CollationName = "SQL_Latin1_General_CP1_CI_AS";

  public void Byte(int b) => ms.WriteByte((byte)b);
  public void UShort(int v) => ms.Write(BitConverter.GetBytes((ushort)v));
  public void Int(int v) => ms.Write(BitConverter.GetBytes(v));
  public void Long(long v) => ms.Write(BitConverter.GetBytes(v));
  public void Bytes(byte[] b) => ms.Write(b);
  public void BVarChar(string s) { Byte(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
  public void UsVarChar(string s) { UShort(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
  public bool Empty => ms.Length == 0;
  public byte[] ToArray() => ms.ToArray();

  public void Done(int token, int status, long count, int command = 0xC1) { Byte(token); UShort(status); UShort(command); Long(count); }

  public void Error(int number, int severity, string message, int token = 0xAA)
  {
    var body = new TdsWriter();
    body.Int(number); body.Byte(1); body.Byte(severity);
    // The server name is fixed, the procedure name empty and the line always 1, unlike SQL Server,
    // which names itself and the failing procedure and line.
    body.UsVarChar(message); body.BVarChar("SQLSTANDIN"); body.BVarChar(""); body.Int(1);
    var b = body.ms.ToArray();
    Byte(token); UShort(b.Length); Bytes(b);
  }

  public void EnvChange(int type, byte[] newValue, byte[] oldValue)
  {
    Byte(0xE3); UShort(1 + newValue.Length + oldValue.Length); Byte(type); Bytes(newValue); Bytes(oldValue);
  }

  public static byte[] BVar(string s) { var w = new TdsWriter(); w.BVarChar(s); return w.ToArray(); }
  public static byte[] BVarBytes(byte[] b) => b == null ? new byte[] { 0 } : new[] { (byte)b.Length }.Concat(b).ToArray();

  public void ColMetadata(IList<Col> cols)
  {
    Byte(0x81); UShort(cols.Count);
    foreach (var c in cols)
    {
      // Every column gets the same fixed flags, marked nullable, whatever its declaration says.
      Int(0); UShort(0x0009);
      Byte(c.Type);
      switch (c.Type)
      {
        case 0x6A: Byte(c.Len); Byte(c.Prec); Byte(c.Scale); break;
        case 0xA7: case 0xE7: UShort(c.Len); Bytes(Collation); break;
        case 0xA5: UShort(c.Len); break;
        default: Byte(c.Len); break;
      }
      BVarChar(c.Name);
    }
  }

  public void Row(IList<Col> cols, object[] values)
  {
    Byte(0xD1);
    for (int i = 0; i < cols.Count; i++) Value(cols[i], values[i]);
  }

  /// <summary>Writes a value stored by SQLite (long, double, string, byte[] or null) as the column's type.</summary>
  void Value(Col c, object v)
  {
    if (v == null)
    {
      if (c.Type is 0xA7 or 0xE7 or 0xA5) UShort(0xFFFF); else Byte(0);
      return;
    }
    switch (c.Type)
    {
      case 0x26:
        Byte(c.Len);
        long l = Convert.ToInt64(v is string s0 ? decimal.Parse(s0, System.Globalization.CultureInfo.InvariantCulture) : v);
        Bytes(BitConverter.GetBytes(l).AsSpan(0, c.Len).ToArray());
        break;
      case 0x68: Byte(1); Byte(Convert.ToInt64(v) != 0 ? 1 : 0); break;
      case 0x6D: Byte(8); Long(BitConverter.DoubleToInt64Bits(Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture))); break;
      case 0x24: Byte(16); Bytes(Guid.Parse(v.ToString()).ToByteArray()); break;
      case 0x6F:
        {
          var d = Sql.ParseDate(v);
          var days = (int)Math.Floor((d - new DateTime(1900, 1, 1)).TotalDays);
          var ticks = (long)Math.Round((d - new DateTime(1900, 1, 1).AddDays(days)).TotalMilliseconds * 0.3);
          if (ticks >= 25920000) { days++; ticks = 0; }
          Byte(8); Int(days); Int((int)ticks);
          break;
        }
      case 0x6A:
        {
          var d = Math.Round(Convert.ToDecimal(v, System.Globalization.CultureInfo.InvariantCulture), c.Scale, MidpointRounding.AwayFromZero);
          var unscaled = new BigInteger(d * TdsReader.Pow10(c.Scale));
          var mag = BigInteger.Abs(unscaled).ToByteArray(isUnsigned: true);
          var bytes = new byte[c.Len - 1];
          // A magnitude too large for the column is cut to its length without an error, where SQL
          // Server raises an arithmetic overflow.
          mag.AsSpan(0, Math.Min(mag.Length, bytes.Length)).CopyTo(bytes);
          Byte(c.Len); Byte(unscaled.Sign < 0 ? 0 : 1); Bytes(bytes);
          break;
        }
      case 0xA5: { var b = (byte[])v; UShort(b.Length); Bytes(b); break; }
      default:
        {
          var text = v is double dbl ? dbl.ToString(System.Globalization.CultureInfo.InvariantCulture) : v.ToString();
          var b = c.Type == 0xA7 ? TdsReader.Latin1.GetBytes(text) : Encoding.Unicode.GetBytes(text);
          UShort(b.Length); Bytes(b);
          break;
        }
    }
  }

  /// <summary>Sends the message as packets of the given type and size, and empties it.</summary>
  public void Send(Stream stream, int packetSize, byte type = 0x04)
  {
    var data = ms.ToArray();
    ms.SetLength(0);
    int max = packetSize - 8, offset = 0;
    byte id = 1;
    do
    {
      int n = Math.Min(max, data.Length - offset);
      var header = new byte[] { type, (byte)(offset + n >= data.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0x33, id++, 0 };
      stream.Write(header);
      stream.Write(data, offset, n);
      offset += n;
    }
    while (offset < data.Length);
    stream.Flush();
  }
}
