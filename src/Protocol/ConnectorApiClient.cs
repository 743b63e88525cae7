/*
 * Wraps the connector's HTTP calls to the API: pairing, polling for commands, heartbeats, result
 * uploads, the company list and a health check. Each call builds its URL from the caller's base
 * URL, and all but pairing and health send the caller's bearer token, so one static HttpClient
 * serves every instance. Responses go through a lenient Deserialize that turns empty or malformed
 * JSON into null, which callers replace with empty defaults. Poll, heartbeat, upload and companies
 * turn a 401 into an ApiException with status 401 and a fixed message; other non-2xx statuses
 * throw with the real status, and HealthAsync never throws.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenbeBex.Protocol;

/// <summary>Thrown for any non-2xx API response.</summary>
public sealed class ApiException : Exception
{
    /// <summary>
    /// Holds the HTTP status of the failed response, or 401 for the fixed unauthorized cases.
    /// </summary>
    public int StatusCode { get; }
    public ApiException(int status, string message) : base(message) { StatusCode = status; }
}

/// <summary>
/// HTTP client for the Fenbebex API. One instance per
/// connector; per-call bearer tokens are passed in by the caller, so the client is
/// safe to reuse after pairing fills in a token.
/// </summary>
public sealed class ConnectorApiClient
{
    public static string ConnectorVersion =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";

    private static string OsVersion => RuntimeInformation.OSDescription;

    /// <summary>
    /// One client is shared by all instances and calls, and its 60-second timeout covers every
    /// request, including large result uploads.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(60),
    };

    /// <summary>
    /// Adds case-insensitive matching on top of the DTOs' JsonPropertyName names; it is used only
    /// to read responses, never to serialize requests.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    /// <summary>POST /pair — exchange a pairing code for a connector + token.</summary>
    public async Task<PairResponse> PairAsync(
        string apiBaseUrl,
        string pairingCode,
        string tallyHost,
        int tallyPort,
        CancellationToken ct)
    {
        // Write and delete are reported as disabled and the Tally status as unknown, all as fixed
        // values.
        var payload = new Dictionary<string, object?>
        {
            ["pairing_code"] = pairingCode,
            ["machine_name"] = Environment.MachineName,
            ["os_version"] = OsVersion,
            ["connector_version"] = ConnectorVersion,
            ["tally_product"] = "TallyPrime",
            ["tally_release"] = "unknown",
            ["tally_host"] = tallyHost,
            ["tally_port"] = tallyPort,
            ["write_enabled"] = false,
            ["delete_enabled"] = false,
            ["tally_status"] = "unknown",
        };

        using var req = new HttpRequestMessage(HttpMethod.Post, Url(apiBaseUrl, "/pair"))
        {
            Content = JsonContent.Create(payload),
        };
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        using var resp = await Http.SendAsync(req, ct);
        // The body is parsed before the status check so the server's error text can become the
        // exception message.
        var body = Deserialize<PairResponse>(await resp.Content.ReadAsStringAsync(ct)) ?? new PairResponse();
        // Success needs both a 2xx status and ok:true; a 2xx with unparsable JSON yields a default
        // PairResponse whose Ok is false, so it still throws.
        if (!resp.IsSuccessStatusCode || !body.Ok)
        {
            // Example: a 403 with no error field gives ApiException(403, "Pairing failed (403)").
            throw new ApiException((int)resp.StatusCode, body.Error ?? $"Pairing failed ({(int)resp.StatusCode})");
        }
        return body;
    }

    /// <summary>GET /commands?limit=N.</summary>
    public async Task<PollResponse> PollAsync(string apiBaseUrl, string token, int limit, CancellationToken ct)
    {
        // Example: limit 5 requests "/commands?limit=5" under the base URL.
        using var req = new HttpRequestMessage(HttpMethod.Get, Url(apiBaseUrl, $"/commands?limit={limit}"));
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        using var resp = await Http.SendAsync(req, ct);
        // The 401 check runs before the body is read, so its message is fixed whatever the server
        // sent.
        if (resp.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new ApiException(401, "Unauthorized (token expired or connector disabled)");
        }
        var json = await resp.Content.ReadAsStringAsync(ct);
        // Other failures put the raw response body into the message.
        if (!resp.IsSuccessStatusCode) { throw new ApiException((int)resp.StatusCode, $"Poll failed ({(int)resp.StatusCode}): {json}"); }
        // An empty or malformed 2xx body yields an empty command list instead of an exception.
        return Deserialize<PollResponse>(json) ?? new PollResponse();
    }

    /// <summary>POST /heartbeat. Returns the refreshed token if the server sent one.</summary>
    public async Task<TokenDto?> HeartbeatAsync(string apiBaseUrl, string token, string tallyStatus, CancellationToken ct)
    {
        // Only tally_status varies between calls, and it comes from the caller.
        var payload = new Dictionary<string, object?>
        {
            ["tally_status"] = tallyStatus,
            ["tally_product"] = "TallyPrime",
            ["connector_version"] = ConnectorVersion,
            ["os_version"] = OsVersion,
            ["write_enabled"] = false,
            ["delete_enabled"] = false,
        };

        using var req = new HttpRequestMessage(HttpMethod.Post, Url(apiBaseUrl, "/heartbeat"))
        {
            Content = JsonContent.Create(payload),
        };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        using var resp = await Http.SendAsync(req, ct);
        if (resp.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new ApiException(401, "Unauthorized on heartbeat");
        }
        var json = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode) { throw new ApiException((int)resp.StatusCode, $"Heartbeat failed ({(int)resp.StatusCode})"); }
        // This is null when the body is empty, malformed or has no token block, so a null return
        // carries no new token.
        return Deserialize<HeartbeatResponse>(json)?.Token;
    }

    /// <summary>POST /commands/{id}/result with result_meta only (no file or payload).</summary>
    public Task<ResultResponse> UploadMetaResultAsync(
        string apiBaseUrl, string token, long commandId, object meta, CancellationToken ct)
        => UploadResultAsync(apiBaseUrl, token, commandId, meta, filePath: null, contentType: "application/gzip", ct);

    /// <summary>POST /commands/{id}/result with a gzip file part.</summary>
    public Task<ResultResponse> UploadFileResultAsync(
        string apiBaseUrl, string token, long commandId, object meta, string gzipPath, CancellationToken ct)
        => UploadResultAsync(apiBaseUrl, token, commandId, meta, gzipPath, "application/gzip", ct);

    /// <summary>POST /commands/{id}/result with a raw .zip file part.</summary>
    public Task<ResultResponse> UploadZipResultAsync(
        string apiBaseUrl, string token, long commandId, object meta, string zipPath, CancellationToken ct)
        => UploadResultAsync(apiBaseUrl, token, commandId, meta, zipPath, "application/zip", ct);

    /// <summary>
    /// Shared by the three upload wrappers; with a null path only the meta part is sent and
    /// contentType is not used.
    /// </summary>
    private async Task<ResultResponse> UploadResultAsync(
        string apiBaseUrl, string token, long commandId, object meta, string? filePath, string contentType, CancellationToken ct)
    {
        using var form = new MultipartFormDataContent();
        // The meta object is serialized by its runtime type with default options, so dictionary
        // keys go out as written and nested dictionaries become nested JSON objects.
        var metaJson = JsonSerializer.Serialize(meta);
        form.Add(new StringContent(metaJson, Encoding.UTF8), "meta");

        FileStream? fs = null;
        if (filePath != null)
        {
            // The file is opened before the try, so a missing file throws here, before any request
            // is sent.
            fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            var streamContent = new StreamContent(fs);
            streamContent.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            // The file goes in a part named file next to the meta part, with the path's base name
            // as its filename.
            form.Add(streamContent, "file", Path.GetFileName(filePath));
        }

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, Url(apiBaseUrl, $"/commands/{commandId}/result"));
            req.Content = form;
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            using var resp = await Http.SendAsync(req, ct);
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new ApiException(401, "Unauthorized on result upload");
            }
            var json = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode) { throw new ApiException((int)resp.StatusCode, $"Result upload failed ({(int)resp.StatusCode}): {json}"); }
            // Callers read Sha256Verified from this; a blank 2xx body gives a default response
            // where it is false.
            return Deserialize<ResultResponse>(json) ?? new ResultResponse();
        }
        finally
        {
            // Closing the stream here releases the file handle whether the upload succeeded or
            // threw, so CommandProcessor can delete the outbox file as soon as the call returns.
            fs?.Dispose();
        }
    }

    /// <summary>GET /companies — the opt-in companies with hashed access codes.</summary>
    public async Task<IReadOnlyList<SyncedCompanyDto>> CompaniesAsync(string apiBaseUrl, string token, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, Url(apiBaseUrl, "/companies"));
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        using var resp = await Http.SendAsync(req, ct);
        if (resp.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new ApiException(401, "Unauthorized (token expired or connector disabled)");
        }
        var json = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode) { throw new ApiException((int)resp.StatusCode, $"Companies fetch failed ({(int)resp.StatusCode})"); }
        // A missing or malformed body gives an empty list, never null.
        return Deserialize<CompaniesResponse>(json)?.Companies ?? new List<SyncedCompanyDto>();
    }

    /// <summary>GET /health (plain endpoint, no auth).</summary>
    public async Task<bool> HealthAsync(string apiBaseUrl, CancellationToken ct)
    {
        // Any failure, including network errors, timeout or cancellation, is reported as false
        // rather than thrown.
        try
        {
            using var resp = await Http.GetAsync(Url(apiBaseUrl, "/health"), ct);
            return resp.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Trailing slashes on the base are trimmed before the path is appended, e.g. "api/v1/" plus
    /// "/pair" gives "api/v1/pair".
    /// </summary>
    private static string Url(string apiBaseUrl, string path) => apiBaseUrl.TrimEnd('/') + path;

    /// <summary>
    /// Returns default, which is null for these reference types, for a blank body or any JSON
    /// error, and never throws.
    /// </summary>
    private static T? Deserialize<T>(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) { return default; }
        try
        {
            return JsonSerializer.Deserialize<T>(json, JsonOpts);
        }
        catch
        {
            return default;
        }
    }
}
