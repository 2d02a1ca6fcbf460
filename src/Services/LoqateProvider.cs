using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.UKPostcodeLookup.Api;
using MelveVo.Plugin.Misc.UKPostcodeLookup.Domain;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.UKPostcodeLookup.Services;

/// <summary>
/// Postcode provider for Loqate's Capture API.
/// Find is not charged; retrieve is.
/// </summary>
public class LoqateProvider : IPostcodeProvider
{
    #region Fields

    // Find rows of this type are addresses; other rows are containers to expand.
    private const string AddressType = "Address";

    private const string LocalityType = "Locality";

    private readonly UKPostcodeLookupHttpClient httpClient;

    /// <summary>
    /// Matches outward-code fragments among the compacted description words. Compiled
    /// once and reused on every lookup.
    /// </summary>
    private static readonly Regex postcodeWord =
        new Regex(@"^[A-Z]{1,2}[0-9][A-Z0-9]?$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    #endregion

    #region Constructor

    /// <summary>
    /// Creates instance of the <see cref="LoqateProvider"/>
    /// </summary>
    public LoqateProvider(UKPostcodeLookupHttpClient httpClient)
    {
        this.httpClient = httpClient;
    }

    #endregion

    #region Methods

    private static string GetKey(UKPostcodeLookupSettings settings) =>
        PostcodeHelper.Clean(settings.Loqate_ApiKey);

    /// <summary>
    /// Reads the error envelope Loqate sends with every response, valid or not.
    /// Returns null when the body is empty or not valid JSON at all.
    /// </summary>
    private static LoqateResponse<T> ParseEnvelope<T>(string body) where T : LoqateErrorItem
    {
        if (string.IsNullOrWhiteSpace(body))
            return null;

        try
        {
            return JsonConvert.DeserializeObject<LoqateResponse<T>>(body);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Maps Loqate's numeric error code to a logical status.
    /// </summary>
    private static LookupStatus MapError(string code)
    {
        if (!int.TryParse(code, NumberStyles.Integer, CultureInfo.InvariantCulture, out int wire))
            return LookupStatus.Unavailable;

        switch (wire)
        {
            case 2: case 4: case 5: case 6: case 12: case 15: case 16: case 23:
                return LookupStatus.AuthFailed;

            case 3: case 24:
                return LookupStatus.OutOfCredit;

            case 7: case 8: case 9: case 10: case 11: case 13: case 14: case 17: case 26:
                return LookupStatus.ProviderLimit;

            case 18: case 19:
                return LookupStatus.InvalidPostcode;
        }

        // 1001-1008 are Retrieve errors naming which parameter is wrong. The ones
        // we can actually produce are user mistakes, not provider faults.
        if (wire is >= 1001 and <= 1008)
            return LookupStatus.InvalidPostcode;

        return LookupStatus.Unavailable;
    }

    private async Task<List<T>> RequestAsync<T>(
        string url,
        string key,
        LookupResult result,
        CancellationToken cancellationToken) where T : LoqateErrorItem
    {
        ProviderHttpResponse response =
            await httpClient.SendAsync(() => new HttpRequestMessage(HttpMethod.Get, url), cancellationToken);

        result.ProviderCalls++;
        result.ElapsedMs += response.ElapsedMs;
        result.HttpStatus = response.StatusCode;
        result.RequestUrl = PostcodeHelper.Redact(url, key);

        if (string.IsNullOrEmpty(result.RawResponse))
            result.RawResponse = PostcodeHelper.Truncate(PostcodeHelper.Redact(response.Body, key), 4000);

        if (!response.Answered)
        {
            result.Status = LookupStatus.Unavailable;
            result.ProviderMessage = response.Error;
            return null;
        }

        LoqateResponse<T> envelope = ParseEnvelope<T>(response.Body);
        if (envelope == null)
        {
            result.Status = LookupStatus.Unavailable;
            result.ProviderMessage = $"Loqate returned a response that could not be read (HTTP {response.StatusCode}).";
            return null;
        }

        List<T> items = envelope.Items ?? new List<T>();

        // Loqate reports almost everything inside the body, so the HTTP status
        // alone says nothing about whether the lookup worked.
        T errorItem = items.FirstOrDefault(item => !string.IsNullOrEmpty(item.Error));
        if (errorItem != null)
        {
            result.Status = MapError(errorItem.Error);
            result.ProviderErrorCode = errorItem.Error;
            result.ProviderMessage = PostcodeHelper.JoinNonEmpty(": ",
                errorItem.Description, errorItem.Cause, errorItem.Resolution);
            return null;
        }

        if (response.StatusCode != 200)
        {
            result.Status = LookupStatus.Unavailable;
            result.ProviderMessage = $"Loqate returned HTTP {response.StatusCode}.";
            return null;
        }

        return items;
    }

    private static string FindUrl(string key, string text, string container, int limit)
    {
        StringBuilder builder = new StringBuilder();
        builder.Append("https://api.addressy.com/Capture/Interactive/Find/v1.10/json3.ws");
        builder.Append("?Key=").Append(Uri.EscapeDataString(key));
        builder.Append("&Text=").Append(Uri.EscapeDataString(text));
        builder.Append("&Countries=").Append(Uri.EscapeDataString("GB"));
        builder.Append("&Limit=").Append(limit.ToString(CultureInfo.InvariantCulture));

        if (!string.IsNullOrEmpty(container))
            builder.Append("&Container=").Append(Uri.EscapeDataString(container));

        return builder.ToString();
    }

    /// <summary>
    /// Splits an address Description into compacted, non-empty words.
    /// </summary>
    private static List<string> CandidateWords(string description)
    {
        if (string.IsNullOrWhiteSpace(description))
            return new List<string>();

        return description
            .Split(new[] { ' ', ',', ';', '\t' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(PostcodeHelper.Compact)
            .Where(word => word.Length > 0)
            .ToList();
    }

    /// <summary>
    /// Collects the compacted postcodes found in the words, trying each word on its own
    /// and joined with the next one, since postcodes are often written with a space.
    /// </summary>
    private static HashSet<string> CandidateCompacts(List<string> words)
    {
        HashSet<string> candidates = new HashSet<string>(StringComparer.Ordinal);

        for (int index = 0; index < words.Count; index++)
        {
            if (PostcodeHelper.TryNormalize(words[index], out string single))
                candidates.Add(PostcodeHelper.Compact(single));

            if (index + 1 < words.Count &&
                PostcodeHelper.TryNormalize(words[index] + words[index + 1], out string joined))
                candidates.Add(PostcodeHelper.Compact(joined));
        }

        return candidates;
    }

    /// <summary>
    /// True when an address row either is the postcode itself or clearly contains it.
    /// </summary>
    private static bool IsPostcodeRow(
        LoqateFindItem item,
        string compactPostcode,
        string outwardCode)
    {
        if (PostcodeHelper.Compact(item.Text) == compactPostcode)
            return true;

        // A row whose text is itself a full postcode, but not ours, belongs to
        // a different postcode.
        if (PostcodeHelper.TryNormalize(item.Text, out _))
            return false;

        List<string> words = CandidateWords(item.Description);
        HashSet<string> candidates = CandidateCompacts(words);

        if (candidates.Count > 0)
            return candidates.Contains(compactPostcode);

        // No full postcode present in the description, so judge it by the fragments
        // that are there. No fragments at all means the description is unusable,
        // so the row is kept.
        List<string> fragments = words.Where(word => postcodeWord.IsMatch(word)).ToList();

        return fragments.Count == 0 || fragments.Contains(outwardCode, StringComparer.Ordinal);
    }

    /// <inheritdoc />
    public PostcodeProvider Provider => PostcodeProvider.Loqate;

    /// <inheritdoc />
    public bool FindIsCharged => false;

    /// <inheritdoc />
    public bool SupportsRetrieve => true;

    /// <inheritdoc />
    public bool SupportsUsageCheck => false;

    /// <inheritdoc />
    public bool IsConfigured(UKPostcodeLookupSettings settings) =>
        !string.IsNullOrEmpty(GetKey(settings));

    /// <inheritdoc />
    public async Task<LookupResult> FindAsync(
        UKPostcodeLookupSettings settings,
        string postcode,
        CancellationToken cancellationToken)
    {
        string key = GetKey(settings);
        LookupResult result = new LookupResult { Postcode = postcode };

        string compactPostcode = PostcodeHelper.Compact(postcode);

        string outwardCode = PostcodeHelper.TryNormalize(postcode, out _)
            ? compactPostcode.Substring(0, compactPostcode.Length - 3)
            : compactPostcode;

        List<LoqateFindItem> found = new List<LoqateFindItem>();

        List<LoqateFindItem> page = await RequestAsync<LoqateFindItem>(
            FindUrl(key, postcode, null, 10), key, result, cancellationToken);

        if (page == null)
            return result;

        while (true)
        {
            List<LoqateFindItem> rows = page
                .Where(item => IsPostcodeRow(item, compactPostcode, outwardCode))
                .ToList();

            found.AddRange(rows.Where(item =>
                AddressType.Equals(item.Type, StringComparison.OrdinalIgnoreCase)));

            // Not every postcode comes back as its own address. Loqate puts some
            // straight into a sub-container, and then the postcode exists only as
            // a container row carrying an Id to expand.
            List<LoqateFindItem> containers = rows.Where(item =>
                !AddressType.Equals(item.Type, StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrEmpty(item.Id)).ToList();

            bool retrievable = rows.Any(item =>
                LocalityType.Equals(item.Type, StringComparison.OrdinalIgnoreCase));

            if (containers.Count == 0 ||
                (result.ProviderCalls != 1 && retrievable) ||
                result.ProviderCalls >= 4)
                break;

            LoqateFindItem target = containers.FirstOrDefault(item =>
                PostcodeHelper.Compact(item.Text) == compactPostcode)
                ?? containers.First();

            page = await RequestAsync<LoqateFindItem>(
                FindUrl(key, postcode, target.Id, 100), key, result, cancellationToken);

            if (page == null)
            {
                if (found.Count == 0)
                    return result;

                break;
            }
        }

        result.Status = LookupStatus.Success;
        result.ProviderErrorCode = null;
        result.ProviderMessage = null;
        result.Addresses = found
            .GroupBy(item => item.Id)
            .Select(group => group.First())
            .Select(item => new LookupAddress
            {
                Id = item.Id,
                Label = PostcodeHelper.JoinNonEmpty(" / ", item.Text, item.Description),
                IsComplete = false,
                Postcode = postcode
            })
            .ToList();

        if (!result.Addresses.Any())
            result.Status = LookupStatus.NotFound;

        return result;
    }

    /// <inheritdoc />
    public async Task<LookupResult> RetrieveAsync(
        UKPostcodeLookupSettings settings,
        string id,
        CancellationToken cancellationToken)
    {
        string key = GetKey(settings);
        LookupResult result = new LookupResult();

        string url = "https://api.addressy.com/Capture/Interactive/Retrieve/v1.2/json3.ws" +
                     $"?Key={Uri.EscapeDataString(key)}" +
                     $"&Id={Uri.EscapeDataString(id ?? string.Empty)}";

        List<LoqateRetrieveItem> items =
            await RequestAsync<LoqateRetrieveItem>(url, key, result, cancellationToken);

        if (items == null)
            return result;

        LoqateRetrieveItem item = items.FirstOrDefault();

        if (item == null)
        {
            result.Status = LookupStatus.NotFound;
            return result;
        }

        string company = PostcodeHelper.Clean(item.Company);
        string city = PostcodeHelper.Clean(item.City);
        string postalCode = PostcodeHelper.Clean(item.PostalCode);

        // Lines repeating the company, city or postcode are dropped; those have
        // their own fields.
        List<string> lines = new[] { item.Line1, item.Line2, item.Line3, item.Line4, item.Line5 }
            .Select(PostcodeHelper.Clean)
            .Where(line => line.Length > 0 &&
                           !(company.Length > 0 && PostcodeHelper.SameText(line, company)) &&
                           !PostcodeHelper.SameText(line, city) &&
                           !PostcodeHelper.SameText(line, postalCode))
            .ToList();

        result.Status = LookupStatus.Success;
        result.Postcode = postalCode;
        result.Addresses.Add(new LookupAddress
        {
            Id = id,
            IsComplete = true,
            Company = company,
            Line1 = lines.FirstOrDefault() ?? string.Empty,
            Line2 = string.Join(", ", lines.Skip(1)),
            City = city,
            County = PostcodeHelper.Clean(item.ProvinceName),
            Postcode = postalCode,
            CountryIso = PostcodeHelper.Clean(item.CountryIso2).ToUpperInvariant()
        });

        return result;
    }

    /// <inheritdoc />
    public Task<ProviderUsage> GetUsageAsync(
        UKPostcodeLookupSettings settings,
        CancellationToken cancellationToken) =>
        Task.FromResult(new ProviderUsage { Supported = false });

    #endregion
}
