using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

public class HostTests : IClassFixture<WebApplicationFactory<Program>>
{
    private readonly HttpClient _client;

    public HostTests(WebApplicationFactory<Program> factory)
    {
        var fake = FakeProviders.FakeProviderServer.Build(b => b.WebHost.UseTestServer());
        fake.StartAsync().GetAwaiter().GetResult();
        _client = factory.WithWebHostBuilder(b =>
        {
            b.UseSetting("FakeProviders:Start", "false");
            b.ConfigureTestServices(s => s.ConfigureHttpClientDefaults(h => h.ConfigurePrimaryHttpMessageHandler(() => fake.GetTestServer().CreateHandler())));
        }).CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false, HandleCookies = true });
    }

    private static string Token(string html, string pattern) => Regex.Match(html, pattern).Groups[1].Value;

    private async Task<string> SaveAsync(params (string, string)[] fields)
    {
        var page = await _client.GetStringAsync("/Admin/UKPostcodeLookupSettings/Configure");
        var form = fields.Append(("__RequestVerificationToken", Token(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\""))).Append(("save", "1"))
            .Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2));
        var response = await _client.PostAsync("/Admin/UKPostcodeLookupSettings/Configure", new FormUrlEncodedContent(form));
        Assert.Equal(302, (int)response.StatusCode);
        return await _client.GetStringAsync("/Customer/AddressEdit");
    }

    [Fact]
    public async Task Find_through_loqate_then_retrieve_returns_the_full_address()
    {
        var page = await SaveAsync(("Enabled", "true"), ("ProviderId", "1"), ("Loqate_ApiKey", "LQ11-TEST-KEY1"), ("EnableOnCustomerAddresses", "true"), ("MaxLookupsPerVisitor", "10"));
        var token = Token(page, "\"token\":\"([^\"]+)\"");
        Assert.Contains("Find your address", page);
        var find = await (await _client.PostAsync("/Plugins/MelveVoUKPostcodeLookup/Find", new FormUrlEncodedContent(new Dictionary<string, string> { ["postcode"] = "ec1a1bb", ["__RequestVerificationToken"] = token }))).Content.ReadAsStringAsync();
        Assert.Contains("\"success\":true", find);
        Assert.Equal(7, Regex.Matches(find, "\"id\":").Count);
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
