/*
 * Keeps one lazily built, process-wide item-category cache: Instance creates it with
 * double-checked locking, and LoadCache copies each key/category pair from ItemCategory's cache
 * dictionary through Add. Reset clears the shared reference under the lock that creation uses.
 */
using System.Collections.Generic;
using PriceUpdater.Processor.Data.DTO;

namespace PriceUpdater.Processor.Business.Cache
{
    public class ItemCategoryCache : CacheBase<string, ItemCategory>
    {
        private static readonly object SyncRoot = new object();

        private static ItemCategoryCache _instance;

        private ItemCategoryCache()
        {
        }

        public static ItemCategoryCache Instance
        {
            get
            {
                if (_instance != null) return _instance;
                lock (SyncRoot)
                {
                    // Second check under the lock stops two threads that both missed the first
                    // check from each building a cache.
                    if (_instance != null) return _instance;

                    var cache = new ItemCategoryCache();
                    System.Threading.Thread.MemoryBarrier();
                    _instance = cache;
                }

                return _instance;
            }
        }

        protected override void LoadCache()
        {
            var cacheDictionary = new ItemCategory().GetCacheDictionary();

            foreach (KeyValuePair<string, ItemCategory> itemcategory in cacheDictionary)
            {
                Add(itemcategory.Key, itemcategory.Value);
            }
        }

        /// <summary>
        /// Callers that already hold the old instance keep using it; only later Instance reads get
        /// a new cache.
        /// </summary>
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
