namespace RALVALIA.Core.Reading;

/// <summary>
/// SF Symbol names mapped to Segoe Fluent Icons codepoints. The glyph is a
/// presentation of the symbol: switching the icon set leaves the status
/// sentence untouched.
/// </summary>
public static class ReadingStatusGlyphs
{
    /// <summary>
    /// Ordinal keys: symbol names must match exactly, case included. Several symbols share a glyph,
    /// so the glyph alone does not identify the status.
    /// </summary>
    static readonly Dictionary<string, string> Map = new(StringComparer.Ordinal)
    {
        ["checkmark.circle"] = "\uE930",
        ["mic"] = "\uE720",
        ["hourglass"] = "\uE121",
        ["pause.fill"] = "\uE769",
        ["checkmark"] = "\uE73E",
        ["ellipsis"] = "\uE712",
        ["mic.slash"] = "\uE74F",
        ["exclamationmark.circle"] = "\uE7BA",
        ["waveform.slash"] = "\uE7BA",
        ["arrow.triangle.2.circlepath"] = "\uE895",
        ["macwindow.on.rectangle"] = "\uE8A7",
        ["waveform"] = "\uE720",
        ["text.magnifyingglass"] = "\uE721",
        ["text.alignleft"] = "\uE8E4",
        ["lock"] = "\uE72E",
    };

    /// <summary>The status's icon glyph; unknown symbols fall back to the ellipsis.</summary>
    public static string For(string symbol) =>
        Map.TryGetValue(symbol, out var glyph) ? glyph : "\uE712";
}
