/*
 * Shapes the JSON of a Fetchify UK postcode lookup. FetchifyRequest is written as the request
 * body, and FetchifyResponse is read back with its delivery points. JsonProperty maps the
 * snake-case names.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.UKPostcodeLookup.Api;

public class FetchifyRequest
{
    [JsonProperty("key")] public string Key { get; set; }
    [JsonProperty("postcode")] public string Postcode { get; set; }
}

public class FetchifyResponse
{
    /// <summary>
    /// Postcode and Town have no JsonProperty, so Newtonsoft fills them from "postcode" and "town"
    /// by matching names regardless of case.
    /// </summary>
    public string Postcode { get; set; }
    public string Town { get; set; }
    [JsonProperty("postal_county")] public string PostalCounty { get; set; }
    [JsonProperty("traditional_county")] public string TraditionalCounty { get; set; }
    [JsonProperty("delivery_points")] public List<FetchifyDeliveryPoint> DeliveryPoints { get; set; }
    [JsonProperty("error_code")] public string ErrorCode { get; set; }
    [JsonProperty("error_msg")] public string ErrorMessage { get; set; }
}

public class FetchifyDeliveryPoint
{
    [JsonProperty("organisation_name")] public string OrganisationName { get; set; }
    [JsonProperty("line_1")] public string Line1 { get; set; }
    [JsonProperty("line_2")] public string Line2 { get; set; }
}
