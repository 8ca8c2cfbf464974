/*
 * End-to-end tests that insert a head with its lines and related rows, claim pending heads as the
 * host does, process one head, and then check the written prices, supplier stock, head flags and
 * reported events. Processing runs three stages in order: purchase prices, zero purchase prices
 * and supplier stock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PriceUpdater.Processor.Business;
using PriceUpdater.Processor.Business.Cache;
using Xunit;

namespace PriceUpdater.Tests
{
  [Collection("Database")]
  public class ProcessUpdateTests
  {
    /// <summary>
    /// xUnit creates a new instance for each test, so these event lists start empty every time.
    /// </summary>
    private readonly List<PriceUpdateStartedEventArgs> _started = new List<PriceUpdateStartedEventArgs>();
    private readonly List<PriceUpdateStartedEventArgs> _progress = new List<PriceUpdateStartedEventArgs>();

    /// <summary>Claims the pending heads as the host does and processes the one named.</summary>
    private void Process(string kode, string debugItem = "")
    {
      // The caches are reset so they load the rows each test inserted.
      CreditorCache.Reset();
      CurrencyCache.Reset();
      ItemCategoryCache.Reset();
      var claimed = new UpdatedPriceUpdates(_started.Add, _progress.Add, debugItem);
      // Matching the prefix up to the comma keeps a code such as P-1 from matching P-10.
      claimed.Single(p => p.ToString().StartsWith("Kode: " + kode + ",")).ProcessUpdate();
    }

    private static decimal Price(string column, string supplier, string item)
    {
      return Data.Scalar<decimal>("SELECT [" + column + "] FROM [EW$Varekøbspris] WHERE [Leverandørnr]={0} AND [Varenr_]={1}", supplier, item);
    }

    private static decimal Stock(string supplier, string item)
    {
      return Data.Scalar<decimal>("SELECT [LevBeholdning] FROM [EW$Vareleverandør] WHERE [Kreditornr]={0} AND [Varenr]={1}", supplier, item);
    }

    private static void SupplierRow(string supplier, string item, string category, decimal stock)
    {
      Data.Execute(
        "INSERT INTO [EW$Vareleverandør] VALUES ({0},{1},'','','',{2},'2024-01-01','','1753-01-01',{3},NULL,0)",
        supplier, item, stock, category);
    }

    [Fact]
    public void ProcessingWritesPricesAndStockAndMarksTheHeadDone()
    {
      Data.Creditor("K-P1", "CUR-P1");
      Data.Execute("INSERT INTO [EW$Valutakurs] VALUES ('CUR-P1',100,750,'2020-01-01')");
      Data.Execute("INSERT INTO [EW$Varekategori] VALUES ('G-P1',0,'G-P1','','',12,0)");
      foreach (var item in new[] { "P1-NEW", "P1-OWN", "P1-HEAD", "P1-ZERO" })
      {
        Data.Item(item, "G-P1");
      }

      Data.ExistingPrice("K-P1", "P1-OWN", "CUR-P1", 20, 5);
      Data.ExistingPrice("K-P1", "P1-HEAD", "CUR-P1", 0, 0);
      SupplierRow("K-P1", "P1-OWN", "CAT", 1);
      SupplierRow("K-P1", "P1-HEAD", "CAT", 1);
      SupplierRow("K-P1", "P1-GONE", "CAT", 9);
      SupplierRow("K-P1", "P1-ELSE", "XCAT", 4);
      // P1-NEW traces as 100 plus home cost 10 = 110 gross, less the head's 25% = 82.5, times the
      // rate 750/100 = 618.75. The sales discount of 12 comes from the item's category, and
      // Salgspris is the line's second price, 2 × 100.
      Data.Head("P-1", "K-P1", levRabatsats: 25, homeCost: 10);
      Data.Line("P-1", "K-P1", "P1-NEW", 100, 5);
      Data.Line("P-1", "K-P1", "P1-OWN", 200, 7);
      Data.Line("P-1", "K-P1", "P1-HEAD", 300, 3);
      Data.Line("P-1", "K-P1", "P1-ZERO", 0);
      Data.DiscountGroup("K-P1", "G-P1", 10, 4);
      // The setting is static and shared, so it is set to 1 so that every row reports progress,
      // and restored to 20 in finally.
      PriceUpdate.FireUpdateEventEveryRows = 1;
      try
      {
        Process("P-1");
      }
      finally
      {
        PriceUpdate.FireUpdateEventEveryRows = 20;
      }

      Assert.Equal(110m, Price("BruttoKøbspris", "K-P1", "P1-NEW"));
      Assert.Equal(82.5m, Price("Købspris", "K-P1", "P1-NEW"));
      Assert.Equal(618.75m, Price("KøbsPrisDkk", "K-P1", "P1-NEW"));
      Assert.Equal(12m, Price("SalgsRabat", "K-P1", "P1-NEW"));
      Assert.Equal(200m, Price("Salgspris", "K-P1", "P1-NEW"));
      // Packs two flags into one number, so 11 means both are 1.
      Assert.Equal(11, Data.Scalar<int>("SELECT [SalgsprisOpdater] * 10 + [BruttoprisUdløser] FROM [EW$Varekøbspris] WHERE [Varenr_]='P1-NEW'"));
      // P1-OWN keeps its own discount 20 and bonus 5 instead of the head's 25%: 210 × 0.80 × 0.95.
      Assert.Equal(210m * 0.80m * 0.95m, Price("Købspris", "K-P1", "P1-OWN"));
      Assert.Equal(310m * 0.75m, Price("Købspris", "K-P1", "P1-HEAD"));
      Assert.Equal(310m * 0.75m * 7.5m, Price("KøbsPrisDkk", "K-P1", "P1-HEAD"));
      // A zero price stays zero but still takes the discount group's bonus of 4.
      Assert.Equal(4m, Price("Bonus", "K-P1", "P1-ZERO"));
      Assert.Equal(0m, Price("Købspris", "K-P1", "P1-ZERO"));

      Assert.Equal(5m, Stock("K-P1", "P1-NEW"));
      Assert.Equal(7m, Stock("K-P1", "P1-OWN"));
      Assert.Equal(3m, Stock("K-P1", "P1-HEAD"));
      // P1-GONE has no line, so its stock is reset to 0. P1-ELSE has a category other than the
      // head's CAT and keeps 4.
      Assert.Equal(0m, Stock("K-P1", "P1-GONE"));
      Assert.Equal(4m, Stock("K-P1", "P1-ELSE"));
      Assert.Equal("L-P1-NEW", Data.Scalar<string>("SELECT [LevVarenr] FROM [EW$Vareleverandør] WHERE [Varenr]='P1-NEW'"));
      Assert.Equal(0, Data.Scalar<int>("SELECT COUNT(*) FROM [EW$IndlæsningsHoved] WHERE [Kode]='P-1' AND ([Update]=1 OR [IsProcessing]=1)"));

      var started = _started.Where(e => e.CurrentUpdate == "P-1").Select(e => e.Message).ToList();
      Assert.Equal("Loading caches...", started[0]);
      Assert.StartsWith("Begin processing", started[1]);
      Assert.StartsWith("Marking done", started.Last());
      var progress = _progress.Where(e => e.CurrentUpdate == "P-1").ToList();
      Assert.Equal(new[] { 1, 2, 3 }, progress.Select(e => (int)e.CurrentProcess).Distinct());
      // PercentDone never goes down across the progress events.
      Assert.Equal(progress.Select(e => e.PercentDone).OrderBy(p => p), progress.Select(e => e.PercentDone));
      Assert.Contains(progress, e => e.Message.StartsWith("Reset stock for 1 lines"));
    }

    [Fact]
    public void WithoutAHeadDiscountTheCreditorsDiscountGroupApplies()
    {
      Data.Creditor("K-P2", "CUR-NONE");
      Data.Item("P2-ITEM", "G-P2");
      Data.DiscountGroup("K-P2", "G-P2", 10, 5);
      // CUR-NONE has no rate, so KøbsPrisDkk equals Købspris. With no head discount the group
      // applies: 100 × 0.90 × 0.95 = 85.5. stock 0 means no supplier rows are written.
      Data.Head("P-2", "K-P2", stock: 0);
      Data.Line("P-2", "K-P2", "P2-ITEM", 100, 5);

      Process("P-2");

      Assert.Equal(85.5m, Price("Købspris", "K-P2", "P2-ITEM"));
      Assert.Equal(85.5m, Price("KøbsPrisDkk", "K-P2", "P2-ITEM"));
      Assert.Equal(10m, Price("Rabatsats", "K-P2", "P2-ITEM"));
      Assert.Equal(5m, Price("Bonus", "K-P2", "P2-ITEM"));
      Assert.Equal(0, Data.Scalar<int>("SELECT COUNT(*) FROM [EW$Vareleverandør] WHERE [Kreditornr]='K-P2'"));
    }

    [Fact]
    public void AStockOnlyHeadAddsSupplierRowsAndSkipsUnknownItems()
    {
      Data.Creditor("K-P3", "CUR-NONE");
      Data.Item("P3-ITEM", "G");
      // prices 0 means no purchase price rows. P3-UNKNOWN is not in EW$Vare and is skipped.
      Data.Head("P-3", "K-P3", prices: 0);
      Data.Line("P-3", "K-P3", "P3-UNKNOWN", 10, 2);
      Data.Line("P-3", "K-P3", "P3-ITEM", 10, 6);

      Process("P-3");

      Assert.Equal(6m, Stock("K-P3", "P3-ITEM"));
      Assert.Equal(1, Data.Scalar<int>("SELECT COUNT(*) FROM [EW$Vareleverandør] WHERE [Kreditornr]='K-P3'"));
      Assert.Equal(0, Data.Scalar<int>("SELECT COUNT(*) FROM [EW$Varekøbspris] WHERE [Leverandørnr]='K-P3'"));
      Assert.Equal(0, Data.Scalar<int>("SELECT COUNT(*) FROM [EW$IndlæsningsHoved] WHERE [Kode]='P-3' AND [Update]=1"));
    }

    [Fact]
    public void ADebugItemRestrictsTheUpdateToThatItem()
    {
      Data.Creditor("K-P4", "CUR-NONE");
      Data.Item("P4-A", "G");
      Data.Item("P4-B", "G");
      Data.Head("P-4", "K-P4");
      Data.Line("P-4", "K-P4", "P4-A", 10, 1);
      Data.Line("P-4", "K-P4", "P4-B", 10, 1);

      // Passing P4-B as the debug item limits the update to that one item.
      Process("P-4", "P4-B");

      Assert.Equal(new[] { "P4-B" }, new[] { "P4-A", "P4-B" }.Where(i => Data.Scalar<int>("SELECT COUNT(*) FROM [EW$Varekøbspris] WHERE [Varenr_]={0}", i) == 1));
    }
  }
}
