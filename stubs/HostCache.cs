// Stand-in for the ASP.NET host's cache (System.Web's HttpRuntime.Cache), which is not on these
// machines: only the members that IISTimer calls, handing on to System.Runtime.Caching's
// MemoryCache. Its expiry is checked on a 20-second beat, as the ASP.NET cache's is.
using System;
using System.Runtime.Caching;

namespace System.Web
{
    public static class HttpRuntime
    {
        public static Caching.Cache Cache { get; } = new Caching.Cache();
    }
}

namespace System.Web.Caching
{
    public class CacheDependency { }
    public enum CacheItemPriority { NotRemovable }
    public enum CacheItemRemovedReason { Removed = 1, Expired }
    public delegate void CacheItemRemovedCallback(String key, Object value, CacheItemRemovedReason reason);

    public sealed class Cache
    {
        public static readonly DateTime NoAbsoluteExpiration = DateTime.MaxValue;
        public static readonly TimeSpan NoSlidingExpiration = TimeSpan.Zero;
        private readonly MemoryCache _Store = MemoryCache.Default;

        // Every caller passes NoAbsoluteExpiration, no dependencies and NotRemovable.
        public Object Add(String key, Object value, CacheDependency dependencies, DateTime absoluteExpiration,
           TimeSpan slidingExpiration, CacheItemPriority priority, CacheItemRemovedCallback onRemoveCallback)
        {
            CacheItemPolicy policy = new CacheItemPolicy { Priority = System.Runtime.Caching.CacheItemPriority.NotRemovable };
            if (slidingExpiration != NoSlidingExpiration)
                policy.SlidingExpiration = slidingExpiration;
            if (onRemoveCallback != null)
                policy.RemovedCallback = args => onRemoveCallback(args.CacheItem.Key, args.CacheItem.Value,
                   args.RemovedReason == CacheEntryRemovedReason.Expired ? CacheItemRemovedReason.Expired : CacheItemRemovedReason.Removed);
            return _Store.AddOrGetExisting(key, value, policy);
        }

        public Object Get(String key) { return _Store.Get(key); }
        public Object this[String key] { get { return _Store.Get(key); } }
        public Object Remove(String key) { return _Store.Remove(key); }
    }
}
