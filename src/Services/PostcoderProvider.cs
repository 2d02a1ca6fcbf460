using System.Globalization;
using MelveVo.Plugin.Misc.UKPostcodeLookup.Api;
using MelveVo.Plugin.Misc.UKPostcodeLookup.Domain;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.UKPostcodeLookup.Services;

/// <summary>
/// Postcoder – <c>United-Kingdom</c> charges per page, so asking for more addresses multiplies the
/// cost of every lookup; the page size is therefore capped and further pages only run while the feed
/// says more are available.
/// </summary>
public class PostcoderProvider : IPostcodeProvider
{
    private readonly UKPostcodeLookupHttpClient _httpClient;

    public PostcoderProvider(UKPostcodeLookupHttpClient httpClient) => _httpClient = httpClient;

    private static string ApiKey(UKPostcodeLookupSettings settings) => PostcodeHelper.Clean(settings.Postcoder_ApiKey);

    private static string Country(string postcode)
    {
        var area = PostcodeHelper.Area(postcode);
        return area switch
        {
            var a when a == LookupConstants.PostcodeAreaScotland => "Scotland",
            var a when a == LookupConstants.PostcodeAreaNorthernIreland => "Northern Ireland",
            var a when a == LookupConstants.PostcodeAreaWales => "Wales",
            _ => "England"
        };
    }

    /// <summary>Postcoder's "more values" flag is a string in practice.</summary>
    private static bool ParseFlag(string value)
    {
        var text = PostcodeHelper.Clean(value);
        return text.Equals("true", StringComparison.OrdinalIgnoreCase) || text == "1";
    }

    private static bool? ParseBool(string value)
    {
        var text = PostcodeHelper.Clean(value);
        return text.Length == 0 ? null : ParseFlag(text);
    }

    /// <summary>
    /// Postcoder answers a credit/usage problem with the same HTTP 403 as a bad key. The wording of
    /// the message is what tells them apart, so it is worth reading rather than assuming auth failed.
    /// </summary>
    private static LookupStatus ClassifyFailure(int http, string body)
    {
        if (http == 400)
        {
            return LookupStatus.InvalidPostcode;
        }

        if (http == 403)
        {
            var text = body ?? string.Empty;
            if (text.Contains("limit", StringComparison.OrdinalIgnoreCase))
            {
                return LookupStatus.ProviderLimit;
            }

            if (text.Contains("credit", StringComparison.OrdinalIgnoreCase))
            {
                return LookupStatus.OutOfCredit;
            }

            return LookupStatus.AuthFailed;
        }

        return LookupStatus.Unavailable;
    }

    public PostcodeProvider Provider => PostcodeProvider.Postcoder;
    public bool FindIsCharged => true;
    public bool SupportsRetrieve => false;
    public bool SupportsUsageCheck => true;
    public bool IsConfigured(UKPostcodeLookupSettings settings) => !string.IsNullOrEmpty(ApiKey(settings));

    public async Task<LookupResult> FindAsync(UKPostcodeLookupSettings settings, string postcode,
        CancellationToken cancellationToken)
    {
        var key = ApiKey(settings);
        var result = new LookupResult { Postcode = postcode };
        var next = string.Empty;
        for (var pageNumber = 0; pageNumber < 3; pageNumber++)
        {
            var url = $"{LookupConstants.PostcoderEndpoint}" +
                      $"?apikey={Uri.EscapeDataString(key)}" +
                      $"&country={Country(postcode)}" +
                      $"&postcode={Uri.EscapeDataString(postcode)}" +
                      $"&pageSize={LookupConstants.PostcoderPageSize}" +
                      $"&next={Uri.EscapeDataString(next)}";
            var response = await _httpClient.SendAsync(
                () => new HttpRequestMessage(HttpMethod.Get, url), cancellationToken);

            result.ProviderCalls++;
            result.ElapsedMs += response.ElapsedMs;
            result.HttpStatus = response.StatusCode;
            result.RequestUrl = PostcodeHelper.Redact(url, key);
            if (pageNumber == 0)
            {
                result.RawResponse = PostcodeHelper.Truncate(PostcodeHelper.Redact(response.Body, key), 4000);
            }

            if (!response.Answered)
            {
                if (result.Addresses.Any()) { break; }
                result.Status = LookupStatus.Unavailable;
                result.ProviderMessage = response.Error;
                return result;
            }

            if (response.StatusCode != 200)
            {
                if (result.Addresses.Any()) { break; }
                result.Status = ClassifyFailure(response.StatusCode, response.Body);
                result.ProviderErrorCode = response.StatusCode.ToString(CultureInfo.InvariantCulture);
                result.ProviderMessage = PostcodeHelper.Truncate(PostcodeHelper.Redact(response.Body, key), 300);
                return result;
            }

            List<PostcoderAddress> rows;
            try
            {
                rows = !string.IsNullOrWhiteSpace(response.Body)
                    ? JsonConvert.DeserializeObject<List<PostcoderAddress>>(response.Body) ?? new()
                    : new();
            }
            catch (JsonException)
            {
                if (result.Addresses.Any()) { break; }
                result.Status = LookupStatus.Unavailable;
                result.ProviderMessage = "The lookup service returned an unreadable response.";
                return result;
            }

            foreach (var row in rows)
            {
                result.Addresses.Add(new LookupAddress
                {
                    IsComplete = true,
                    Label = PostcodeHelper.Clean(row.SummaryLine),
                    Company = PostcodeHelper.Clean(row.Organisation),
                    Line1 = PostcodeHelper.Clean(row.AddressLine1),
                    Line2 = PostcodeHelper.Clean(row.AddressLine2),
                    City = PostcodeHelper.Clean(row.PostTown),
                    County = PostcodeHelper.Clean(row.County),
                    Postcode = PostcodeHelper.Clean(row.Postcode)
                });
            }

            var last = rows.LastOrDefault();
            if (last == null || !ParseFlag(last.MoreValues) || string.IsNullOrWhiteSpace(last.NextPage))
            {
                break;
            }

            next = last.NextPage.Trim();
        }

        for (var i = 0; i < result.Addresses.Count; i++)
        {
            result.Addresses[i].Id = i.ToString(CultureInfo.InvariantCulture);
        }

        result.Status = result.Addresses.Any() ? LookupStatus.Success : LookupStatus.NotFound;
        return result;
    }

    /// <summary><see cref="SupportsRetrieve"/> is false, so this only reports NotFound. Kept for the contract.</summary>
    public Task<LookupResult> RetrieveAsync(UKPostcodeLookupSettings settings, string id,
        CancellationToken cancellationToken)
        => Task.FromResult(LookupResult.FromStatus(LookupStatus.NotFound));

    /// <summary>
    /// key-api-status is read-only and free, and it is the only place that reports credit and whether
    /// the key is suspended. Connecting to it with the wrong key therefore costs nothing.
    /// </summary>
    public async Task<ProviderUsage> GetUsageAsync(UKPostcodeLookupSettings settings, CancellationToken cancellationToken)
    {
        var usage = new ProviderUsage { Supported = true };
        var key = ApiKey(settings);
        var url = $"{LookupConstants.PostcoderStatusEndpoint}?apikey={Uri.EscapeDataString(key)}";
        var response = await _httpClient.SendAsync(
            () => new HttpRequestMessage(HttpMethod.Get, url), cancellationToken);

        if (!response.Answered)
        {
            usage.Error = response.Error;
            return usage;
        }

        if (response.StatusCode != 200)
        {
            usage.Error = $"Could not reach Postcoder ({response.StatusCode}): {PostcodeHelper.Truncate(PostcodeHelper.Redact(response.Body, key), 300)}".Trim();
            return usage;
        }

        PostcoderStatus? status = null;
        try
        {
            status = JsonConvert.DeserializeObject<PostcoderStatus>(response.Body ?? string.Empty);
        }
        catch (JsonException)
        {
            status = null;
        }

        if (status == null)
        {
            usage.Error = "Could not read the service's response.";
            return usage;
        }

        usage.Success = true;
        usage.State = PostcodeHelper.Clean(status.State);
        usage.AvailableCredits = PostcodeHelper.Clean(status.AvailableCredits);
        usage.Suspended = ParseBool(status.Suspended);
        usage.CurrentIpValid = ParseBool(status.CurrentIpValid);
        return usage;
    }
}
