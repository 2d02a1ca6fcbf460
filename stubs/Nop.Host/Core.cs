// Stands in for the e-commerce host program (Nop.Core): only the members that the plug-in calls, kept in memory.
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Customers;

namespace Nop.Core
{
    public class Store
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Url { get; set; }
    }

    public static class MimeTypes
    {
        public const string TextPlain = "text/plain";
    }

    public interface IStoreContext
    {
        Task<Store> GetCurrentStoreAsync();
        Task<int> GetActiveStoreScopeConfigurationAsync();
    }

    /// <summary>The host's stores; the admin's store scope is picked by the "storeScope" query value.</summary>
    public class StoreContext : IStoreContext
    {
        public static List<Store> Stores { get; } = new();
        private readonly IHttpContextAccessor _httpContextAccessor;

        public StoreContext(IHttpContextAccessor httpContextAccessor) => _httpContextAccessor = httpContextAccessor;

        /// <summary>
        /// Always returns the first listed store, and throws when the list is empty. nopCommerce
        /// instead matches the store to the request's host and falls back to the first store.
        /// </summary>
        public Task<Store> GetCurrentStoreAsync() => Task.FromResult(Stores.First());

        /// <summary>
        /// nopCommerce reads the scope from the current customer's saved attributes and gives 0
        /// when fewer than two stores exist. Here any listed store id in the query counts, even
        /// with one store.
        /// </summary>
        public Task<int> GetActiveStoreScopeConfigurationAsync()
        {
            var value = _httpContextAccessor.HttpContext?.Request.Query["storeScope"].ToString();
            return Task.FromResult(int.TryParse(value, out var id) && Stores.Any(s => s.Id == id) ? id : 0);
        }
    }

    public interface IWorkContext
    {
        Task<Customer> GetCurrentCustomerAsync();
    }

    public class WorkContext : IWorkContext
    {
        /// <summary>The customer of every request, as the host's sign-in would give it.</summary>
        public static Customer CurrentCustomer { get; set; }

        /// <summary>
        /// This stub can return null. nopCommerce creates and returns a guest customer when nobody
        /// is signed in.
        /// </summary>
        public Task<Customer> GetCurrentCustomerAsync() => Task.FromResult(CurrentCustomer);
    }
}

namespace Nop.Services.Helpers
{
    /// <summary>Used by the plug-in through this namespace.</summary>
    public interface IWebHelper
    {
        string GetStoreLocation(bool? useSsl = null);
        bool IsAjaxRequest(HttpRequest request);
        string GetCurrentIpAddress();
    }

    public class WebHelper : IWebHelper
    {
        private readonly IHttpContextAccessor _httpContextAccessor;

        public WebHelper(IHttpContextAccessor httpContextAccessor) => _httpContextAccessor = httpContextAccessor;

        /// <summary>
        /// useSsl is ignored here, and the request's own scheme is used.
        /// </summary>
        public string GetStoreLocation(bool? useSsl = null)
        {
            var request = _httpContextAccessor.HttpContext?.Request;
            return request == null ? "/" : $"{request.Scheme}://{request.Host}{request.PathBase}/";
        }

        public bool IsAjaxRequest(HttpRequest request)
            => request.Headers.XRequestedWith == "XMLHttpRequest";

        public string GetCurrentIpAddress()
            => _httpContextAccessor.HttpContext?.Connection.RemoteIpAddress?.ToString() ?? string.Empty;
    }
}

namespace Nop.Core.Domain.Customers
{
    public class Customer
    {
        public int Id { get; set; }
        public string SystemName { get; set; }
        public List<string> RoleSystemNames { get; set; } = new();
    }
}

namespace Nop.Core.Domain.Directory
{
    public class Country
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string TwoLetterIsoCode { get; set; }
    }
}

namespace Nop.Core.Configuration
{
    public interface ISettings
    {
    }
}

namespace Nop.Core.Domain.Cms
{
    public class WidgetSettings : Nop.Core.Configuration.ISettings
    {
        public List<string> ActiveWidgetSystemNames { get; set; } = new();
    }
}

namespace Nop.Core.Caching
{
    public class CacheKey
    {
        public CacheKey(string key) => Key = key;
        public string Key { get; }
        /// <summary>Minutes an entry is kept.</summary>
        public int CacheTime { get; set; } = 60;
    }

    public interface IStaticCacheManager
    {
        Task<T> GetAsync<T>(CacheKey key);
        Task SetAsync(CacheKey key, object data);
        Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);
        Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters);
    }

    public class MemoryCacheManager : IStaticCacheManager
    {
        private readonly ConcurrentDictionary<string, (object Data, DateTime Expires)> _entries = new();

        public Task<T> GetAsync<T>(CacheKey key)
        {
            if (_entries.TryGetValue(key.Key, out var entry) && entry.Expires > DateTime.UtcNow && entry.Data is T data)
                return Task.FromResult(data);
            _entries.TryRemove(key.Key, out _);
            return Task.FromResult(default(T));
        }

        public Task SetAsync(CacheKey key, object data)
        {
            if (data != null && key.CacheTime > 0)
                _entries[key.Key] = (data, DateTime.UtcNow.AddMinutes(key.CacheTime));
            return Task.CompletedTask;
        }

        /// <summary>
        /// cacheKeyParameters are ignored, so a key with format placeholders is removed as its
        /// unformatted text. nopCommerce formats the key with the parameters first.
        /// </summary>
        public Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters)
        {
            _entries.TryRemove(cacheKey.Key, out _);
            return Task.CompletedTask;
        }

        /// <summary>
        /// prefixParameters are ignored here too. nopCommerce formats the prefix with them first.
        /// </summary>
        public Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters)
        {
            foreach (var key in _entries.Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                _entries.TryRemove(key, out _);
            return Task.CompletedTask;
        }
    }
}

namespace Nop.Core.Infrastructure
{
    using Microsoft.AspNetCore.Builder;
    using Microsoft.Extensions.Configuration;

    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);
        void Configure(IApplicationBuilder application);
        int Order { get; }
    }

    /// <summary>Resolves from the current request's services, else from the scope the host has set.</summary>
    public class NopEngine
    {
        public IServiceProvider ServiceProvider { get; set; }

        public T Resolve<T>() where T : class
        {
            var accessor = ServiceProvider.GetService<IHttpContextAccessor>();
            return (accessor?.HttpContext?.RequestServices ?? ServiceProvider).GetRequiredService<T>();
        }
    }

    public static class EngineContext
    {
        public static NopEngine Current { get; } = new();
    }

    public interface INopFileProvider
    {
        string MapPath(string path);
        bool FileExists(string filePath);
        DateTime GetLastWriteTimeUtc(string path);
        Task<byte[]> ReadAllBytesAsync(string filePath);
    }

    public class NopFileProvider : INopFileProvider
    {
        private readonly string _root;

        public NopFileProvider(string root) => _root = root;

        public string MapPath(string path)
            => Path.Combine(_root, path.TrimStart('~', '/').Replace('/', Path.DirectorySeparatorChar));

        public bool FileExists(string filePath) => File.Exists(filePath);
        public DateTime GetLastWriteTimeUtc(string path) => File.GetLastWriteTimeUtc(path);
        public Task<byte[]> ReadAllBytesAsync(string filePath) => File.ReadAllBytesAsync(filePath);
    }
}
