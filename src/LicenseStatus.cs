namespace MelveVo.Plugin.Misc.UKPostcodeLookup;

/// <summary>Where the plug-in stands with its licence: a trial, a licence the server accepted, or neither.</summary>
public enum LicenseStatus
{
    Trial,
    Valid,
    Expired,
    TrialExpired
}
