namespace RALVALIA.Engine;

/// <summary>
/// Last-loaded-script tokenization cache: reopening the same passage reuses
/// the previous result instead of paying the cold segmenter again. One
/// entry — the last script loaded. Misses must always work: the segment +
/// download flow owns the real cost.
///
/// <para>Key = (script text, saved_title). Listening (two-pane) sessions
/// never hit the cache: their tokens arrive late and caching them would
/// complicate the reveal state machine.</para>
/// </summary>
public sealed class ScriptLoadCache
{
    /// <summary>
    /// Only one entry is kept; each Store replaces the previous script, title and tokens together.
    /// </summary>
    private string? _script;
    private string? _title;
    private IReadOnlyList<ScriptToken>? _tokens;

    /// <summary>
    /// Tokens are the marker for an entry; script and title are only compared alongside them.
    /// </summary>
    public bool HasEntry => _tokens is not null;

    public bool TryGet(string script, string savedTitle, bool listening,
        out IReadOnlyList<ScriptToken> tokens)
    {
        // Listening sessions always miss, even when script and title match; comparison is ordinal,
        // so case or normalization differences miss.
        if (!listening && _tokens is { } cached
            && string.Equals(_script, script, StringComparison.Ordinal)
            && string.Equals(_title, savedTitle, StringComparison.Ordinal))
        {
            tokens = cached;
            return true;
        }
        // A miss returns an empty list, not null, so callers can ignore the result safely.
        tokens = Array.Empty<ScriptToken>();
        return false;
    }

    /// <summary>
    /// The token list is held by reference; later changes to it show up in cache hits.
    /// </summary>
    public void Store(string script, string savedTitle,
        IReadOnlyList<ScriptToken> tokens)
    {
        _script = script;
        _title = savedTitle;
        _tokens = tokens;
    }

    /// <summary>The script was unloaded (close/new/failed load) — drop the
    /// entry so a stale result can never match again (defensive; the
    /// (script,title) key alone already rejects mismatches).</summary>
    public void Clear()
    {
        _script = null;
        _title = null;
        _tokens = null;
    }
}
