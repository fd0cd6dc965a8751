/*
 * Wraps an injected memory cache so callers can read, store and remove entries by key, with
 * expirations given in seconds. Lookups and removals with a null key do nothing.
 */
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Utils;
using System;
using Microsoft.Extensions.Caching.Memory;

namespace ESRI.ArcGIS.WebAdaptor.WebAdaptor.Framework.Implementation
{
    public class WebAdaptorCache : IWebAdaptorCache
    {
        private readonly MemoryCache _cache;
        public int Count => _cache.Count;
        public WebAdaptorCache(IMemoryCache cache)
        {
            // The cast to MemoryCache is what makes Count available, and it throws if a different
            // IMemoryCache implementation is injected.
            _cache = (MemoryCache)cache;
        }

        public object GetObjectFromCache(object key)
        {
            object obj = null;
            if (_cache != null && key != null)
            {
                _cache.TryGetValue(key, out obj);
            }
            return obj;
        }

        public void AddObjectToCache(object key, object value, long slidingExpiration = WebAdaptorConstants.DEFAULT_CACHE_EXPIRATION, long absoluteExpiration = WebAdaptorConstants.DEFAULT_CACHE_EXPIRATION)
        {
            if (key != null && value != null)
            {
                if (_cache.TryGetValue(key, out string _))
                {
                    _cache.Remove(key);
                }
                var options = new MemoryCacheEntryOptions();
                // A value of zero or below leaves that expiration unset; for example, sliding 0
                // and absolute 300 makes the entry expire 300 seconds after it is added, however
                // often it is read.
                if (slidingExpiration > 0)
                {
                    options.SetSlidingExpiration(TimeSpan.FromSeconds(slidingExpiration));
                }
                if (absoluteExpiration > 0)
                {
                    options.SetAbsoluteExpiration(TimeSpan.FromSeconds(absoluteExpiration));
                }

                _cache.Set(key, value, options);
            }
        }

        /// <summary>
        /// The key, value and options are passed to Set unchanged, without the null checks of the
        /// other overload.
        /// </summary>
        public void AddObjectToCache(object key, object value, MemoryCacheEntryOptions options)
        {
            _cache.Set(key, value, options);
        }

        public void RemoveObjectFromCache(object key)
        {
            if (key != null)
            {
                if (_cache != null && _cache.TryGetValue(key, out _))
                {
                    _cache.Remove(key);
                }
            }
        }
    }
}
