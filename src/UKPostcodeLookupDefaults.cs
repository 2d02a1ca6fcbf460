namespace MelveVo.Plugin.Misc.UKPostcodeLookup;

/// <summary>Constants of the plug-in.</summary>
public static class UKPostcodeLookupDefaults
{
    /// <summary>Prefix of the storefront widget's locale resource keys.</summary>
    public const string LocalizationKeyPrefix = "Plugins.Misc.UKPostcodeLookup.Widget.";
}
