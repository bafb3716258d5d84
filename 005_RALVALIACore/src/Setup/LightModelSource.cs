using System;
using System.Linq;

namespace RALVALIA.Core.Setup;

/// <summary>
/// Where the light model comes from, and the digest it must match.
///
/// <para>The source is valid only when the URL is absolute HTTPS with no user
/// info, query or fragment, and the SHA-256 digest is 64 hexadecimal
/// characters. The digest sits next to the URL, where replacing one without the
/// other shows in a diff.</para>
/// </summary>
public sealed record LightModelSource(Uri Url, string Sha256)
{
    public bool IsValid =>
        Url.IsAbsoluteUri
        && Url.Scheme == Uri.UriSchemeHttps
        && Url.UserInfo.Length == 0
        && Url.Query.Length == 0
        && Url.Fragment.Length == 0
        && Sha256.Length == 64
        && Sha256.All(Uri.IsHexDigit);
}

/// <summary>
/// The answer to having fetched, and to having tried to.
///
/// One value, not two flags that can disagree. A fetch that ran is present or it
/// is not, and when it is not, the reason travels with it.
/// </summary>
public sealed record LightModelFetch(bool Present, string? Problem);
