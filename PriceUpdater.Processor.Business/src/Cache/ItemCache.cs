/*
 * Keeps one lazily built, process-wide item cache: Instance publishes it with double-checked
 * locking, and LoadCache fills it with each key/item pair from Item's cache dictionary.
 */
using System.Collections.Generic;
using PriceUpdater.Processor.Data.DTO;

namespace PriceUpdater.Processor.Business.Cache
{
    public class ItemCache : CacheBase<string, Item>
    {
        private static readonly object SyncRoot = new object();

        private static ItemCache _instance;

        private ItemCache()
        {
        }

        public static ItemCache Instance
        {
            get
            {
                // Fast path without locking once an instance has been published.
                if (_instance != null) return _instance;
                lock (SyncRoot)
                {
                    if (_instance != null) return _instance;

                    var cache = new ItemCache();
                    System.Threading.Thread.MemoryBarrier();
                    _instance = cache;
                }

                return _instance;
            }
        }

        protected override void LoadCache()
        {
            var cacheDictionary = new Item().GetCacheDictionary();

            // Keys come straight from the dictionary, so the cache uses the same string keys.
            foreach (KeyValuePair<string, Item> item in cacheDictionary)
            {
                Add(item.Key, item.Value);
            }
        }
    }
}
