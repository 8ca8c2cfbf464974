/*
 * Launches a separate dotnet process serving a database on the connection string's port, seeded
 * from two SQL scripts into a temporary file, and xUnit shares one instance across the "Database"
 * collection. The constructor waits until the process prints a line starting with "Listening";
 * Dispose then stops it and deletes the file with its side files.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using PriceUpdater.Processor.Data;
using Xunit;

namespace PriceUpdater.Tests
{
  /// <summary>
  /// Starts the built SQL Server stand-in on the port of App.config's connection string, with a
  /// fresh database file and the schema, for the tests of the "Database" collection.
  /// </summary>
  public sealed class StandIn : IDisposable
  {
    private readonly Process _server;
    private readonly string _file = Path.Combine(Path.GetTempPath(), "priceupdater-" + Guid.NewGuid().ToString("N") + ".db");

    public StandIn()
    {
      var root = AppDomain.CurrentDomain.BaseDirectory;
      // Walks up from the output folder until the solution file appears; with none above,
      // GetDirectoryName eventually yields null and Path.Combine throws.
      while (!File.Exists(Path.Combine(root, "PriceUpdater.sln")))
      {
        root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
      }

      var configuration = AppDomain.CurrentDomain.BaseDirectory.Contains("/Release/") ? "Release" : "Debug";
      // Takes the text after the first comma, so "localhost,1433" gives "1433"; a data source
      // without a comma throws.
      var port = new SqlConnectionStringBuilder(Connection.ConnectionString).DataSource.Split(',')[1];
      var arguments = string.Format(
        "\"{0}\" --port {1} --db \"{2}\" \"{3}\" \"{4}\"",
        Path.Combine(root, "stubs", "SqlServer", "bin", configuration, "net10.0", "SqlServer.dll"),
        port,
        _file,
        Path.Combine(root, "PriceUpdater.Processor.Data", "sql", "PriceUpdater.sql"),
        Path.Combine(root, "stubs", "SqlServer", "web.sql"));

      _server = Process.Start(new ProcessStartInfo("dotnet", arguments) { UseShellExecute = false, RedirectStandardOutput = true });
      var line = _server.StandardOutput.ReadLine();
      if (line == null || !line.StartsWith("Listening"))
      {
        throw new InvalidOperationException("The SQL Server stand-in did not start: " + line);
      }
    }

    public void Dispose()
    {
      // Pooled connections are dropped before the server process is killed.
      SqlConnection.ClearAllPools();
      _server.Kill();
      _server.WaitForExit();
      foreach (var suffix in new[] { "", "-wal", "-shm" })
      {
        File.Delete(_file + suffix);
      }
    }
  }

  [CollectionDefinition("Database")]
  public class DatabaseCollection : ICollectionFixture<StandIn>
  {
  }
}
