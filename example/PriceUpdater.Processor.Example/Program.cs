using System;
using log4net.Config;
using PriceUpdater.Processor.Business;

namespace PriceUpdater.Processor.Example
{
  /// <summary>
  /// The short start that a host application would be: releases updates left processing for over
  /// an hour, claims the pending price updates and processes each, printing their events.
  /// Usage: PriceUpdater.Processor.Example.exe [debug item number]
  /// </summary>
  internal static class Program
  {
    private static void Main(string[] args)
    {
      XmlConfigurator.Configure();
      var debugItem = args.Length > 0 ? args[0] : "";

      UpdatedPriceUpdates.ResetOld(TimeSpan.FromHours(1));

      foreach (var update in new UpdatedPriceUpdates(Print, Print, debugItem))
      {
        Console.WriteLine(update);
        try
        {
          update.ProcessUpdate();
        }
        catch (Exception e)
        {
          Console.WriteLine("{0} failed: {1}", update, e.Message);
        }
      }
    }

    private static void Print(PriceUpdateStartedEventArgs e)
    {
      Console.WriteLine("[{0}] {1}: {2} ({3:0.0}%)", e.CurrentProcess, e.CurrentUpdate, e.Message, e.PercentDone);
    }
  }
}
