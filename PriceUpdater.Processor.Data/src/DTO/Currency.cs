/*
 * Maps exchange-rate rows and loads the current rate of every currency into a dictionary keyed by
 * currency code. Each call opens and disposes its own DataContext.
 */
using System.Collections.Generic;
using System.Data.Linq.Mapping;
using System.Linq;
using PriceUpdater.Processor.Data.Base;
using PriceUpdater.Processor.Data.Base.Attributes;

namespace PriceUpdater.Processor.Data.DTO
{
  /// <summary>
  /// Provides access to EW$Valutakurs linq2sql table. [Valutakursbeløb] = Conversion Amount
  /// </summary>
  [Table(Name = "dbo.EW$Valutakurs")]
  [DtoTable(TableName = "EW$Valutakurs", IdColumns = new[] { "Valutakode" })]
  public class Currency : DtoBase<string, Currency>
  {
    /// <summary>
    /// Extracts the valid exchange rate data for every currency from the source, as a LINQ translated query.
    /// </summary>
    /// <returns>The current exchange rates, keyed by currency code.</returns>
    public Dictionary<string, Currency> GetDictionary()
    {
      using (var conn = Connection.GetConnection())
      {
        // Complex request: Take all Currency codes. If their startdate matches the latest applicable record used for translation: yes.

        string queryString =
          @"SELECT Valutakode, Valutakursbeløb, ValutaKursKøbspris
              FROM [EW$Valutakurs] k
              WHERE [Startdato] = cast('1753-01-01' as datetime) OR [Startdato] < getdate()
              GROUP BY Valutakode, Startdato, Valutakursbeløb, ValutaKursKøbspris
              having startdato = (select max(c.startdato) from ew$valutakurs c where c.valutakode = k.valutakode
                                  and (c.startdato = cast('1753-01-01' as datetime) or c.startdato < getdate()))";

        // The query keeps rows whose Startdato is the minimum SQL datetime or already past. For
        // each Valutakode it then keeps only the row whose Startdato equals the latest such
        // Startdato of that code. For example, rows dated 1753-01-01, one past date and one future
        // date leave only the past row. The three selected columns match the three mapped properties.
        return conn.ExecuteQuery<Currency>(queryString)
                   .ToDictionary(p => p.Valutakode, p => p);
      }
    }

    [Column(Name = "Valutakode", DbType = "varchar(10) NOT NULL", CanBeNull = false, IsPrimaryKey = true)]
    public string Valutakode { get; set; }

    [Column(Name = "Valutakursbeløb", DbType = "decimal(38,10) NOT NULL", CanBeNull = false)]
    public decimal Valutakursbeløb { get; set; }

    [Column(Name = "ValutaKursKøbspris", DbType = "decimal(38,10) NOT NULL", CanBeNull = false)]
    public decimal ValutaKursKøbspris { get; set; }
  }
}
