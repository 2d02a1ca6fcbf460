namespace MelveVo.Plugin.Misc.UKPostcodeLookup.Services;

/// <summary>Fixed values the providers share.</summary>
public static class LookupConstants
{
    /// <summary>Postcode areas compared with PostcodeHelper.Area to name the nation.</summary>
    public const string CountryIsoScotland = "AB";
    public const string CountryIsoNorthernIreland = "BT";
    public const string CountryIsoWales = "CF";

    public const string PostcoderEndpoint = "https://ws.postcoder.com/pcw/addressbase";
    public const string PostcoderStatusEndpoint = "https://ws.postcoder.com/pcw/status";
    public const int PostcoderPageSize = 100;
}
