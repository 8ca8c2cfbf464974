using System.Linq;
using PriceUpdater.Processor.Data;
using PriceUpdater.Processor.Data.DTO;
using Xunit;

namespace PriceUpdater.Tests
{
  [Collection("Database")]
  public class SmokeTests
  {
    [Fact]
    public void Smoke()
    {
      using (var db = Connection.GetConnection())
      {
        db.ExecuteCommand("INSERT INTO [EW$Kreditor] VALUES ({0},'N','S','EUR',0,'L',7)", "K1");
      }
      var c = Creditor.Find("K1");
      Assert.Equal(7, c.VendorId);
    }
  }
}
