namespace MelveVo.Plugin.Misc.UKPostcodeLookup.Domain;

/// <summary>Outcome of a lookup; Success, OK and Ok name one value, as do NotFound and NoAddress.</summary>
public enum LookupStatus
{
    Success = 0,
    OK = Success,
    Ok = Success,
    NotFound = 1,
    NoAddress = NotFound,
    InvalidPostcode = 2,
    RateLimited = 3,
    Disabled = 4,
    DailyLimitReached = 5,
    AuthFailed = 6,
    OutOfCredit = 7,
    ProviderLimit = 8,
    NotConfigured = 9,
    Unavailable = 10
}
