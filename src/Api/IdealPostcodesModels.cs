/*
 * Shapes the JSON of Ideal Postcodes. One generic envelope carries a code and message, a typed
 * Result (for example addresses or IdealPostcodesKeyAvailability), suggestions, and paging counts.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.UKPostcodeLookup.Api;

public class IdealPostcodesResponse<T>
{
    /// <summary>
    /// These numbers are nullable, so they stay null when the JSON leaves them out, and a missing
    /// code or total can be told apart from zero.
    /// </summary>
    public int? Code { get; set; }
    public string Message { get; set; }
    public T Result { get; set; }
    public List<string> Suggestions { get; set; }
    public int? Limit { get; set; }
    public int? Total { get; set; }
}

public class IdealPostcodesAddress
{
    [JsonProperty("organisation_name")] public string OrganisationName { get; set; }
    [JsonProperty("line_1")] public string Line1 { get; set; }
    [JsonProperty("line_2")] public string Line2 { get; set; }
    [JsonProperty("line_3")] public string Line3 { get; set; }
    [JsonProperty("post_town")] public string PostTown { get; set; }
    public string County { get; set; }
    public string Country { get; set; }
    public string Postcode { get; set; }
    [JsonProperty("country_iso_2")] public string CountryIso2 { get; set; }
}

public class IdealPostcodesKeyAvailability
{
    public bool? Available { get; set; }
}
