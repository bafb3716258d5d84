/*
 * Sends one paragraph as a small JSON POST to the fixed endpoint, or to a loopback HTTP endpoint
 * in tests, and maps transport errors, non-200 statuses and malformed bodies to
 * SmartSlidesFallback values. RequestAsync builds the body with RequestBody, sends with
 * headers-only completion, records any Retry-After in _retryAt, then classifies a failure from the
 * status and a small error object, or reads at most 16 KiB and hands it to Parse. Parse accepts
 * only an object with exactly eight known properties and the same prompt the request asked for.
 * The HttpClient from CreateHttpClient has no timeout, so the overall deadline comes from the
 * caller's token.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;

namespace RALVALIA.Core.Slides.Smart;

/// <summary>Bounded, cookie-free client for one exact production endpoint.</summary>
public sealed class SmartSlidesClient
{
    public static readonly Uri Endpoint = new("https://slides.presenter.example/v2/slide");
    /// <summary>
    /// The overall budget per write; SmartSlidesService builds its deadline source from it.
    /// </summary>
    public static readonly TimeSpan Deadline = TimeSpan.FromSeconds(20);
    public static readonly TimeSpan ConnectDeadline = TimeSpan.FromSeconds(2);
    private const int MaxRequestBytes = 4096;
    private const int MaxReplyBytes = 16 * 1024;
    private readonly HttpClient _http;
    private readonly string _appVersion;
    private readonly TimeProvider _clock;
    private readonly Uri _endpoint;
    private readonly object _gate = new();
    /// <summary>
    /// Latest retry-after moment seen; MinValue means none, and RememberRetryAfter only moves it
    /// later.
    /// </summary>
    private DateTimeOffset _retryAt = DateTimeOffset.MinValue;

    public SmartSlidesClient(HttpClient http, string appVersion, TimeProvider? clock = null)
        : this(http, appVersion, clock ?? TimeProvider.System, Endpoint)
    {
    }

    /// <summary>
    /// Test-only seam for a process-owned fake Worker on localhost. The base constructor remains pinned to
    /// the exact production endpoint; this overload accepts only a loopback HTTP URI and never changes it.
    /// </summary>
    public SmartSlidesClient(HttpClient http, string appVersion, Uri loopbackEndpoint, TimeProvider? clock = null)
        : this(http, appVersion, clock ?? TimeProvider.System, RequireLoopback(loopbackEndpoint))
    {
    }

    internal SmartSlidesClient(HttpClient http, string appVersion, TimeProvider clock, Uri endpoint)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(endpoint);
        ArgumentException.ThrowIfNullOrWhiteSpace(appVersion);
        // appVersion is sent as the "client" field and must be 1 to 40 characters and not all
        // whitespace.
        if (appVersion.Length > 40) throw new ArgumentOutOfRangeException(nameof(appVersion));
        if (endpoint != Endpoint && (!endpoint.IsLoopback || endpoint.Scheme != Uri.UriSchemeHttp))
            throw new ArgumentException("Only a loopback fake Worker may replace the production endpoint.", nameof(endpoint));
        _http = http;
        _appVersion = appVersion;
        _clock = clock;
        _endpoint = endpoint;
    }

    public static HttpClient CreateHttpClient()
    {
        // HttpClient's default 100-second timeout is disabled; cancellation comes only from the
        // token passed to RequestAsync.
        return new HttpClient(CreateHandler()) { Timeout = Timeout.InfiniteTimeSpan };
    }

    internal static SocketsHttpHandler CreateHandler()
    {
        return new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            ConnectTimeout = ConnectDeadline,
            // The Worker is cookie-free.
            UseCookies = false,
            // Keep TLS settings explicit. Certificate validation is intentionally the OS/.NET default.
            SslOptions = new SslClientAuthenticationOptions { EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13 }
        };
    }

    internal Task<SmartSlidesReply> RequestAsync(string paragraph, string bearer, CancellationToken cancel)
        => RequestAsync(paragraph, bearer, 0, cancel);

    internal async Task<SmartSlidesReply> RequestAsync(string paragraph, string bearer, int variant, CancellationToken cancel)
    {
        // StreamContent sends from the stream's current position, and the JSON writer leaves it at
        // the end, so it is reset first.
        using var body = RequestBody(paragraph, variant);
        body.Position = 0;
        using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        request.Content = new StreamContent(body);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        HttpResponseMessage response;
        // ResponseHeadersRead stops HttpClient from buffering the body, so the size limits below
        // apply to the raw stream.
        try { response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            return SmartSlidesReply.Failed(SmartSlidesFallback.TimedOut);
        }
        catch (HttpRequestException) { return SmartSlidesReply.Failed(SmartSlidesFallback.Unavailable); }
        catch (UriFormatException) { return SmartSlidesReply.Failed(SmartSlidesFallback.Unavailable); }
        using (response)
        {
            RememberRetryAfter(response);
            // Retry-After is recorded before the status check, so a 429 or 503 still moves
            // _retryAt.
            if (response.StatusCode != HttpStatusCode.OK) return SmartSlidesReply.Failed(await ClassifyFailureAsync(response, cancel).ConfigureAwait(false));
            var length = response.Content.Headers.ContentLength;
            // A missing Content-Length is null and passes this pattern; the read loop below still
            // bounds the body.
            if (length is < 0 or > MaxReplyBytes) return SmartSlidesReply.Failed(SmartSlidesFallback.InvalidOutput);
            await using var stream = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false);
            // One spare byte: a body longer than 16 KiB fills the buffer to 16385 and is rejected
            // below.
            var buffer = new byte[MaxReplyBytes + 1];
            var read = 0;
            while (read < buffer.Length)
            {
                var count = await stream.ReadAsync(buffer.AsMemory(read), cancel).ConfigureAwait(false);
                if (count == 0) break;
                read += count;
            }
            // Do not accept an otherwise-valid object followed by extra data, or larger than the declared body.
            if (read > MaxReplyBytes) return SmartSlidesReply.Failed(SmartSlidesFallback.InvalidOutput);
            // JsonDocument.Parse rejects malformed JSON and trailing data with JsonException,
            // which becomes InvalidOutput.
            try { return Parse(buffer.AsMemory(0, read)); }
            catch (JsonException) { return SmartSlidesReply.Failed(SmartSlidesFallback.InvalidOutput); }
        }
    }

    private MemoryStream RequestBody(string paragraph, int variant)
    {
        var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteNumber("v", 1);
            writer.WriteString("paragraph", paragraph);
            // The request asks for prompt "B1", and Parse accepts only a reply carrying that same
            // prompt.
            writer.WriteString("prompt", "B1");
            writer.WriteNumber("variant", variant);
            writer.WriteString("client", _appVersion);
            writer.WriteEndObject();
        }
        return stream;
    }

    private void RememberRetryAfter(HttpResponseMessage response)
    {
        var retryAfter = response.Headers.RetryAfter;
        if (retryAfter is null) return;
        var now = _clock.GetUtcNow();
        // An HTTP-date has deliberately coarse whole-second resolution; an immediate delta can legally be zero.
        var delay = retryAfter.Delta ?? (retryAfter.Date is { } date ? date - now : TimeSpan.Zero);
        if (delay <= TimeSpan.Zero) return;
        // now + delay past DateTimeOffset.MaxValue would throw, so very large delays clamp to
        // MaxValue.
        var remaining = DateTimeOffset.MaxValue - now;
        var absolute = delay > remaining
            ? DateTimeOffset.MaxValue
            : now + delay;
        // Only later times are stored, so a shorter Retry-After never shortens an existing wait.
        lock (_gate) if (absolute > _retryAt) _retryAt = absolute;
    }

    /// <summary>
    /// 401 maps to MissingLicense, 403 to PlanNotIncluded, 502 to InvalidOutput; 400 and 429 read
    /// an error code; every other status is Unavailable. Example: 429 with
    /// {"error":"quota_monthly"} gives MonthlyLimitReached, 429 with no code gives RetryAfter, and
    /// 400 with an unknown code gives InvalidOutput.
    /// </summary>
    private static async Task<SmartSlidesFallback> ClassifyFailureAsync(HttpResponseMessage response, CancellationToken cancel)
    {
        return response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => SmartSlidesFallback.MissingLicense,
            HttpStatusCode.Forbidden => SmartSlidesFallback.PlanNotIncluded,
            HttpStatusCode.BadGateway => SmartSlidesFallback.InvalidOutput,
            HttpStatusCode.BadRequest or HttpStatusCode.TooManyRequests => await ReadErrorCodeAsync(response, cancel).ConfigureAwait(false) switch
            {
                "unsupported_version" => SmartSlidesFallback.UpdateNeeded,
                // 429 without a code is the per-bearer abuse limit, not licence quota.
                "quota_daily" or "quota_trial_pool" => SmartSlidesFallback.LimitReached,
                "quota_monthly" => SmartSlidesFallback.MonthlyLimitReached,
                _ when response.StatusCode == HttpStatusCode.TooManyRequests => SmartSlidesFallback.RetryAfter,
                _ => SmartSlidesFallback.InvalidOutput
            },
            _ => SmartSlidesFallback.Unavailable
        };
    }

    private static async Task<string?> ReadErrorCodeAsync(HttpResponseMessage response, CancellationToken cancel)
    {
        // The Worker's small error objects have an exact, fixed bound. Do not parse or forward arbitrary
        // sizes from a hostile endpoint.
        if (response.Content.Headers.ContentLength is > 1024) return null;
        await using var stream = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false);
        // One byte over the 1024 limit, so a larger body without Content-Length is detected by
        // read reaching 1025.
        var bytes = new byte[1025];
        var read = 0;
        while (read < bytes.Length)
        {
            var count = await stream.ReadAsync(bytes.AsMemory(read), cancel).ConfigureAwait(false);
            if (count == 0) break;
            read += count;
        }
        if (read > 1024) return null;
        try
        {
            using var document = JsonDocument.Parse(bytes.AsMemory(0, read));
            // A code is returned only when the root is an object whose "error" property is a
            // string; anything else is null.
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                   document.RootElement.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String
                ? error.GetString() : null;
        }
        catch (JsonException) { return null; }
    }

    private static SmartSlidesReply Parse(ReadOnlyMemory<byte> bytes)
    {
        using var document = JsonDocument.Parse(bytes);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object) return SmartSlidesReply.Failed(SmartSlidesFallback.InvalidOutput);
        // The reply must carry exactly these eight names; v is a number, bullets an array, and the
        // rest strings.
        var required = new[] { "v", "title", "bullets", "layout", "icon", "model", "prompt", "rid" };
        var properties = root.EnumerateObject().Select(property => property.Name).ToArray();
        // Equal counts, no duplicate names and no unknown names together mean each required name
        // appears exactly once, since JSON allows repeated keys.
        if (properties.Length != required.Length || properties.Distinct(StringComparer.Ordinal).Count() != required.Length ||
            properties.Except(required, StringComparer.Ordinal).Any())
            return SmartSlidesReply.Failed(SmartSlidesFallback.InvalidOutput);
        var versionElement = root.GetProperty("v");
        if (versionElement.ValueKind != JsonValueKind.Number || !versionElement.TryGetInt32(out var version) || version != 1)
            return SmartSlidesReply.Failed(SmartSlidesFallback.InvalidOutput);
        // Every field except v and bullets must be a JSON string; bullets must be an array of
        // strings, which may be empty.
        if (required.Where(name => name is not "v" and not "bullets").Any(name => root.GetProperty(name).ValueKind != JsonValueKind.String))
            return SmartSlidesReply.Failed(SmartSlidesFallback.InvalidOutput);
        var bullets = root.GetProperty("bullets");
        if (bullets.ValueKind != JsonValueKind.Array || bullets.EnumerateArray().Any(value => value.ValueKind != JsonValueKind.String))
            return SmartSlidesReply.Failed(SmartSlidesFallback.InvalidOutput);
        var model = root.GetProperty("model").GetString();
        var prompt = root.GetProperty("prompt").GetString();
        var rid = root.GetProperty("rid").GetString();
        // The echoed prompt must equal what RequestBody sent; model (1 to 128) and rid (1 to 64)
        // may contain only ASCII letters, digits, '-', '.' and '_'.
        if (prompt != "B1" || !Identifier(model, 128) || !Identifier(rid, 64))
            return SmartSlidesReply.Failed(SmartSlidesFallback.InvalidOutput);
        return new(new SmartSlideResponse(
            version, root.GetProperty("title").GetString(), bullets.EnumerateArray().Select(value => value.GetString()).ToArray(),
            root.GetProperty("layout").GetString(), root.GetProperty("icon").GetString(), model, prompt, rid),
            SmartSlidesFallback.None);
    }

    private static bool Identifier(string? value, int limit) => value is { Length: > 0 } && value.Length <= limit &&
        value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_');

    private static Uri RequireLoopback(Uri endpoint)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        // IsAbsoluteUri is checked first because IsLoopback throws on a relative Uri.
        if (!endpoint.IsAbsoluteUri || !endpoint.IsLoopback || endpoint.Scheme != Uri.UriSchemeHttp)
            throw new ArgumentException("A fake Worker must be an HTTP loopback endpoint.", nameof(endpoint));
        return endpoint;
    }
}
