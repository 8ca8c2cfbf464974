/*
 * Tests for the bulk write paths against the shared test database. They cover the singleton insert
 * queue that writes itself when full, the batch insert that stores all rows or none, and the
 * batched updates of purchase prices and supplier rows.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using PriceUpdater.Processor.Data;
using PriceUpdater.Processor.Data.DTO;
using Xunit;

namespace PriceUpdater.Tests
{
  /// <summary>
  /// Test classes in the same xUnit collection never run in parallel, so the tests that write to
  /// the shared tables do not interleave.
  /// </summary>
  [Collection("Database")]
  public class BulkWriteTests
  {
    /// <summary>
    /// Text fields are set to empty strings rather than null, because a null Navn makes the insert
    /// fail, as the second test relies on.
    /// </summary>
    private static Creditor NewCreditor(string number)
    {
      return new Creditor { Nummer = number, Navn = "", Søgenavn = "", Valutakode = "DKK", LeverandørKode = "" };
    }

    [Fact]
    public void TheQueueSkipsDuplicatesAndWritesItselfAtTheLimit()
    {
      // The queue is a shared singleton, so the Single check below assumes no earlier test left
      // rows in it.
      var queue = BulkInsertQueue<Creditor>.Instance;
      var first = NewCreditor("Q-0");
      queue.Add(first);
      // Adding the same object twice keeps one entry.
      queue.Add(first);
      Assert.Single(queue);

      // Adds QueueLimit minus one more rows, so the queue reaches its limit on the last Add,
      // writes and empties itself. The count check then requires the limit to be 1000.
      for (int i = 1; i < BulkInsertQueue<Creditor>.QueueLimit; i++)
      {
        queue.Add(NewCreditor("Q-" + i));
      }

      Assert.Empty(queue);
      Assert.Equal(1000, Data.Scalar<int>("SELECT COUNT(*) FROM [EW$Kreditor] WHERE [Nummer] LIKE 'Q-%'"));

      // Threads that share the queue lose none of their rows.
      Parallel.For(0, 4, t =>
      {
        // Four threads times 500 rows is 2000, exactly twice the limit. The queue ends empty with
        // 2000 stored rows only if no Add is lost or counted twice.
        for (int i = 0; i < 500; i++)
        {
          queue.Add(NewCreditor("T-" + t + "-" + i));
        }
      });
      Assert.Empty(queue);
      Assert.Equal(2000, Data.Scalar<int>("SELECT COUNT(*) FROM [EW$Kreditor] WHERE [Nummer] LIKE 'T-%'"));
    }

    [Fact]
    public void SubmitInsertsRollsBackInDebugAndStoresNoneOfAFailedBatch()
    {
      var rows = new List<Creditor> { NewCreditor("B-1") };
      // With the third argument true, the list is emptied but B-1 is not stored.
      BulkSubmitChanges.SubmitInserts(ref rows, Connection.ConnectionString, true);
      Assert.Empty(rows);
      Assert.Null(Creditor.Find("B-1"));

      // B-2 already exists, so the batch's second row breaks the key. 2627 is SQL Server's
      // duplicate key error, and B-3 staying absent shows the whole batch was dropped.
      Data.Creditor("B-2", "DKK");
      rows = new List<Creditor> { NewCreditor("B-3"), NewCreditor("B-2") };
      var list = rows;
      Assert.Equal(2627, Assert.Throws<SqlException>(() => BulkSubmitChanges.SubmitInserts(ref list, Connection.ConnectionString)).Number);
      // The list is emptied even when the batch fails.
      Assert.Empty(list);
      Assert.Null(Creditor.Find("B-3"));

      // A null Navn is a second kind of failing row, and again the valid row before it is not
      // stored.
      var noName = NewCreditor("B-5");
      noName.Navn = null;
      list = new List<Creditor> { NewCreditor("B-4"), noName };
      Assert.Throws<SqlException>(() => BulkSubmitChanges.SubmitInserts(ref list, Connection.ConnectionString));
      Assert.Empty(list);
      Assert.Null(Creditor.Find("B-4"));
    }

    [Fact]
    public void ABatchedUpdateDropsARowThatNoLongerExists()
    {
      // Three rows are read into memory, then GONE-1 and GONE-3 are deleted under them.
      Data.ExistingPrice("K-GONE", "GONE-1", "DKK", 0, 0);
      Data.ExistingPrice("K-GONE", "GONE-2", "DKK", 0, 0);
      Data.ExistingPrice("K-GONE", "GONE-3", "DKK", 0, 0);
      var rows = ItemPurchasePrice.GetLinesForSupplier("K-GONE").Values.OrderBy(p => p.Varenr_).ToList();
      Data.Execute("DELETE FROM [EW$Varekøbspris] WHERE [Varenr_] IN ('GONE-1','GONE-3')");

      // One update hits a deleted row and one a live row. The batch still writes GONE-2, so the
      // missing row is dropped instead of failing the batch.
      rows[0].Købspris = 5;
      rows[1].Købspris = 6;
      rows[0].UpdatePrice();
      rows[1].UpdatePrice();
      ItemPurchasePrice.SubmitChanges();
      Assert.Equal(6m, Data.Scalar<decimal>("SELECT [Købspris] FROM [EW$Varekøbspris] WHERE [Varenr_]='GONE-2'"));

      // An update whose only row is gone throws the concurrency error. The later SubmitChanges
      // does not throw again, so the failed update is not left queued.
      rows[2].Købspris = 7;
      rows[2].UpdatePrice();
      Assert.StartsWith("Concurrency error", Assert.Throws<Exception>(() => ItemPurchasePrice.SubmitChanges()).Message);
      ItemPurchasePrice.SubmitChanges();
    }

    [Fact]
    public void BatchedUpdatesFindEachRowByItsWholeKey()
    {
      Data.ExistingPrice("K-KEY", "KEY-1", "DKK", 0, 0);
      // A fractional Min_ antal makes the update match only if that column is compared with its
      // exact value.
      Data.Execute("UPDATE [EW$Varekøbspris] SET [Min_ antal]=0.5 WHERE [Varenr_]='KEY-1'");
      var price = ItemPurchasePrice.GetLinesForSupplier("K-KEY").Values.Single();
      price.Købspris = 5;
      price.UpdatePrice();
      ItemPurchasePrice.SubmitChanges();
      Assert.Equal(5m, Data.Scalar<decimal>("SELECT [Købspris] FROM [EW$Varekøbspris] WHERE [Varenr_]='KEY-1'"));

      // Two supplier rows differ only in the variant column ('' and 'V1'). Both must get stock 3,
      // so each is found by its own full key.
      foreach (var variant in new[] { "", "V1" })
      {
        Data.Execute("INSERT INTO [EW$Vareleverandør] VALUES ('K-KEY','KEY-1',{0},'','',1,'2024-01-01','','1753-01-01','CAT',NULL,0)", variant);
      }

      foreach (var row in ItemSupplier.GetLinesForSupplier("K-KEY").Values)
      {
        row.LevBeholdning = 3;
        row.UpdateStock();
      }

      ItemSupplier.SubmitChanges();
      Assert.Equal(2, Data.Scalar<int>("SELECT COUNT(*) FROM [EW$Vareleverandør] WHERE [Kreditornr]='K-KEY' AND [LevBeholdning]=3"));
    }
  }
}
