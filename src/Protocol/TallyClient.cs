/*
 * Posts an XML request to the local accounting server's HTTP endpoint. SendAsync creates an
 * HttpClient for each call. It returns the status, the raw body bytes, the charset named in
 * Content-Type and the elapsed time. An HTTP-level timeout becomes TallyTimeoutException and a
 * connection failure becomes TallyUnreachableException. Cancellation by the caller propagates
 * unchanged.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace FenbeBex.Protocol;

public sealed class TallyResponse
{
    public required int HttpStatus { get; init; }
    public required byte[] Body { get; init; }
    public required string Charset { get; init; }
    public required int DurationMs { get; init; }
}

public sealed class TallyUnreachableException : Exception
{
    public TallyUnreachableException(string message, Exception? inner = null) : base(message, inner) { }
}

public sealed class TallyTimeoutException : Exception
{
    public TallyTimeoutException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>Posts Tally XML to the local Tally HTTP server.</summary>
public sealed class TallyClient
{
    private readonly string _tallyUrl;

    public TallyClient(string tallyUrl) => _tallyUrl = tallyUrl;

    public async Task<TallyResponse> SendAsync(string requestXml, int timeoutSeconds, CancellationToken ct)
    {
        // The timeout has a floor of 5 seconds. For example, a value of 2 gives 5 seconds and 30
        // gives 30 seconds.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(Math.Max(5, timeoutSeconds)) };
        using var content = new StringContent(requestXml, new UTF8Encoding(false), "text/xml");
        content.Headers.ContentType!.CharSet = "utf-8";

        var sw = Stopwatch.StartNew();
        HttpResponseMessage resp;
        try
        {
            resp = await http.PostAsync(_tallyUrl, content, ct);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // An HttpClient timeout surfaces as TaskCanceledException while ct is not cancelled.
            // The filter separates that case from real caller cancellation, which falls through as
            // is.
            throw new TallyTimeoutException($"Tally did not respond within {timeoutSeconds}s", ex);
        }
        catch (HttpRequestException ex)
        {
            throw new TallyUnreachableException("Cannot reach Tally at " + _tallyUrl + ": " + ex.Message, ex);
        }
        // Non-success status codes are not thrown. They are returned in HttpStatus for the caller
        // to judge.
        using (resp)
        {
            var body = await resp.Content.ReadAsByteArrayAsync(ct);
            // The duration covers both the request and the reading of the body.
            sw.Stop();
            return new TallyResponse
            {
                HttpStatus = (int)resp.StatusCode,
                Body = body,
                Charset = ParseCharset(resp.Content.Headers.ContentType?.ToString()),
                DurationMs = (int)sw.ElapsedMilliseconds,
            };
        }
    }

    private static string ParseCharset(string? contentType)
    {
        if (string.IsNullOrEmpty(contentType)) return "unknown";
        // For example, "text/xml; charset=UTF-16" gives "utf-16". A header with no charset
        // parameter gives "unknown".
        var m = Regex.Match(contentType, @"charset=([\w\-]+)", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value.ToLowerInvariant() : "unknown";
    }
}
