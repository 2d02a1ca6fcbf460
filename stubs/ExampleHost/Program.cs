// Stands in for the e-commerce host program: it registers the host services, loads the plug-in from
// Plugins/Misc.UKPostcodeLookup, calls its NopStartup and RouteProvider, installs it, and seeds a store,
// a customer and the countries. With FakeProviders:Start it also brings up the fake provider server.
using System.Reflection;
using System.Text.Json;
using MelveVo.Plugin.Misc.UKPostcodeLookup;
using Microsoft.Extensions.FileProviders;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Web.Framework.Mvc.Routing;
using Nop.Web.Framework.WebOptimizer;

var builder = WebApplication.CreateBuilder(args);
var pluginAssembly = typeof(UKPostcodeLookupPlugin).Assembly;
var services = builder.Services;

services.AddControllersWithViews(options => options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true).AddApplicationPart(pluginAssembly).AddRazorRuntimeCompilation();
services.AddHttpContextAccessor();
services.AddSingleton<ISettingService, SettingService>();
services.AddSingleton<ILocalizationService, LocalizationService>();
services.AddSingleton<IStaticCacheManager, MemoryCacheManager>();
services.AddSingleton<Nop.Services.Logging.ILogger, Logger>();
services.AddSingleton<ICountryService, CountryService>();
services.AddSingleton<ICustomerService, CustomerService>();
services.AddSingleton<INopFileProvider>(new NopFileProvider(builder.Environment.ContentRootPath));
services.AddSingleton<INopAssetHelper, NopDefaultAssetHelper>();
services.AddScoped<IStoreContext, StoreContext>();
services.AddScoped<IWorkContext, WorkContext>();
services.AddScoped<IWebHelper, WebHelper>();
services.AddScoped<INotificationService, NotificationService>();
AddSettings<UKPostcodeLookupSettings>();
AddSettings<WidgetSettings>();

foreach (var type in pluginAssembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract))
{
    // Only ConfigureServices is called, in type order. nopCommerce also sorts startups by Order
    // and calls each one's Configure, so the plug-in's request pipeline setup never runs here.
    if (typeof(INopStartup).IsAssignableFrom(type))
        ((INopStartup)Activator.CreateInstance(type)).ConfigureServices(services, builder.Configuration);
    foreach (var consumer in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)))
        services.AddScoped(consumer, type);
}

var descriptor = JsonSerializer.Deserialize<PluginDescriptor>(
    File.ReadAllText(Path.Combine(builder.Environment.ContentRootPath, "Plugins", PluginLog.SystemName, "plugin.json")));
services.AddScoped(sp => new UKPostcodeLookupPlugin(sp.GetRequiredService<IWebHelper>()) { PluginDescriptor = descriptor });

var app = builder.Build();
EngineContext.Current.ServiceProvider = app.Services;

StoreContext.Stores.Add(new Store { Id = 1, Name = "Example store" });
WorkContext.CurrentCustomer = new Customer { Id = 1, RoleSystemNames = { "Registered", "Administrators" } };
foreach (var (id, iso, name) in new[] { (1, "GB", "United Kingdom"), (2, "GG", "Guernsey"), (3, "JE", "Jersey"), (4, "IM", "Isle of Man") })
    CountryService.Countries.Add(new Country { Id = id, TwoLetterIsoCode = iso, Name = name });
await app.Services.GetRequiredService<ILocalizationService>().AddOrUpdateLocaleResourceAsync(new Dictionary<string, string>
{
    ["Admin.Plugins.Saved"] = "The plugin settings are saved.",
    ["Admin.Configuration.Settings.GeneralCommon.YesText"] = "Yes",
    ["Admin.Configuration.Settings.GeneralCommon.NoText"] = "No"
});

// First start: the settings are kept in memory, so every start installs the plug-in.
using (var scope = app.Services.CreateScope())
{
    EngineContext.Current.ServiceProvider = scope.ServiceProvider;
    await scope.ServiceProvider.GetRequiredService<UKPostcodeLookupPlugin>().InstallAsync();
    EngineContext.Current.ServiceProvider = app.Services;
}

if (app.Configuration.GetValue<bool>("FakeProviders:Start"))
{
    var fake = FakeProviders.FakeProviderServer.Build(b => b.WebHost.UseUrls(app.Configuration["ProviderProxy:Url"]));
    await fake.StartAsync();
}

app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(Path.Combine(builder.Environment.ContentRootPath, "Plugins")),
    RequestPath = "/Plugins"
});
app.UseRouting();
app.MapControllerRoute("areaRoute", "{area:exists}/{controller=Home}/{action=Index}/{id?}");
app.MapControllerRoute("default", "{controller=Customer}/{action=AddressEdit}/{id?}");
// Registered in type order, whereas nopCommerce sorts route providers by Priority first.
foreach (var type in pluginAssembly.GetTypes().Where(t => typeof(IRouteProvider).IsAssignableFrom(t) && !t.IsAbstract))
    ((IRouteProvider)Activator.CreateInstance(type)).RegisterRoutes(app);

app.Run();

void AddSettings<T>() where T : class, ISettings, new()
    => services.AddScoped(sp => sp.GetRequiredService<ISettingService>()
        .LoadSettingAsync<T>(sp.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().GetAwaiter().GetResult().Id).GetAwaiter().GetResult());

public partial class Program
{
}
