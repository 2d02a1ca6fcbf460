/*
 * Builds the plug-in's locale texts as one key-to-text table and writes it through nopCommerce's
 * localization service. Resources() joins five key prefixes with pairs of suffix and text: admin
 * page, storefront errors, widget, provider enum names and setting labels. InstallAsync writes all
 * of them, UpdateAsync writes all or only the missing ones, and UnInstallAsync deletes by prefix.
 * The service is resolved from EngineContext on every use, so the engine's service provider must
 * be set before any of these calls.
 */
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Misc.UKPostcodeLookup;

/// <summary>The plug-in's locale resources, in plain English.</summary>
public static class InstallLocaleResources
{
    /// <summary>The prefix of the admin page's resource keys.</summary>
    public const string PluginResourceName = "pluginmelvevo.misc.ukpostcodelookup.";

    private const string DisplayNamePrefix = "Admin.MelveVo.Plugin.Misc.UKPostcodeLookup.";
    private const string ErrorPrefix = "Plugins.Misc.UKPostcodeLookup.Errors.";
    private const string EnumPrefix = "Enums.MelveVo.Plugin.Misc.UKPostcodeLookup.Domain.PostcodeProvider.";

    private static Dictionary<string, string> Resources()
    {
        // Keys are compared without case, so two suffixes under one prefix that differ only in
        // case would share one entry, and the later Add wins.
        var resources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Reads pairs as alternating suffix and text: index 0 is a suffix, 1 its text, 2 the next
        // suffix, and so on. An odd count leaves the last suffix without text and throws
        // IndexOutOfRangeException at pairs[i + 1].
        void Add(string prefix, params string[] pairs)
        {
            for (var i = 0; i < pairs.Length; i += 2)
                resources[prefix + pairs[i]] = pairs[i + 1];
        }

        // Texts with {0}, {1} and {2} are format strings that expect that many values in order.
        // For example, statstoday takes provider calls, then cache hits, then blocked lookups.
        Add(PluginResourceName,
            "statstoday", "Today: {0} provider calls, {1} cache hits, {2} blocked.",
            "notconfigured", "The selected provider is not configured.",
            "enteredkey", "Enter the provider's key and a postcode, then save.",
            "lookupok", "{0} addresses found for {1} in {2} ms.",
            "testsuggests", "This provider lists addresses first and fills each one when it is picked.",
            "lookupnotfound", "No addresses were found for {0}.",
            "tips", "Did you mean:",
            "historyapierror", "The lookup failed: {0}",
            "invalidpostcode", "The postcode is not valid.",
            "dailylimit", "The daily lookup limit is reached.",
            "authfailed", "The provider refused the key.",
            "outofcredit", "The provider account is out of credit.",
            "providerlimit", "A provider limit is reached.",
            "providernotconfigured", "The provider is not configured.",
            "unavailable", "The provider is unavailable.",
            "usagenosupport", "{0} has no usage check.",
            "usagefailed", "The usage check failed: {0}",
            "usagepostcoderok", "State: {0}, credits: {1}, this IP allowed: {2}.",
            "usagesuspended", "The account is suspended.",
            "usageready", "The key is ready for lookups.",
            "usagemissing", "The key has no lookups left.",
            "clearcacheok", "The lookup cache is cleared.",
            "restoreok", "The default texts are restored.");

        // Both this group and the widget group sit under "Plugins.Misc.UKPostcodeLookup.", so
        // UnInstallAsync removes both with one prefix delete.
        Add(ErrorPrefix,
            "InvalidPostcode", "Please enter a valid UK postcode.",
            "NotFound", "No addresses were found for this postcode.",
            "RateLimited", "Too many lookups, please try again later.",
            "Disabled", "The postcode lookup is not available.",
            "Generic", "The postcode lookup failed, please enter the address by hand.");

        Add(UKPostcodeLookupDefaults.LocalizationKeyPrefix,
            "Label", "Find your address",
            "Placeholder", "Enter a postcode",
            "Button", "Find address",
            "Searching", "Searching...",
            "Select", "Select your address",
            "SelectCount", "{0} addresses found, select yours",
            "Manual", "Enter the address by hand",
            "Invalid", "Please enter a valid UK postcode.",
            "NotFound", "No addresses were found for this postcode.",
            "DidYouMean", "Did you mean:",
            "RateLimit", "Too many lookups, please try again later.",
            "Unavailable", "The postcode lookup is unavailable, please enter the address by hand.",
            "Filled", "The address is filled in, please check it.");

        // EnumPrefix is "Enums." plus the full type name of PostcodeProvider, so each key ends in
        // a member name. This is the form nopCommerce uses to look up localised enum names.
        Add(EnumPrefix,
            "IdealPostcodes", "Ideal Postcodes",
            "Loqate", "Loqate",
            "Fetchify", "Fetchify",
            "Postcoder", "Postcoder");

        // Each key is the prefix plus a setting name. For example, "Enabled" becomes
        // Admin.MelveVo.Plugin.Misc.UKPostcodeLookup.Enabled.
        Add(DisplayNamePrefix,
            "Enabled", "Enabled",
            "Provider", "Provider",
            "IdealPostcodes.ApiKey", "Ideal Postcodes API key",
            "Loqate.ApiKey", "Loqate API key",
            "Fetchify.AccessToken", "Fetchify access token",
            "Postcoder.ApiKey", "Postcoder API key",
            "EnableOnCheckout", "Show on checkout",
            "EnableOnRegistration", "Show on registration and customer info",
            "EnableOnCustomerAddresses", "Show on customer addresses",
            "EnableInAdmin", "Show in admin address forms",
            "HideAddressFields", "Hide address fields until an address is picked",
            "MaxLookupsPerVisitor", "Lookups per visitor (0 = no limit)",
            "MaxLookupsPerDay", "Lookups per day (0 = no limit)",
            "Test.Postcode", "Test postcode",
            "showDebugInfo", "Write debug lines to the log file",
            "StoreUrl", "Store URL",
            "SerialNumber", "Serial number");

        return resources;
    }

    /// <summary>
    /// Resolved anew on each access instead of being stored, so it follows whatever
    /// EngineContext.Current holds at the moment of the call.
    /// </summary>
    private static ILocalizationService LocalizationService => EngineContext.Current.Resolve<ILocalizationService>();

    /// <summary>
    /// Adds or overwrites every key in the table, including texts an admin has edited.
    /// </summary>
    public static Task InstallAsync() => LocalizationService.AddOrUpdateLocaleResourceAsync(Resources());

    /// <summary>Removes the resources under the given prefix and every other resource of the plug-in.</summary>
    public static async Task UnInstallAsync(string resourceName)
    {
        // resourceName is deleted first, then the fixed prefixes. Passing PluginResourceName is
        // what removes the admin page keys, since none of the three fixed prefixes covers
        // "pluginmelvevo.misc.ukpostcodelookup.".
        foreach (var prefix in new[] { resourceName, DisplayNamePrefix, "Plugins.Misc.UKPostcodeLookup.", EnumPrefix })
            await LocalizationService.DeleteLocaleResourcesAsync(prefix);
    }

    /// <summary>With reset, puts every resource back to its default; else adds only the missing ones.</summary>
    public static async Task UpdateAsync(bool reset)
    {
        // A fresh table is built on each call, so removing keys from it never affects later calls.
        var resources = Resources();
        // Each key costs one ResourceExistsAsync call, made one after another. For example, if
        // only "tips" already exists, every key except "tips" is written, so an edited "tips" text
        // is kept.
        if (!reset)
            foreach (var key in resources.Keys.ToList())
                if (await LocalizationService.ResourceExistsAsync(key))
                    resources.Remove(key);

        // With reset, every key is written, overwriting any text an admin changed.
        await LocalizationService.AddOrUpdateLocaleResourceAsync(resources);
    }
}
