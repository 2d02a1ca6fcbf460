namespace MelveVo.Plugin.Misc.UKPostcodeLookup.Services;

/// <summary>Fixed values the providers share.</summary>
public static class LookupConstants
{
    /// <summary>Postcode areas compared with PostcodeHelper.Area to name the nation.</summary>
    public const string PostcodeAreaScotland = "AB";
    public const string PostcodeAreaNorthernIreland = "BT";
    public const string PostcodeAreaWales = "CF";

    public const string PostcoderEndpoint = "https://ws.postcoder.com/pcw/addressbase";
    public const string PostcoderStatusEndpoint = "https://ws.postcoder.com/pcw/status";
    public const int PostcoderPageSize = 100;
}
