using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using PriceUpdater.Processor.Data;
using PriceUpdater.Processor.Data.DTO;
using Xunit;

namespace PriceUpdater.Tests
{
  [Collection("Database")]
  public class BulkWriteTests
  {
    private static Creditor NewCreditor(string number)
    {
      return new Creditor { Nummer = number, Navn = "", Søgenavn = "", Valutakode = "DKK", LeverandørKode = "" };
    }

    [Fact]
    public void TheQueueSkipsDuplicatesAndWritesItselfAtTheLimit()
    {
      var queue = BulkInsertQueue<Creditor>.Instance;
      var first = NewCreditor("Q-0");
      queue.Add(first);
      queue.Add(first);
      Assert.Single(queue);

      for (int i = 1; i < BulkInsertQueue<Creditor>.QueueLimit; i++)
      {
        queue.Add(NewCreditor("Q-" + i));
      }

      Assert.Empty(queue);
      Assert.Equal(1000, Data.Scalar<int>("SELECT COUNT(*) FROM [EW$Kreditor] WHERE [Nummer] LIKE 'Q-%'"));
    }

    [Fact]
    public void SubmitInsertsRollsBackInDebugAndStoresNoneOfABatchWithADuplicateKey()
    {
      var rows = new List<Creditor> { NewCreditor("B-1") };
      BulkSubmitChanges.SubmitInserts(ref rows, Connection.ConnectionString, true);
      Assert.Empty(rows);
      Assert.Null(Creditor.Find("B-1"));

      Data.Creditor("B-2", "DKK");
      rows = new List<Creditor> { NewCreditor("B-3"), NewCreditor("B-2") };
      var list = rows;
      Assert.Equal(2627, Assert.Throws<SqlException>(() => BulkSubmitChanges.SubmitInserts(ref list, Connection.ConnectionString)).Number);
      Assert.Empty(list);
      Assert.Null(Creditor.Find("B-3"));
    }

    [Fact]
    public void ABatchedUpdateDropsARowThatNoLongerExists()
    {
      Data.ExistingPrice("K-GONE", "GONE-1", "DKK", 0, 0);
      Data.ExistingPrice("K-GONE", "GONE-2", "DKK", 0, 0);
      Data.ExistingPrice("K-GONE", "GONE-3", "DKK", 0, 0);
      var rows = ItemPurchasePrice.GetLinesForSupplier("K-GONE").Values.OrderBy(p => p.Varenr_).ToList();
      Data.Execute("DELETE FROM [EW$Varekøbspris] WHERE [Varenr_] IN ('GONE-1','GONE-3')");

      rows[0].Købspris = 5;
      rows[1].Købspris = 6;
      rows[0].UpdatePrice();
      rows[1].UpdatePrice();
      ItemPurchasePrice.SubmitChanges();
      Assert.Equal(6m, Data.Scalar<decimal>("SELECT [Købspris] FROM [EW$Varekøbspris] WHERE [Varenr_]='GONE-2'"));

      rows[2].Købspris = 7;
      rows[2].UpdatePrice();
      Assert.StartsWith("Concurrency error", Assert.Throws<Exception>(() => ItemPurchasePrice.SubmitChanges()).Message);
      ItemPurchasePrice.SubmitChanges();
    }
  }
}
