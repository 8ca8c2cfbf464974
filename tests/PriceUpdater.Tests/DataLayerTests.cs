/*
 * Tests for claiming import heads, releasing stale claims, head state writes, the lookup caches
 * and the deadlock-retry wrappers, all against the shared database. Claiming happens in the
 * UpdatedPriceUpdates constructor, which reports each started head through its first callback. The
 * caches keep their first load until Reset, so tests that insert rows first reset the caches they
 * read.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using PriceUpdater.Processor.Business;
using PriceUpdater.Processor.Business.Cache;
using PriceUpdater.Processor.Data;
using PriceUpdater.Processor.Data.DTO;
using Xunit;

namespace PriceUpdater.Tests
{
  /// <summary>
  /// Shares the Database collection with the other database tests so they never run at the same
  /// time.
  /// </summary>
  [Collection("Database")]
  public class DataLayerTests
  {
    /// <summary>
    /// Reads a one-byte flag column and widens it to uint, the type the head's own flags compare
    /// against.
    /// </summary>
    private static uint Flag(string column, string kode)
    {
      return Data.Scalar<byte>("SELECT [" + column + "] FROM [EW$IndlæsningsHoved] WHERE [Kode]={0}", kode);
    }

    [Fact]
    public void ClaimingTakesOnlyPendingHeadsOnce()
    {
      Data.Creditor("K-CLAIM", "DKK");
      // Reset after inserting the creditor so claiming sees K-CLAIM.
      CreditorCache.Reset();
      // Only CLAIM-1 is both flagged for update and not already being processed.
      Data.Head("CLAIM-1", "K-CLAIM");
      Data.Head("CLAIM-2", "K-CLAIM", processing: 1);
      Data.Head("CLAIM-3", "K-CLAIM", update: 0);
      var started = new List<PriceUpdateStartedEventArgs>();

      var claimed = new UpdatedPriceUpdates(started.Add, e => { });

      // Other tests' pending heads may also be claimed, so only this test's heads are checked.
      var mine = started.Where(e => e.CurrentUpdate.StartsWith("CLAIM-")).ToList();
      Assert.Equal(new[] { "CLAIM-1" }, mine.Select(e => e.CurrentUpdate));
      Assert.Equal("Loading caches...", mine[0].Message);
      Assert.Contains(claimed, p => p.ToString().StartsWith("Kode: CLAIM-1,"));
      Assert.Equal(1u, Flag("IsProcessing", "CLAIM-1"));
      Assert.Equal(0u, Flag("IsProcessing", "CLAIM-3"));

      // CLAIM-1 is now marked as processing, so a second claim round skips it.
      started.Clear();
      new UpdatedPriceUpdates(started.Add, e => { });
      Assert.DoesNotContain(started, e => e.CurrentUpdate.StartsWith("CLAIM-"));
    }

    [Fact]
    public void AClaimedHeadThatCannotBePreparedIsReleased()
    {
      // No creditor K-MISSING exists, so the head cannot be prepared. It is left flagged for
      // update with its processing flag cleared again.
      Data.Head("UNPREPARED-1", "K-MISSING");
      CreditorCache.Reset();

      var claimed = new UpdatedPriceUpdates(e => { }, e => { });

      Assert.DoesNotContain(claimed, p => p.ToString().StartsWith("Kode: UNPREPARED-1,"));
      Assert.Equal(1u, Flag("Update", "UNPREPARED-1"));
      Assert.Equal(0u, Flag("IsProcessing", "UNPREPARED-1"));
    }

    [Fact]
    public void ResetOldReleasesOnlyHeadsStartedBeforeTheLimit()
    {
      // Only OLD-1 started more than an hour ago. OLD-3 keeps the 1753 default start time and is
      // left alone, so that placeholder time does not count as old.
      Data.Head("OLD-1", "K-OLD", processing: 1, updateTid: DateTime.Now.AddHours(-2));
      Data.Head("OLD-2", "K-OLD", processing: 1, updateTid: DateTime.Now);
      Data.Head("OLD-3", "K-OLD", processing: 1);

      UpdatedPriceUpdates.ResetOld(TimeSpan.FromHours(1));

      Assert.Equal(0u, Flag("IsProcessing", "OLD-1"));
      Assert.Equal(1u, Flag("IsProcessing", "OLD-2"));
      Assert.Equal(1u, Flag("IsProcessing", "OLD-3"));
    }

    [Fact]
    public void HeadStateChangesAreWritten()
    {
      Data.Head("STATE-1", "K-STATE", processing: 1);
      var head = PriceUpdaterHead.Find("STATE-1");

      // Each state change is written at once, which the fresh Find calls confirm.
      head.SetUpdateTid(new DateTime(1754, 1, 1, 10, 30, 0));
      Assert.Equal(new DateTime(1754, 1, 1, 10, 30, 0), PriceUpdaterHead.Find("STATE-1").UpdateTid);

      // MarkDone clears both flags, puts UpdateTid back to 1753-01-01 and stamps today as
      // IndlæstDato. IndlæstKl carries the date of the UpdateTid set just before.
      head.MarkDone();
      var done = PriceUpdaterHead.Find("STATE-1");
      Assert.Equal(0u, done.Update);
      Assert.Equal(0u, done.IsProcessing);
      Assert.Equal(new DateTime(1753, 1, 1), done.UpdateTid);
      Assert.Equal(DateTime.Today, done.IndlæstDato);
      Assert.Equal(new DateTime(1754, 1, 1), done.IndlæstKl.Date);

      // Reset on the same head object sets Update back to 1 with processing off.
      head.Reset();
      Assert.Equal(1u, Flag("Update", "STATE-1"));
      Assert.Equal(0u, Flag("IsProcessing", "STATE-1"));
    }

    [Fact]
    public void FindAndTheCachesReadTheTables()
    {
      Data.Creditor("K-CACHE", "EUR");
      Data.Item("ITEM-CACHE", "GRP");
      Data.DiscountGroup("K-CACHE", "GRP", 10, 2);
      // This group belongs to another creditor and must not appear under K-CACHE.
      Data.DiscountGroup("K-OTHER", "GRP", 50, 5);
      Data.Execute("INSERT INTO [EW$Varekategori] VALUES ('GRP-CACHE',0,'GRP','','',12.5,0)");
      // C-PAST has rates dated 1753, yesterday and in two days. The cache takes the latest one not
      // after today, so 745.5.
      Data.Execute("INSERT INTO [EW$Valutakurs] VALUES ('C-PAST',100,700,cast('1753-01-01' as datetime))");
      Data.Execute("INSERT INTO [EW$Valutakurs] VALUES ('C-PAST',100,745.5,{0})", DateTime.Today.AddDays(-1));
      Data.Execute("INSERT INTO [EW$Valutakurs] VALUES ('C-PAST',100,760,{0})", DateTime.Today.AddDays(2));
      // A currency whose only rate is dated 1753 is still loaded, while one with only a future
      // rate is not.
      Data.Execute("INSERT INTO [EW$Valutakurs] VALUES ('C-NONE',100,700,cast('1753-01-01' as datetime))");
      Data.Execute("INSERT INTO [EW$Valutakurs] VALUES ('C-FUTURE',100,800,{0})", DateTime.Today.AddDays(2));
      CreditorCache.Reset();
      CurrencyCache.Reset();
      ItemCategoryCache.Reset();

      Assert.Equal("EUR", Creditor.Find("K-CACHE").Valutakode);
      Assert.Null(Creditor.Find("K-MISSING"));
      Assert.Equal("EUR", CreditorCache.Instance["K-CACHE"].Valutakode);
      Assert.Equal("GRP", ItemCache.Instance["ITEM-CACHE"].Varerabatgruppe);
      Assert.Equal(12.5m, ItemCategoryCache.Instance["GRP-CACHE"].RabatSatsSalg);
      Assert.Equal(745.5m, CurrencyCache.Instance["C-PAST"].ValutaKursKøbspris);
      Assert.True(CurrencyCache.Instance.ContainsKey("C-NONE"));
      Assert.False(CurrencyCache.Instance.ContainsKey("C-FUTURE"));
      var groups = CreditorDiscountGroupCache.Instance("K-CACHE");
      Assert.Equal(new[] { "GRP" }, groups.Keys);
      Assert.Equal(10m, groups["GRP"].RabatPct);

      // The cache keeps EUR after the table changes until Reset forces a reload.
      Data.Execute("UPDATE [EW$Kreditor] SET [Valutakode]='USD' WHERE [Nummer]='K-CACHE'");
      Assert.Equal("EUR", CreditorCache.Instance["K-CACHE"].Valutakode);
      CreditorCache.Reset();
      Assert.Equal("USD", CreditorCache.Instance["K-CACHE"].Valutakode);
    }

    [Fact]
    public void ItemsForAHeadAreTheFoundItemsOfItsLines()
    {
      Data.Item("ITEM-H1", "G");
      Data.Item("ITEM-H2", "G");
      Data.Item("ITEM-H3", "G");
      // The padded and the plain ITEM-H1 line collapse to one key. ITEM-H2 is not found (found 0)
      // and ITEM-H3 belongs to another head, so neither is returned.
      Data.Line("ITEMS-1", "K", " ITEM-H1 ", 5);
      Data.Line("ITEMS-1", "K", "ITEM-H1", 5);
      Data.Line("ITEMS-1", "K", "ITEM-H2", 5, found: 0);
      Data.Line("ITEMS-2", "K", "ITEM-H3", 5);

      var items = Item.GetItemsForHeadCode("ITEMS-1");

      Assert.Equal(new[] { "ITEM-H1" }, items.Keys);
      Assert.Equal("ITEM-H1", items["ITEM-H1"].Nummer);
    }

    [Fact]
    public void DeadlockWrappersReturnResultsAndRetryOnlyDeadlocks()
    {
      Data.Head("LOCK-1", "K-LOCK");
      const string Update = "UPDATE [EW$IndlæsningsHoved] SET [Beskrivelse]={0} WHERE [Kode]={1}";
      using (var db = Connection.GetConnection())
      {
        // The int after the SQL is a count that the wrappers require above 0. At 0 both throw an
        // exception whose message contains "No transaction".
        Assert.Equal("LOCK-1", db.ExecuteQueryWithDeadlockDetection<string>("SELECT [Kode] FROM [EW$IndlæsningsHoved] WHERE [Kode]={0}", 3, "LOCK-1").Single());
        Assert.Equal(1, db.ExecuteCommandWithDeadlockDetection(Update, 3, "first", "LOCK-1"));
        // A missing-table error is rethrown as it is. 1205 is SQL Server's deadlock victim error
        // number, and only that error is retried.
        Assert.NotEqual(1205, Assert.Throws<SqlException>(() => db.ExecuteQueryWithDeadlockDetection<string>("SELECT [Kode] FROM [EW$Missing]", 3)).Number);
        Assert.NotEqual(1205, Assert.Throws<SqlException>(() => db.ExecuteCommandWithDeadlockDetection("DELETE FROM [EW$Missing]", 3)).Number);
        Assert.Contains("No transaction", Assert.Throws<Exception>(() => db.ExecuteQueryWithDeadlockDetection<string>("SELECT 1", 0)).Message);
        Assert.Contains("No transaction", Assert.Throws<Exception>(() => db.ExecuteCommandWithDeadlockDetection(Update, 0, "x", "LOCK-1")).Message);
      }

      using (var victim = Connection.GetConnection())
      {
        // The victim reads in its transaction, another session then writes the row, so the
        // victim's own write is refused as a deadlock and its transaction rolled back.
        victim.Connection.Open();
        victim.Transaction = victim.Connection.BeginTransaction();
        victim.ExecuteQuery<string>("SELECT [Beskrivelse] FROM [EW$IndlæsningsHoved] WHERE [Kode]={0}", "LOCK-1").ToList();
        Data.Execute(Update, "other", "LOCK-1");

        // The wrapper recovers from the deadlock and repeats the write, which returns one affected
        // row.
        Assert.Equal(1, victim.ExecuteCommandWithDeadlockDetection(Update, 3, "victim", "LOCK-1"));
      }

      // The final value is the victim's, so its retried write landed after the other session's
      // write.
      Assert.Equal("victim", Data.Scalar<string>("SELECT [Beskrivelse] FROM [EW$IndlæsningsHoved] WHERE [Kode]={0}", "LOCK-1"));
    }
  }
}
