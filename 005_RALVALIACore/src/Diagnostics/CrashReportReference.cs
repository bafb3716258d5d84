namespace RALVALIA.Core.Diagnostics;

/// <summary>
/// The private endpoint identifier is crockford base32, prefixed with ‘r’.
/// The code is a support aid; the identifier itself remains the complete key.
/// </summary>
public static class CrashReportReference
{
    const string Alphabet = "0123456789abcdefghjkmnpqrstvwxyz";

    /// <summary>
    /// One 'r' plus 26 alphabet characters; uppercase letters fail because the alphabet is
    /// lowercase.
    /// </summary>
    public static bool IsEndpointId(string id) =>
        id.Length == 27
        && id[0] == 'r'
        && id[1..].All(Alphabet.Contains);

    public static string? Display(string endpointId)
    {
        if (!IsEndpointId(endpointId))
            return null;
        // The code is the first eight characters after 'r', uppercased and split 4-4, for example
        // "rabcd1234…" gives "ABCD-1234".
        var suffix = endpointId[1..9].ToUpperInvariant();
        return suffix[..4] + "-" + suffix[4..];
    }
}
