// Gateway stand-in: a plain replacement for the Zalralio gateway (a server that commands
// connectors), which cannot be had here. It serves the connector's Dev URL on this machine with
// only the calls the connector makes, and signs commands with the development key.
// Usage: Gateway <pairing-code> <folder>
//   Each JSON file put into <folder>/queue is one command; results land in <folder>/results.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

// The path of ConnectorConfig.DevUrl, http://localhost/git_projects/zalralio.example/connector_api/public/.
const string BasePath = "/git_projects/zalralio.example/connector_api/public";

var pairingCode = args[0];
var queueDir = Directory.CreateDirectory(Path.Combine(args[1], "queue")).FullName;
var resultsDir = Directory.CreateDirectory(Path.Combine(args[1], "results")).FullName;
using var key = ECDsa.Create();
key.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "dev_private.pem")));

// Tokens live until this process ends: token -> connector_uid.
var tokens = new ConcurrentDictionary<string, string>();
var handedOut = new ConcurrentDictionary<long, (string Name, string Type, string Body)>();
var companies = new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);
var queueGate = new object();
long lastId = 0;

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls("http://localhost:80");
var app = builder.Build();

// Every call but /pair and /health needs a Bearer token that this run issued.
app.Use(async (ctx, next) =>
{
    var path = ctx.Request.Path.Value ?? "";
    if (!path.EndsWith("/pair") && !path.EndsWith("/health"))
    {
        var token = ctx.Request.Headers.Authorization.ToString().Replace("Bearer ", "");
        if (!tokens.TryGetValue(token, out var uid))
        {
            ctx.Response.StatusCode = 401;
            await ctx.Response.WriteAsJsonAsync(new { ok = false, error = "unknown token" });
            return;
        }
        ctx.Items["uid"] = uid;
    }
    await next();
});

var api = app.MapGroup(BasePath);

api.MapGet("/health", () => Results.Json(new { ok = true }));

api.MapPost("/pair", async (HttpRequest req) =>
{
    var body = JsonNode.Parse(await new StreamReader(req.Body).ReadToEndAsync());
    if ((string?)body?["pairing_code"] != pairingCode)
        return Results.Json(new { ok = false, error = "Invalid or expired pairing code." }, statusCode: 422);
    var uid = Guid.NewGuid().ToString();
    var name = "Connector on " + (string?)body!["machine_name"];
    Console.WriteLine($"paired '{name}' as {uid}");
    return Results.Json(new { ok = true, connector = new { connector_uid = uid, name, signing_key_version = 1 }, token = Issue(uid) });
});

api.MapPost("/heartbeat", (HttpContext ctx) =>
    Results.Json(new { ok = true, token = Issue((string)ctx.Items["uid"]!), server_time = DateTime.UtcNow.ToString("o") }));

api.MapGet("/commands", (HttpContext ctx, int limit) =>
{
    var uid = (string)ctx.Items["uid"]!;
    var commands = new List<JsonObject>();
    lock (queueGate)
    {
        foreach (var file in Directory.GetFiles(queueDir, "*.json").Order().Take(limit))
        {
            try
            {
                var cmd = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
                var id = ++lastId;
                var type = (string?)cmd["type"] ?? "";
                var body = (string?)cmd[type == "tally_request" ? "request_xml" : "payload"] ?? "";
                // A connector_uid in the file signs the command for that connector instead.
                var signFor = (string?)cmd["connector_uid"] ?? uid;
                var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(body)));
                var canonical = $"{id}|{signFor}|{(string?)cmd["expires_at"] ?? ""}|{hash}";
                cmd["command_id"] = id;
                cmd["connector_uid"] = signFor;
                cmd["request_hash"] = hash;
                cmd["signing_key_version"] = 1;
                cmd["signature"] = Convert.ToBase64String(
                    key.SignData(Encoding.UTF8.GetBytes(canonical), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
                handedOut[id] = (Path.GetFileNameWithoutExtension(file), type, body);
                commands.Add(cmd);
                Console.WriteLine($"#{id} {type} handed out from {Path.GetFileName(file)}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"skipped {Path.GetFileName(file)}: {ex.Message}");
            }
            File.Delete(file);
        }
    }
    return Results.Json(new { ok = true, commands, server_time = DateTime.UtcNow.ToString("o") });
});

api.MapPost("/commands/{id:long}/result", async (long id, HttpRequest req) =>
{
    var form = await req.ReadFormAsync();
    var metaJson = form["meta"].ToString();
    var meta = JsonNode.Parse(metaJson);
    var outcome = (string?)meta?["outcome"];
    handedOut.TryGetValue(id, out var cmd);
    var name = Path.Combine(resultsDir, $"{id}-{cmd.Name ?? "unknown"}");
    bool? verified = null;
    if (form.Files["file"] is { } file)
    {
        // The connector names its file {id}.xml.gz or {id}.zip: the result keeps that extension.
        var path = name + file.FileName[file.FileName.IndexOf('.')..];
        await using (var fs = File.Create(path)) await file.CopyToAsync(fs);
        verified = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path))) == ((string?)meta?["sha256"])?.ToLowerInvariant();
    }
    // The meta file comes last and whole, so whoever waits for it finds the file beside it.
    File.WriteAllText(name + ".tmp", metaJson);
    File.Move(name + ".tmp", name + ".meta.json", overwrite: true);
    if (outcome == "ok" && cmd.Type == "tally_request") RecordCompany(cmd.Body);
    Console.WriteLine($"result #{id} {cmd.Type}: {outcome}" + (verified == null ? "" : verified.Value ? ", sha256 verified" : ", sha256 MISMATCH"));
    return Results.Json(new { ok = true, command_id = id, outcome, sha256_verified = verified == true });
});

api.MapGet("/companies", () => Results.Json(new { ok = true, companies = companies.Values }));

app.Run();

object Issue(string uid)
{
    var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
    tokens[token] = uid;
    return new { access_token = token, token_type = "Bearer", expires_at = DateTime.UtcNow.AddDays(30).ToString("o"), expires_in = 30 * 86400 };
}

// A company counts as synced once a tally_request for it (its SVCURRENTCOMPANY) came back ok.
void RecordCompany(string requestXml)
{
    string? Var(string tag)
    {
        var m = Regex.Match(requestXml, $@"<{tag}\b[^>]*>([\s\S]*?)</{tag}>");
        return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value).Trim() : null;
    }
    if (Var("SVCURRENTCOMPANY") is not { } company) return;
    companies[company] = new
    {
        name = company, sync_status = "synced", from_date = Var("SVFROMDATE"), to_date = Var("SVTODATE"),
        last_synced_at = DateTime.UtcNow.ToString("o"),
    };
}
