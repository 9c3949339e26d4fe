// Stand-in for nopCommerce's Nop.Core library: only the types and members the PayPal Fastlane plug-in calls,
// written from its call sites.
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;

namespace Nop.Core
{
    public abstract class BaseEntity
    {
        public int Id { get; set; }
    }

    public class NopException : Exception
    {
        public NopException(string message) : base(message) { }
    }

    public interface IWorkContext
    {
        Task<Customer> GetCurrentCustomerAsync();
        Task<Currency> GetWorkingCurrencyAsync();
        Task<Language> GetWorkingLanguageAsync();
        Task<TaxDisplayType> GetTaxDisplayTypeAsync();
    }

    public interface IStoreContext
    {
        Task<Store> GetCurrentStoreAsync();

        /// <summary>The store whose settings the admin edits; 0 for all stores</summary>
        Task<int> GetActiveStoreScopeConfigurationAsync();
    }

    public interface IWebHelper
    {
        /// <summary>The URL of the current store, ending with "/"</summary>
        string GetStoreLocation();
    }
}

namespace Nop.Core.Configuration
{
    /// <summary>A settings class: each public property is one setting</summary>
    public interface ISettings { }
}

namespace Nop.Core.Caching
{
    public class CacheKey
    {
        public CacheKey(string key)
        {
            Key = key;
        }

        public string Key { get; set; }

        /// <summary>Minutes</summary>
        public int CacheTime { get; set; } = 60;
    }

    public static class NopEntityCacheDefaults<TEntity> where TEntity : BaseEntity
    {
        public static string Prefix => $"Nop.{typeof(TEntity).Name.ToLowerInvariant()}.";
    }

    public interface IStaticCacheManager
    {
        CacheKey PrepareKey(CacheKey cacheKey, params object[] cacheKeyParameters);
        CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);
        Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire);
        Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);
    }

    /// <summary>In-memory cache: entries live for their key's CacheTime</summary>
    public class MemoryStaticCacheManager : IStaticCacheManager
    {
        private readonly ConcurrentDictionary<string, (object Value, DateTime ExpiresUtc)> _entries = new();

        public CacheKey PrepareKey(CacheKey cacheKey, params object[] cacheKeyParameters)
        {
            // This stub replaces only a single entity argument with its Id. nopCommerce's manager
            // also turns collections of ids or entities into a hash; here they are passed to
            // string.Format unchanged.
            var parameters = cacheKeyParameters.Select(p => p is BaseEntity entity ? entity.Id : p).ToArray();
            return new CacheKey(string.Format(cacheKey.Key, parameters)) { CacheTime = cacheKey.CacheTime };
        }

        public CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters)
        {
            return PrepareKey(cacheKey, cacheKeyParameters);
        }

        public async Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire)
        {
            if (_entries.TryGetValue(key.Key, out var entry) && entry.ExpiresUtc > DateTime.UtcNow)
                return (T)entry.Value;

            var value = await acquire();
            if (value != null && key.CacheTime > 0)
                _entries[key.Key] = (value, DateTime.UtcNow.AddMinutes(key.CacheTime));

            return value;
        }

        public Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters)
        {
            _entries.TryRemove(PrepareKey(cacheKey, cacheKeyParameters).Key, out _);
            return Task.CompletedTask;
        }
    }
}

namespace Nop.Core.Http.Extensions
{
    public static class SessionExtensions
    {
        public static async Task SetAsync<T>(this ISession session, string key, T value)
        {
            await session.LoadAsync();
            session.SetString(key, JsonConvert.SerializeObject(value));
        }

        public static async Task<T> GetAsync<T>(this ISession session, string key)
        {
            await session.LoadAsync();
            var value = session.GetString(key);
            return value == null ? default : JsonConvert.DeserializeObject<T>(value);
        }
    }
}

namespace Nop.Core.Infrastructure
{
    /// <summary>A plug-in's start-up code, run by the host</summary>
    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);
        void Configure(IApplicationBuilder application);
        int Order { get; }
    }

    public class EngineContext
    {
        private readonly IServiceProvider _root;
        private readonly IHttpContextAccessor _httpContextAccessor;

        private EngineContext(IServiceProvider root)
        {
            _root = root;
            _httpContextAccessor = root.GetService<IHttpContextAccessor>();
        }

        public static EngineContext Current { get; private set; }

        /// <summary>Called by the host once its services are built</summary>
        public static void Create(IServiceProvider root)
        {
            Current = new EngineContext(root);
        }

        private static readonly AsyncLocal<IServiceProvider> _scope = new();

        /// <summary>Sets the scope that work outside a request (the host's start) resolves from</summary>
        public static void UseScope(IServiceProvider scope)
        {
            _scope.Value = scope;
        }

        /// <summary>Resolves from the current request's scope, else from the scope set for the running work</summary>
        public T Resolve<T>() where T : class
        {
            var provider = _httpContextAccessor?.HttpContext?.RequestServices ?? _scope.Value ?? _root;
            // GetRequiredService throws when T is not registered. nopCommerce's engine resolves
            // with GetService and returns null instead.
            return provider.GetRequiredService<T>();
        }
    }
}
