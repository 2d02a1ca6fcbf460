using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.UKPostcodeLookup.Api;
using MelveVo.Plugin.Misc.UKPostcodeLookup.Domain;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.UKPostcodeLookup.Services
{
    /// <summary>
    /// Fetchify single-key (AccessToken) backend.
    /// </summary>
    public class FetchifyProvider : IPostcodeProvider
    {
        private readonly UKPostcodeLookupHttpClient _httpClient;

        public FetchifyProvider(UKPostcodeLookupHttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        private static string GetAccessToken(UKPostcodeLookupSettings settings)
        {
            return PostcodeHelper.Clean(settings.Fetchify_AccessToken);
        }

        private static LookupStatus MapErrorCode(string errorCode)
        {
            switch ((errorCode ?? string.Empty).Trim())
            {
                case "E1001":
                    return LookupStatus.NotFound;

                case "E2001":
                case "E3001":
                case "E5001":
                    return LookupStatus.InvalidPostcode;

                case "E2101":
                case "E3003":
                    return LookupStatus.OutOfCredit;

                case "E1004":
                case "E4001":
                case "E5004":
                    return LookupStatus.AuthFailed;

                default:
                    return LookupStatus.Unavailable;
            }
        }

        public PostcodeProvider Provider => PostcodeProvider.Fetchify;

        /// <summary>Always true: every Fetchify lookup consumes a credit.</summary>
        public bool FindIsCharged => true;

        /// <summary>Fetchify's Postcode Lookup API has no single-address retrieval.</summary>
        public bool SupportsRetrieve => false;

        /// <summary>No key-status operation is exposed.</summary>
        public bool SupportsUsageCheck => false;

        public bool IsConfigured(UKPostcodeLookupSettings settings)
        {
            return !string.IsNullOrEmpty(GetAccessToken(settings));
        }

        public async Task<LookupResult> FindAsync(UKPostcodeLookupSettings settings, string postcode, CancellationToken cancellationToken)
        {
            string accessToken = GetAccessToken(settings);

            var result = new LookupResult { Postcode = postcode };

            var body = JsonConvert.SerializeObject(new FetchifyRequest
            {
                Key = accessToken,
                Postcode = PostcodeHelper.Compact(postcode).ToLowerInvariant()
            });

            const string url = "https://api.fetchify.co.uk/uk-postcodes/lookup";

            ProviderHttpResponse response = await _httpClient.SendAsync(
                () => new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = new StringContent(body, Encoding.UTF8, "application/json")
                },
                cancellationToken);

            result.ProviderCalls = 1;
            result.ElapsedMs = response.ElapsedMs;
            result.HttpStatus = response.StatusCode;
            result.RequestUrl = url;
            result.RawResponse = PostcodeHelper.Truncate(PostcodeHelper.Redact(response.Body, accessToken), 4000);

            if (!response.Answered)
            {
                result.Status = LookupStatus.Unavailable;
                result.ProviderMessage = response.Error;
                return result;
            }

            FetchifyResponse parsed = null;
            try
            {
                if (!string.IsNullOrWhiteSpace(response.Body))
                    parsed = JsonConvert.DeserializeObject<FetchifyResponse>(response.Body);
            }
            catch (JsonException)
            {
                parsed = null;
            }

            if (parsed == null)
            {
                result.Status = LookupStatus.Unavailable;
                result.ProviderMessage = $"Provider returned HTTP {response.StatusCode}.";
                return result;
            }

            // Provider-reported error wins over the HTTP status code.
            if (!string.IsNullOrEmpty(parsed.ErrorCode))
            {
                result.Status = MapErrorCode(parsed.ErrorCode);
                result.ProviderErrorCode = parsed.ErrorCode;
                result.ProviderMessage = PostcodeHelper.Redact(parsed.ErrorMessage, accessToken);
                return result;
            }

            if (response.StatusCode != 200)
            {
                result.Status = LookupStatus.Unavailable;
                result.ProviderMessage = $"HTTP {response.StatusCode}";
                return result;
            }

            string city = PostcodeHelper.Clean(parsed.Town);

            // County: PostalCounty is the primary source, TraditionalCounty the fallback.
            string county = PostcodeHelper.Clean(parsed.PostalCounty);
            if (county.Length == 0)
                county = PostcodeHelper.Clean(parsed.TraditionalCounty);

            // Formatting is consistent over a whole lookup, so format once, not per property.
            string returnedPostcode = PostcodeHelper.TryNormalize(parsed.Postcode, out string formatted)
                ? formatted
                : postcode;

            // Returned order is consistent over a lookup, so an index is a valid address ID.
            int index = 0;
            foreach (FetchifyDeliveryPoint point in parsed.DeliveryPoints ?? Enumerable.Empty<FetchifyDeliveryPoint>())
            {
                result.Addresses.Add(new LookupAddress
                {
                    Id = index++.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    IsComplete = true,
                    Company = PostcodeHelper.Clean(point.OrganisationName),
                    Line1 = PostcodeHelper.Clean(point.Line1),
                    Line2 = PostcodeHelper.Clean(point.Line2),
                    City = city,
                    County = county,
                    Postcode = returnedPostcode
                });
            }

            result.Status = result.Addresses.Any() ? LookupStatus.Success : LookupStatus.NotFound;

            return result;
        }

        /// <summary>Fetchify's Postcode Lookup API has no retrieval operation.</summary>
        public Task<LookupResult> RetrieveAsync(UKPostcodeLookupSettings settings, string id, CancellationToken cancellationToken)
        {
            return Task.FromResult(LookupResult.FromStatus(LookupStatus.NotFound));
        }

        /// <summary>Fetchify exposes no key-status operation, so usage is unsupported.</summary>
        public Task<ProviderUsage> GetUsageAsync(UKPostcodeLookupSettings settings, CancellationToken cancellationToken)
        {
            return Task.FromResult(new ProviderUsage { Supported = false });
        }
    }
}
