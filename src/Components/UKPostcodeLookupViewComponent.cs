using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using MelveVo.Plugin.Misc.UKPostcodeLookup.Models;
using MelveVo.Plugin.Misc.UKPostcodeLookup.Services;
using Nop.Core.Infrastructure;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Framework.WebOptimizer;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.UKPostcodeLookup.Components;

/// <summary>
/// View component for rendering the postcode lookup widget.
/// </summary>
[ViewComponent(Name = "MelveVo.UKPostcodeLookup")]
public class UKPostcodeLookupViewComponent : NopViewComponent
{
    private readonly IAntiforgery _antiforgery;
    private readonly INopAssetHelper _assetHelper;
    private readonly ICountryService _countryService;
    private readonly INopFileProvider _fileProvider;
    private readonly ILocalizationService _localizationService;
    private readonly ILogger _logger;
    private readonly IPostcodeLookupService _lookupService;
    private readonly IWebHelper _webHelper;
    private readonly TestDataPlugin _testDataPlugin;
    private readonly UKPostcodeLookupSettings _settings;
    private static readonly ConcurrentDictionary<string, string> _versionCache = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="UKPostcodeLookupViewComponent"/> class.
    /// </summary>
    /// <param name="antiforgery">The antiforgery service.</param>
    /// <param name="assetHelper">The asset helper.</param>
    /// <param name="countryService">The country service.</param>
    /// <param name="fileProvider">The file provider.</param>
    /// <param name="localizationService">The localization service.</param>
    /// <param name="logger">The logger.</param>
    /// <param name="lookupService">The postcode lookup service.</param>
    /// <param name="webHelper">The web helper.</param>
    /// <param name="testDataPlugin">The test data plugin.</param>
    /// <param name="pluginSettings">The plugin settings.</param>
    public UKPostcodeLookupViewComponent(
        IAntiforgery antiforgery,
        INopAssetHelper assetHelper,
        ICountryService countryService,
        INopFileProvider fileProvider,
        ILocalizationService localizationService,
        ILogger logger,
        IPostcodeLookupService lookupService,
        IWebHelper webHelper,
        TestDataPlugin testDataPlugin,
        UKPostcodeLookupSettings pluginSettings)
    {
        _antiforgery = antiforgery;
        _assetHelper = assetHelper;
        _countryService = countryService;
        _fileProvider = fileProvider;
        _localizationService = localizationService;
        _logger = logger;
        _lookupService = lookupService;
        _webHelper = webHelper;
        _testDataPlugin = testDataPlugin;
        _settings = pluginSettings;
    }

    /// <summary>
    /// Determines whether the specified zone is an admin zone.
    /// </summary>
    /// <param name="widgetZone">The widget zone name.</param>
    /// <returns>True if the zone is an admin zone; otherwise, false.</returns>
    private static bool IsAdminZone(string widgetZone) =>
        widgetZone == AdminWidgetZones.OrderAddressDetailsBottom ||
        widgetZone == AdminWidgetZones.CustomerAddressDetailsBottom;

    /// <summary>
    /// Determines whether a widget should be rendered for the specified zone.
    /// </summary>
    /// <param name="widgetZone">The widget zone name.</param>
    /// <returns>True if the widget should render; otherwise, false.</returns>
    private bool ShouldRenderWidget(string widgetZone)
    {
        if (IsAdminZone(widgetZone))
            return _settings.EnableInAdmin;

        if (widgetZone == PublicWidgetZones.RegisterBottom ||
            widgetZone == PublicWidgetZones.CustomerInfoBottom)
            return _settings.EnableOnRegistration;

        if (widgetZone == PublicWidgetZones.AddressBottom)
        {
            var controller = RouteData.Values["controller"]?.ToString() ?? string.Empty;
            var action = RouteData.Values["action"]?.ToString() ?? string.Empty;

            if (controller.Equals("Customer", StringComparison.OrdinalIgnoreCase) &&
                (action.Equals("Addresses", StringComparison.OrdinalIgnoreCase) ||
                 action.Equals("AddressEdit", StringComparison.OrdinalIgnoreCase)))
                return _settings.EnableOnCustomerAddresses;

            return controller.Contains("Checkout", StringComparison.OrdinalIgnoreCase) && _settings.EnableOnCheckout;
        }

        return _settings.EnableOnCheckout;
    }

    /// <summary>
    /// Renders the view component.
    /// </summary>
    /// <param name="widgetZone">The widget zone name.</param>
    /// <param name="additionalData">Additional data.</param>
    /// <returns>The view component result.</returns>
    public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
    {
        if (!_settings.Enabled)
            return Content(string.Empty);

        if (_webHelper.IsAjaxRequest(Request))
            return Content(string.Empty);

        if (HttpContext.Items.ContainsKey("UKPostcodeLookup_Rendered"))
            return Content(string.Empty);

        if (!ShouldRenderWidget(widgetZone))
            return Content(string.Empty);

        // Early out if the current provider is not configured.
        var provider = _lookupService.GetProvider(_settings.Provider);
        if (provider == null || !provider.IsConfigured(_settings))
            return Content(string.Empty);

        try
        {
            var licenseStatus = await _testDataPlugin.GetLicenseStatusAsync();
            if (licenseStatus == LicenseStatus.Expired || licenseStatus == LicenseStatus.TrialExpired)
                return Content(string.Empty);
        }
        catch (Exception ex)
        {
            try { await _logger.ErrorAsync(ex.Message, ex); } catch { }
            return Content(string.Empty);
        }

        var country = await _countryService.GetCountryByTwoLetterIsoCodeAsync("GB");
        if (country == null)
            return Content(string.Empty);

        var isAdmin = IsAdminZone(widgetZone);

        var countryIds = new List<int> { country.Id };
        var dependencyCountryIds = new Dictionary<string, int>();
        foreach (var isoCode in new[] { "GG", "JE", "IM" })
        {
            var depCountry = await _countryService.GetCountryByTwoLetterIsoCodeAsync(isoCode);
            if (depCountry != null)
            {
                countryIds.Add(depCountry.Id);
                dependencyCountryIds[isoCode] = depCountry.Id;
            }
        }

        var antiforgeryTokens = _antiforgery.GetAndStoreTokens(HttpContext);

        var configModel = new
        {
            version = 100,
            area = isAdmin ? "getAddress" : "doogal",
            findUrl = Url.RouteUrl("Plugin.Misc.MelveVo.UKPostcodeLookup.Find"),
            retrieveUrl = Url.RouteUrl("Plugin.Misc.MelveVo.UKPostcodeLookup.Retrieve"),
            tokenName = antiforgeryTokens.FormFieldName,
            token = antiforgeryTokens.RequestToken,
            countryIds,
            dependencyCountryIds,
            hideFields = !isAdmin && _settings.HideAddressFields,
            texts = new
            {
                label = await GetLocalizedValueAsync("Label"),
                placeholder = await GetLocalizedValueAsync("Placeholder"),
                button = await GetLocalizedValueAsync("Button"),
                searching = await GetLocalizedValueAsync("Searching"),
                select = await GetLocalizedValueAsync("Select"),
                selectCount = await GetLocalizedValueAsync("SelectCount"),
                manual = await GetLocalizedValueAsync("Manual"),
                invalid = await GetLocalizedValueAsync("Invalid"),
                notFound = await GetLocalizedValueAsync("NotFound"),
                didYouMean = await GetLocalizedValueAsync("DidYouMean"),
                rateLimit = await GetLocalizedValueAsync("RateLimit"),
                unavailable = await GetLocalizedValueAsync("Unavailable"),
                filled = await GetLocalizedValueAsync("Filled")
            }
        };

        var model = new PublicInfoModel
        {
            ConfigJson = JsonConvert.SerializeObject(configModel, new JsonSerializerSettings
            {
                StringEscapeHandling = StringEscapeHandling.EscapeHtml
            }),
            StylesheetUrl = Url.Content("~/Plugins/Misc.UKPostcodeLookup/Styles/styles.css") +
                "?v=" + await GetFileVersionAsync("~/Plugins/Misc.UKPostcodeLookup/Styles/styles.css"),
            ScriptUrl = await GetScriptUrlAsync()
        };

        HttpContext.Items["UKPostcodeLookup_Rendered"] = true;
        return await ViewAsync("~/Plugins/Misc.UKPostcodeLookup/Views/Public/PublicInfo.cshtml", model);
    }

    /// <summary>
    /// Gets a localized resource value.
    /// </summary>
    /// <param name="key">The localization key.</param>
    /// <returns>The localized value.</returns>
    private async Task<string> GetLocalizedValueAsync(string key)
    {
        return await _localizationService.GetResourceAsync(UKPostcodeLookupDefaults.LocalizationKeyPrefix + key);
    }

    /// <summary>
    /// Gets the file version hash for cache busting.
    /// </summary>
    /// <param name="virtualPath">The virtual file path.</param>
    /// <returns>The file version hash.</returns>
    private async Task<string> GetFileVersionAsync(string virtualPath)
    {
        try
        {
            var physicalPath = _fileProvider.MapPath(virtualPath);
            if (!_fileProvider.FileExists(physicalPath))
                return "100";

            var cacheKey = $"{physicalPath}_{_fileProvider.GetLastWriteTimeUtc(physicalPath).Ticks}";

            if (_versionCache.TryGetValue(cacheKey, out var cachedVersion))
                return cachedVersion;

            var fileBytes = await _fileProvider.ReadAllBytesAsync(physicalPath);
            var hash = Convert.ToHexString(SHA256.HashData(fileBytes), 0, 6).ToLowerInvariant();

            _versionCache.TryAdd(cacheKey, hash);
            return hash;
        }
        catch
        {
            return "100";
        }
    }

    /// <summary>
    /// Gets the script URL, adding a version for the default asset helper.
    /// </summary>
    /// <returns>The script URL.</returns>
    private async Task<string> GetScriptUrlAsync()
    {
        if (_assetHelper is not NopDefaultAssetHelper)
            return "~/Plugins/Misc.UKPostcodeLookup/Scripts/scripts.js";

        var version = await GetFileVersionAsync("~/Plugins/Misc.UKPostcodeLookup/Scripts/scripts.js");
        return $"~/Plugins/Misc.UKPostcodeLookup/Scripts/scripts.js?v={version}";
    }
}
