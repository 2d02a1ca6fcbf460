/*
 * Lists the outcomes a lookup can end with, from Success through input, limit, account and
 * provider failures.
 */
namespace MelveVo.Plugin.Misc.UKPostcodeLookup.Domain;

/// <summary>Outcome of a lookup.</summary>
public enum LookupStatus
{
    Success = 0,
    NotFound = 1,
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
