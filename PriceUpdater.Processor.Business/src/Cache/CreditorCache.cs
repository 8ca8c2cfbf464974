/*
 * Lazily builds one shared dictionary of creditors keyed by string, filled once from
 * Creditor.GetCacheDictionary by the base constructor; Reset drops it so the next Instance access
 * rebuilds it.
 */
using PriceUpdater.Processor.Data.DTO;
using System.Data.SqlClient;
using System.Threading;

namespace PriceUpdater.Processor.Business.Cache
{
    public class CreditorCache : CacheBase<string, Creditor>
    {
        private static CreditorCache _instance;
        private static readonly object SyncRoot = new object();

        private CreditorCache()
        {

        }

        public static CreditorCache Instance
        {
            get
            {
                // Double-checked lock: the unlocked test skips locking once built, and the inner
                // test stops two threads that both saw null from each building a cache.
                if (_instance != null) return _instance;

                lock (SyncRoot)
                {
                    if (_instance != null) return _instance;

                    var instance = new CreditorCache();
                    // Keeps the loading writes from being reordered after the reference is
                    // published, so another thread never sees a half-filled dictionary.
                    Thread.MemoryBarrier();
                    _instance = instance;
                }
                return _instance;
            }
        }

        protected override void LoadCache()
        {
            foreach (var creditor in new Creditor().GetCacheDictionary())
            {
                Add(creditor.Key, creditor.Value);
            }
        }

        public static void Reset()
        {
            lock (SyncRoot)
            {
                Thread.MemoryBarrier();
                _instance = null;
            }
        }
    }
}
