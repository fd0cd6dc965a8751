/*
 * Cache contract with object keys. Entries take long sliding and absolute expirations, which
 * default to one constant, or full MemoryCacheEntryOptions.
 */
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Utils;
using Microsoft.Extensions.Caching.Memory;

namespace ESRI.ArcGIS.WebAdaptor.WebAdaptor.Framework
{
    public interface IWebAdaptorCache
    {
        int Count { get; }
        /// <summary>
        /// Callers cast the result and treat null as a miss.
        /// </summary>
        object GetObjectFromCache(object key);
        void AddObjectToCache(object key, object value, long slidingExpiration = WebAdaptorConstants.DEFAULT_CACHE_EXPIRATION, long absoluteExpiration = WebAdaptorConstants.DEFAULT_CACHE_EXPIRATION);
        void AddObjectToCache(object key, object value, MemoryCacheEntryOptions options);
        void RemoveObjectFromCache(object key);
    }
}
