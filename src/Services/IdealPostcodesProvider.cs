using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.UKPostcodeLookup.Api;
using MelveVo.Plugin.Misc.UKPostcodeLookup.Domain;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.UKPostcodeLookup.Services
{
    /// <summary>
    /// Ideal Postcodes single-key (api_key) backend.
    /// </summary>
    public class IdealPostcodesProvider : IPostcodeProvider
    {
        private static readonly string[] Nations = { "England", "Scotland", "Wales", "Northern Ireland" };

        private readonly UKPostcodeLookupHttpClient _httpClient;

        public IdealPostcodesProvider(UKPostcodeLookupHttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        private static string GetApiKey(UKPostcodeLookupSettings settings)
        {
            return PostcodeHelper.Clean(settings.IdealPostcodes_ApiKey);
        }

        private static T Deserialize<T>(string json) where T : class
        {
            if (string.IsNullOrWhiteSpace(json))
                return null;

            try
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (JsonException)
            {
                // An HTML error page (proxy, WAF or outage) is not a JSON envelope.
                return null;
            }
        }

        private static LookupStatus MapError(int httpStatus, int? code)
        {
            if (code == 4040 || (code == null && httpStatus == 404))
                return LookupStatus.NotFound;
            if (code == 4020)
                return LookupStatus.OutOfCredit;
            if (code == 4021 || code == 4026)
                return LookupStatus.ProviderLimit;
            if ((code >= 4010 && code <= 4019) || httpStatus == 401)
                return LookupStatus.AuthFailed;
            if (httpStatus == 402)
                return LookupStatus.ProviderLimit;
            if (httpStatus == 400 || (code >= 4000 && code <= 4009))
                return LookupStatus.InvalidPostcode;
            return LookupStatus.Unavailable;
        }

        private static LookupAddress ToAddress(IdealPostcodesAddress source)
        {
            // A populated organisation is always surfaced as the company.
            string company = PostcodeHelper.Clean(source.OrganisationName);

            // Shift the populated address lines up, dropping a line that just repeats the company name.
            var lines = new[] { source.Line1, source.Line2, source.Line3 }
                .Select(PostcodeHelper.Clean)
                .Where(line => line.Length > 0 && (company.Length == 0 || !PostcodeHelper.SameText(line, company)))
                .ToList();

            string country = PostcodeHelper.Clean(source.Country);

            return new LookupAddress
            {
                IsComplete = true,
                Company = company,
                Line1 = lines.FirstOrDefault() ?? string.Empty,
                Line2 = string.Join(", ", lines.Skip(1)),
                City = PostcodeHelper.Clean(source.PostTown),
                County = PostcodeHelper.Clean(source.County),
                Nation = Nations.FirstOrDefault(nation => nation.Equals(country, StringComparison.OrdinalIgnoreCase)) ?? string.Empty,
                Postcode = PostcodeHelper.Clean(source.Postcode),
                CountryIso = PostcodeHelper.Clean(source.CountryIso2).ToUpperInvariant()
            };
        }

        public PostcodeProvider Provider => PostcodeProvider.IdealPostcodes;

        /// <summary>Every uncached Ideal Postcodes lookup consumes a credit.</summary>
        public bool FindIsCharged => true;

        /// <summary>Ideal Postcodes' Lookup Address API has no retrieval endpoint.</summary>
        public bool SupportsRetrieve => false;

        public bool SupportsUsageCheck => true;

        public bool IsConfigured(UKPostcodeLookupSettings settings)
        {
            return !string.IsNullOrEmpty(GetApiKey(settings));
        }

        public async Task<LookupResult> FindAsync(UKPostcodeLookupSettings settings, string postcode, CancellationToken cancellationToken)
        {
            string apiKey = GetApiKey(settings);

            var result = new LookupResult { Postcode = postcode };

            int page = 0;
            while (page < 3)
            {
                string url = $"https://api.ideal-postcodes.co.uk/v1/postcodes/{Uri.EscapeDataString(postcode)}?api_key={Uri.EscapeDataString(apiKey)}";
                if (page > 0)
                    url += "&page=" + page.ToString(System.Globalization.CultureInfo.InvariantCulture);

                ProviderHttpResponse response = await _httpClient.SendAsync(
                    () => new HttpRequestMessage(HttpMethod.Get, url),
                    cancellationToken);

                result.ProviderCalls++;
                result.ElapsedMs += response.ElapsedMs;
                result.HttpStatus = response.StatusCode;
                result.RequestUrl = PostcodeHelper.Redact(url, apiKey);
                if (page == 0)
                    result.RawResponse = PostcodeHelper.Truncate(PostcodeHelper.Redact(response.Body, apiKey), 4000);

                if (!response.Answered)
                {
                    result.Status = LookupStatus.Unavailable;
                    result.ProviderMessage = response.Error;
                    return result;
                }

                var parsed = Deserialize<IdealPostcodesResponse<List<IdealPostcodesAddress>>>(response.Body);

                bool success = response.StatusCode == 200 && parsed != null && (parsed.Code ?? 2000) == 2000;
                if (!success)
                {
                    // A later page failing should not discard the addresses already gathered.
                    if (page > 0 && result.Addresses.Any())
                        break;

                    if (parsed == null)
                    {
                        result.Status = response.StatusCode == 404 ? LookupStatus.NotFound : LookupStatus.Unavailable;
                        result.ProviderMessage = $"Provider returned HTTP {response.StatusCode}.";
                        return result;
                    }

                    result.Status = MapError(response.StatusCode, parsed.Code);
                    result.ProviderErrorCode = parsed.Code?.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    result.ProviderMessage = parsed.Message;

                    if (result.Status == LookupStatus.NotFound && parsed.Suggestions != null)
                    {
                        result.Suggestions = parsed.Suggestions
                            .Select(suggestion => PostcodeHelper.TryNormalize(suggestion, out string normalised) ? normalised : null)
                            .Where(suggestion => suggestion != null)
                            .Distinct()
                            .Take(5)
                            .ToList();
                    }

                    return result;
                }

                var addresses = parsed.Result ?? new List<IdealPostcodesAddress>();
                result.Addresses.AddRange(addresses.Select(ToAddress));

                // Walk further pages only when there is genuinely more to fetch.
                int limit = parsed.Limit ?? 100;
                bool full = parsed.Total != null
                    ? (page + 1) * limit < parsed.Total.Value
                    : addresses.Count >= 100; // Without a total, a full page implies more.

                if (!full || addresses.Count == 0)
                    break;

                page++;
            }

            // Ordering is preserved across pages, so an index is a valid address ID.
            for (int i = 0; i < result.Addresses.Count; i++)
                result.Addresses[i].Id = i.ToString(System.Globalization.CultureInfo.InvariantCulture);

            result.Status = result.Addresses.Any() ? LookupStatus.Success : LookupStatus.NotFound;

            return result;
        }

        /// <summary>Ideal Postcodes' Lookup Address API has no retrieval endpoint.</summary>
        public Task<LookupResult> RetrieveAsync(UKPostcodeLookupSettings settings, string id, CancellationToken cancellationToken)
        {
            return Task.FromResult(LookupResult.FromStatus(LookupStatus.NotFound));
        }

        public async Task<ProviderUsage> GetUsageAsync(UKPostcodeLookupSettings settings, CancellationToken cancellationToken)
        {
            var usage = new ProviderUsage { Supported = true };

            string apiKey = GetApiKey(settings);
            string availabilityUrl = $"https://api.ideal-postcodes.co.uk/key/v1/request_key/{Uri.EscapeDataString(apiKey)}";

            ProviderHttpResponse response = await _httpClient.SendAsync(
                () => new HttpRequestMessage(HttpMethod.Get, availabilityUrl),
                cancellationToken);

            if (!response.Answered)
            {
                usage.Error = response.Error;
                return usage;
            }

            var parsed = Deserialize<IdealPostcodesResponse<IdealPostcodesKeyAvailability>>(response.Body);

            if (response.StatusCode != 200 || parsed?.Result == null)
            {
                usage.Error = PostcodeHelper.Redact(parsed?.Message ?? $"HTTP {response.StatusCode}", apiKey);
                return usage;
            }

            usage.Success = true;
            usage.Available = parsed.Result.Available;

            return usage;
        }
    }
}
