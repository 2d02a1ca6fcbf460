#pragma warning disable 1591
using System;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.UKPostcodeLookup;
using MelveVo.Plugin.Misc.UKPostcodeLookup.Areas.Admin.Models;
using MelveVo.Plugin.Misc.UKPostcodeLookup.Domain;
using MelveVo.Plugin.Misc.UKPostcodeLookup.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Directory;
using Nop.Services;
using Nop.Services.Directory;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.UKPostcodeLookup.Areas.Admin.Controllers
{
    public class UKPostcodeLookupSettingsController : BaseAdminController
    {
        private readonly ZENDATRALogger _zendatraLogger;
        private readonly ICountryService _countryService;
        private readonly ILocalizationService _localizationService;
        private readonly INotificationService _notificationService;
        private readonly IPostcodeLookupService _lookupService;
        private readonly ISettingService _settingService;
        private readonly IStaticCacheManager _staticCacheManager;
        private readonly IStoreContext _storeContext;
        private readonly LookupThrottle _throttle;
        private readonly TestDataPlugin _voucherification;

        public UKPostcodeLookupSettingsController(
            ZENDATRALogger zendatraLogger,
            ICountryService countryService,
            ILocalizationService localizationService,
            INotificationService notificationService,
            IPostcodeLookupService lookupService,
            ISettingService settingService,
            IStaticCacheManager staticCacheManager,
            IStoreContext storeContext,
            LookupThrottle throttle,
            TestDataPlugin vsn)
        {
            _zendatraLogger = zendatraLogger;
            _countryService = countryService;
            _localizationService = localizationService;
            _notificationService = notificationService;
            _lookupService = lookupService;
            _settingService = settingService;
            _staticCacheManager = staticCacheManager;
            _storeContext = storeContext;
            _throttle = throttle;
            _voucherification = vsn;
        }

        private static string GetViewPath(string viewName)
        {
            return "~/Plugins/Misc.UKPostcodeLookup/Areas/Admin/Views/" + viewName + ".cshtml";
        }

        private IActionResult RedirectToConfigure()
        {
            return RedirectToAction("Configure");
        }

        private async Task<string> L(string key)
        {
            return await _localizationService.GetResourceAsync("pluginmelvevo.misc.ukpostcodelookup." + key);
        }

        private async Task ShowServiceNoticeAsync()
        {
            var notice = await _voucherification.GetMessageAboutLicenceAsync();
            if (!string.IsNullOrEmpty(notice))
                _notificationService.ErrorNotification(notice);
        }

        private async Task LogDebugAsync(UKPostcodeLookupSettings settings, string message)
        {
            if (settings.showDebugInfo)
                await _zendatraLogger.LogMessageAsync(message);
        }

        private static PostcodeProvider ParseProvider(int providerId)
        {
            if (!Enum.IsDefined(typeof(PostcodeProvider), providerId))
                return PostcodeProvider.IdealPostcodes;

            return (PostcodeProvider)providerId;
        }

        private async Task<string> DescribeTechnicalFailureAsync(LookupStatus status)
        {
            switch (status)
            {
                case LookupStatus.InvalidPostcode:
                    return await L("invalidpostcode");
                case LookupStatus.DailyLimitReached:
                    return await L("dailylimit");
                case LookupStatus.AuthFailed:
                    return await L("authfailed");
                case LookupStatus.OutOfCredit:
                    return await L("outofcredit");
                case LookupStatus.ProviderLimit:
                    return await L("providerlimit");
                case LookupStatus.NotConfigured:
                    return await L("providernotconfigured");
                default:
                    return await L("unavailable");
            }
        }

        private async Task<ConfigureModel> PrepareModelAsync(int storeScope)
        {
            var settings = await _settingService.LoadSettingAsync<UKPostcodeLookupSettings>(storeScope);
            var globalSettings = storeScope > 0
                ? await _settingService.LoadSettingAsync<UKPostcodeLookupSettings>(0)
                : settings;

            var model = new ConfigureModel
            {
                ActiveStoreScopeConfiguration = storeScope,
                Enabled = settings.Enabled,
                ProviderId = (int)settings.Provider,
                AvailableProviders = await settings.Provider.ToSelectListAsync(),
                IdealPostcodes_ApiKey = settings.IdealPostcodes_ApiKey,
                Loqate_ApiKey = settings.Loqate_ApiKey,
                Fetchify_AccessToken = settings.Fetchify_AccessToken,
                Postcoder_ApiKey = settings.Postcoder_ApiKey,
                EnableOnCheckout = settings.EnableOnCheckout,
                EnableOnRegistration = settings.EnableOnRegistration,
                EnableOnCustomerAddresses = settings.EnableOnCustomerAddresses,
                EnableInAdmin = settings.EnableInAdmin,
                HideAddressFields = settings.HideAddressFields,
                MaxLookupsPerVisitor = settings.MaxLookupsPerVisitor,
                MaxLookupsPerDay = settings.MaxLookupsPerDay,
                showDebugInfo = globalSettings.showDebugInfo,
                SerialNumber = globalSettings.SerialNumber,
                LicenseStatus = await _voucherification.GetLicenseStatusAsync(),
                StoreUrl = await _voucherification.GetStoreUrlAsync(),
                TrialPeriodEnd = _voucherification.GetTrialPeriodEnd()
            };

            var stats = _throttle.GetTodayStats(storeScope);
            model.StatsToday = string.Format(await L("statstoday"), stats.ProviderCalls, stats.CacheHits, stats.Blocked);
            model.ShowNoUkCountryWarning = await _countryService.GetCountryByTwoLetterIsoCodeAsync("GB") == null;

            var provider = _lookupService.GetProvider(settings.Provider);
            model.ShowNoKeyWarning = provider == null || !provider.IsConfigured(settings);

            if (storeScope > 0)
            {
                model.Enabled_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.Enabled, storeScope);
                model.ProviderId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.Provider, storeScope);
                model.IdealPostcodes_ApiKey_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.IdealPostcodes_ApiKey, storeScope);
                model.Loqate_ApiKey_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.Loqate_ApiKey, storeScope);
                model.Fetchify_AccessToken_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.Fetchify_AccessToken, storeScope);
                model.Postcoder_ApiKey_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.Postcoder_ApiKey, storeScope);
                model.EnableOnCheckout_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.EnableOnCheckout, storeScope);
                model.EnableOnRegistration_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.EnableOnRegistration, storeScope);
                model.EnableOnCustomerAddresses_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.EnableOnCustomerAddresses, storeScope);
                model.EnableInAdmin_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.EnableInAdmin, storeScope);
                model.HideAddressFields_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.HideAddressFields, storeScope);
                model.MaxLookupsPerVisitor_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.MaxLookupsPerVisitor, storeScope);
                model.MaxLookupsPerDay_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.MaxLookupsPerDay, storeScope);
            }

            return model;
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> Configure()
        {
            await InstallLocaleResources.UpdateAsync(false);

            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            var model = await PrepareModelAsync(storeScope);

            await ShowServiceNoticeAsync();

            return View(GetViewPath("config"), model);
        }

        [HttpPost]
        [FormValueRequired("save")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> Configure(ConfigureModel model)
        {
            if (!ModelState.IsValid)
                return await Configure();

            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            var settings = await _settingService.LoadSettingAsync<UKPostcodeLookupSettings>(storeScope);

            settings.Enabled = model.Enabled;
            settings.Provider = ParseProvider(model.ProviderId);
            settings.IdealPostcodes_ApiKey = PostcodeHelper.Clean(model.IdealPostcodes_ApiKey);
            settings.Loqate_ApiKey = PostcodeHelper.Clean(model.Loqate_ApiKey);
            settings.Fetchify_AccessToken = PostcodeHelper.Clean(model.Fetchify_AccessToken);
            settings.Postcoder_ApiKey = PostcodeHelper.Clean(model.Postcoder_ApiKey);
            settings.EnableOnCheckout = model.EnableOnCheckout;
            settings.EnableOnRegistration = model.EnableOnRegistration;
            settings.EnableOnCustomerAddresses = model.EnableOnCustomerAddresses;
            settings.EnableInAdmin = model.EnableInAdmin;
            settings.HideAddressFields = model.HideAddressFields;
            settings.MaxLookupsPerVisitor = Math.Clamp(model.MaxLookupsPerVisitor, 0, 1000);
            settings.MaxLookupsPerDay = Math.Max(0, model.MaxLookupsPerDay);
            settings.showDebugInfo = model.showDebugInfo;
            settings.SerialNumber = PostcodeHelper.Clean(model.SerialNumber);
            settings.Version = 100;

            await _settingService.SaveSettingAsync(settings, x => x.showDebugInfo, 0, false);
            await _settingService.SaveSettingAsync(settings, x => x.SerialNumber, 0, false);
            await _settingService.SaveSettingAsync(settings, x => x.Version, 0, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.Enabled, model.Enabled_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.Provider, model.ProviderId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.IdealPostcodes_ApiKey, model.IdealPostcodes_ApiKey_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.Loqate_ApiKey, model.Loqate_ApiKey_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.Fetchify_AccessToken, model.Fetchify_AccessToken_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.Postcoder_ApiKey, model.Postcoder_ApiKey_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.EnableOnCheckout, model.EnableOnCheckout_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.EnableOnRegistration, model.EnableOnRegistration_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.EnableOnCustomerAddresses, model.EnableOnCustomerAddresses_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.EnableInAdmin, model.EnableInAdmin_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.HideAddressFields, model.HideAddressFields_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.MaxLookupsPerVisitor, model.MaxLookupsPerVisitor_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.MaxLookupsPerDay, model.MaxLookupsPerDay_OverrideForStore, storeScope, false);

            await _settingService.ClearCacheAsync();
            await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);
            await _lookupService.ClearCacheAsync();
            await _voucherification.RefreshRegisterAsync();

            _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.Plugins.Saved"));
            return RedirectToConfigure();
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> TestLookup(string postcode)
        {
            try
            {
                var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
                var settings = await _settingService.LoadSettingAsync<UKPostcodeLookupSettings>(storeScope);
                var provider = _lookupService.GetProvider(settings.Provider);

                if (provider == null || !provider.IsConfigured(settings))
                {
                    var notConfigured = await L("notconfigured");
                    var entered = await L("enteredkey");
                    return Json(new { success = false, message = notConfigured + " " + entered });
                }

                var input = PostcodeHelper.Clean(postcode).ToUpperInvariant();
                if (input.Length == 0 || input.Length > 10)
                {
                    var invalid = await L("invalidpostcode");
                    return Json(new { success = false, message = invalid });
                }

                if (PostcodeHelper.TryNormalize(input, out var normalized))
                    input = normalized;

                LookupResult result;
                using (var call = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                {
                    try
                    {
                        result = await provider.FindAsync(settings, input, call.Token);
                    }
                    catch (Exception e)
                    {
                        result = LookupResult.FromStatus(LookupStatus.Unavailable, input, e.Message);
                    }
                }

                _throttle.RecordProviderCalls(storeScope, Math.Max(result.ProviderCalls, 1));
                _lookupService.PostProcess(result);

                await LogDebugAsync(settings, $"TEST\tprovider={settings.Provider}\tpostcode={input}\tstatus={result.Status}\thttp={result.HttpStatus}\tms={result.ElapsedMs}\taddresses={result.Addresses.Count}\turl={result.RequestUrl}");

                string message;
                if (result.Status == LookupStatus.Success)
                {
                    message = string.Format(await L("lookupok"), result.Addresses.Count, input, result.ElapsedMs);
                    if (provider.SupportsRetrieve)
                        message += " " + await L("testsuggests");
                }
                else if (result.Status == LookupStatus.NotFound)
                {
                    message = string.Format(await L("lookupnotfound"), input);
                    if (result.Suggestions.Any())
                        message += " " + await L("tips") + " " + string.Join(", ", result.Suggestions);
                }
                else
                {
                    var technical = await DescribeTechnicalFailureAsync(result.Status);
                    var providerDetail = PostcodeHelper.JoinNonEmpty(", ",
                        technical,
                        result.HttpStatus > 0 ? "HTTP " + result.HttpStatus.ToString(System.Globalization.CultureInfo.InvariantCulture) : null,
                        string.IsNullOrEmpty(result.ProviderErrorCode) ? null : "code " + result.ProviderErrorCode,
                        result.ProviderMessage);
                    message = string.Format(await L("historyapierror"), providerDetail);
                }

                return Json(new
                {
                    success = result.Status == LookupStatus.Success || result.Status == LookupStatus.NotFound,
                    message,
                    addresses = result.Addresses.Select(a => new
                    {
                        label = a.Label,
                        company = a.Company,
                        line1 = a.Line1,
                        line2 = a.Line2,
                        city = a.City,
                        county = a.County,
                        postcode = a.Postcode
                    }).ToArray(),
                    raw = result.RawResponse ?? string.Empty
                });
            }
            catch (Exception exception)
            {
                var failed = await L("historyapierror");
                return Json(new { success = false, message = string.Format(failed, exception.Message) });
            }
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> CheckUsage()
        {
            try
            {
                var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
                var settings = await _settingService.LoadSettingAsync<UKPostcodeLookupSettings>(storeScope);
                var provider = _lookupService.GetProvider(settings.Provider);
                var providerName = await _localizationService.GetLocalizedEnumAsync(settings.Provider);

                if (provider == null || !provider.SupportsUsageCheck)
                {
                    var noSupport = await L("usagenosupport");
                    return Json(new { success = false, message = string.Format(noSupport, providerName) });
                }

                if (!provider.IsConfigured(settings))
                {
                    var notConfigured = await L("notconfigured");
                    var entered = await L("enteredkey");
                    return Json(new { success = false, message = notConfigured + " " + entered });
                }

                ProviderUsage usage;
                using (var call = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
                {
                    usage = await provider.GetUsageAsync(settings, call.Token);
                }

                if (!usage.Success)
                {
                    var failed = await L("usagefailed");
                    return Json(new { success = false, message = string.Format(failed, usage.Error) });
                }

                string message;
                if (settings.Provider == PostcodeProvider.Postcoder)
                {
                    var yes = await _localizationService.GetResourceAsync("Admin.Configuration.Settings.GeneralCommon.YesText");
                    var no = await _localizationService.GetResourceAsync("Admin.Configuration.Settings.GeneralCommon.NoText");
                    message = string.Format(await L("usagepostcoderok"),
                        string.IsNullOrEmpty(usage.State) ? "n/a" : usage.State,
                        string.IsNullOrEmpty(usage.AvailableCredits) ? "n/a" : usage.AvailableCredits,
                        usage.CurrentIpValid.HasValue ? (usage.CurrentIpValid.Value ? yes : no) : "n/a");
                    if (usage.Suspended.GetValueOrDefault())
                        message += " " + await L("usagesuspended");
                }
                else
                {
                    message = await L(usage.Available.GetValueOrDefault() ? "usageready" : "usagemissing");
                }

                return Json(new { success = true, message });
            }
            catch (Exception exception)
            {
                var failed = await L("usagefailed");
                return Json(new { success = false, message = string.Format(failed, exception.Message) });
            }
        }

        [HttpPost, ActionName("Configure")]
        [FormValueRequired("clearcache")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> ClearCache()
        {
            await _lookupService.ClearCacheAsync();
            _notificationService.SuccessNotification(await L("clearcacheok"));
            return RedirectToConfigure();
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> RestoreDefaultResources()
        {
            try
            {
                await InstallLocaleResources.InstallAsync();
                _notificationService.SuccessNotification(await L("restoreok"));
            }
            catch (Exception exception)
            {
                await _notificationService.ErrorNotificationAsync(exception);
            }

            return RedirectToConfigure();
        }

        [HttpPost, ActionName("Configure")]
        [FormValueRequired("clearlogfile")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public IActionResult ClearLogFile()
        {
            _zendatraLogger.ClearLogFile();
            return RedirectToConfigure();
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> GetLogFile()
        {
            var log = await _zendatraLogger.ReadAllBytesAsync();
            if (log != null)
                return File(log, MimeTypes.TextPlain, Path.GetFileName(_zendatraLogger.GetLogFilePath()));

            return RedirectToConfigure();
        }

        [HttpPost, ActionName("Configure")]
        [FormValueRequired("extendtrial")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> ExtendTrial()
        {
            if (!await _voucherification.RenewTrialPeriodAsync())
            {
                var settings = await _settingService.LoadSettingAsync<UKPostcodeLookupSettings>(0);
                await LogDebugAsync(settings, _voucherification.GetDebug());

                if (_voucherification.HasErrors())
                    foreach (var errorMsg in _voucherification.GetErrors())
                        _notificationService.ErrorNotification(errorMsg);
            }
            else
                _notificationService.SuccessNotification("License Upadated Successfully");

            return RedirectToConfigure();
        }
    }
}
