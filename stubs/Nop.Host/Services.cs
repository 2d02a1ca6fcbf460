// Stands in for the e-commerce host program (Nop.Services): only the members that the plug-in calls, kept in memory.
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace Nop.Services
{
    public static class EnumExtensions
    {
        public static async Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true) where TEnum : struct, Enum
        {
            var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
            var items = new List<SelectListItem>();
            foreach (var value in Enum.GetValues<TEnum>())
                items.Add(new SelectListItem(await localizationService.GetLocalizedEnumAsync(value), Convert.ToInt32(value).ToString(CultureInfo.InvariantCulture)));
            return new SelectList(items, "Value", "Text", markCurrentAsSelected ? Convert.ToInt32(enumObj).ToString(CultureInfo.InvariantCulture) : null);
        }
    }
}

namespace Nop.Services.Plugins
{
    public class PluginDescriptor
    {
        public string SystemName { get; set; }
        public string Version { get; set; }
    }

    public interface IPlugin
    {
        PluginDescriptor PluginDescriptor { get; set; }
        string GetConfigurationPageUrl();
        Task InstallAsync();
        Task UninstallAsync();
        Task UpdateAsync(string currentVersion, string targetVersion);
    }

    public abstract class BasePlugin : IPlugin
    {
        public virtual PluginDescriptor PluginDescriptor { get; set; }
        public virtual string GetConfigurationPageUrl() => null;
        public virtual Task InstallAsync() => Task.CompletedTask;
        public virtual Task UninstallAsync() => Task.CompletedTask;
        public virtual Task UpdateAsync(string currentVersion, string targetVersion) => Task.CompletedTask;
    }
}

namespace Nop.Services.Cms
{
    public interface IWidgetPlugin : Nop.Services.Plugins.IPlugin
    {
        Task<IList<string>> GetWidgetZonesAsync();
        Type GetWidgetViewComponent(string widgetZone);
        bool HideInWidgetList { get; }
    }
}

namespace Nop.Services.Common
{
    public interface IMiscPlugin : Nop.Services.Plugins.IPlugin
    {
    }
}

namespace Nop.Services.Events
{
    public interface IConsumer<T>
    {
        Task HandleEventAsync(T eventMessage);
    }
}

namespace Nop.Services.Security
{
    public static class StandardPermission
    {
        public static class Configuration
        {
            public const string MANAGE_SETTINGS = "Configuration.ManageSettings";
        }
    }
}

namespace Nop.Services.Customers
{
    public interface ICustomerService
    {
        Task<bool> IsAdminAsync(Customer customer);
    }

    public class CustomerService : ICustomerService
    {
        public Task<bool> IsAdminAsync(Customer customer)
            => Task.FromResult(customer.RoleSystemNames.Contains("Administrators"));
    }

    public static class CustomerExtensions
    {
        public static bool IsSearchEngineAccount(this Customer customer)
            => customer.SystemName == "SearchEngine";
    }
}

namespace Nop.Services.Directory
{
    public interface ICountryService
    {
        Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode);
    }

    public class CountryService : ICountryService
    {
        public static List<Country> Countries { get; } = new();

        public Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode)
            => Task.FromResult(Countries.FirstOrDefault(c => string.Equals(c.TwoLetterIsoCode, twoLetterIsoCode, StringComparison.OrdinalIgnoreCase)));
    }
}

namespace Nop.Services.Logging
{
    public interface ILogger
    {
        Task ErrorAsync(string message, Exception exception = null);
        Task WarningAsync(string message, Exception exception = null);
    }

    /// <summary>
    /// Entries only go to this in-memory queue and are never filtered or switched off by settings.
    /// nopCommerce writes them to its log table.
    /// </summary>
    public class Logger : ILogger
    {
        public static ConcurrentQueue<string> Entries { get; } = new();

        public Task ErrorAsync(string message, Exception exception = null) => Add("Error", message, exception);
        public Task WarningAsync(string message, Exception exception = null) => Add("Warning", message, exception);

        private static Task Add(string level, string message, Exception exception)
        {
            Entries.Enqueue($"{level}: {message} {exception}".TrimEnd());
            return Task.CompletedTask;
        }
    }
}

namespace Nop.Services.Messages
{
    public interface INotificationService
    {
        void SuccessNotification(string message, bool encode = true);
        void ErrorNotification(string message, bool encode = true);
        Task ErrorNotificationAsync(Exception exception, bool logException = true);
    }

    /// <summary>Keeps the notes in TempData so they show on the page after a redirect.</summary>
    public class NotificationService : INotificationService
    {
        public const string TempDataKey = "host.notifications";
        private readonly Microsoft.AspNetCore.Http.IHttpContextAccessor _httpContextAccessor;
        private readonly Microsoft.AspNetCore.Mvc.ViewFeatures.ITempDataDictionaryFactory _tempDataFactory;

        public NotificationService(Microsoft.AspNetCore.Http.IHttpContextAccessor httpContextAccessor,
            Microsoft.AspNetCore.Mvc.ViewFeatures.ITempDataDictionaryFactory tempDataFactory)
        {
            _httpContextAccessor = httpContextAccessor;
            _tempDataFactory = tempDataFactory;
        }

        private void Add(string level, string message)
        {
            var tempData = _tempDataFactory.GetTempData(_httpContextAccessor.HttpContext);
            var list = (tempData.Peek(TempDataKey) as string[] ?? Array.Empty<string>()).Append($"{level}: {message}").ToArray();
            tempData[TempDataKey] = list;
        }

        /// <summary>
        /// encode is ignored, so messages are stored as given. nopCommerce HTML-encodes them when
        /// encode is true.
        /// </summary>
        public void SuccessNotification(string message, bool encode = true) => Add("Success", message);
        public void ErrorNotification(string message, bool encode = true) => Add("Error", message);

        /// <summary>
        /// Nothing is logged here, even when logException is true. nopCommerce writes the exception
        /// to its log in that case.
        /// </summary>
        public Task ErrorNotificationAsync(Exception exception, bool logException = true)
        {
            Add("Error", exception.Message);
            return Task.CompletedTask;
        }
    }
}

namespace Nop.Services.Localization
{
    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);
        Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue) where TEnum : struct;
        Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources);
        Task DeleteLocaleResourcesAsync(string resourceNamePrefix);
        Task<bool> ResourceExistsAsync(string resourceKey);
    }

    /// <summary>Locale resources of the one language, stored by key without regard to case.</summary>
    public class LocalizationService : ILocalizationService
    {
        public static ConcurrentDictionary<string, string> Resources { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>As the host does, a missing resource shows its key.</summary>
        public Task<string> GetResourceAsync(string resourceKey)
            => Task.FromResult(Resources.TryGetValue(resourceKey, out var value) ? value : resourceKey);

        public async Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue) where TEnum : struct
        {
            // When no resource is found, this stub returns the enum name unchanged. nopCommerce
            // splits the name into words at its capitals.
            var key = $"Enums.{typeof(TEnum)}.{enumValue}";
            var value = await GetResourceAsync(key);
            return value == key ? enumValue.ToString() : value;
        }

        public Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources)
        {
            foreach (var pair in resources)
                Resources[pair.Key] = pair.Value;
            return Task.CompletedTask;
        }

        public Task DeleteLocaleResourcesAsync(string resourceNamePrefix)
        {
            foreach (var key in Resources.Keys.Where(k => k.StartsWith(resourceNamePrefix, StringComparison.OrdinalIgnoreCase)))
                Resources.TryRemove(key, out _);
            return Task.CompletedTask;
        }

        public Task<bool> ResourceExistsAsync(string resourceKey) => Task.FromResult(Resources.ContainsKey(resourceKey));
    }
}

namespace Nop.Services.Configuration
{
    public class Setting
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }

    public static class NopSettingsDefaults
    {
        public static CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.setting.all.dictionary.");
    }

    public interface ISettingService
    {
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
        Task DeleteSettingAsync<T>() where T : ISettings, new();
        Task<IList<Setting>> GetAllSettingsAsync();
        Task DeleteSettingsAsync(IList<Setting> settings);
        Task ClearCacheAsync();
    }

    /// <summary>Settings are kept as "TypeName.PropertyName" text per store; store 0 is shared by all stores.</summary>
    public class SettingService : ISettingService
    {
        private static readonly ConcurrentDictionary<(string Name, int StoreId), string> Values = new(new KeyComparer());

        private sealed class KeyComparer : IEqualityComparer<(string Name, int StoreId)>
        {
            public bool Equals((string Name, int StoreId) x, (string Name, int StoreId) y)
                => x.StoreId == y.StoreId && string.Equals(x.Name, y.Name, StringComparison.OrdinalIgnoreCase);

            public int GetHashCode((string Name, int StoreId) key)
                => HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(key.Name), key.StoreId);
        }

        private static IEnumerable<PropertyInfo> Properties<T>()
            => typeof(T).GetProperties().Where(p => p.CanRead && p.CanWrite);

        private static string Key<T>(string propertyName) => typeof(T).Name + "." + propertyName;

        /// <summary>
        /// A selector that is not a plain member access fails here with an InvalidCastException.
        /// nopCommerce checks the expression and throws an ArgumentException instead.
        /// </summary>
        private static string KeyOf<T, TPropType>(Expression<Func<T, TPropType>> keySelector)
            => Key<T>(((MemberExpression)keySelector.Body).Member.Name);

        private static string ToText(object value)
            => value is IEnumerable<string> list && value is not string
                ? string.Join(",", list)
                : TypeDescriptor.GetConverter(value?.GetType() ?? typeof(string)).ConvertToInvariantString(value) ?? string.Empty;

        private static object FromText(Type type, string text)
            => type == typeof(List<string>)
                ? text.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList()
                : TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);

        public Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new()
        {
            var settings = new T();
            foreach (var property in Properties<T>())
            {
                var key = Key<T>(property.Name);
                if (Values.TryGetValue((key, storeId), out var text) || Values.TryGetValue((key, 0), out text))
                    property.SetValue(settings, FromText(property.PropertyType, text));
            }
            return Task.FromResult(settings);
        }

        public Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            foreach (var property in Properties<T>())
                Values[(Key<T>(property.Name), storeId)] = ToText(property.GetValue(settings));
            return Task.CompletedTask;
        }

        public Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            Values[(KeyOf(keySelector), storeId)] = ToText(keySelector.Compile()(settings));
            return Task.CompletedTask;
        }

        public Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            if (overrideForStore || storeId == 0)
                return SaveSettingAsync(settings, keySelector, storeId, clearCache);
            Values.TryRemove((KeyOf(keySelector), storeId), out _);
            return Task.CompletedTask;
        }

        public Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new()
            => Task.FromResult(Values.ContainsKey((KeyOf(keySelector), storeId)));

        public Task DeleteSettingAsync<T>() where T : ISettings, new()
        {
            foreach (var key in Values.Keys.Where(k => k.Name.StartsWith(typeof(T).Name + ".", StringComparison.OrdinalIgnoreCase)))
                Values.TryRemove(key, out _);
            return Task.CompletedTask;
        }

        public Task<IList<Setting>> GetAllSettingsAsync()
            => Task.FromResult<IList<Setting>>(Values.Select(v => new Setting { Name = v.Key.Name, StoreId = v.Key.StoreId, Value = v.Value }).ToList());

        public Task DeleteSettingsAsync(IList<Setting> settings)
        {
            foreach (var setting in settings)
                Values.TryRemove((setting.Name, setting.StoreId), out _);
            return Task.CompletedTask;
        }

        /// <summary>This stand-in reads its store on every load, so it has no settings cache to clear.</summary>
        public Task ClearCacheAsync() => Task.CompletedTask;
    }
}
