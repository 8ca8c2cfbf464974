/*
 * Test fixture helpers that insert and read rows using SQL with {0}-style placeholders filled from
 * the arguments. Each call opens and disposes its own connection, so a helper's write stands on
 * its own, outside any transaction a test holds open. The INSERT statements give values by
 * position, so their order must match the table's column order.
 */
using System;
using System.Linq;
using PriceUpdater.Processor.Data;

namespace PriceUpdater.Tests
{
  /// <summary>Writes and reads the tests' own rows through the code's own connection.</summary>
  internal static class Data
  {
    public static int Execute(string sql, params object[] args)
    {
      using (var db = Connection.GetConnection())
      {
        return db.ExecuteCommand(sql, args);
      }
    }

    public static T Scalar<T>(string sql, params object[] args)
    {
      using (var db = Connection.GetConnection())
      {
        // Single throws unless the query returns exactly one row.
        return db.ExecuteQuery<T>(sql, args).Single();
      }
    }

    /// <summary>
    /// The defaults make a head pending (update 1) and unclaimed (processing 0), the state that
    /// claiming picks up. The 1753-01-01 day fills placeholder {2} four times and is also the start
    /// time when updateTid is null.
    /// </summary>
    public static void Head(string kode, string supplier, int update = 1, int processing = 0, decimal levRabatsats = 0, decimal homeCost = 0, int prices = 1, int stock = 1, DateTime? updateTid = null)
    {
      var day = new DateTime(1753, 1, 1);
      Execute(
        "INSERT INTO [EW$IndlæsningsHoved] VALUES ({0},'',{1},'',{2},{2},{2},{2},'CAT','',0,{3},{4},{5},0,'',0,0,{6},{7},0,{8},{9},0,0,'',{10},{11})",
        kode, supplier, day, new DateTime(2024, 1, 1), new DateTime(2030, 12, 31), levRabatsats, update, processing, homeCost, updateTid ?? day, stock, prices);
    }

    /// <summary>
    /// found 1 marks the line as matched to an item. The item number is stored as passed, padding
    /// included, while the supplier item number and EAN are built from the trimmed value. The last
    /// column gets price times 2, which is null when price is null.
    /// </summary>
    public static void Line(string head, string supplier, string item, decimal? price, decimal stock = 0, int found = 1)
    {
      Execute(
        "INSERT INTO [EW$Indlæsningslinier] VALUES ({0},{1},{2},{3},{4},{5},{6},{7},NULL,{8},1,1,NULL,NULL,0,2)",
        head, found, supplier, item, "L-" + item.Trim(), stock, price, "EAN-" + item.Trim(), price * 2);
    }

    public static void Item(string number, string discountGroup)
    {
      Execute("INSERT INTO [EW$Vare] VALUES ({0},{1},0,'','CAT',0,0,'',NULL,0,NULL,0,'')", number, discountGroup);
    }

    public static void Creditor(string number, string currency)
    {
      Execute("INSERT INTO [EW$Kreditor] VALUES ({0},'Name','Search',{1},0,'',1)", number, currency);
    }

    public static void ExistingPrice(string supplier, string item, string currency, decimal discount, decimal bonus)
    {
      // Bonus ({4}) comes before discount ({3}) in the column order.
      Data.Execute(
        "INSERT INTO [EW$Varekøbspris] VALUES ({0},{1},'2024-01-01',{2},'','',0,1,'2024-12-31','',1,'','',{4},1,{3},0,'','','','',0,0,0,0,0,'2024-01-01',0)",
        item, supplier, currency, discount, bonus);
    }

    public static void DiscountGroup(string creditor, string group, decimal discount, decimal bonus)
    {
      Execute("INSERT INTO [EW$KreditorRabatGruppe] VALUES ({0},{1},{2},{3})", creditor, group, discount, bonus);
    }
  }
}
