using Microsoft.Extensions.Caching.Memory;

namespace ESRI.ArcGIS.WebAdaptor.WebAdaptor.Framework
{
    public interface IWebAdaptorCache
    {
        int Count { get; }
        object GetObjectFromCache(object key);
        /// <summary>
        /// Both expirations default to 6000 when not given.
        /// </summary>
        void AddObjectToCache(object key, object value, long slidingExpiration = 6000L, long absoluteExpiration = 6000L);
        void AddObjectToCache(object key, object value, MemoryCacheEntryOptions options);
        void RemoveObjectFromCache(object key);
    }
}
