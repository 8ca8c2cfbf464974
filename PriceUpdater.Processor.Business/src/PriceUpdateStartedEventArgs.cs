/*
 * Carries one progress report for a head: its code, stage, message and line counts. It also holds
 * an overall PercentDone in which each of the three stages takes one third of the range.
 */
using System;

namespace PriceUpdater.Processor.Business
{
    public class PriceUpdateStartedEventArgs : EventArgs
    {
        /// <summary>
        /// Current update head-code being processed
        /// </summary>
        public string CurrentUpdate { get; set; }

        public string Message { get; set; }

        public ProcessingStages CurrentProcess { get; set; }   //i.e purchase-prices etc.

        public int TotalLines { get; set; }

        public int LinesDone { get; set; }

        public decimal PercentDone { get; set; }

        public enum ProcessingStages
        {
            PurchasePrices = 1,
            ZeroPurchasePrices = 2,
            SupplierStock = 3
        }

        public PriceUpdateStartedEventArgs(string currentUpdate, ProcessingStages currentProcess,
            string message, int totalLines, int linesDone)
        {
            CurrentUpdate = currentUpdate;
            CurrentProcess = currentProcess;
            Message = message;
            TotalLines = totalLines;
            LinesDone = linesDone;

            var step = (int)currentProcess;

            // No lines or none done gives 0 without the stage offset, so every stage starts at 0
            // and a zero total never divides.
            if (linesDone == 0 || totalLines == 0)
            {
                PercentDone = 0;
            }
            else
            {
                // Example: stage 2 with 50 of 200 lines gives 25 / 3 + 33 = 41.33; a finished
                // stage 3 gives 33.33 + 66 = 99.33, so the result never reaches 100.
                PercentDone = ((decimal)linesDone / totalLines * 100) / 3 + (33 * (step - 1));
            }
        }
    }
}
