// Stands in for the web APIs of the four postcode providers (Ideal Postcodes, Loqate, Fetchify, Postcoder)
// and for the licence server. Every provider answer is computed from the request and addresses.json;
// the keys, page size and account state come from fakeproviders.json. The licence server always refuses.
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace FakeProviders;

public class FakeAddress
{
    public string Organisation { get; set; }
    public string Line1 { get; set; }
    public string Line2 { get; set; }
}

public class FakePostcode
{
    public string Postcode { get; set; }
    public string Town { get; set; }
    public string County { get; set; }
    public string Country { get; set; }
    public List<FakeAddress> Addresses { get; set; }
}

public static class FakeProviderServer
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true, PropertyNamingPolicy = null };

    private static string Compact(string postcode) => (postcode ?? string.Empty).Replace(" ", string.Empty).ToUpperInvariant();

    private static IResult Json(object value, int status = 200) => Results.Json(value, Options, statusCode: status);

    /// <summary>Builds the fake server; <paramref name="configure"/> lets the caller pick its URL or a test server.</summary>
    public static WebApplication Build(Action<WebApplicationBuilder> configure = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.Configuration.AddJsonFile(Path.Combine(AppContext.BaseDirectory, "fakeproviders.json"));
        configure?.Invoke(builder);
        var app = builder.Build();
        var config = app.Configuration;
        var data = JsonSerializer.Deserialize<List<FakePostcode>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "addresses.json")), Options);
        var pageSize = config.GetValue<int>("PageSize");
        var serverPageSize = pageSize;
        string Key(string provider) => config[$"Keys:{provider}"];
        FakePostcode Find(string postcode) => data.FirstOrDefault(p => Compact(p.Postcode) == Compact(postcode));

        // Ideal Postcodes
        app.MapGet("/v1/postcodes/{postcode}", (string postcode, string api_key, int? page) =>
        {
            if (api_key != Key("IdealPostcodes"))
                return Json(new { code = 4010, message = "Invalid Key. Check the api_key." }, 401);
            var found = Find(postcode);
            if (found == null)
            {
                var outward = Compact(postcode).Length > 3 ? Compact(postcode)[..^3] : Compact(postcode);
                var suggestions = data.Where(p => Compact(p.Postcode).StartsWith(outward)).Select(p => p.Postcode).ToArray();
                return Json(new { code = 4040, message = "Postcode Not Found", suggestions }, 404);
            }
            var result = found.Addresses.Skip((page ?? 0) * pageSize).Take(pageSize).Select(a => new
            {
                organisation_name = a.Organisation, line_1 = a.Line1, line_2 = a.Line2, line_3 = string.Empty,
                post_town = found.Town, county = found.County, country = found.Country, postcode = found.Postcode, country_iso_2 = "GB"
            });
            return Json(new { code = 2000, message = "Success", result, limit = pageSize, total = found.Addresses.Count });
        });
        app.MapGet("/key/v1/request_key/{key}", (string key) => key != Key("IdealPostcodes")
            ? Json(new { code = 4042, message = "Key not found" }, 404)
            : Json(new { code = 2000, message = "Success", result = new { available = config.GetValue<bool>("IdealPostcodes:Available") } }));

        // Loqate
        object LoqateError(string code, string description)
            => new { Items = new[] { new { Error = code, Description = description, Cause = "The request was refused.", Resolution = "Check the request." } } };
        app.MapGet("/Capture/Interactive/Find/v1.10/json3.ws", (string Key, string Text, string Container, int? Limit) =>
        {
            if (Key != config["Keys:Loqate"])
                return Json(LoqateError("2", "Unknown key"));
            // Matches only a whole postcode, ignoring spaces and case, so any other text gives no
            // items. Loqate's Find, by contrast, searches free text.
            var found = Find(string.IsNullOrEmpty(Container) ? Text : Container.Split('|').ElementAtOrDefault(1));
            if (found == null)
                return Json(new { Items = Array.Empty<object>() });
            if (string.IsNullOrEmpty(Container))
                return Json(new { Items = new[] { new { Id = "PC|" + Compact(found.Postcode), Type = "Postcode", Text = found.Postcode, Description = $"{found.Town} - {found.Addresses.Count} Addresses" } } });
            var items = found.Addresses.Select((a, i) => new
            {
                Id = $"AD|{Compact(found.Postcode)}|{i}", Type = "Address",
                Text = string.Join(", ", new[] { a.Organisation, a.Line1, a.Line2 }.Where(s => !string.IsNullOrEmpty(s))),
                Description = $"{found.Town} {found.Postcode}"
            }).Take(Limit ?? 10);
            return Json(new { Items = items });
        });
        app.MapGet("/Capture/Interactive/Retrieve/v1.2/json3.ws", (string Key, string Id) =>
        {
            if (Key != config["Keys:Loqate"])
                return Json(LoqateError("2", "Unknown key"));
            var parts = (Id ?? string.Empty).Split('|');
            var found = parts.Length == 3 && parts[0] == "AD" ? Find(parts[1]) : null;
            if (found == null || !int.TryParse(parts[2], out var index) || index < 0 || index >= found.Addresses.Count)
                return Json(LoqateError("1001", "Id Invalid"));
            var a = found.Addresses[index];
            // CountryIso2 is always GB in this stub, whereas Loqate gives each address's own
            // country code.
            return Json(new { Items = new[] { new { Company = a.Organisation, Line1 = a.Line1, Line2 = a.Line2, Line3 = "", Line4 = "", Line5 = "", City = found.Town, ProvinceName = found.County, PostalCode = found.Postcode, CountryIso2 = "GB" } } });
        });

        // Fetchify
        app.MapPost("/uk-postcodes/lookup", async (HttpRequest request) =>
        {
            var body = await JsonSerializer.DeserializeAsync<JsonElement>(request.Body);
            string Read(string name) => body.TryGetProperty(name, out var value) ? value.GetString() : null;
            if (Read("key") != Key("Fetchify"))
                return Json(new { error_code = "E1004", error_msg = "Invalid access token." }, 401);
            var found = Find(Read("postcode"));
            if (found == null)
                return Json(new { error_code = "E1001", error_msg = "Postcode not found." });
            return Json(new
            {
                postcode = Compact(found.Postcode), town = found.Town, postal_county = found.County, traditional_county = found.County,
                delivery_points = found.Addresses.Select(a => new { organisation_name = a.Organisation, line_1 = a.Line1, line_2 = a.Line2 })
            });
        });

        // Postcoder
        app.MapGet("/pcw/addressbase", (string apikey, string postcode, int? pageSize, string next) =>
        {
            if (apikey != Key("Postcoder"))
                return Results.Text("Invalid API key.", statusCode: 403);
            var found = Find(postcode);
            if (found == null)
                return Json(Array.Empty<object>());
            var size = Math.Min(pageSize ?? 100, serverPageSize);
            var start = int.TryParse(next, out var offset) ? offset : 0;
            var rows = found.Addresses.Skip(start).Take(size).ToList();
            var more = start + rows.Count < found.Addresses.Count;
            return Json(rows.Select((a, i) => new
            {
                summaryline = string.Join(", ", new[] { a.Organisation, a.Line1, a.Line2, found.Town, found.Postcode }.Where(s => !string.IsNullOrEmpty(s))),
                organisation = a.Organisation, addressline1 = a.Line1, addressline2 = a.Line2, posttown = found.Town, county = found.County, postcode = found.Postcode,
                morevalues = more && i == rows.Count - 1 ? "true" : null,
                nextpage = more && i == rows.Count - 1 ? (start + rows.Count).ToString() : null
            }));
        });
        app.MapGet("/pcw/status", (string apikey) => apikey != Key("Postcoder")
            ? Results.Text("Invalid API key.", statusCode: 403)
            : Json(new
            {
                state = config["Postcoder:State"], availablecredits = config.GetValue<int>("Postcoder:Credits"),
                suspended = config.GetValue<bool>("Postcoder:Suspended"), currentipvalid = config.GetValue<bool>("Postcoder:CurrentIpValid")
            }));

        // Licence server: refuses every request.
        app.MapPost("/licence/{action}", (string action) =>
            Json(new { granted = false, message = $"The licence server refused the {action} request." }, 403));

        return app;
    }
}
