/*
 * Unit-tests the plugin's rules without a host. It covers postcode parsing and formatting in
 * PostcodeHelper, the counters in LookupThrottle, caching and limits in PostcodeLookupService, and
 * how each provider maps error answers. Providers are built on an HttpClient whose handler is
 * Answer, so each test fixes one canned status and body and counts how many requests were sent.
 */
using System.Net;
using MelveVo.Plugin.Misc.UKPostcodeLookup;
using MelveVo.Plugin.Misc.UKPostcodeLookup.Domain;
using MelveVo.Plugin.Misc.UKPostcodeLookup.Services;
using Nop.Core.Caching;
using Nop.Services.Logging;
using Xunit;

public class RuleTests
{
    /// <summary>Answers every request with one status and body, and counts the requests.</summary>
    private sealed class Answer(int status, string body) : HttpMessageHandler
    {
        /// <summary>
        /// Incremented with Interlocked so counts stay exact if requests run concurrently.
        /// </summary>
        public int Calls;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Interlocked.Increment(ref Calls);
            return Task.FromResult(new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(body) });
        }
    }

    /// <summary>
    /// Gives every provider a non-empty key so provider-level tests can run with one shared
    /// settings object.
    /// </summary>
    private static readonly UKPostcodeLookupSettings Keys = new()
    {
        IdealPostcodes_ApiKey = "k", Loqate_ApiKey = "k", Fetchify_AccessToken = "k", Postcoder_ApiKey = "k"
    };

    /// <summary>
    /// Any value not matched above, PostcodeProvider.Postcoder included, falls through to
    /// PostcoderProvider.
    /// </summary>
    private static IPostcodeProvider Provider(PostcodeProvider provider, HttpMessageHandler handler)
    {
        var client = new UKPostcodeLookupHttpClient(new HttpClient(handler));
        return provider switch
        {
            PostcodeProvider.IdealPostcodes => new IdealPostcodesProvider(client),
            PostcodeProvider.Loqate => new LoqateProvider(client),
            PostcodeProvider.Fetchify => new FetchifyProvider(client),
            _ => new PostcoderProvider(client)
        };
    }

    /// <summary>
    /// Accepted inputs show case, surrounding spaces and a hyphen being normalized. Rejected ones
    /// are an outward code alone, a four-character inward code, and an area starting with a digit.
    /// </summary>
    [Theory]
    [InlineData(" sw1a2aa ", "SW1A 2AA")]
    [InlineData("m1 1ae", "M1 1AE")]
    [InlineData("EC1A-1BB", "EC1A 1BB")]
    [InlineData("SW1A", null)]
    [InlineData("SW1A 2AAA", null)]
    [InlineData("1AA 2AA", null)]
    public void TryNormalize_accepts_only_uk_postcodes_and_spaces_them(string input, string expected)
    {
        Assert.Equal(expected != null, PostcodeHelper.TryNormalize(input, out var postcode));
        Assert.Equal(expected, postcode);
    }

    [Fact]
    public void Territory_nation_and_case_follow_the_postcode_and_text()
    {
        // GY, JE and IM postcodes map to their own codes GG, JE and IM. BT and CF stay GB, and of
        // those two only BT gets a nation name.
        Assert.Equal(new[] { "GG", "JE", "IM", "GB", "GB" }, new[] { "GY1 1AA", "JE2 3AB", "IM1 1AA", "BT1 5GS", "CF10 1EP" }.Select(PostcodeHelper.DependencyIso));
        Assert.Equal("Northern Ireland", PostcodeHelper.NationFromPostcode("BT1 5GS"));
        Assert.Equal("", PostcodeHelper.NationFromPostcode("CF10 1EP"));
        Assert.Equal("10 Downing Street", PostcodeHelper.TitleCase("10 DOWNING STREET"));
        // Letters after a digit stay lower case, as in "12th"; text already in mixed case is left
        // unchanged.
        Assert.Equal("12th Avenue", PostcodeHelper.TitleCase("12TH AVENUE"));
        Assert.Equal("McDonald's eBay", PostcodeHelper.TitleCase("McDonald's eBay"));
    }

    [Fact]
    public void Throttle_limits_visitors_and_days_and_sums_the_stats()
    {
        var throttle = new LookupThrottle();
        // With limit 2, visitor "1:a" gets two lookups and is then refused, while "1:b" is counted
        // separately.
        Assert.True(throttle.TryAcquireVisitor("1:a", 2));
        Assert.True(throttle.TryAcquireVisitor("1:a", 2));
        Assert.False(throttle.TryAcquireVisitor("1:a", 2));
        Assert.True(throttle.TryAcquireVisitor("1:b", 2));
        // An empty visitor key is never counted: with limit 1 it still succeeds twice.
        Assert.True(throttle.TryAcquireVisitor("", 1) && throttle.TryAcquireVisitor("", 1));
        // Limit 0 means no limit, so even the exhausted "1:a" is allowed.
        Assert.True(throttle.TryAcquireVisitor("1:a", 0));

        Assert.True(throttle.TryAcquireDaily(1, 1));
        Assert.False(throttle.TryAcquireDaily(1, 1));
        Assert.True(throttle.TryAcquireDaily(1, 0));

        // Stats are kept per store; GetTodayStats(0) sums all stores, giving 2 + 3 = 5 provider
        // calls.
        throttle.RecordProviderCalls(1, 2);
        throttle.RecordProviderCalls(2, 3);
        throttle.RecordCacheHit(2);
        throttle.RecordBlocked(1);
        var all = throttle.GetTodayStats(0);
        Assert.Equal((5L, 1L, 1L), (all.ProviderCalls, all.CacheHits, all.Blocked));
        Assert.Equal(2L, throttle.GetTodayStats(1).ProviderCalls);
    }

    /// <summary>
    /// Builds a service with only the id-0 provider behind a canned answer. The handler is returned
    /// too so tests can count real HTTP calls.
    /// </summary>
    private static (PostcodeLookupService Service, Answer Handler) Service(int status, string body)
    {
        var handler = new Answer(status, body);
        var provider = Provider(PostcodeProvider.IdealPostcodes, handler);
        return (new PostcodeLookupService(new ZENDATRALogger(false), new[] { provider }, new Logger(), new MemoryCacheManager(), new LookupThrottle()), handler);
    }

    /// <summary>
    /// One upper-case row, which the service is expected to title-case.
    /// </summary>
    private const string OneAddress = "{\"code\":2000,\"result\":[{\"line_1\":\"10 DOWNING STREET\",\"post_town\":\"LONDON\",\"postcode\":\"SW1A 2AA\"}]}";

    [Fact]
    public async Task Service_caches_found_and_not_found_answers_until_cleared()
    {
        var (service, handler) = Service(200, OneAddress);
        var settings = new UKPostcodeLookupSettings { IdealPostcodes_ApiKey = "k" };
        var first = await service.FindAsync(settings, 1, "sw1a2aa", null);
        Assert.Equal(LookupStatus.Success, first.Status);
        Assert.Equal(("10 Downing Street", "London", "GB"), (first.Addresses[0].Line1, first.Addresses[0].City, first.Addresses[0].CountryIso));
        // The spaced form shares the cache entry with the lower-case first query, so the cache key
        // is the normalized postcode and Calls stays 1.
        await service.FindAsync(settings, 1, "SW1A 2AA", null);
        Assert.Equal(1, handler.Calls);
        await service.ClearCacheAsync();
        await service.FindAsync(settings, 1, "SW1A 2AA", null);
        Assert.Equal(2, handler.Calls);

        var (notFound, missing) = Service(404, "{\"code\":4040,\"message\":\"Postcode Not Found\",\"suggestions\":[\"SW1A 1AA\"]}");
        Assert.Equal(new[] { "SW1A 1AA" }, (await notFound.FindAsync(settings, 1, "SW1A 9ZZ", null)).Suggestions);
        // A not-found answer is cached with its suggestions, so the repeat sends nothing.
        await notFound.FindAsync(settings, 1, "SW1A 9ZZ", null);
        Assert.Equal(1, missing.Calls);

        // Server errors are not cached: two Finds cost two calls.
        var (down, failing) = Service(500, "{\"code\":5000}");
        await down.FindAsync(settings, 1, "SW1A 2AA", null);
        await down.FindAsync(settings, 1, "SW1A 2AA", null);
        Assert.Equal(2, failing.Calls);
    }

    [Fact]
    public async Task Service_refuses_past_the_visitor_and_daily_limits_but_not_an_admin()
    {
        var (service, handler) = Service(200, OneAddress);
        var settings = new UKPostcodeLookupSettings { IdealPostcodes_ApiKey = "k", MaxLookupsPerVisitor = 1, MaxLookupsPerDay = 2 };
        var visitor = new LookupContext { IpAddress = "10.0.0.1", CustomerId = 7 };
        Assert.Equal(LookupStatus.Success, (await service.FindAsync(settings, 1, "SW1A 2AA", visitor)).Status);
        // The second visitor Find is refused even though SW1A 2AA is cached, so the visitor limit
        // is checked before the cache.
        Assert.Equal(LookupStatus.RateLimited, (await service.FindAsync(settings, 1, "SW1A 2AA", visitor)).Status);
        var admin = new LookupContext { IpAddress = "10.0.0.1", CustomerId = 7, IsAdmin = true };
        // Admins skip the visitor limit but still count toward the daily one. This call makes the
        // second of two allowed provider calls.
        Assert.Equal(LookupStatus.Success, (await service.FindAsync(settings, 1, "EC1A 1BB", admin)).Status);
        // A third uncached postcode hits the daily limit of 2.
        Assert.Equal(LookupStatus.DailyLimitReached, (await service.FindAsync(settings, 1, "CF10 1EP", admin)).Status);
        // A cached postcode still succeeds, so the cache is read before the daily limit is
        // applied.
        Assert.Equal(LookupStatus.Success, (await service.FindAsync(settings, 1, "SW1A 2AA", admin)).Status);
        Assert.Equal(LookupStatus.InvalidPostcode, (await service.FindAsync(settings, 1, "NOPE", admin)).Status);
        Assert.Equal(LookupStatus.NotConfigured, (await service.FindAsync(new UKPostcodeLookupSettings(), 1, "SW1A 2AA", admin)).Status);
        // Only the two successful uncached Finds reached the handler.
        Assert.Equal(2, handler.Calls);
    }

    /// <summary>
    /// Some providers report errors inside a 200 body, and one tells 403 causes apart only by body
    /// text. Non-JSON bodies are mapped from the status alone, 404 to NotFound and 503 to
    /// Unavailable.
    /// </summary>
    [Theory]
    [InlineData(PostcodeProvider.IdealPostcodes, 401, "{\"code\":4010,\"message\":\"Invalid Key\"}", LookupStatus.AuthFailed)]
    [InlineData(PostcodeProvider.IdealPostcodes, 402, "{\"code\":4020,\"message\":\"Balance Depleted\"}", LookupStatus.OutOfCredit)]
    [InlineData(PostcodeProvider.IdealPostcodes, 402, "{\"code\":4021,\"message\":\"Limit Reached\"}", LookupStatus.ProviderLimit)]
    [InlineData(PostcodeProvider.IdealPostcodes, 404, "<html>not here</html>", LookupStatus.NotFound)]
    [InlineData(PostcodeProvider.IdealPostcodes, 503, "<html>down</html>", LookupStatus.Unavailable)]
    [InlineData(PostcodeProvider.Loqate, 200, "{\"Items\":[{\"Error\":\"2\",\"Description\":\"Unknown key\"}]}", LookupStatus.AuthFailed)]
    [InlineData(PostcodeProvider.Loqate, 200, "{\"Items\":[{\"Error\":\"3\",\"Description\":\"Account out of credit\"}]}", LookupStatus.OutOfCredit)]
    [InlineData(PostcodeProvider.Loqate, 200, "{\"Items\":[{\"Error\":\"17\",\"Description\":\"Request limit\"}]}", LookupStatus.ProviderLimit)]
    [InlineData(PostcodeProvider.Loqate, 500, "not json", LookupStatus.Unavailable)]
    [InlineData(PostcodeProvider.Fetchify, 200, "{\"error_code\":\"E1004\",\"error_msg\":\"Bad token\"}", LookupStatus.AuthFailed)]
    [InlineData(PostcodeProvider.Fetchify, 200, "{\"error_code\":\"E2101\",\"error_msg\":\"No credit\"}", LookupStatus.OutOfCredit)]
    [InlineData(PostcodeProvider.Fetchify, 200, "{\"error_code\":\"E1001\",\"error_msg\":\"Postcode not found.\"}", LookupStatus.NotFound)]
    [InlineData(PostcodeProvider.Postcoder, 403, "Daily limit exceeded", LookupStatus.ProviderLimit)]
    [InlineData(PostcodeProvider.Postcoder, 403, "No credits remaining", LookupStatus.OutOfCredit)]
    [InlineData(PostcodeProvider.Postcoder, 403, "Invalid API key", LookupStatus.AuthFailed)]
    [InlineData(PostcodeProvider.Postcoder, 200, "[]", LookupStatus.NotFound)]
    public async Task Providers_map_their_error_answers(PostcodeProvider provider, int status, string body, LookupStatus expected)
    {
        var result = await Provider(provider, new Answer(status, body)).FindAsync(Keys, "SW1A 2AA", CancellationToken.None);
        Assert.Equal(expected, result.Status);
    }

    [Fact]
    public async Task Loqate_find_drops_a_row_whose_description_names_another_district()
    {
        var body = "{\"Items\":[{\"Id\":\"a\",\"Type\":\"Address\",\"Text\":\"10 Downing Street\",\"Description\":\"London SW1A\"},"
            + "{\"Id\":\"b\",\"Type\":\"Address\",\"Text\":\"1 Park Row\",\"Description\":\"Leeds LS1\"}]}";
        var result = await Provider(PostcodeProvider.Loqate, new Answer(200, body)).FindAsync(Keys, "SW1A 2AA", CancellationToken.None);
        Assert.Equal(new[] { "a" }, result.Addresses.Select(address => address.Id));
    }
}
