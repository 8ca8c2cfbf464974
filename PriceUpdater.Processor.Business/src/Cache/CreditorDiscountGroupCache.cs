/*
 * Keeps one cache of creditor discount groups per supplier in a static dictionary, with every
 * access under one lock. Each cache fills itself through loadCache(supplier) in its own
 * constructor. The base constructor runs first and calls the parameterless LoadCache, which is
 * left empty here. An entry with no rows counts as missing and is rebuilt, and Reset drops every
 * supplier's cache at once.
 */
using PriceUpdater.Processor.Data.DTO;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading;

namespace PriceUpdater.Processor.Business.Cache
{
    public class CreditorDiscountGroupCache : CacheBase<string, CreditorDiscountGroup>
    {
        private static Dictionary<string, CreditorDiscountGroupCache> _caches;
        private static readonly object syncRoot = new object();

        private CreditorDiscountGroupCache(string supplier)
        {
            loadCache(supplier);
        }

        public static CreditorDiscountGroupCache Instance(string supplier)
        {
            lock (syncRoot)
            {
                Thread.MemoryBarrier();

                if (_caches == null)
                {
                    _caches = new Dictionary<string, CreditorDiscountGroupCache>();
                }

                // A supplier whose cache is empty is reloaded on every call, including a cache
                // that PriceUpdate cleared after a failure.
                if (_caches.ContainsKey(supplier) && _caches[supplier].Count > 0)
                {
                    return _caches[supplier];
                }

                var newItem = new CreditorDiscountGroupCache(supplier);

                // Replaces the empty entry instead of adding, because Dictionary.Add throws for a
                // key that is already present.
                if (_caches.ContainsKey(supplier))
                {
                    _caches[supplier] = newItem;
                }
                else
                {
                    _caches.Add(supplier, newItem);
                }

                return _caches[supplier];
            }
        }

        private void loadCache(string supplier)
        {
            Log.InfoFormat("Loaded cache [CreditorDiscountGroup] for supplier {0}", supplier);

            foreach (var discountGroup in new CreditorDiscountGroup().GetRowsForSupplier(supplier))
            {
                Add(discountGroup.Key, discountGroup.Value);
            }
        }

        /// <summary>
        /// Runs from the base constructor before the supplier is known, so it stays empty and
        /// loadCache does the loading.
        /// </summary>
        protected override void LoadCache()
        {
        }

        public static void Reset()
        {
            lock (syncRoot)
            {
                Thread.MemoryBarrier();
                _caches = null;
            }
        }
    }
}
