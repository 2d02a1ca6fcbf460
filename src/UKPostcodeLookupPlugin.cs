using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Nop.Core.Domain.Cms;
using Nop.Services.Cms;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Helpers;
using System.Linq;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Web.Framework.Infrastructure;

namespace MelveVo.Plugin.Misc.UKPostcodeLookup;
public class UKPostcodeLookupPlugin : BasePlugin, IMiscPlugin, IWidgetPlugin
{
    private readonly IWebHelper _webHelper;
    public UKPostcodeLookupPlugin(IWebHelper webHelper)
    {
        _webHelper = webHelper;
    }
    public override string GetConfigurationPageUrl()
    {
        return $"{_webHelper.GetStoreLocation()}Admin/UKPostcodeLookupSettings/Configure";
    }

    public Task<IList<string>> GetWidgetZonesAsync()
    {
        return Task.FromResult<IList<string>>(new List<string>
        {
            PublicWidgetZones.OpcContentBefore,
            PublicWidgetZones.OpcContentAfter,
            string.Empty,

            PublicWidgetZones.CheckoutBillingAddressBottom,
            PublicWidgetZones.CheckoutShippingAddressBottom,

            PublicWidgetZones.OpCheckoutBillingAddressBottom,
            PublicWidgetZones.OpCheckoutShippingAddressBottom,

            PublicWidgetZones.RegisterBottom,

            PublicWidgetZones.CustomerInfoBottom,
            PublicWidgetZones.AddressBottom,// NOTE: Add/Edit address page

            AdminWidgetZones.OrderAddressDetailsBottom,
            AdminWidgetZones.CustomerAddressDetailsBottom
        });
    }

    public Type GetWidgetViewComponent(string widgetZone)
    {
        return typeof(MelveVo.Plugin.Misc.UKPostcodeLookup.Components.UKPostcodeLookupViewComponent);
    }

    #region Hide plugin from widget list

    public bool HideInWidgetList => true;
    #endregion

    public async override Task InstallAsync()
    {
        await InstallLocaleResources.InstallAsync();

        var settingService = Nop.Core.Infrastructure.EngineContext.Current.Resolve<ISettingService>();
        await settingService.SaveSettingAsync(new UKPostcodeLookupSettings
        {
            Enabled = false,
            Provider = MelveVo.Plugin.Misc.UKPostcodeLookup.Domain.PostcodeProvider.IdealPostcodes,
            IdealPostcodes_ApiKey = string.Empty,
            Loqate_ApiKey = string.Empty,
            Fetchify_AccessToken = string.Empty,
            Postcoder_ApiKey = string.Empty,
            EnableOnCheckout = true,
            EnableOnRegistration = true,
            EnableOnCustomerAddresses = true,
            EnableInAdmin = false,
            HideAddressFields = true,
            MaxLookupsPerVisitor = 10,
            MaxLookupsPerDay = 0,
            showDebugInfo = false,
            SerialNumber = string.Empty,
            Version = 100
        });


        var widgetSettings = Nop.Core.Infrastructure.EngineContext.Current.Resolve<WidgetSettings>();
        if (!widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
        {
            widgetSettings.ActiveWidgetSystemNames.Add(PluginDescriptor.SystemName);
            await settingService.SaveSettingAsync(widgetSettings);
        }

        await base.InstallAsync();
    }

    public async override Task UninstallAsync()
    {
        await InstallLocaleResources.UnInstallAsync(InstallLocaleResources.PluginResourceName);

        var settingService = Nop.Core.Infrastructure.EngineContext.Current.Resolve<ISettingService>();
        await settingService.DeleteSettingAsync<UKPostcodeLookupSettings>();

        var removedSettingNames = new[]
        {
            $"{nameof(UKPostcodeLookupSettings)}.OrderDetails_TaxInfo",
            $"{nameof(UKPostcodeLookupSettings)}.MultipleRatesCalendar",
            $"{nameof(UKPostcodeLookupSettings)}.ProductDetailsTaxInformation",
            $"{nameof(UKPostcodeLookupSettings)}.FirstLoad",
            $"{nameof(UKPostcodeLookupSettings)}.AlreadyConsumed",
            $"{nameof(UKPostcodeLookupSettings)}.DocumentationLink"
        };
        var removedSettings = (await settingService.GetAllSettingsAsync())
            .Where(setting => removedSettingNames.Contains(setting.Name, StringComparer.OrdinalIgnoreCase))
            .ToList();
        if (removedSettings.Any())
            await settingService.DeleteSettingsAsync(removedSettings);

        var widgetSettings = Nop.Core.Infrastructure.EngineContext.Current.Resolve<WidgetSettings>();
        if (widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
        {
            widgetSettings.ActiveWidgetSystemNames.Remove(PluginDescriptor.SystemName);
            await settingService.SaveSettingAsync(widgetSettings);
        }

        await base.UninstallAsync();
    }
    public async override Task UpdateAsync(string currentVersion, string targetVersion)
    {
        var settingService = Nop.Core.Infrastructure.EngineContext.Current.Resolve<ISettingService>();
        var settings = await settingService.LoadSettingAsync<UKPostcodeLookupSettings>();
        bool canUpdateDataWithResourcesResetting = settings.Version < 100;
        await InstallLocaleResources.UpdateAsync(canUpdateDataWithResourcesResetting);
        if (canUpdateDataWithResourcesResetting)
        {
            settings.Version = 100;
            await settingService.SaveSettingAsync(settings, x => x.Version);
            await settingService.ClearCacheAsync();
        }
        await base.UpdateAsync(currentVersion, targetVersion);
    }
}
