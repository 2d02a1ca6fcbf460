namespace MelveVo.Plugin.Misc.UKPostcodeLookup.Domain;

/// <summary>The lookup providers a store can choose from.</summary>
public enum PostcodeProvider
{
    IdealPostcodes = 0,
    Loqate = 1,
    Fetchify = 2,
    Postcoder = 3
}
