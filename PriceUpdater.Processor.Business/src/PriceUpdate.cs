/*
 * Runs one price-update head in two phases. The constructor loads the head and its lines, then the
 * supplier's existing purchase prices, supplier rows, creditor, currency, discount groups and
 * items. ProcessUpdate then writes purchase prices, then zero-price rows, then supplier stock, and
 * finally marks the head done. Each pass matches lines to existing rows by a composite key,
 * updates matched rows in place and queues new ones for bulk insert before submitting both. On
 * failure the in-memory state and both bulk-insert queues are cleared and the exception is
 * rethrown.
 */
using PriceUpdater.Processor.Business.Cache;
using PriceUpdater.Processor.Data;
using PriceUpdater.Processor.Data.DTO;
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;

namespace PriceUpdater.Processor.Business
{
    public sealed class PriceUpdate
    {
        #region Events

        /// <summary>
        /// Both delegates take PriceUpdateStartedEventArgs; the started event is raised on every
        /// call, the progress event only when onProgressChanged lets it through.
        /// </summary>
        public delegate void PriceUpdateStartedDelegate(PriceUpdateStartedEventArgs e);

        public delegate void ProgressChangedDelegate(PriceUpdateStartedEventArgs e);

        /// <summary>
        /// Static, so changing it affects every PriceUpdate at once; with the default 20, a pass
        /// reports about one line in twenty.
        /// </summary>
        public static int FireUpdateEventEveryRows = 20;

        /// <summary>
        /// Counts progress calls since the last one passed to handlers; it only moves while a
        /// ProgressChanged handler is attached.
        /// </summary>
        private volatile int _lastUpdateCount = 0;

        public event ProgressChangedDelegate ProgressChanged;

        private void onProgressChanged(PriceUpdateStartedEventArgs e)
        {
            var handler = ProgressChanged;
            if (handler == null) return;

            _lastUpdateCount += 1;

            // A report is dropped unless the counter has reached FireUpdateEventEveryRows or
            // PercentDone is 0 or less, or 100 or more; with the default 20, calls 1 to 19 are
            // dropped and call 20 goes through and resets the counter.
            if (_lastUpdateCount < FireUpdateEventEveryRows && e.PercentDone < 100 && e.PercentDone > 0)
            {
                return;
            }

            _lastUpdateCount = 0;

            handler(e);
        }

        public event PriceUpdateStartedDelegate PriceUpdateStarted;

        private void onPriceUpdateStarted(PriceUpdateStartedEventArgs e)
        {
            var handler = PriceUpdateStarted;
            if (handler != null) handler(e);
        }

        #endregion

        public readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Set only in the constructor when a debug item number narrows the lines; ToString reports
        /// it.
        /// </summary>
        private readonly bool _debug = false;

        /// <summary>
        /// Every pass reads the head's supplier, dates, rates and flags, and its methods record
        /// start time, completion and reset.
        /// </summary>
        private PriceUpdaterHead head { get; set; }

        private List<PriceUpdaterLine> lines { get; set; }

        private Currency currency { get; set; }

        private Creditor creditor { get; set; }

        /// <summary>
        /// The same object CreditorDiscountGroupCache.Instance returns for this supplier, not a
        /// copy, so clearing it here empties the shared cache entry.
        /// </summary>
        private Dictionary<string, CreditorDiscountGroup> creditorDiscountGroups { get; set; }

        private Dictionary<string, Item> items { get; set; }

        /// <summary>
        /// Existing supplier rows for the head's supplier; new rows are added as they are queued,
        /// so a later line with the same key is handled as existing.
        /// </summary>
        private Dictionary<ItemSupplier.ItemSupplierKey, ItemSupplier> supplierRows { get; set; }

        /// <summary>
        /// Existing purchase prices for the supplier, shared by both price passes, so a row added
        /// by the first pass is found as existing by the second.
        /// </summary>
        private Dictionary<ItemPurchasePrice.ItemPurchasePriceKey, ItemPurchasePrice> purchasePrices { get; set; }

        /// <summary>
        /// The head must be loaded first because the supplier lookups read head.Leverandør;
        /// progressTracker may be null, and the started tracker gets its first report before any
        /// loading.
        /// </summary>
        public PriceUpdate(string headKode, PriceUpdateStartedDelegate priceupdateTracker, ProgressChangedDelegate progressTracker = null, string debugItemNo = "")
        {
            try
            {
                PriceUpdateStarted += priceupdateTracker;
                ProgressChanged += progressTracker;

                // totalLines 1 and linesDone 0 give PercentDone 0.
                onPriceUpdateStarted(new PriceUpdateStartedEventArgs(headKode, PriceUpdateStartedEventArgs.ProcessingStages.PurchasePrices, "Loading caches...", 1, 0));

                head = PriceUpdaterHead.Find(headKode);
                lines = PriceUpdaterLine.GetLinesForHead(headKode);

                // Only lines whose Varenr equals the debug number exactly, without trimming,
                // remain, and every pass works on that subset.
                if (!string.IsNullOrWhiteSpace(debugItemNo))
                {
                    lines = lines.Where(p => p.Varenr == debugItemNo).ToList();
                    _debug = true;
                }

                purchasePrices = ItemPurchasePrice.GetLinesForSupplier(head.Leverandør);

                supplierRows = ItemSupplier.GetLinesForSupplier(head.Leverandør);

                // CreditorCache derives from Dictionary, so a supplier missing from it makes this
                // indexer throw KeyNotFoundException, which the catch below logs and rethrows.
                creditor = CreditorCache.Instance[head.Leverandør];

                // With no matching currency, currency stays null and updatePurchasePrices copies
                // prices unconverted into KøbsPrisDkk.
                if (CurrencyCache.Instance.ContainsKey(creditor.Valutakode))
                {
                    currency = CurrencyCache.Instance[creditor.Valutakode];
                }

                creditorDiscountGroups = CreditorDiscountGroupCache.Instance(head.Leverandør);

                items = Item.GetItemsForHeadCode(headKode);
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Error preparing update: {0}", ex);
                // head is still null when the head lookup itself throws, and Reset needs it;
                // otherwise the head is reset before the exception goes on to the caller.
                if (head != null)
                {
                    Reset();
                }

                throw;
            }
        }

        public override string ToString()
        {
            // Counts the lines left after any debug filter; this string is what the error log in
            // ProcessUpdate prints for the update.
            return string.Format("Kode: {0}, Found items: {1}, Debug: {2}", head.Kode, lines.Count, _debug);
        }

        /// <summary>
        /// Starts processing the pricing.head
        /// </summary>
        public void ProcessUpdate()
        {
            // Runs in a fixed order: start time, price passes, stock, then markDone. A failing
            // pass skips everything after it, so the head is then not marked done.
            try
            {
                Log.InfoFormat("Begin processing [{0}] (Items found: {2}) @ {1:dd-MM-yyyy HH:mm:ss}", head.Kode, DateTime.Now, lines.Count);

                onPriceUpdateStarted(new PriceUpdateStartedEventArgs(head.Kode, PriceUpdateStartedEventArgs.ProcessingStages.PurchasePrices, string.Format("Begin processing [{0}] (Items found: {2}) @ {1:dd-MM-yyyy HH:mm:ss}", head.Kode, DateTime.Now, lines.Count), lines.Count, 0));

                Log.InfoFormat("  - Setting start-time @ {0:dd-MM-yyyy HH:mm:ss}", DateTime.Now);
                // Only the time of day carries the run's time; the date part is always the fixed
                // one built here, so at 14:30:05 the stored value is that date at 14:30:05.
                head.SetUpdateTid(new DateTime(1754, 1, 1).Add(DateTime.Now.TimeOfDay));

                // Each stage runs only when its flag equals exactly 1; the zero-price pass runs
                // after the positive one, and both are skipped together.
                if (head.IndlæsLevPriser == 1)
                {
                    Log.InfoFormat("  - Purchase-prices @ {0:dd-MM-yyyy HH:mm:ss}", DateTime.Now);
                    updatePurchasePrices();

                    Log.InfoFormat("  - Zero purchase-prices @ {0:dd-MM-yyyy HH:mm:ss}", DateTime.Now);
                    updateZeroPurchasePrices();    
                }
                else
                {
                    Log.InfoFormat("  - Supplier prices disabled. Not importing purchaseprices");
                }

                if (head.IndlæsLevlager == 1)
                {
                    Log.InfoFormat("  - Supplier-stock @ {0:dd-MM-yyyy HH:mm:ss}", DateTime.Now);
                    updateSupplierStock();

                    Log.InfoFormat("  - Recalculate Vender Stock @ {0:dd-MM-yyyy HH:mm:ss}", DateTime.Now);
                    // Runs only after updateSupplierStock has submitted its inserts and changes.
                    ItemSupplier.RecalculateVendorStock();
                }
                else
                {
                    Log.InfoFormat("  - Supplier-stock disabled. Not updating");
                }

                Log.InfoFormat("  - Marking done @ {0:dd-MM-yyyy HH:mm:ss}", DateTime.Now);
                // Raised through onPriceUpdateStarted, so it is never throttled; all lines done in
                // the stock stage gives PercentDone of about 99.33.
                onPriceUpdateStarted(new PriceUpdateStartedEventArgs(head.Kode, PriceUpdateStartedEventArgs.ProcessingStages.SupplierStock,
                        string.Format("Marking done @ {0:dd-MM-yyyy HH:mm:ss}", DateTime.Now), lines.Count, lines.Count));
                markDone();

                Log.InfoFormat("Done processing [{0}] @ {1:dd-MM-yyyy HH:mm:ss}", head.Kode, DateTime.Now);
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Error processing update: [{0}]. Error was: {1}", this, ex);
                // Clearing creditorDiscountGroups empties the shared per-supplier cache, and since
                // CreditorDiscountGroupCache.Instance rebuilds an entry whose Count is 0, the next
                // update for this supplier reloads it from the database.
                supplierRows.Clear();
                purchasePrices.Clear();
                items.Clear();
                creditorDiscountGroups.Clear();
                BulkInsertQueue<ItemSupplier>.Instance.Clear();
                BulkInsertQueue<ItemPurchasePrice>.Instance.Clear();
                throw;
            }
        }

        /// <summary>
        /// Day-to-day a PriceUpdaterHead is marked as Done. Before a new import, this should be Reset()
        /// </summary>
        public void Reset()
        {
            // Also called from the constructor's catch when loading fails after the head was
            // found.
            head.Reset();
        }

        /// <summary>
        /// Writes supplier stock for lines that have stock, then calls ResetStock with the
        /// supplier, the item category and the item numbers written in this run.
        /// </summary>
        private void updateSupplierStock()
        {
            //Resets the tracker if we are in a loop (Both purchasePrice insert and update)
            ItemSupplier.ResetItemKeyTracker();
            
            // Checked after the tracker reset but before any row is touched, so a head without a
            // supplier changes nothing here.
            if (String.IsNullOrWhiteSpace(head.Leverandør))
            {
                throw new PriceUpdateException("Leverandør ikke valgt");
            }

            var foundVarenrs = new List<string>();

            // Lines with zero or negative stock are not written, and their item numbers stay out
            // of the list handed to ResetStock.
            var linesToExamine = lines.Where(p => p.LagerAntal > 0).ToList();
            int step = 0;

            foreach (var line in linesToExamine)
            {
                // step also counts skipped lines, so LinesDone reaches the filtered count at the
                // end.
                step++;
                onProgressChanged(new PriceUpdateStartedEventArgs(head.Kode, PriceUpdateStartedEventArgs.ProcessingStages.SupplierStock,
                        string.Format("Processing item {0} @ {1:dd-MM-yyyy HH:mm:ss}", line.Varenr, DateTime.Now), linesToExamine.Count, step));

                // The supplier comes from the head, not the line, and both numbers are trimmed.
                var key = new ItemSupplier.ItemSupplierKey
                          {
                              Kreditornr = head.Leverandør.Trim(),
                              Varenr = line.Varenr.Trim(),
                              Variantkode = "" // non existing column
                          };

                bool existingRow = supplierRows.ContainsKey(key);

                var itemNo = line.Varenr.Trim();

                ItemSupplier row;

                // Checked before any row is created, so an unknown item leaves supplierRows and
                // foundVarenrs untouched.
                if (!items.ContainsKey(itemNo))
                {
                    Log.WarnFormat("Item {0} does not exists, but is marked found in head [{1}] - Skipping", line.Varenr, head.Kode);
                    continue;
                }

                if (existingRow)
                {
                    row = supplierRows[key];
                }
                else
                {
                    row = new ItemSupplier();
                    row.Init();
                    row.Kreditornr = key.Kreditornr;
                    row.Varenr = key.Varenr;
                    row.Variantkode = key.Variantkode;
                    row.IsDirty = true;
                }

                foundVarenrs.Add(key.Varenr);

                row.LevBeholdning = line.LagerAntal;
                row.EanNr = line.EANNr;
                row.Indlæsningsvarekategori = head.Varekategorikode;
                row.EkstraTransitTid = line.EkstraTransitTid;
                row.LevVarenr = line.Lev_Varenr;

                // Existing rows are written one at a time through UpdateStock; new rows go to
                // ItemSupplier.Add and are stored in supplierRows.
                if (existingRow)
                {
                    row.UpdateStock();
                }
                else
                {
                    ItemSupplier.Add(row);
                    supplierRows.Add(key, row);
                    ItemPurchasePrice.AddItemKey(row.Varenr); //FYI: Updating purchase-prices will reset the tracker as well (occours a little above)
                }
            }

            // Queued inserts are submitted first, then SubmitChanges.
            if (BulkInsertQueue<ItemSupplier>.Instance.Count > 0)
            {
                BulkInsertQueue<ItemSupplier>.Instance.SubmitSqlQueue();
            }

            ItemSupplier.SubmitChanges();

            // Puts the counter past the threshold so the next progress report after the loop
            // reaches the handlers.
            _lastUpdateCount = (FireUpdateEventEveryRows + 1);

            Log.InfoFormat("Resetting stock for items not affected");
            onProgressChanged(new PriceUpdateStartedEventArgs(head.Kode, PriceUpdateStartedEventArgs.ProcessingStages.SupplierStock,
                        string.Format("Resetting stock for items not affected @ {0:dd-MM-yyyy HH:mm:ss}", DateTime.Now), linesToExamine.Count, step));
            var affected = ItemSupplier.ResetStock(head.Leverandør, head.Varekategorikode, foundVarenrs);
            Log.InfoFormat("Reset stock for {0} lines", affected);
            onProgressChanged(new PriceUpdateStartedEventArgs(head.Kode, PriceUpdateStartedEventArgs.ProcessingStages.SupplierStock,
                        string.Format("Reset stock for {1} lines @ {0:dd-MM-yyyy HH:mm:ss}", DateTime.Now, affected), linesToExamine.Count, step));
        }

        /// <summary>
        /// Writes purchase prices for lines with a positive price, deriving gross, net, converted
        /// price and sales discount for each row.
        /// </summary>
        private void updatePurchasePrices()
        {
            //Resets the tracker if we are in a loop (Both purchasePrice insert and update)
            ItemPurchasePrice.ResetItemKeyTracker();

            // A null price fails both tests, so such lines are left out here and also from
            // updateZeroPurchasePrices, whose filter is false for null.
            var linesToExamine = lines.Where(p => p.Købspris != null && p.Købspris > 0).ToList();
            int step = 0;

            foreach (var line in linesToExamine)
            {
                step++;
                onProgressChanged(new PriceUpdateStartedEventArgs(head.Kode, PriceUpdateStartedEventArgs.ProcessingStages.PurchasePrices,
                        string.Format("Processing item {0} @ {1:dd-MM-yyyy HH:mm:ss}", line.Varenr, DateTime.Now), linesToExamine.Count, step));
                var itemNo = line.Varenr.Trim();

                if (!items.ContainsKey(itemNo))
                {
                    Log.WarnFormat("Item {0} does not exists, but is marked found in head [{1}] - Skipping", line.Varenr, head.Kode);
                    continue;
                }

                var item = items[itemNo];

                // Supplier number comes from the line, start date from the head and currency from
                // the creditor; variant and unit are empty and minimum quantity is 0, the same key
                // updateZeroPurchasePrices builds.
                var key = new ItemPurchasePrice.ItemPurchasePriceKey
                {
                    Variantkode = string.Empty,
                    Leverandørnr = line.Kreditornr.Trim(),
                    MinAntal = 0,
                    Startdato = head.PrisGælderFra,
                    Enhedskode = string.Empty,
                    Valutakode = creditor.Valutakode.Trim(),
                    Varenr_ = itemNo
                };

                bool existingRow = purchasePrices.ContainsKey(key);

                ItemPurchasePrice row;

                if (existingRow)
                {
                    row = purchasePrices[key];
                }
                else
                {
                    row = new ItemPurchasePrice();
                    row.Init();
                    row.Leverandørnr = key.Leverandørnr;
                    row.Startdato = key.Startdato;
                    row.Valutakode = key.Valutakode;
                    row.Varenr_ = key.Varenr_;
                    row.IsDirty = true;
                }

                row.Stregkode = line.EANNr;
                row.LevVarenr = line.Lev_Varenr;
                row.Slutdato = head.PrisGælderTil;

                // Nullable addition: if the line price or the import cost is null, the sum is null
                // and the gross price becomes 0; otherwise 100 plus 5 gives 105.
                row.BruttoKøbspris = (line.Købspris + head.HjemtagelsesOmkostning) ?? 0;

                var netto = row.BruttoKøbspris;

                // A positive head rate applies the row's own Rabatsats and Bonus when either is
                // positive, otherwise the head's rate; for example gross 200, Rabatsats 10 and
                // Bonus 5 give 200 × 90 / 100 × 95 / 100 = 171.
                if (head.LevRabatsats > 0)
                {
                    if (row.Rabatsats > 0 || row.Bonus > 0)
                    {
                        netto = row.BruttoKøbspris *
                                (100 - row.Rabatsats) / 100 *
                                (100 - row.Bonus) / 100;
                    }
                    else
                    {
                        netto = row.BruttoKøbspris * ((100 - head.LevRabatsats) / 100);
                    }
                }
                else //Varerabatgruppe
                {
                    if (creditorDiscountGroups.ContainsKey(item.Varerabatgruppe))
                    {
                        var discounts = creditorDiscountGroups[item.Varerabatgruppe];
                        row.Bonus = discounts.BonusPct;
                        row.Rabatsats = discounts.RabatPct;

                        // A zero gross still takes the group's rates but leaves the net price at
                        // 0.
                        if (row.BruttoKøbspris > 0)
                        {
                            netto = (netto * (100 - row.Rabatsats) / 100) * (100 - row.Bonus) / 100;
                        }
                    }
                }

                row.Købspris = netto;
                row.KøbsPrisDkk = netto;

                row.BruttoprisUdløser = line.BruttoprisUdløser ?? 0;
                row.ListeprisUdløser = line.ListeprisUdløser;

                if (currency != null)
                {
                    // The rate is divided by 100, so a net of 171 at a rate of 745 gives 1273.95.
                    row.KøbsPrisDkk = (row.Købspris * currency.ValutaKursKøbspris / 100);
                }
                else
                {
                    row.KøbsPrisDkk = row.Købspris;
                }

                //1: We get category from "Varerabatgruppe" from Nav-Item
                if (ItemCategoryCache.Instance.ContainsKey(item.Varerabatgruppe))
                {
                    // 2: We take the discount from that, and set it on the sales-discount field
                    row.SalgsRabat = ItemCategoryCache.Instance[item.Varerabatgruppe].RabatSatsSalg;
                }

                // Null sales values from the line become 0.
                row.Salgspris = line.Salgspris ?? 0;
                row.SalgsprisOpdater = line.SalgsprisOpdater ?? 0;

                // New rows are queued, added to purchasePrices and registered with AddItemKey;
                // existing rows are written through UpdatePrice.
                if (existingRow)
                {
                    row.UpdatePrice();
                }
                else
                {
                    ItemPurchasePrice.Add(row);
                    purchasePrices.Add(key, row);
                    ItemPurchasePrice.AddItemKey(row.Varenr_);
                }
            }

            if (BulkInsertQueue<ItemPurchasePrice>.Instance.Count > 0)
            {
                BulkInsertQueue<ItemPurchasePrice>.Instance.SubmitSqlQueue();
            }

            ItemPurchasePrice.SubmitChanges();
        }

        /// <summary>
        /// Handles lines priced zero or below by filling barcode, end date, currency, supplier item
        /// number and the discount group's bonus; it leaves the price fields as they are.
        /// </summary>
        private void updateZeroPurchasePrices()
        {
            //Resets the tracker if we are in a loop (Both purchasePrice insert and update)
            ItemPurchasePrice.ResetItemKeyTracker();

            // Runs after updatePurchasePrices, so a key created there is found here as existing.
            var linesToExamine = lines.Where(p => p.Købspris <= 0).ToList();
            int step = 0;

            foreach (var line in linesToExamine)
            {
                step++;
                onProgressChanged(new PriceUpdateStartedEventArgs(head.Kode, PriceUpdateStartedEventArgs.ProcessingStages.ZeroPurchasePrices,
                        string.Format("Processing item {0} @ {1:dd-MM-yyyy HH:mm:ss}", line.Varenr, DateTime.Now), linesToExamine.Count, step));

                var itemNo = line.Varenr.Trim();

                if (!items.ContainsKey(itemNo))
                {
                    Log.WarnFormat("Item {0} does not exists, but is marked found in head [{1}] - Skipping", line.Varenr, head.Kode);
                    continue;
                }

                var item = items[itemNo];

                var key = new ItemPurchasePrice.ItemPurchasePriceKey
                {
                    Variantkode = string.Empty,
                    Leverandørnr = line.Kreditornr.Trim(),
                    MinAntal = 0,
                    Startdato = head.PrisGælderFra,
                    Enhedskode = string.Empty,
                    Valutakode = creditor.Valutakode.Trim(),
                    Varenr_ = itemNo
                };

                bool existingRow = purchasePrices.ContainsKey(key);

                ItemPurchasePrice row;

                if (existingRow)
                {
                    row = purchasePrices[key];
                }
                else
                {
                    row = new ItemPurchasePrice();
                    row.Init();
                    row.Leverandørnr = key.Leverandørnr;
                    row.Startdato = key.Startdato;
                    row.Valutakode = key.Valutakode;
                    row.Varenr_ = key.Varenr_;
                    row.IsDirty = true;
                }

                // Only Bonus is taken from the group here; Rabatsats is left unchanged.
                if (creditorDiscountGroups.ContainsKey(item.Varerabatgruppe))
                {
                    var discounts = creditorDiscountGroups[item.Varerabatgruppe];
                    row.Bonus = discounts.BonusPct;
                }

                row.Stregkode = line.EANNr;
                row.Slutdato = head.PrisGælderTil;
                row.Valutakode = creditor.Valutakode;
                row.LevVarenr = line.Lev_Varenr;

                // Unlike the positive pass, new rows here are not registered with AddItemKey.
                if (existingRow)
                {
                    row.UpdatePrice();
                }
                else
                {
                    ItemPurchasePrice.Add(row);
                    purchasePrices.Add(key, row);
                }
            }

            try
            {
                if (BulkInsertQueue<ItemPurchasePrice>.Instance.Count > 0)
                {
                    BulkInsertQueue<ItemPurchasePrice>.Instance.SubmitSqlQueue();
                }

                ItemPurchasePrice.SubmitChanges();
            }
            catch (SqlException ex)
            {
                // SQL Server error 1205 means this session was chosen as a deadlock victim; the
                // submit is retried once, and a second failure is not caught here.
                if (ex.Number == 1205)
                {
                    //Deadlock - We will retry at one
                    Log.Warn("Deadlock. Retrying...");
                    if (BulkInsertQueue<ItemPurchasePrice>.Instance.Count > 0)
                    {
                        BulkInsertQueue<ItemPurchasePrice>.Instance.SubmitSqlQueue();
                    }

                    ItemPurchasePrice.SubmitChanges();
                }
                else
                {
                    throw;
                }
            }
        }

        private void markDone()
        {
            head.MarkDone();
        }
    }

    /// <summary>
    /// Thrown by updateSupplierStock when the head has no supplier.
    /// </summary>
    public class PriceUpdateException : Exception
    {
        public PriceUpdateException(string message)
            : base(message)
        {
        }
    }
}
