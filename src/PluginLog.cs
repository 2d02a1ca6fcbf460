namespace MelveVo.Plugin.Misc.UKPostcodeLookup;

public static class PluginLog
{
    /// <summary>The plug-in's system name, as plugin.json gives it.</summary>
    public const string SystemName = "Misc.UKPostcodeLookup";
}
