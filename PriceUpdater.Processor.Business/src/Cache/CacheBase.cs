/*
 * Base for dictionary-backed caches: the protected constructor logs, then calls the subclass's
 * LoadCache, so each cache is filled before the subclass constructor body runs.
 */
using System.Collections.Generic;
using log4net;

namespace PriceUpdater.Processor.Business.Cache
{
    public abstract class CacheBase<TID, TValue> : Dictionary<TID, TValue>
    {
        public readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        protected CacheBase()
        {
            Log.InfoFormat("Loaded cache for [{0}]", typeof(TValue));

            LoadCache();
        }

        protected abstract void LoadCache();
    }
}
