/*
 * Runs the whole web app in memory through WebApplicationFactory and checks the plugin's admin
 * pages, storefront widget and lookup endpoints end to end. The constructor starts a fake provider
 * server on a TestServer and points every HttpClient the app builds at it, so provider calls stay
 * inside the process. Most tests first save plugin settings through the admin Configure form with
 * SaveAsync, then call an endpoint with PostAsync. Both helpers scrape an antiforgery token from
 * the Configure page before posting. Tests that change static or stored state put it back in
 * finally blocks.
 */
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

public class HostTests : IClassFixture<WebApplicationFactory<Program>>
{
    private readonly HttpClient _client;
    private readonly WebApplicationFactory<Program> _host;

    /// <summary>
    /// Constructors cannot await, so the fake server is started synchronously. It must be running
    /// before its TestServer handler is handed out below.
    /// </summary>
    public HostTests(WebApplicationFactory<Program> factory)
    {
        var fake = FakeProviders.FakeProviderServer.Build(b => b.WebHost.UseTestServer());
        fake.StartAsync().GetAwaiter().GetResult();
        _host = factory.WithWebHostBuilder(b =>
        {
            // Sets FakeProviders:Start to false for the app under test. The handler on the next
            // line then sends the app's outgoing calls to the server started above.
            b.UseSetting("FakeProviders:Start", "false");
            // ConfigureHttpClientDefaults covers every client the app gets from
            // IHttpClientFactory. Swapping its primary handler for the TestServer handler makes
            // requests reach the fake server whatever host name they name.
            b.ConfigureTestServices(s => s.ConfigureHttpClientDefaults(h => h.ConfigurePrimaryHttpMessageHandler(() => fake.GetTestServer().CreateHandler())));
        });
        // AllowAutoRedirect is off so SaveAsync can see the 302 that follows a successful save.
        // HandleCookies keeps the antiforgery cookie that the scraped form tokens are paired with.
        _client = _host.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false, HandleCookies = true });
    }

    /// <summary>
    /// Returns capture group 1 of the first match. When nothing matches, the group value is an
    /// empty string rather than an exception.
    /// </summary>
    private static string Token(string html, string pattern) => Regex.Match(html, pattern).Groups[1].Value;

    /// <summary>
    /// Posts the Configure form with the given fields plus the token and save=1, and requires a
    /// 302. A field left out is simply absent from the form, so omitting EnableOnCustomerAddresses
    /// turns it off (see the widget test). Returns the customer AddressEdit page so callers can
    /// check whether the widget now renders.
    /// </summary>
    private async Task<string> SaveAsync(params (string, string)[] fields)
    {
        var page = await _client.GetStringAsync("/Admin/UKPostcodeLookupSettings/Configure");
        var form = fields.Append(("__RequestVerificationToken", Token(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\""))).Append(("save", "1"))
            .Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2));
        var response = await _client.PostAsync("/Admin/UKPostcodeLookupSettings/Configure", new FormUrlEncodedContent(form));
        Assert.Equal(302, (int)response.StatusCode);
        return await _client.GetStringAsync("/Customer/AddressEdit");
    }

    /// <summary>
    /// Posts to any URL with a token scraped from the Configure page, which the cookie-bound
    /// antiforgery check accepts for other actions too. A 302 is not followed; the Configure page
    /// is read instead so notices shown after a redirect can be asserted.
    /// </summary>
    private async Task<string> PostAsync(string url, params (string, string)[] fields)
    {
        var page = await _client.GetStringAsync("/Admin/UKPostcodeLookupSettings/Configure");
        var form = fields.Append(("__RequestVerificationToken", Token(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"")))
            .Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2));
        var response = await _client.PostAsync(url, new FormUrlEncodedContent(form));
        return response.StatusCode == System.Net.HttpStatusCode.Redirect ? await _client.GetStringAsync("/Admin/UKPostcodeLookupSettings/Configure") : await response.Content.ReadAsStringAsync();
    }

    private const string Admin = "/Admin/UKPostcodeLookupSettings/";

    /// <summary>
    /// Covers provider ids 0, 2 and 3, each with its own key field. Provider 1 needs a separate
    /// Retrieve step and is tested further down.
    /// </summary>
    [Theory]
    [InlineData("0", "IdealPostcodes_ApiKey", "ak_test_key")]
    [InlineData("2", "Fetchify_AccessToken", "fetchify-test-token")]
    [InlineData("3", "Postcoder_ApiKey", "PC-TEST-KEY")]
    public async Task Find_through_each_provider_returns_every_address(string providerId, string keyField, string key)
    {
        await SaveAsync(("Enabled", "true"), ("ProviderId", providerId), (keyField, key), ("EnableOnCustomerAddresses", "true"));
        var find = await PostAsync("/Plugins/MelveVoUKPostcodeLookup/Find", ("postcode", "EC1A 1BB"));
        Assert.Contains("\"success\":true", find);
        // Counting "id" keys checks that all seven addresses the fake server holds for EC1A 1BB
        // come back, not just the first.
        Assert.Equal(7, Regex.Matches(find, "\"id\":").Count);
        Assert.Contains("\"company\":\"Lane Dental Care\"", find);
    }

    [Fact]
    public async Task Find_reports_a_malformed_and_an_unknown_postcode()
    {
        await SaveAsync(("Enabled", "true"), ("ProviderId", "0"), ("IdealPostcodes_ApiKey", "ak_test_key"));
        // "12345" fails the postcode format, whereas EC1A 9ZZ is well formed but unknown to the
        // fake server. That answer also carries EC1A 1BB as a suggestion.
        Assert.Contains("Errors.InvalidPostcode", await PostAsync("/Plugins/MelveVoUKPostcodeLookup/Find", ("postcode", "12345")));
        var unknown = await PostAsync("/Plugins/MelveVoUKPostcodeLookup/Find", ("postcode", "EC1A 9ZZ"));
        Assert.Contains("Errors.NotFound", unknown);
        Assert.Contains("EC1A 1BB", unknown);
    }

    /// <summary>
    /// Checks four refusals in turn: the Enabled setting off, a search-engine customer, a trial
    /// started 31 days ago, and an invalid serial number.
    /// </summary>
    [Fact]
    public async Task Find_is_refused_when_disabled_for_a_search_engine_and_without_a_valid_licence()
    {
        await SaveAsync(("Enabled", "false"), ("ProviderId", "0"), ("IdealPostcodes_ApiKey", "ak_test_key"));
        Assert.Contains("Errors.Disabled", await PostAsync("/Plugins/MelveVoUKPostcodeLookup/Find", ("postcode", "SW1A 2AA")));

        await SaveAsync(("Enabled", "true"), ("ProviderId", "0"), ("IdealPostcodes_ApiKey", "ak_test_key"));
        // The token is taken before the current customer is swapped, because the swap below
        // affects every request the app serves.
        var token = Token(await _client.GetStringAsync(Admin + "Configure"), "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"");
        var customer = Nop.Core.WorkContext.CurrentCustomer;
        // WorkContext.CurrentCustomer is static, so it is restored in finally; otherwise later
        // tests in the process would also run as the search engine.
        Nop.Core.WorkContext.CurrentCustomer = new Nop.Core.Domain.Customers.Customer { Id = 2, SystemName = "SearchEngine" };
        try
        {
            var retrieve = await _client.PostAsync("/Plugins/MelveVoUKPostcodeLookup/Retrieve", new FormUrlEncodedContent(new Dictionary<string, string> { ["postcode"] = "SW1A 2AA", ["id"] = "1", ["__RequestVerificationToken"] = token }));
            Assert.Contains("Errors.Disabled", await retrieve.Content.ReadAsStringAsync());
        }
        finally
        {
            Nop.Core.WorkContext.CurrentCustomer = customer;
        }

        var settings = _host.Services.GetRequiredService<Nop.Services.Configuration.ISettingService>();
        // Moves the trial start 31 days into the past, and Find is then expected to be refused as
        // Disabled. The finally block restarts the trial at the current time.
        await settings.SaveSettingAsync(new MelveVo.Plugin.Misc.UKPostcodeLookup.UKPostcodeLookupTrialSettings { TrialStartUtc = DateTime.UtcNow.AddDays(-31) });
        try
        {
            Assert.Contains("Errors.Disabled", await PostAsync("/Plugins/MelveVoUKPostcodeLookup/Find", ("postcode", "SW1A 2AA")));
        }
        finally
        {
            await settings.SaveSettingAsync(new MelveVo.Plugin.Misc.UKPostcodeLookup.UKPostcodeLookupTrialSettings { TrialStartUtc = DateTime.UtcNow });
        }

        // An invalid serial both hides the widget on AddressEdit and refuses Find.
        var page = await SaveAsync(("Enabled", "true"), ("ProviderId", "0"), ("IdealPostcodes_ApiKey", "ak_test_key"), ("SerialNumber", "NOT-A-SERIAL"), ("EnableOnCustomerAddresses", "true"));
        try
        {
            Assert.DoesNotContain("Find your address", page);
            Assert.Contains("Errors.Disabled", await PostAsync("/Plugins/MelveVoUKPostcodeLookup/Find", ("postcode", "SW1A 2AA")));
        }
        finally
        {
            // Only SerialNumber is posted, so the other form fields go in empty as well.
            await SaveAsync(("SerialNumber", ""));
        }
    }

    [Fact]
    public async Task Widget_renders_only_in_the_zones_that_are_switched_on()
    {
        Assert.Contains("Find your address", await SaveAsync(("Enabled", "true"), ("ProviderId", "0"), ("IdealPostcodes_ApiKey", "ak_test_key"), ("EnableOnCustomerAddresses", "true")));
        // Same settings without EnableOnCustomerAddresses, so the widget must disappear from
        // AddressEdit.
        Assert.DoesNotContain("Find your address", await SaveAsync(("Enabled", "true"), ("ProviderId", "0"), ("IdealPostcodes_ApiKey", "ak_test_key")));
    }

    [Fact]
    public async Task Configure_saves_the_settings_and_shows_them()
    {
        // The key is posted with surrounding spaces, and the page is expected to show it trimmed.
        // MaxLookupsPerDay is echoed back as 25.
        await SaveAsync(("Enabled", "true"), ("ProviderId", "3"), ("Postcoder_ApiKey", "  PC-SAVED-KEY "), ("MaxLookupsPerDay", "25"));
        var page = await _client.GetStringAsync(Admin + "Configure");
        Assert.Contains("value=\"PC-SAVED-KEY\"", page);
        Assert.Contains("value=\"25\"", page);
        Assert.Contains("The plugin settings are saved.", page);
    }

    [Fact]
    public async Task TestLookup_counts_the_addresses_and_reports_a_refused_key()
    {
        await SaveAsync(("Enabled", "true"), ("ProviderId", "1"), ("Loqate_ApiKey", "LQ11-TEST-KEY1"));
        // The postcode is sent lower-case with no space, and the message reports it normalized as
        // "EC1A 1BB".
        Assert.Contains("7 addresses found for EC1A 1BB", await PostAsync(Admin + "TestLookup", ("postcode", "ec1a1bb")));
        await SaveAsync(("Enabled", "true"), ("ProviderId", "1"), ("Loqate_ApiKey", "WRONG-KEY"));
        Assert.Contains("The provider refused the key.", await PostAsync(Admin + "TestLookup", ("postcode", "EC1A 1BB")));
    }

    [Fact]
    public async Task CheckUsage_reads_the_key_state_of_the_provider()
    {
        await SaveAsync(("ProviderId", "0"), ("IdealPostcodes_ApiKey", "ak_test_key"));
        Assert.Contains("The key is ready for lookups.", await PostAsync(Admin + "CheckUsage"));
        await SaveAsync(("ProviderId", "3"), ("Postcoder_ApiKey", "PC-TEST-KEY"));
        // The two providers report key state in different words; for provider 3 the fake server
        // reports 250 credits.
        Assert.Contains("State: Active, credits: 250", await PostAsync(Admin + "CheckUsage"));
    }

    [Fact]
    public async Task ClearCache_makes_the_next_find_call_the_provider_again()
    {
        await SaveAsync(("Enabled", "true"), ("ProviderId", "0"), ("IdealPostcodes_ApiKey", "ak_test_key"));
        // Reads the second number of the daily stats line. If the line is missing, Token gives ""
        // and int.Parse throws.
        int Hits(string page) => int.Parse(Token(page, "Today: \\d+ provider calls, (\\d+) cache hits"));
        var before = Hits(await _client.GetStringAsync(Admin + "Configure"));
        await PostAsync("/Plugins/MelveVoUKPostcodeLookup/Find", ("postcode", "SW1A 2AA"));
        await PostAsync("/Plugins/MelveVoUKPostcodeLookup/Find", ("postcode", "SW1A 2AA"));
        // Of the two identical Finds, only the second may be a cache hit, so the count rises by
        // exactly one. This also requires SW1A 2AA not to be cached beforehand.
        Assert.Equal(before + 1, Hits(await _client.GetStringAsync(Admin + "Configure")));
        Assert.Contains("The lookup cache is cleared.", await PostAsync(Admin + "Configure", ("clearcache", "1")));
        await PostAsync("/Plugins/MelveVoUKPostcodeLookup/Find", ("postcode", "SW1A 2AA"));
        // After clearing, the next Find goes to the provider again, so the hit count stays at
        // before + 1.
        Assert.Equal(before + 1, Hits(await _client.GetStringAsync(Admin + "Configure")));
    }

    [Fact]
    public async Task RestoreDefaultResources_puts_back_a_changed_text()
    {
        var localization = _host.Services.GetRequiredService<Nop.Services.Localization.ILocalizationService>();
        await localization.AddOrUpdateLocaleResourceAsync(new Dictionary<string, string> { ["pluginmelvevo.misc.ukpostcodelookup.clearcacheok"] = "changed" });
        Assert.Contains("The default texts are restored.", await PostAsync(Admin + "RestoreDefaultResources"));
        // The restored text equals the notice the ClearCache test expects.
        Assert.Equal("The lookup cache is cleared.", await localization.GetResourceAsync("pluginmelvevo.misc.ukpostcodelookup.clearcacheok"));
    }

    [Fact]
    public async Task Log_file_is_written_downloaded_and_cleared()
    {
        // The form field showDebugInfo is posted in lower case, and turning it on is what makes
        // TestLookup write to the log.
        await SaveAsync(("ProviderId", "0"), ("IdealPostcodes_ApiKey", "ak_test_key"), ("showDebugInfo", "true"));
        await PostAsync(Admin + "TestLookup", ("postcode", "SW1A 2AA"));
        var log = await _client.GetAsync(Admin + "GetLogFile");
        Assert.Equal("text/plain", log.Content.Headers.ContentType?.MediaType);
        Assert.Contains("postcode=SW1A 2AA", await log.Content.ReadAsStringAsync());
        await PostAsync(Admin + "Configure", ("clearlogfile", "1"));
        // Once the log is cleared, GetLogFile answers with a redirect instead of the file.
        Assert.Equal(302, (int)(await _client.GetAsync(Admin + "GetLogFile")).StatusCode);
    }

    [Fact]
    public async Task ExtendTrial_reaches_the_licence_server_and_shows_its_refusal()
    {
        var page = await PostAsync(Admin + "Configure", ("extendtrial", "1"));
        // The success text must be absent and the server's refusal must be shown instead.
        Assert.DoesNotContain("License Upadated Successfully", page);
        Assert.Contains("The licence server refused the renewtrial request.", page);
    }

    [Fact]
    public async Task Uninstall_removes_the_settings_and_texts_and_install_puts_them_back()
    {
        using var scope = _host.Services.CreateScope();
        // Install and uninstall are run with the engine's provider set to this scope. The finally
        // block puts the host's root provider back, since EngineContext.Current is shared.
        Nop.Core.Infrastructure.EngineContext.Current.ServiceProvider = scope.ServiceProvider;
        var plugin = scope.ServiceProvider.GetRequiredService<MelveVo.Plugin.Misc.UKPostcodeLookup.UKPostcodeLookupPlugin>();
        var settings = scope.ServiceProvider.GetRequiredService<Nop.Services.Configuration.ISettingService>();
        var localization = scope.ServiceProvider.GetRequiredService<Nop.Services.Localization.ILocalizationService>();
        // Counts as installed only when plugin settings with the prefix exist and a plugin locale
        // resource exists as well.
        async Task<bool> Installed() => (await settings.GetAllSettingsAsync()).Any(s => s.Name.StartsWith("UKPostcodeLookupSettings."))
            && await localization.ResourceExistsAsync("Plugins.Misc.UKPostcodeLookup.Errors.NotFound");
        try
        {
            await plugin.UninstallAsync();
            Assert.False(await Installed());
            await plugin.InstallAsync();
            Assert.True(await Installed());
        }
        finally
        {
            Nop.Core.Infrastructure.EngineContext.Current.ServiceProvider = _host.Services;
        }
    }

    [Fact]
    public async Task Find_through_loqate_then_retrieve_returns_the_full_address()
    {
        var page = await SaveAsync(("Enabled", "true"), ("ProviderId", "1"), ("Loqate_ApiKey", "LQ11-TEST-KEY1"), ("EnableOnCustomerAddresses", "true"), ("MaxLookupsPerVisitor", "10"));
        // Here the token is read from the widget's JSON on AddressEdit, not from the admin form's
        // hidden input.
        var token = Token(page, "\"token\":\"([^\"]+)\"");
        Assert.Contains("Find your address", page);
        var find = await (await _client.PostAsync("/Plugins/MelveVoUKPostcodeLookup/Find", new FormUrlEncodedContent(new Dictionary<string, string> { ["postcode"] = "ec1a1bb", ["__RequestVerificationToken"] = token }))).Content.ReadAsStringAsync();
        Assert.Contains("\"success\":true", find);
        Assert.Equal(7, Regex.Matches(find, "\"id\":").Count);
        // The id is passed in the form the fake server gives that row in its Find answer, and
        // Retrieve expands it to the full address.
        var retrieve = await (await _client.PostAsync("/Plugins/MelveVoUKPostcodeLookup/Retrieve", new FormUrlEncodedContent(new Dictionary<string, string> { ["postcode"] = "EC1A 1BB", ["id"] = "AD|EC1A1BB|6", ["__RequestVerificationToken"] = token }))).Content.ReadAsStringAsync();
        Assert.Contains("\"company\":\"Lane Dental Care\"", retrieve);
    }

    [Fact]
    public async Task Warnings_page_lists_the_licence_message()
    {
        var page = await _client.GetStringAsync("/Admin/Home/Warnings");
        Assert.Contains("Misc.UKPostcodeLookup - Trial version", page);
    }
}
