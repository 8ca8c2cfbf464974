/*
 * Supplies both ways this data layer reaches the database. Queries get a new LINQ to SQL
 * DataContext, which each caller disposes, and SqlBulkCopy gets the raw connection string. Both
 * read the same named entry from the application configuration, so changing that entry moves
 * queries and bulk inserts together.
 */
using System.Data.Linq;
using System.Configuration;
using System.Data.Linq.Mapping;
using System.Linq;

namespace PriceUpdater.Processor.Data
{
  /// <summary>
  /// Integration method to provide a connection to the PriceUpdater database from the web processing application.
  /// </summary>
  public static class Connection
  {
    /// <summary>
    /// Gets a connection to the PriceUpdater database instance.
    /// If the PriceUpdater database is unavailable an exception is thrown.
    /// </summary>
    /// <returns>Connection to the PriceUpdater database.</returns>
    public static DataContext GetConnection()
    {
      return new DataContext(ConfigurationManager.ConnectionStrings["Navision.Properties.Settings.LanmenexConnectionString"].ConnectionString);
    }

    /// <summary>
    /// Gets the connection string from the configuration string.
    /// </summary>
    public static string ConnectionString
    {
      get
      {
        return ConfigurationManager.ConnectionStrings["Navision.Properties.Settings.LanmenexConnectionString"].ConnectionString;
      }
    }
  }
}
