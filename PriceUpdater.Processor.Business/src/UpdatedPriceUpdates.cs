/*
 * Builds a PriceUpdate for every head code PriceUpdaterHead.GetUpdated returns. A head whose
 * constructor throws is left out and the rest are still built. ResetOld passes a time limit to
 * PriceUpdaterHead.ResetUpdatedAndIsProcessing.
 */
using System.Collections.Generic;
using PriceUpdater.Processor.Data.DTO;
using System;
using System.Reflection;
using log4net;

namespace PriceUpdater.Processor.Business
{
    public class UpdatedPriceUpdates : List<PriceUpdate>
    {
        public readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        
        public UpdatedPriceUpdates(PriceUpdate.PriceUpdateStartedDelegate updateTracker, PriceUpdate.ProgressChangedDelegate progressTracker, string debugItem = "")
        {
            var updates = PriceUpdaterHead.GetUpdated();

            foreach (var update in updates)
            {
                try
                {
                    // Each constructor loads its data here, so every head is loaded before any is
                    // processed.
                    Add(new PriceUpdate(update, updateTracker, progressTracker, debugItem));
                }
                catch (Exception)
                {
                    // PriceUpdate has logged the error and released the head; the other claimed heads go on.
                }
            }
        }

        public static void ResetOld(TimeSpan timeLimit)
        {
            PriceUpdaterHead.ResetUpdatedAndIsProcessing(timeLimit);
        }

    }
}
