using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using FenbeBex.Logging;

namespace FenbeBex.Protocol;

/// <summary>
/// Resolves a company name against the companies <i>currently loaded in Tally</i>.
///
/// A Tally Export Data request quietly returns data from whatever company is selected, so a
/// command aimed at a company that is not loaded would be answered with a different company's
/// figures. The agent therefore checks the match itself before running a command.
/// </summary>
public static class TallyCompanyProbe
{
    // The classic XML TDL form of the request.
    private const string OpenCompaniesXml =
        "<ENVELOPE>"
        + "<HEADER><VERSION>1</VERSION><TALLYREQUEST>Export Data</TALLYREQUEST><TYPE>Collection</TYPE>"
        + "<ID>DorvoraOpenCompanies</ID></HEADER><BODY><DESC>"
        + "<STATICVARIABLES><SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT></STATICVARIABLES>"
        + "<TDL><TDLMESSAGE><COLLECTION NAME=\"DorvoraOpenCompanies\" ISMODIFY=\"No\" ISFIXED=\"No\" "
        + "ISOPTION=\"No\" ISINTERNAL=\"No\"><TYPE>Company</TYPE><FETCH>Name</FETCH></COLLECTION></TDLMESSAGE></TDL>"
        + "</DESC></BODY></ENVELOPE>";

    /// <summary>
    /// Open-company lists are reused for 10 seconds, and only for the same server URL. Any other
    /// URL fetches a new list.
    /// </summary>
    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(10);
    private static readonly object Gate = new();
    private static string _cacheUrl = "";
    private static DateTime _cacheAtUtc = DateTime.MinValue;
    /// <summary>
    /// Null means nothing is cached. A failed probe returns before the cache is written, so the
    /// next call tries again.
    /// </summary>
    private static HashSet<string>? _cache;

    private static readonly Regex CurrentCompanyRx =
        new(@"<SVCURRENTCOMPANY>([\s\S]*?)</SVCURRENTCOMPANY>", RegexOptions.IgnoreCase);
    /// <summary>
    /// Group 1 matches a COMPANY element's NAME attribute and group 2 matches a NAME element's
    /// text. Only one group matches each time.
    /// </summary>
    private static readonly Regex CompanyNameRx =
        new(@"<COMPANY\b[^>]*?\bNAME\s*=\s*""([^""]*)""|<NAME\b[^>]*>([\s\S]*?)</NAME>",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>The company a request is aimed at (its SVCURRENTCOMPANY), or "" when it names none.</summary>
    public static string TargetCompany(string requestXml)
    {
        var m = CurrentCompanyRx.Match(requestXml);
        // The name is entity-decoded and trimmed, so "A &amp; B" compares as "A & B" against the
        // parsed names.
        return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value).Trim() : "";
    }

    /// <summary>True when the target company is open in Tally — or when it cannot be determined,
    /// in which case the command is allowed through unchanged.</summary>
    public static async Task<bool> IsCompanyOpenAsync(
        string tallyUrl, string company, int timeoutSeconds, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(company)) return true;
        var open = await OpenCompaniesAsync(tallyUrl, timeoutSeconds, ct);
        if (open == null || open.Count == 0) return true; // unknown — never block on our own assumption
        // The set's comparer makes this match ignore case.
        return open.Contains(company.Trim());
    }

    private static async Task<HashSet<string>?> OpenCompaniesAsync(
        string tallyUrl, int timeoutSeconds, CancellationToken ct)
    {
        // A lock cannot span an await, so it only guards the cache fields. Two callers that both
        // miss the cache may each query the server.
        lock (Gate)
            if (_cache != null && _cacheUrl == tallyUrl && DateTime.UtcNow - _cacheAtUtc < CacheTtl)
                return _cache;
        HashSet<string>? open;
        try
        {
            var client = new TallyClient(tallyUrl);
            // The probe timeout is clamped to 5–20 seconds, so 60 becomes 20 and 2 becomes 5.
            var resp = await client.SendAsync(OpenCompaniesXml, Math.Clamp(timeoutSeconds, 5, 20), ct);
            open = Parse(DecodeBody(resp));
        }
        catch
        {
            // Every failure returns null, including caller cancellation, and the caller then
            // treats the company as open.
            return null;
        }
        lock (Gate)
        {
            _cache = open;
            _cacheUrl = tallyUrl;
            _cacheAtUtc = DateTime.UtcNow;
        }
        return open;
    }

    private static HashSet<string> Parse(string xml)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match m in CompanyNameRx.Matches(xml))
        {
            // Group 1 is used when it is non-empty, otherwise group 2. Entities are decoded, and
            // empty names are dropped.
            var name = WebUtility.HtmlDecode(m.Groups[1].Success && m.Groups[1].Value.Length > 0 ? m.Groups[1].Value : m.Groups[2].Value).Trim();
            if (name.Length > 0) set.Add(name);
        }
        return set;
    }

    /// <summary>Decode with the BOM when there is one; otherwise trust the charset Tally declared.</summary>
    private static string DecodeBody(TallyResponse r)
    {
        var b = r.Body;
        // Any byte-order mark is skipped so it does not end up at the start of the text.
        if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return Encoding.Unicode.GetString(b, 2, b.Length - 2);
        if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) return Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2);
        if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return Encoding.UTF8.GetString(b, 3, b.Length - 3);
        // With no BOM, a declared charset containing "16" is read as little-endian UTF-16.
        // Everything else, including "unknown", is read as UTF-8.
        if (r.Charset.Contains("16")) return Encoding.Unicode.GetString(b);
        return Encoding.UTF8.GetString(b);
    }
}
