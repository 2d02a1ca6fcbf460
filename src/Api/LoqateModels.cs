/*
 * Shapes Loqate's JSON. Every answer is an Items list. Find rows (Id, Type, Text) and Retrieve
 * rows (the address lines) both inherit the error fields, so one row type can be read either as a
 * result or as an error report.
 */
namespace MelveVo.Plugin.Misc.UKPostcodeLookup.Api;

public class LoqateResponse<T>
{
    /// <summary>
    /// Stays null when the JSON has no Items property.
    /// </summary>
    public List<T> Items { get; set; }
}

/// <summary>Fields Loqate sets on a row that reports an error.</summary>
public class LoqateErrorItem
{
    public string Error { get; set; }
    public string Description { get; set; }
    public string Cause { get; set; }
    public string Resolution { get; set; }
}

public class LoqateFindItem : LoqateErrorItem
{
    public string Id { get; set; }
    public string Type { get; set; }
    public string Text { get; set; }
}

public class LoqateRetrieveItem : LoqateErrorItem
{
    public string Company { get; set; }
    public string Line1 { get; set; }
    public string Line2 { get; set; }
    public string Line3 { get; set; }
    public string Line4 { get; set; }
    public string Line5 { get; set; }
    public string City { get; set; }
    public string ProvinceName { get; set; }
    public string PostalCode { get; set; }
    public string CountryIso2 { get; set; }
}
