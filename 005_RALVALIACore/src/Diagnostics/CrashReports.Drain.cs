using System.Globalization;
using System.IO;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RALVALIA.Core.Diagnostics;

// split by concern (storage, send); one type to construct and hold
public sealed partial class CrashReports
{

	/// drops the oldest until at most <see cref="MaximumKept"/> remain - crashing in a
	/// loop must not fill a disk with a reporting mechanism. Returns how many are kept
	public int Prune()
	{
		var pending = Pending();
		// With 23 pending and a limit of 20, deletes indexes 0 to 2, the three oldest.
		for (var i = 0; i < pending.Count - MaximumKept; i++)
		{
			try { File.Delete(pending[i]); }
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or NotSupportedException) { break; }
		}
		// Gives the planned count even if a deletion failed.
		return Math.Min(pending.Count, MaximumKept);
	}

	private async Task<Attempt> AttemptAsync(HttpClient http, CrashReportEndpoint endpoint, byte[] payload, CancellationToken cancel)
	{
		// rechecked at the last possible moment, so a file that is not a report never
		// leaves the machine
		if (!IsOwnPayload(payload)) return new Attempt.Refused();
		// Checked again, because time has passed since DrainAsync checked.
		if (!MayStartRequest()) return new Attempt.Retry(null);
		// one ten-second deadline for the whole slot request - a silent network must not
		// stall the drain
		using var slotTimer = new CancellationTokenSource(SlotTimeout, _clock);
		// Cancelling the caller's token or reaching the slot timeout ends the request, whichever
		// comes first.
		using var slotDeadline = CancellationTokenSource.CreateLinkedTokenSource(cancel, slotTimer.Token);
		// redirects are off in the handler, and the HTTP cache may keep nothing
		using var slotRequest = new HttpRequestMessage(HttpMethod.Post, endpoint.SlotUrl);
		slotRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", endpoint.AppToken);
		slotRequest.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
		// The answer carries a one-time upload URL, so it must not be stored.
		slotRequest.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true };
		// so the server can count one installation once however many of its reports it sends
		slotRequest.Headers.Add("X-Ralvalia-Install", InstallId());
		slotRequest.Headers.Add("X-Ralvalia-Version", _appVersion ?? "");
		slotRequest.Headers.Add("X-Ralvalia-Build", _appBuild ?? "");
		slotRequest.Headers.Add("X-Ralvalia-Size", payload.Length.ToString(CultureInfo.InvariantCulture));
		// No answer, an oversized answer or a timeout is retried with the default backoff.
		if (await ExchangeAsync(http, slotRequest, slotDeadline.Token).ConfigureAwait(false) is not (var slotCode, var retryAfter, var granted))
			return new Attempt.Retry(null);
		switch (slotCode)
		{
			// These codes are final for this payload, so the file is removed instead of retried.
			case 400 or 404 or 405 or 413:
				// the server read it and refused it (including its size limits); no answer
				// and 429/5xx are for a later time
				return new Attempt.Refused();
			case not 201:
				return new Attempt.Retry(retryAfter);
		}

		// both values come from a network answer - never from the file
		if (ParseSlot(granted!, endpoint) is not (var reportId, var uploadUrl)
			|| CrashReportReference.Display(reportId) is not { } reference)
			return new Attempt.Retry(null);

		// a whole-request deadline for the upload too - otherwise it is bounded only by the
		// process being killed, which is no bound at all
		if (!MayStartRequest()) return new Attempt.Retry(null);
		using var uploadTimer = new CancellationTokenSource(UploadTimeout, _clock);
		using var uploadDeadline = CancellationTokenSource.CreateLinkedTokenSource(cancel, uploadTimer.Token);
		using var upload = new HttpRequestMessage(HttpMethod.Put, uploadUrl);
		upload.Content = new ByteArrayContent(payload);
		upload.Content.Headers.ContentType = new MediaTypeWithQualityHeaderValue("application/json");
		var uploaded = await ExchangeAsync(http, upload, uploadDeadline.Token).ConfigureAwait(false);
		// With no answer, uploaded is null and the retry uses the default backoff.
		return uploaded is (200, _, _)
			? new Attempt.Sent(reportId, reference)
			// only 200 counts as stored; other 2xx answers stay retryable
			: new Attempt.Retry(uploaded?.RetryAfter);
	}

	/// only a report in this installation's own schema is sent
	private static bool IsOwnPayload(byte[] payload)
	{
		try
		{
			using var document = JsonDocument.Parse(payload);
			// Only the schema value is checked; other fields are not validated.
			return document.RootElement.ValueKind == JsonValueKind.Object
				&& document.RootElement.TryGetProperty("schema", out var schema)
				&& schema.ValueKind == JsonValueKind.String && schema.GetString() == "ralvalia-problem-report-v1";
		}
		catch (JsonException) { return false; }
	}

	/// status 201 must carry an id the contract accepts, an upload_url on this endpoint, and
	/// that id inside the url path
	internal static (string Id, Uri Url)? ParseSlot(byte[] answer, CrashReportEndpoint endpoint)
	{
		try
		{
			using var document = JsonDocument.Parse(answer);
			if (document.RootElement.ValueKind != JsonValueKind.Object
				|| !document.RootElement.TryGetProperty("id", out var id) || id.ValueKind != JsonValueKind.String)
				return null;
			var reportId = id.GetString()!;
			if (!CrashReportReference.IsEndpointId(reportId)
				|| !document.RootElement.TryGetProperty("upload_url", out var url)
				|| url.ValueKind != JsonValueKind.String
				|| !Uri.TryCreate(url.GetString(), UriKind.Absolute, out var uploadUrl)
				|| uploadUrl.UserInfo.Length > 0 || uploadUrl.Fragment.Length > 0
				|| !endpoint.AcceptsUploadUrl(uploadUrl)
				|| uploadUrl.AbsolutePath != "/reports/" + reportId + ".report.json")
				return null;
			return (reportId, uploadUrl);
		}
		catch (JsonException) { return null; }
	}

	/// reads at most one byte past <see cref="MaximumAnswerBytes"/>; a larger answer, or a
	/// request or reading that fails entirely, gives null
	private async Task<(int Code, TimeSpan? RetryAfter, byte[]? Body)?> ExchangeAsync(HttpClient http, HttpRequestMessage request, CancellationToken cancel)
	{
		try
		{
			using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false);
			var retryAfter = RetryAfterOf(response);
			// Refuses early when the length is announced; the read loop below still enforces the
			// limit when it is not.
			if (response.Content.Headers.ContentLength is { } announced && announced > MaximumAnswerBytes)
				return null;
			await using var stream = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false);
			// One extra byte lets an answer of exactly the limit be told apart from a longer one.
			var read = new byte[MaximumAnswerBytes + 1];
			var total = 0;
			while (total < read.Length)
			{
				var n = await stream.ReadAsync(read.AsMemory(total), cancel).ConfigureAwait(false);
				if (n == 0) break;
				total += n;
			}
			// With a limit of 16384 bytes, 16384 bytes read is accepted, but 16385 means more was
			// sent and gives null.
			return total <= MaximumAnswerBytes ? ((int)response.StatusCode, retryAfter, read.AsMemory(0, total).ToArray()) : null;
		}
		catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException) { return null; }
	}

	/// both HTTP forms, RFC 9110 sections 10.2.3 and 11.6.1
	private TimeSpan? RetryAfterOf(HttpResponseMessage response)
	{
		var instruction = response.Headers.RetryAfter;
		if (instruction is null) return null;
		var wait = instruction.Delta
			?? (instruction.Date is { } date ? date - _clock.GetUtcNow() : TimeSpan.Zero);
		// A date already in the past gives null, not a negative wait.
		return wait > TimeSpan.Zero ? wait : null;
	}

	/// one per drain - disposing the client at its end closes its connection pool
	private static SocketsHttpHandler CreateHandler() => new()
	{
		// answer 307/308 is repeating the POST somewhere the contract does not go (RFC 9110 15.4)
		AllowAutoRedirect = false,
		UseCookies = false,
		SslOptions = new System.Net.Security.SslClientAuthenticationOptions
		{
			EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13
		}
	};

	/// exponential backoff from 5 minutes to a day, raised to what the server asked for
	/// - 429 and 503 must wait at least as long as `Retry-After` says (RFC 9110 10.2.3)
	internal static TimeSpan RetryDelay(int attempts, TimeSpan? retryAfter)
	{
		// Attempt 1 gives exponent 0; the clamp also keeps Math.Pow finite for very large counts.
		var exponent = Math.Clamp(attempts - 1, 0, MaximumKept);
		// 5 minutes times 2^(n-1): attempt 5 gives 80 minutes, and from attempt 10 onward the
		// one-day cap applies.
		var computed = TimeSpan.FromSeconds(Math.Min(FirstRetryDelay.TotalSeconds * Math.Pow(2, exponent), MaximumRetryDelay.TotalSeconds));
		// never shorter than the server's instruction, but that instruction is capped at a day
		var floor = TimeSpan.FromSeconds(Math.Clamp(retryAfter?.TotalSeconds ?? 0, 0, MaximumRetryDelay.TotalSeconds));
		// A Retry-After of two hours on attempt 1 gives two hours; one of three days gives one
		// day.
		return floor > computed ? floor : computed;
	}

	/// no endpoint, or a version or build of the wrong shape, sends nothing
	private bool CanSend() => _endpoint is not null && AppVersionShape().IsMatch(_appVersion ?? "") && BuildShape().IsMatch(_appBuild ?? "");

	/// <summary>
	/// Automatic sending counts as enabled when no switch was supplied.
	/// </summary>
	private bool MayStartRequest() => MaySendNow() && (_automaticReportsEnabled?.Invoke() ?? true);

	[GeneratedRegex(@"^[0-9]{1,4}\.[0-9]{1,4}(\.[0-9]{1,4})?$", RegexOptions.CultureInvariant)]
	private static partial Regex AppVersionShape();
	/// <summary>
	/// No leading zero and at most nine digits, so every value fits in an int.
	/// </summary>
	[GeneratedRegex("^[1-9][0-9]{0,8}$", RegexOptions.CultureInvariant)]
	private static partial Regex BuildShape();
}
