/*
 * Sends license and sign-in requests as JSON POSTs and turns each HTTP answer into a LicenseReply
 * or, for the restore request, a boolean. The public methods build a body through Json, wrap it in
 * a Call and hand it to SendAsync. RequestRestoreAsync is the exception and reads its own answer.
 * SendAsync reads at most MaxReplyBytes of a response and passes 200 answers to Success. Any other
 * status is checked first for a mandatory update, then through Failure and IsVerdict. Token and
 * decision checks go to the Trust object chosen at construction, and transport errors or oversized
 * bodies become Unavailable.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RALVALIA.Core.Slides.Smart;

namespace RALVALIA.Core.Licensing;

/// <summary>HTTP adapter for the license routes.</summary>
/// <remarks>
/// <para>Owns the wire contract: the request and response shapes, the accepted status/error
/// pairs, the TLS floor, redirect policy, and body size bounding.</para>
/// <para>Redirects are refused, not followed, so the activation key cannot be moved to
/// another host by a 3xx answer.</para>
/// </remarks>
public sealed class LicenseClient
{
    /// <summary>
    /// The trailing slash makes relative paths such as "direct/restore" resolve beneath this
    /// address instead of replacing its last segment.
    /// </summary>
    public static readonly Uri BaseAddress = new("https://licensing.example/api/license/");
    /// <summary>
    /// Used as HttpClient.Timeout in CreateHttpClient. An elapsed timeout surfaces as a
    /// cancellation exception, which SendAsync maps to Unavailable.
    /// </summary>
    public static readonly TimeSpan Deadline = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Upper bound on any response body. ReadCappedAsync returns null above it, so 16,385 bytes is
    /// rejected while 16,384 is accepted.
    /// </summary>
    private const int MaxReplyBytes = 16 * 1024;
    // Version strings longer than this are discarded.
    private const int MaxMinimumVersionBytes = 64;
    /// <summary>
    /// ReadUpdateRequirement compares this with the body's "error" field; a match triggers a
    /// mandatory update as status 426 does.
    /// </summary>
    private const string UpdateReason = "client_update_required";
    /// <summary>
    /// Serves both as the route of the exchange call and as the endpoint its token must be bound
    /// to; IsVerdict also compares Call.Path against it.
    /// </summary>
    private const string ExchangePath = "direct/exchange";
    private readonly HttpClient _http;
    /// <summary>
    /// When this is null, request bodies omit deviceKey and send proto 1; with a usable key they
    /// send proto 3.
    /// </summary>
    private readonly IDeviceKey? _deviceKey;

    /// <summary>
    /// Uses production trust and binds no device key.
    /// </summary>
    public LicenseClient(HttpClient http) : this(http, LicenseTrust.Production) { }

    /// <summary>Binds the caller's device key; it is sent with every request that carries
    /// one.</summary>
    public LicenseClient(HttpClient http, IDeviceKey? deviceKey) : this(http, LicenseTrust.Production, deviceKey) { }

    /// <summary>
    /// The only constructor that lets the trust for token and decision checks be chosen; the public
    /// ones fix it to production.
    /// </summary>
    internal LicenseClient(HttpClient http, LicenseTrust trust, IDeviceKey? deviceKey = null)
    {
        _http = http;
        Trust = trust;
        _deviceKey = deviceKey;
    }

    internal LicenseTrust Trust { get; }

    /// <summary>TLS floor 1.2 with no legacy fallback; redirects refused; a fixed identifying
    /// User-Agent. When <paramref name="talkPolicy"/> is supplied, every request goes through a
    /// <see cref="TalkNetworkHandler"/>.</summary>
    public static HttpClient CreateHttpClient(string appVersion, SmartSlidesAccessPolicy? talkPolicy = null)
    {
        // Automatic redirects are off, so a 3xx answer reaches SendAsync as a non-200 status and
        // is classified there instead of being followed.
        var inner = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            SslOptions = new()
            {
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            },
        };
        // The policy handler wraps the socket handler, so it sees every request before that
        // request reaches the network.
        HttpMessageHandler handler = talkPolicy is null
            ? inner
            : new TalkNetworkHandler(talkPolicy, inner);
        // Every relative path passed to PostAsync resolves against BaseAddress, and every request
        // carries the fixed user agent and an Accept of application/json.
        return new HttpClient(handler)
        {
            BaseAddress = BaseAddress,
            Timeout = Deadline,
            DefaultRequestHeaders =
            {
                UserAgent =
                {
                    new System.Net.Http.Headers.ProductInfoHeaderValue("RALVALIA", appVersion),
                    new System.Net.Http.Headers.ProductInfoHeaderValue("(Windows)"),
                },
                Accept = { new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json") },
            },
        };
    }

    /// <summary>
    /// Without an operation id, each call draws a fresh Guid for the request; a caller can pass its
    /// own id to reuse it.
    /// </summary>
    public Task<LicenseReply> ActivateAsync(
        string licenseKey, string deviceId, string deviceName, CancellationToken cancel, Guid? operation = null) =>
        PerformAsync(new LicenseRequest(operation ?? Guid.NewGuid(), LicenseEndpoint.Activate, licenseKey, deviceId, deviceName), cancel);

    /// <summary>
    /// Validation sends no deviceName field, because the request is built with a null name.
    /// </summary>
    public Task<LicenseReply> ValidateAsync(
        string licenseKey, string deviceId, CancellationToken cancel, Guid? operation = null) =>
        PerformAsync(new LicenseRequest(operation ?? Guid.NewGuid(), LicenseEndpoint.Validate, licenseKey, deviceId, null), cancel);

    /// <summary>Releases one seat. <see cref="LicenseReply.Deactivated"/> is the only success
    /// that authorizes the caller to forget the key; a transport failure proves nothing.</summary>
    public Task<LicenseReply> DeactivateAsync(
        string licenseKey, string deviceId, CancellationToken cancel, Guid? operation = null) =>
        PerformAsync(new LicenseRequest(operation ?? Guid.NewGuid(), LicenseEndpoint.Deactivate, licenseKey, deviceId, null), cancel);

    /// <summary>Starts a browser sign-in. Only a 202 reply whose JSON body has
    /// <c>accepted: true</c> counts; every other outcome is just "no reply".</summary>
    public async Task<bool> RequestRestoreAsync(string email, string deviceId, DirectSession session, CancellationToken cancel)
    {
        // The session supplies the challenge and the state; the redirect URI is fixed.
        var body = Json(json =>
        {
            json.WriteString("codeChallenge", session.Challenge);
            json.WriteString("codeChallengeMethod", "S256");
            json.WriteString("deviceId", deviceId);
            json.WriteString("email", email);
            json.WriteString("redirectUri", "ralvalia-direct://activate");
            json.WriteString("state", session.State);
        });
        try
        {
            using var response = await _http.PostAsync("direct/restore", body, cancel);
            // Any status except 202, including 200, counts as no reply.
            if (response.StatusCode != HttpStatusCode.Accepted)
                return false;
            // A null raw value means the body exceeded the cap. The media-type check rejects a
            // body that is not labelled JSON, even if it would parse.
            var raw = await ReadCappedAsync(response, cancel);
            if (raw is null || !string.Equals(response.Content.Headers.ContentType?.MediaType, "application/json",
                    StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // The root must be an object whose accepted field is the JSON literal true; a string
            // "true" or the number 1 yields false.
            using var document = JsonDocument.Parse(raw);
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                   document.RootElement.TryGetProperty("accepted", out var accepted) &&
                   accepted.ValueKind == JsonValueKind.True;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or JsonException)
        {
            // Network failures, cancellation or timeout, and unparsable JSON all become false, so
            // callers never see these exceptions from this method.
            return false;
        }
    }

    public Task<LicenseReply> ExchangeAsync(
        string code, DirectSession session, string deviceId, string deviceName, CancellationToken cancel) =>
        SendAsync(new Call(ExchangePath, Json(json =>
        {
            // The key field is computed once per body. Its presence decides both whether deviceKey
            // is written and whether proto is 1 or 3.
            var key = DeviceKeyFormat.Field(_deviceKey);
            // Versioned: without a key the request keeps the legacy shape; a bound caller says so.
            json.WriteString("code", code);
            json.WriteString("codeVerifier", session.Verifier);
            json.WriteString("deviceId", deviceId);
            if (key is not null) json.WriteString("deviceKey", key);
            json.WriteString("deviceName", deviceName);
            json.WriteNumber("proto", key is null ? 1 : 3);
            json.WriteString("redirectUri", "ralvalia-direct://activate");
            // The session state is sent both as requestNonce and as state. The same state becomes
            // Call.ExchangeState, and Success requires the returned token to be bound to it.
            json.WriteString("requestNonce", session.State);
            json.WriteString("state", session.State);
        }), deviceId, null, session.State, ExchangePath), cancel);

    /// <summary>Asks the service for the trial of the calling device. The reported usage is
    /// clamped, and the local start time is sent only when known.</summary>
    public Task<LicenseReply> RequestDeviceTrialAsync(
        string deviceId, string deviceName, string nonce, long usedSeconds, CancellationToken cancel,
        DateTimeOffset? localStartedAt = null) =>
        SendAsync(new Call("direct/device-trial", Json(json =>
        {
            // This call binds its token to the caller's nonce and to the endpoint name
            // "device-trial" rather than to ExchangePath.
            var key = DeviceKeyFormat.Field(_deviceKey);
            json.WriteString("deviceId", deviceId);
            if (key is not null) json.WriteString("deviceKey", key);
            json.WriteString("deviceName", deviceName);
            json.WriteNumber("proto", key is null ? 1 : 3);
            json.WriteString("requestNonce", nonce);
            // The clamp keeps the reported usage in range: -5 is sent as 0, and 20,000,000 is sent
            // as 10,000,000.
            json.WriteNumber("usedSeconds", Math.Clamp(usedSeconds, 0L, 10_000_000L));
            // All three trial fields are added together, and only when a local start time is
            // supplied.
            if (localStartedAt is { } startedAt)
            {
                json.WriteString("trialPolicy", "calendar-7d-v1");
                json.WriteString("trialDeviceId", DeviceIdentity.TrialFromDeviceId(deviceId));
                json.WriteString("localStartedAt", startedAt);
            }
        }), deviceId, null, nonce, "device-trial"), cancel);

    /// <summary>
    /// The request travels as Call.Request, so Success and Failure can branch on its endpoint;
    /// ExchangeState stays null on this path.
    /// </summary>
    private Task<LicenseReply> PerformAsync(LicenseRequest request, CancellationToken cancel) =>
        SendAsync(new Call(request.Path, Json(json =>
        {
            // Deactivation never carries deviceKey, so its body has proto 1 even when a key is
            // bound.
            var key = request.Endpoint == LicenseEndpoint.Deactivate ? null : DeviceKeyFormat.Field(_deviceKey);
            // `decisionNonce` is on every request body, including deactivation.
            json.WriteString("decisionNonce", request.Nonce);
            json.WriteString("deviceId", request.DeviceId);
            if (key is not null) json.WriteString("deviceKey", key);
            if (request.DeviceName is not null) json.WriteString("deviceName", request.DeviceName);
            json.WriteString("licenseKey", request.LicenseKey);
            // Versioned, and only when there is a key to carry.
            json.WriteNumber("proto", key is null ? 1 : 3);
        }), request.DeviceId, request, null), cancel);

    /// <summary>
    /// Request is set for activate, validate and deactivate and is null for exchange and device
    /// trial. ExchangeState and BoundEndpoint are read only when Request is null.
    /// </summary>
    private sealed record Call(
        string Path, ByteArrayContent Body, string DeviceId, LicenseRequest? Request,
        string? ExchangeState, string BoundEndpoint = ExchangePath);

    private async Task<LicenseReply> SendAsync(Call call, CancellationToken cancel)
    {
        try
        {
            using var response = await _http.PostAsync(call.Path, call.Body, cancel);

            // Every status other than 200 takes this branch, including 3xx answers, because
            // redirects are disabled.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                // An oversized error body yields Unavailable before any classification.
                var failureBody = await ReadCappedAsync(response, cancel);
                if (failureBody is null) return new LicenseReply.Unavailable();
                // The update check runs first, so a 426 or the update reason wins over any verdict
                // code in the same body.
                return ReadUpdateRequirement((int)response.StatusCode, failureBody)
                    ?? Failure(call, (int)response.StatusCode, failureBody);
            }

            var body = await ReadCappedAsync(response, cancel);
            // An oversized success body is treated like a lost answer, not like a malformed one.
            if (body is null) return new LicenseReply.Unavailable();

            return Success(call, body);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            // Only transport failures and cancellation or timeout are caught here; the content of
            // a body is judged in Success and Failure.
            return new LicenseReply.Unavailable();
        }
    }

    private LicenseReply Success(Call call, byte[] body)
    {
        // A body whose root is not an object, such as an array or a bare string, is Malformed.
        using var document = JsonDocument.Parse(body);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
            return new LicenseReply.Malformed();

        // Deactivation succeeds only on "ok": true; any token in that body is ignored.
        if (call.Request?.Endpoint == LicenseEndpoint.Deactivate)
        {
            return document.RootElement.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True
                ? new LicenseReply.Deactivated()
                : new LicenseReply.Malformed();
        }

        // The token must be a JSON string; a missing token or one of any other kind leaves it
        // null.
        var token = document.RootElement.TryGetProperty("token", out var t) && t.ValueKind == JsonValueKind.String
            ? t.GetString() : null;
        // An empty token is rejected here only for exchange and device-trial calls; for license
        // requests it still goes through the bound check below.
        if (token is null || (call.Request is null && token.Length == 0))
            return new LicenseReply.Malformed();

        // A license-request token is checked against the device id, the request's nonce and its
        // path. Other tokens are checked against the device id, the exchange state or nonce, and
        // BoundEndpoint. A failed check gives Malformed, never Unavailable.
        return call.Request is { } request
            ? (Trust.CheckBoundToken(token, call.DeviceId, request.Nonce, request.Path).IsValid
                ? new LicenseReply.Token(token)
                : new LicenseReply.Malformed())
            : (Trust.CheckBoundToken(
                    token,
                    call.DeviceId,
                    call.ExchangeState ?? "",
                    call.BoundEndpoint).IsValid
                ? new LicenseReply.Token(token)
                : new LicenseReply.Malformed());
    }

    // A 409 seats_full without a license request is a verdict only on the exchange route.
    private static bool IsVerdict(Call call, int status, string code) => (call.Request?.Endpoint, status, code) switch
    {
        (LicenseEndpoint.Activate, 404, "not_found")    => true,
        (LicenseEndpoint.Activate, 403, "revoked" or "expired" ) => true,
        (LicenseEndpoint.Activate, 409, "seats_full")   => true,
        (LicenseEndpoint.Validate, 404, "not_found")    => true,
        (LicenseEndpoint.Validate, 403, "revoked" or "expired") => true,
        (LicenseEndpoint.Validate, 409, "not_activated") => true,
        (null, 404, "not_found")                        => true,
        (null, 403, "invalid_code" or "revoked" or "expired") => true,
        (null, 409, "seats_full")                       => call.Path == ExchangePath,
        _ => false,
    };

    /// <summary>
    /// The error body must be an object with a string "error"; anything else is Malformed.
    /// </summary>
    private LicenseReply Failure(Call call, int status, byte[] body)
    {
        using var document = JsonDocument.Parse(body);
        if (document.RootElement.ValueKind != JsonValueKind.Object ||
            !document.RootElement.TryGetProperty("error", out var errorNode) ||
            errorNode.ValueKind != JsonValueKind.String)
        {
            return new LicenseReply.Malformed();
        }
        var code = errorNode.GetString()!;

        // Only the status and code pairs listed in IsVerdict count. Validate with 409
        // not_activated is a verdict, but Activate with the same pair is Malformed. A device-trial
        // 409 seats_full is Malformed because only the exchange path qualifies, and deactivation
        // never yields a verdict.
        if (!IsVerdict(call, status, code))
            return new LicenseReply.Malformed();

        var authenticated = false;
        // Only activation and validation verdicts need a signed decision; exchange and
        // device-trial verdicts skip this block.
        if (call.Request is { Endpoint: LicenseEndpoint.Activate or LicenseEndpoint.Validate } request)
        {
            // A missing decision, or one that is not a string, is passed to VerifiesDecision as
            // null.
            var decision = document.RootElement.TryGetProperty("decision", out var d) &&
                d.ValueKind == JsonValueKind.String ? d.GetString() : null;
            // A verdict for activation or validation counts only with a decision signed for
            // this very request.
            if (!Trust.VerifiesDecision(decision, request, status, code))
                return new LicenseReply.Unavailable();
            // Reached only after the decision verified. A failed check returns Unavailable, so an
            // unsigned verdict counts as no answer at all.
            authenticated = true;
        }
        // Exchange and device-trial verdicts arrive here with IsAuthenticated still false.
        return new LicenseReply.Verdict(code) { IsAuthenticated = authenticated };
    }

    /// <summary>A 426, or a body whose error is the update reason, is a mandatory update; the
    /// minimum version is kept only when it is a non-empty, short string.</summary>
    private static LicenseReply.UpdateRequired? ReadUpdateRequirement(int status, byte[] json)
    {
        // Both values stay null when the body is not a JSON object or does not parse.
        string? error = null;
        string? minimum = null;
        if (json is not null)
        {
            try
            {
                using var document = JsonDocument.Parse(json);
                if (document.RootElement.ValueKind == JsonValueKind.Object)
                {
                    error = StringProperty(document.RootElement, "error");
                    minimum = StringProperty(document.RootElement, "minimumVersion");
                }
            }
            catch (JsonException)
            {
                // Not structured; classification falls to the status rule below.
            }
        }
        // A 400 with the update reason and a non-JSON 426 both yield UpdateRequired, while a 403
        // "revoked" yields null so Failure runs. A minimumVersion of "2.0.0" is kept; an empty
        // value or one over 64 UTF-8 bytes becomes null.
        return status != 426 &&
               error != UpdateReason
            ? null
            : new LicenseReply.UpdateRequired(
                minimum is { Length: > 0 } && Encoding.UTF8.GetByteCount(minimum) <= MaxMinimumVersionBytes
                    ? minimum
                    : null);
    }

    /// <summary>
    /// Returns null when the property is missing or is not a JSON string.
    /// </summary>
    private static string? StringProperty(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static ByteArrayContent Json(Action<Utf8JsonWriter> write)
    {
        using var stream = new MemoryStream();
        // The writer is disposed before ToArray, so its buffered output is flushed into the stream
        // first.
        using (var json = new Utf8JsonWriter(stream))
        {
            json.WriteStartObject();
            write(json);
            json.WriteEndObject();
        }
        // The body is labelled application/json on the content itself.
        return new ByteArrayContent(stream.ToArray())
        {
            Headers = { ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json") },
        };
    }

    private static async Task<byte[]?> ReadCappedAsync(HttpResponseMessage response, CancellationToken cancel)
    {
        await using var stream = await response.Content.ReadAsStreamAsync(cancel);
        // The buffer holds one byte more than the cap, so an oversized body is detected without
        // reading the rest of the stream.
        var buffer = new byte[MaxReplyBytes + 1];
        var total = 0;
        int read;
        // The loop ends at end of stream or once the buffer is full, so reading never runs past
        // MaxReplyBytes + 1 bytes.
        while (total < buffer.Length &&
               (read = await stream.ReadAsync(buffer.AsMemory(total), cancel)) > 0)
        {
            total += read;
        }
        // Returns a copy trimmed to the bytes received; an empty body gives an empty array, not
        // null.
        return total > MaxReplyBytes ? null : buffer[..total];
    }
}
