using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Security.Cryptography;

namespace MelveVo.Plugin.Misc.UKPostcodeLookup.Services;
/// <summary>
/// Validates and normalizes UK postcodes.
/// </summary>
public static class PostcodeHelper
{
    private static readonly Regex PostcodeRegex = new(
        @"^(GIR0AA|XX11ZZ|[A-Z]{2}[0-9]{2}[A-Z]{0,2}|[A-Z]{2}[0-9][A-Z0-9]?|[A-Z][0-9]{1,2}|[A-Z][0-9][A-Z])(ASCN1ZZ|STHL1ZZ|TDCU1ZZ|BBND1ZZ|BIQQ1ZZ|FIQQ1ZZ|[0-9][A-Z]{2})$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Validates <paramref name="input"/>, writing the canonical spaced form to <paramref name="postcode"/>.</summary>
    public static bool TryNormalize(string input, out string postcode)
    {
        postcode = null;
        var compact = Compact(input);
        if (compact.Length < 5 || compact.Length > 7 || !PostcodeRegex.IsMatch(compact))
            return false;

        postcode = $"{compact[..^3]} {compact[^3..]}";
        return true;
    }

    /// <summary>Strips whitespace, punctuation and formatting, leaving upper-case letters and digits.</summary>
    public static string Compact(string input)
    {
        if (string.IsNullOrEmpty(input))
            return string.Empty;

        var builder = new StringBuilder(input.Length);
        foreach (var c in input)
        {
            if (char.IsAsciiLetterOrDigit(c))
                builder.Append(char.ToUpperInvariant(c));
        }
        return builder.ToString();
    }

    /// <summary>Hides everything except the outward code.</summary>
    public static string Mask(string postcode)
    {
        var compact = Compact(postcode);
        if (compact.Length < 4)
            return "***";
        return $"{compact[..^3]} ***";
    }

    /// <summary>The letter-only area code of a postcode.</summary>
    public static string Area(string postcode)
    {
        return new string(Compact(postcode).TakeWhile(char.IsAsciiLetter).ToArray());
    }

    /// <summary>Code of the territory a postcode belongs to.</summary>
    public static string DependencyIso(string postcode)
    {
        return Area(postcode) switch
        {
            "GY" => "GG",
            "JE" => "JE",
            "IM" => "IM",
            _ => "GB",
        };
    }

    /// <summary>Display name of the nation a postcode belongs to, or an empty string.</summary>
    public static string NationFromPostcode(string postcode)
    {
        return Area(postcode) switch
        {
            "BT" => "Northern Ireland",
            _ => string.Empty,
        };
    }

    /// <summary>Title-cases text written entirely in upper case. Mixed case is left untouched.</summary>
    public static string TitleCase(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return value ?? string.Empty;
        if (value.Any(char.IsLower) || !value.Any(char.IsLetter))
            return value;

        var cased = TitleCaseInfo.ToTitleCase(value.ToLowerInvariant());
        cased = TitleCaseNumberedPattern.Replace(cased, match => match.Value.ToLowerInvariant());
        cased = McPattern.Replace(cased, "$1c");
        return cased;
    }

    /// <summary>Joins non-blank parts with <paramref name="separator"/>.</summary>
    public static string JoinNonEmpty(string separator, params string[] parts)
    {
        return string.Join(separator, parts.Where(part => !string.IsNullOrWhiteSpace(part)).Select(part => part.Trim()));
    }

    /// <summary>Trims a string, mapping null to an empty string.</summary>
    public static string Clean(string value)
    {
        return value?.Trim() ?? string.Empty;
    }

    /// <summary>Case-insensitive, trimmed string comparison.</summary>
    public static bool SameText(string first, string second)
    {
        return string.Equals(Clean(first), Clean(second), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Upper-case hexadecimal SHA-256 digest of <paramref name="value"/>.</summary>
    public static string Sha256Hex(string value)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty)));
    }

    /// <summary>Removes every occurrence of the supplied secret values from <paramref name="text"/>.</summary>
    public static string Redact(string text, params string[] secrets)
    {
        if (string.IsNullOrEmpty(text))
            return text ?? string.Empty;

        foreach (var secret in secrets.Where(secret => !string.IsNullOrEmpty(secret)))
        {
            text = text.Replace(secret, "[redacted]", StringComparison.Ordinal);
            var escaped = Uri.EscapeDataString(secret);
            if (escaped != secret)
                text = text.Replace(escaped, "[redacted]", StringComparison.Ordinal);
        }
        return text;
    }

    /// <summary>Truncates <paramref name="text"/> to <paramref name="maxLength"/> characters.</summary>
    public static string Truncate(string text, int maxLength)
    {
        if (string.IsNullOrEmpty(text) || text.Length <= maxLength)
            return text ?? string.Empty;
        return text[..maxLength] + "...";
    }

    private static readonly TextInfo TitleCaseInfo = new CultureInfo("en-GB").TextInfo;
    private static readonly Regex TitleCaseNumberedPattern = new(@"(?<=\b\d)S|(?<=\d)TH\b", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex McPattern = new(@"\b(M?c)S\b", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
}
