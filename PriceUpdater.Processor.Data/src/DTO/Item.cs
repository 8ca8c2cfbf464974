/*
 * Maps item master rows. For one head code, it loads the items that the import lines with that
 * head code were matched to, keyed by item number.
 */
using System.Collections.Generic;
using System.Data.Linq.Mapping;
using System.Linq;
using PriceUpdater.Processor.Data.Base;
using PriceUpdater.Processor.Data.Base.Attributes;

namespace PriceUpdater.Processor.Data.DTO
{
  /// <summary>
  /// Provides access to the EW$Vare-table.
  /// </summary>
  [Table(Name = "dbo.EW$Vare")]
  [DtoTable(TableName = "EW$Vare", IdColumns = new[] { "Nummer" })]
  public class Item : DtoBase<string, Item>
  {
    [Column(Name = "Nummer", DbType = "varchar(20) NOT NULL", CanBeNull = false, IsPrimaryKey = true)]
    public string Nummer { get; set; }

    [Column(Name = "Varerabatgruppe", DbType = "varchar(20) NOT NULL", CanBeNull = false)]
    public string Varerabatgruppe { get; set; }

    [Column(Name = "Statistikgruppe", DbType = "int NOT NULL", CanBeNull = false)]
    public int Statistikgruppe { get; set; }

    [Column(Name = "AlternativtVarenr", DbType = "varchar(20) NOT NULL", CanBeNull = false)]
    public string AlternativtVarenr { get; set; }

    [Column(Name = "Varekategorikode", DbType = "varchar(20) NOT NULL", CanBeNull = false)]
    public string Varekategorikode { get; set; }

    [Column(Name = "Bruttopris", DbType = "decimal(38,10) NOT NULL", CanBeNull = false)]
    public decimal Bruttopris { get; set; }

    [Column(Name = "Skjules", DbType = "tinyint NOT NULL", CanBeNull = false)]
    public uint Skjules { get; set; }

    [Column(Name = "Producent", DbType = "varchar(20) NOT NULL", CanBeNull = false)]
    public string Producent { get; set; }

    [Column(Name = "ProduktKategori", DbType = "varchar(30) NULL")]
    public string ProduktKategori { get; set; }

    [Column(Name = "Udgået", DbType = "tinyint NOT NULL", CanBeNull = false)]
    public uint Udgået { get; set; }

    // Listepris and ProduktKategori are the only nullable columns. A null Listepris reaches the
    // bulk-copy DataTable as DBNull.
    [Column(Name = "Listepris", DbType = "decimal(38,10) NULL")]
    public decimal? Listepris { get; set; }

    [Column(Name = "Fastpris", DbType = "int NOT NULL", CanBeNull = false)]
    public int Fastpris { get; set; }

    [Column(Name = "Mærkning", DbType = "varchar(20) NOT NULL", CanBeNull = false)]
    public string Mærkning { get; set; }

    /// <summary>
    /// Gets the found items of the import lines for a head code.
    /// </summary>
    /// <param name="headCode">The head code of the import lines.</param>
    /// <returns>The items, keyed by their trimmed number.</returns>
    public static Dictionary<string, Item> GetItemsForHeadCode(string headCode)
    {
      // The DataContext is disposed on return, after ToDictionary has read every row.
      using (var conn = Connection.GetConnection())
      {
        // The inner query takes each distinct trimmed varenr from EW$Indlæsningslinier rows with
        // this hovedkode and fundet = 1, so ' 123' and '123' give one row. The join compares
        // numbers with surrounding spaces trimmed on both sides, so an import line holding ' 123 '
        // still finds item '123'. Nummer is also returned trimmed, so the dictionary keys hold no
        // padding and callers must look them up trimmed. headCode goes in as a SQL parameter
        // through {0}.
        return conn.ExecuteQuery<Item>(
          @"SELECT ltrim(rtrim(v.Nummer)) Nummer,v.Varerabatgruppe,v.Statistikgruppe,v.AlternativtVarenr,v.Varekategorikode,v.Bruttopris,v.Skjules,v.Producent,v.ProduktKategori,v.Udgået,v.Listepris,v.Fastpris,v.Mærkning
            FROM [EW$Vare] v
            INNER JOIN (select ltrim(rtrim(varenr)) varenr from [EW$Indlæsningslinier] where hovedkode={0} and fundet=1 group by ltrim(rtrim(varenr))) i 
            ON ltrim(rtrim(v.Nummer)) = ltrim(rtrim(i.Varenr))",
          headCode)
          .ToDictionary(p => p.Nummer, p => p);
      }
    }
  }
}
