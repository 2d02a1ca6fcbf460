/*
 * Shapes Postcoder's JSON. PostcoderAddress is one row of an address page, and PostcoderStatus is
 * the account check. Every field is text, even the credits and the yes/no values.
 */
namespace MelveVo.Plugin.Misc.UKPostcodeLookup.Api;

public class PostcoderAddress
{
    public string SummaryLine { get; set; }
    public string Organisation { get; set; }
    public string AddressLine1 { get; set; }
    public string AddressLine2 { get; set; }
    public string PostTown { get; set; }
    public string County { get; set; }
    public string Postcode { get; set; }
    public string MoreValues { get; set; }
    public string NextPage { get; set; }
}

public class PostcoderStatus
{
    public string State { get; set; }
    public string AvailableCredits { get; set; }
    public string Suspended { get; set; }
    public string CurrentIpValid { get; set; }
}
