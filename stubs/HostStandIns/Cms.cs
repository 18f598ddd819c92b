/*
 * Stand-in for the CMS's service locator, object cache, site, URL and edit-link services
 * (EPiServer, EPiServer.ServiceLocation, EPiServer.Framework.Cache, EPiServer.Web,
 * EPiServer.Web.Routing, EPiServer.Editor); not the real CMS. AddCmsStandIn registers them with
 * the in-memory ContentStore, as a CMS host would.
 */
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Cache;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using EPiServer.Web.Routing;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.ServiceLocation
{
    /// <summary>The container the host has built; the host sets it once at start.</summary>
    public static class ServiceLocator
    {
        public static IServiceProvider Current { get; set; } = default!;
    }

    /// <summary>Resolves the service from the service locator each time it is read.</summary>
    public readonly struct Injected<T> where T : notnull
    {
        public T Service => ServiceLocator.Current.GetRequiredService<T>();
    }

    public static class CmsServiceCollectionExtensions
    {
        public static IServiceCollection AddCmsStandIn(this IServiceCollection services)
        {
            services.AddSingleton<ContentStore>();
            services.AddSingleton<IContentLoader>(provider => provider.GetRequiredService<ContentStore>());
            services.AddSingleton<IContentVersionRepository>(provider => provider.GetRequiredService<ContentStore>());
            services.AddSingleton<IContentEvents>(provider => provider.GetRequiredService<ContentStore>());
            services.AddSingleton<UrlResolver>();
            services.AddSingleton<IUrlResolver>(provider => provider.GetRequiredService<UrlResolver>());
            services.AddSingleton<IObjectInstanceCache, ObjectInstanceCache>();
            return services;
        }
    }
}

namespace EPiServer.Framework.Cache
{
    public enum CacheTimeoutType
    {
        Sliding
    }

    public enum ReadStrategy
    {
        Wait
    }

    public class CacheEvictionPolicy(TimeSpan expiration, CacheTimeoutType timeoutType)
    {
        public TimeSpan Expiration { get; } = expiration;
        public CacheTimeoutType TimeoutType { get; } = timeoutType;
    }

    public interface IObjectInstanceCache
    {
        object? Get(string key);
        T ReadThrough<T>(string key, Func<T> readValue, Func<T, CacheEvictionPolicy> evictionPolicy, ReadStrategy readStrategy);
        void Remove(string key);
    }

    /// <summary>
    /// An in-memory cache. On a miss the value is read once, under a lock, so callers waiting on
    /// the same key get that value; a read that throws caches nothing.
    /// </summary>
    public class ObjectInstanceCache : IObjectInstanceCache
    {
        private readonly MemoryCache _cache = new(new MemoryCacheOptions());

        public object? Get(string key) => _cache.Get(key);

        public void Remove(string key) => _cache.Remove(key);

        public T ReadThrough<T>(string key, Func<T> readValue, Func<T, CacheEvictionPolicy> evictionPolicy, ReadStrategy readStrategy)
        {
            lock (_cache)
            {
                if (_cache.TryGetValue(key, out var cached) && cached is T value)
                {
                    return value;
                }

                value = readValue();
                _cache.Set(key, value, new MemoryCacheEntryOptions { SlidingExpiration = evictionPolicy(value).Expiration });
                return value;
            }
        }
    }
}

namespace EPiServer
{
    /// <summary>Reads the cache that the host registered.</summary>
    public static class CacheManager
    {
        public static object? Get(string key) => ServiceLocator.Current.GetRequiredService<IObjectInstanceCache>().Get(key);
    }
}

namespace EPiServer.Web
{
    public enum ContextMode
    {
        Edit
    }

    /// <summary>The site being served; the host sets its URL.</summary>
    public class SiteDefinition
    {
        public static SiteDefinition Current { get; set; } = new();

        public Uri? SiteUrl { get; set; }
    }
}

namespace EPiServer.Web.Routing
{
    public class VirtualPathArguments
    {
        public ContextMode ContextMode { get; set; }
        public bool ForceAbsolute { get; set; }
    }

    public interface IUrlResolver
    {
        string GetUrl(ContentReference contentLink, string? language, VirtualPathArguments arguments);
    }

    /// <summary>
    /// The stand-in has no routes, so no content has a public URL and callers fall back to the
    /// edit link of PageEditing.
    /// </summary>
    public class UrlResolver : IUrlResolver
    {
        public static UrlResolver Current => ServiceLocator.Current.GetRequiredService<UrlResolver>();

        public string GetUrl(ContentReference contentLink, string? language, VirtualPathArguments arguments) => string.Empty;
    }
}

namespace EPiServer.Editor
{
    /// <summary>Site-relative links to a content item in edit mode.</summary>
    public static class PageEditing
    {
        public static string GetEditUrl(ContentReference contentLink) => $"/edit/{contentLink.ID}";

        public static string GetEditUrlForLanguage(ContentReference contentLink, string language) => $"/edit/{language}/{contentLink.ID}";
    }
}
