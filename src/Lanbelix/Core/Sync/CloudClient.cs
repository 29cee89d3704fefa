/*
 * Talks to a sync server over HTTP. JSON calls for sign-in, account info, record sync and health
 * go through Send, while attachment bytes go through BlobRequest and SendBlob on a separate client
 * with a longer timeout. Both static HttpClients are shared by every instance, so only BaseUrl and
 * Token differ per instance. Network failures and timeouts surface as CloudException of kind
 * Transport with status 0, and error statuses surface as kind Http with the code. Cancellation
 * through the caller's token passes through unchanged.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Lanbelix.Core.Store;

namespace Lanbelix.Core.Sync;

/// <summary>The cloud API client plus blob transfers.</summary>
public sealed class CloudClient
{
	public const string DefaultBaseUrl = "https://sync.lanbelix.example";

	// Keep-alive/TLS pool; short connect timeout so a dead link fails
	// promptly instead of hanging the full request timeout.
	private static readonly HttpClient Json = MakeClient(TimeSpan.FromSeconds(30));
	/// <summary>
	/// A whole upload or download must finish within this timeout, which is four times the JSON
	/// client's.
	/// </summary>
	private static readonly HttpClient Blobs = MakeClient(TimeSpan.FromSeconds(120));

	private static HttpClient MakeClient(TimeSpan timeout)
	{
		// Cookies are off, so the shared handlers keep no session state across instances and
		// authentication rides only on the bearer header.
		HttpClient c = new(new SocketsHttpHandler { UseCookies = false, ConnectTimeout = TimeSpan.FromSeconds(10) })
		{
			Timeout = timeout,
		};
		string os = OperatingSystem.IsWindows() ? "Windows" : "Linux";
		c.DefaultRequestHeaders.UserAgent.ParseAdd($"Lanbelix/1.0 ({os})");
		return c;
	}

	public string BaseUrl { get; }
	/// <summary>
	/// Token is read when each request is built, so it can be set after Login or cleared between
	/// calls. When it is null or empty, no Authorization header is sent.
	/// </summary>
	public string? Token { get; set; }

	public CloudClient(string baseUrl, string? token = null)
	{
		BaseUrl = Normalize(baseUrl);
		Token = token;
	}

	/// <summary>Trim, default to http:// when no scheme, strip trailing slash.</summary>
	public static string Normalize(string url)
	{
		string u = url.Trim();
		if (u.Length > 0 && !u.StartsWith("http://") && !u.StartsWith("https://"))
		{
			u = "http://" + u;
		}

		return u.TrimEnd('/');
	}

	// ------------------------------------------------------------------
	// JSON API
	// ------------------------------------------------------------------

	private async Task<JsonObject> Send(
		HttpMethod method, string path, JsonNode? body, bool auth, CancellationToken ct)
	{
		using HttpRequestMessage req = new(method, BaseUrl + path);
		if (body is not null)
		{
			req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
		}
		if (auth && !string.IsNullOrEmpty(Token))
		{
			req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
		}

		HttpResponseMessage res;
		try
		{
			// The filter groups as (HttpRequestException or TaskCanceledException) and then the
			// token check. An HttpClient timeout, which also throws TaskCanceledException,
			// therefore becomes Transport, while a cancellation the caller requested propagates as
			// is.
			res = await Json.SendAsync(req, ct).ConfigureAwait(false);
		}
		catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
		{
			throw new CloudException(CloudErrorKind.Transport, 0, "");
		}
		using (res)
		{
			string raw = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
			JsonObject data;
			try
			{
				// The body is parsed before the status check so that an error response can still
				// supply its error text. A blank body becomes {}, and valid JSON that is not an
				// object, such as an array, also yields an empty object.
				data = JsonNode.Parse(string.IsNullOrWhiteSpace(raw) ? "{}" : raw) as JsonObject ?? [];
			}
			catch (JsonException)
			{
				data = [];
			}
			if (!res.IsSuccessStatusCode)
			{
				throw new CloudException(CloudErrorKind.Http, (int)res.StatusCode, Str(data, "error"));
			}

			return data;
		}
	}

	/// <summary>
	/// Missing keys, nulls and non-string values all yield empty text, so callers test Length
	/// instead of null.
	/// </summary>
	private static string Str(JsonObject o, string key) =>
		o[key]?.GetValueKind() == JsonValueKind.String ? o[key]!.GetValue<string>() : "";

	/// <summary>Shared register/login flow: both respond {token, user_id}.</summary>
	public Task<CloudSession> Register(string email, string password, string device, CancellationToken ct = default) =>
		Auth("/api/auth/register", email, password, device, ct);

	public Task<CloudSession> Login(string email, string password, string device, CancellationToken ct = default) =>
		Auth("/api/auth/login", email, password, device, ct);

	private async Task<CloudSession> Auth(
		string path, string email, string password, string device, CancellationToken ct)
	{
		JsonObject data = await Send(HttpMethod.Post, path, new JsonObject
		{
			["email"] = email,
			["password"] = password,
			["device"] = device,
		}, auth: false, ct).ConfigureAwait(false);

		string token = Str(data, "token");
		// A 2xx reply without a string token is treated as malformed and reported as kind Invalid.
		if (token.Length == 0)
		{
			throw new CloudException(CloudErrorKind.Invalid, 0, "");
		}
		// user_id falls back to 0 when it is absent or not a number.
		return new CloudSession(token, data["user_id"]?.GetValueKind() == JsonValueKind.Number ? data["user_id"]!.GetValue<int>() : 0);
	}

	public async Task Logout(CancellationToken ct = default)
	{
		// Only CloudException is swallowed, so a cancellation the caller requests still throws.
		try
		{
			await Send(HttpMethod.Post, "/api/auth/logout", null, auth: true, ct).ConfigureAwait(false);
		}
		catch (CloudException)
		{
			// Logging out locally must succeed regardless of server or transport trouble.
		}
	}

	public Task DeleteAccount(CancellationToken ct = default) =>
		Send(HttpMethod.Post, "/api/account/delete", null, auth: true, ct);

	// ------------------------------------------------------------------
	// Sync
	// ------------------------------------------------------------------

	public async Task<CloudAccountInfo> Account(CancellationToken ct = default)
	{
		JsonObject d = await Send(HttpMethod.Get, "/api/account", null, auth: true, ct).ConfigureAwait(false);
		// active stays null when the field is missing or not a boolean, and expires stays null
		// when it is not a number. Absent data therefore stays distinct from false or zero, while
		// used and limit default to 0.
		return new CloudAccountInfo(
			Str(d, "email"),
			Num(d, "used"),
			Num(d, "limit"),
			Str(d, "tier"),
			d["active"]?.GetValueKind() switch
			{
				JsonValueKind.True => true,
				JsonValueKind.False => false,
				_ => null,
			},
			d["expires"]?.GetValueKind() == JsonValueKind.Number ? d["expires"]!.GetValue<double>() : null,
			Str(d, "account_uuid"));
	}

	/// <summary>
	/// The value is read as a double and truncated toward zero, so 12.9 becomes 12.
	/// </summary>
	private static long Num(JsonObject o, string key) =>
		o[key]?.GetValueKind() == JsonValueKind.Number ? (long)o[key]!.GetValue<double>() : 0;

	public async Task<CloudSyncResult> Sync(
		long since, IEnumerable<CloudRecord> records, CancellationToken ct = default)
	{
		// The records are serialized before any network call, so the enumerable is walked exactly
		// once.
		JsonArray outgoing = new();
		foreach (CloudRecord r in records)
		{
			outgoing.Add(r.ToJson());
		}

		JsonObject data = await Send(HttpMethod.Post, "/api/sync", new JsonObject
		{
			["since"] = since,
			["records"] = outgoing,
		}, auth: true, ct).ConfigureAwait(false);

		return new CloudSyncResult(
			data["cursor"]?.GetValueKind() == JsonValueKind.Number ? (long)data["cursor"]!.GetValue<double>() : since,
			Decode(data["records"]),
			Decode(data["results"]));
	}

	/// <summary>
	/// Anything other than an array, including a missing field, decodes to an empty list.
	/// </summary>
	private static List<CloudRecord> Decode(JsonNode? node) =>
		node is JsonArray a ? a.Select(CloudRecord.FromJson).ToList() : [];

	// ------------------------------------------------------------------
	// Blobs (attachments)
	// ------------------------------------------------------------------

	private HttpRequestMessage BlobRequest(HttpMethod method, string id)
	{
		// The id is percent-escaped so that / or ? stays inside one path segment. For example, id
		// a/b requests /api/blob/a%2Fb.
		HttpRequestMessage req = new(method, BaseUrl + "/api/blob/" + Uri.EscapeDataString(id));
		// Unlike Send, there is no auth flag here: the token is attached whenever it is set.
		if (!string.IsNullOrEmpty(Token))
		{
			req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
		}
		return req;
	}

	/// <summary>Upload raw bytes. Returns (used, limit) in bytes.</summary>
	public async Task<(long Used, long Limit)> PutBlob(string id, byte[] data, CancellationToken ct = default)
	{
		using HttpRequestMessage req = BlobRequest(HttpMethod.Put, id);
		req.Content = new ByteArrayContent(data);
		req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
		using HttpResponseMessage res = await SendBlob(req, ct).ConfigureAwait(false);
		// This uses the same parse-then-check order as Send, so a failed upload can report the
		// server's error text. A success returns used and limit, each 0 if missing.
		string raw = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
		JsonObject d;
		try
		{
			d = JsonNode.Parse(string.IsNullOrWhiteSpace(raw) ? "{}" : raw) as JsonObject ?? [];
		}
		catch (JsonException)
		{
			d = [];
		}
		if (!res.IsSuccessStatusCode)
		{
			throw new CloudException(CloudErrorKind.Http, (int)res.StatusCode, Str(d, "error"));
		}
		return (Num(d, "used"), Num(d, "limit"));
	}

	public async Task<byte[]> GetBlob(string id, CancellationToken ct = default)
	{
		using HttpRequestMessage req = BlobRequest(HttpMethod.Get, id);
		using HttpResponseMessage res = await SendBlob(req, ct).ConfigureAwait(false);
		// The status is checked before reading, so an error body is never returned as blob bytes.
		if (!res.IsSuccessStatusCode)
		{
			throw new CloudException(CloudErrorKind.Http, (int)res.StatusCode, "");
		}
		return await res.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
	}

	public async Task DeleteBlob(string id, CancellationToken ct = default)
	{
		using HttpRequestMessage req = BlobRequest(HttpMethod.Delete, id);
		using HttpResponseMessage res = await SendBlob(req, ct).ConfigureAwait(false);
		// A 404 counts as success, so deleting a blob that is already gone does not throw.
		if (!res.IsSuccessStatusCode && res.StatusCode != HttpStatusCode.NotFound)
		{
			throw new CloudException(CloudErrorKind.Http, (int)res.StatusCode, "");
		}
	}

	/// <summary>
	/// The caller owns and disposes the returned response. Failures are mapped exactly as in Send.
	/// </summary>
	private static async Task<HttpResponseMessage> SendBlob(
		HttpRequestMessage req, CancellationToken ct)
	{
		try
		{
			return await Blobs.SendAsync(req, ct).ConfigureAwait(false);
		}
		catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
		{
			throw new CloudException(CloudErrorKind.Transport, 0, "");
		}
	}

	public async Task<bool> Health(CancellationToken ct = default)
	{
		try
		{
			JsonObject d = await Send(HttpMethod.Get, "/api/health", null, auth: false, ct).ConfigureAwait(false);
			// Only a literal JSON true counts as healthy. Any CloudException gives false, while a
			// cancellation the caller requests still throws.
			return d["ok"]?.GetValueKind() == JsonValueKind.True;
		}
		catch (CloudException)
		{
			return false;
		}
	}
}
