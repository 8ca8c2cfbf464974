/*
 * Keeps one lazily built, process-wide currency cache: Instance creates it with double-checked
 * locking, and LoadCache copies each entry of the dictionary from a new Currency into it through
 * Add. Reset clears the shared reference under the same lock, so the next Instance read builds a
 * new cache.
 */
using System.Collections.Generic;
using PriceUpdater.Processor.Data.DTO;

namespace PriceUpdater.Processor.Business.Cache
{
    public class CurrencyCache : CacheBase<string, Currency>
    {
        private static readonly object SyncRoot = new object();

        private static CurrencyCache _instance;

        private CurrencyCache()
        {
        }

        public static CurrencyCache Instance
        {
            get
            {
                if (_instance != null) return _instance;
                lock (SyncRoot)
                {
                    // Checked again inside the lock because another thread may have published an
                    // instance while this one waited.
                    if (_instance != null) return _instance;

                    var cache = new CurrencyCache();
                    // The barrier keeps construction writes ahead of publishing the reference, so
                    // lock-free readers never get a half-built object.
                    System.Threading.Thread.MemoryBarrier();
                    _instance = cache;
                }

                return _instance;
            }
        }

        protected override void LoadCache()
        {
            var currencies = new Currency().GetDictionary();

            foreach (KeyValuePair<string, Currency> currency in currencies)
            {
                Add(currency.Key, currency.Value);
            }
        }

        public static void Reset()
        {
            lock (SyncRoot)
            {
                System.Threading.Thread.MemoryBarrier();
                _instance = null;
            }
        }
    }
}
