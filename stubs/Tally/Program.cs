// Tally stand-in: a plain replacement for TallyPrime's XML-over-HTTP server (a host program that
// cannot be had here). It answers the requests the connector sends, from the open companies,
// release and education flag given on its command line, as TallyPrime does: in UTF-16.
// Usage: tally [--port 9000] [--release 6.0] [--education] "Company A" ["Company B" ...]
using System.Net;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;

var port = 9000;
var release = "6.0";
var education = false;
var open = new List<string>();
for (var i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[++i]); break;
        case "--release": release = args[++i]; break;
        case "--education": education = true; break;
        default: open.Add(args[i]); break;
    }
}

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls($"http://localhost:{port}");
var app = builder.Build();

app.MapPost("/", async (HttpRequest req) =>
{
    var xml = await new StreamReader(req.Body, Encoding.UTF8).ReadToEndAsync();
    string? Tag(string tag)
    {
        var m = Regex.Match(xml, $@"<{tag}\b[^>]*>([\s\S]*?)</{tag}>");
        return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value).Trim() : null;
    }

    string answer;
    if (Tag("ID") == "$$LicenseInfo")
    {
        var rel = release.Split('.');
        answer = $"<ENVELOPE><HEADER><VERSION>1</VERSION><STATUS>1</STATUS></HEADER><BODY><DATA>"
            + $"<RESULT TYPE=\"Logical\">{(education ? "Yes" : "No")}</RESULT><PRODMAJORREL>{rel[0]}</PRODMAJORREL>"
            + (rel.Length > 1 ? $"<PRODMINORREL>{rel[1]}</PRODMINORREL>" : "") + "</DATA></BODY></ENVELOPE>";
    }
    else if (xml.Contains("<TYPE>Company</TYPE>"))
    {
        // A Company collection: the companies open now.
        answer = "<ENVELOPE><BODY><DATA><COLLECTION>"
            + string.Concat(open.Select(c => $"<COMPANY NAME=\"{SecurityElement.Escape(c)}\"><NAME>{SecurityElement.Escape(c)}</NAME></COMPANY>"))
            + "</COLLECTION></DATA></BODY></ENVELOPE>";
    }
    else
    {
        // Tally answers from the named company when it is open, else from whichever is selected.
        var wanted = Tag("SVCURRENTCOMPANY");
        var company = open.FirstOrDefault(c => c.Equals(wanted, StringComparison.OrdinalIgnoreCase)) ?? open.FirstOrDefault() ?? "";
        answer = $"<ENVELOPE><HEADER><ID>{SecurityElement.Escape(Tag("ID"))}</ID></HEADER>"
            + $"<BODY><DATA><COMPANY>{SecurityElement.Escape(company)}</COMPANY></DATA></BODY></ENVELOPE>";
    }
    return Results.Bytes([.. Encoding.Unicode.GetPreamble(), .. Encoding.Unicode.GetBytes(answer)], "text/xml; charset=utf-16");
});

app.Run();
