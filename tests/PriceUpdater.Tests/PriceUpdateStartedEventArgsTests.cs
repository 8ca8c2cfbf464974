/*
 * Checks that PercentDone gives each of the three processing stages a third of the total, offset
 * by the stage.
 */
using PriceUpdater.Processor.Business;
using Xunit;
using Stages = PriceUpdater.Processor.Business.PriceUpdateStartedEventArgs.ProcessingStages;

namespace PriceUpdater.Tests
{
  public class PriceUpdateStartedEventArgsTests
  {
    /// <summary>
    /// For example, 5 of 10 lines in the first stage gives 50 / 3, about 16.67. A finished second
    /// stage gives 33.33 + 33. A total of 0 lines gives 0.
    /// </summary>
    [Theory]
    [InlineData(Stages.PurchasePrices, 0, 10, 0)]
    [InlineData(Stages.PurchasePrices, 10, 0, 0)]
    [InlineData(Stages.PurchasePrices, 5, 10, 5 * 100 / 10 / 3.0)]
    [InlineData(Stages.ZeroPurchasePrices, 10, 10, 100 / 3.0 + 33)]
    [InlineData(Stages.SupplierStock, 10, 10, 100 / 3.0 + 66)]
    public void PercentDoneGivesOneThirdPerStage(Stages stage, int linesDone, int totalLines, double expected)
    {
      var e = new PriceUpdateStartedEventArgs("H1", stage, "msg", totalLines, linesDone);

      Assert.Equal(expected, (double)e.PercentDone, 6);
    }
  }
}
