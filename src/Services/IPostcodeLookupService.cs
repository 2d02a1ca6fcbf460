/*
 * Declares the layer between callers and the postcode providers. FindAsync and RetrieveAsync
 * return a LookupResult for a store and postcode, and RetrieveAsync also takes an id. Both accept
 * an optional context.
 */
using MelveVo.Plugin.Misc.UKPostcodeLookup.Domain;

namespace MelveVo.Plugin.Misc.UKPostcodeLookup.Services;

/// <summary>Cache, throttling and provider selection in front of the lookup providers.</summary>
public interface IPostcodeLookupService
{
    IPostcodeProvider? GetProvider(PostcodeProvider provider);

    Task<LookupResult> FindAsync(UKPostcodeLookupSettings settings, int storeId, string postcode, LookupContext? context);

    Task<LookupResult> RetrieveAsync(UKPostcodeLookupSettings settings, int storeId, string postcode, string id, LookupContext? context);

    void PostProcess(LookupResult? result);

    Task ClearCacheAsync();
}
