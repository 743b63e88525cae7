/*
 * Runs one command envelope from start to finish. ProcessAsync first asks CommandVerifier for a
 * verdict and uploads a failure result if the signature is bad or the command has expired;
 * otherwise it dispatches on the envelope type to a handler. The Tally handler checks that the
 * target company is open, sends the body to Tally, gzips the reply and uploads it. The backup
 * handler zips a company data folder from disk, and ping and update_connector answer with metadata
 * alone. Every handler reports through ConnectorApiClient; failures go through FailAsync, which
 * uploads an outcome with optional error text and returns that outcome string.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using FenbeBex.Logging;

namespace FenbeBex.Protocol;

/// <summary>
/// Executes a verified, signed command and uploads its result. Signature-first:
/// for a tally_request body, Tally is only ever touched for an already-verified command.
/// </summary>
public sealed class CommandProcessor
{
    /// <summary>
    /// Every result upload, success or failure, goes through this client.
    /// </summary>
    private readonly ConnectorApiClient _api;
    /// <summary>
    /// Its verdict gates dispatch: a handler runs for any verdict other than SignatureInvalid and
    /// Expired.
    /// </summary>
    private readonly CommandVerifier _verifier;

    public CommandProcessor(ConnectorApiClient api, CommandVerifier verifier)
    {
        _api = api;
        _verifier = verifier;
    }

    /// <returns>The outcome that was reported: "ok", or a failure outcome already uploaded.</returns>
    public async Task<string> ProcessAsync(
        Envelope env, string apiBaseUrl, Func<string> token, string connectorUid, string tallyUrl, string tallyDataPath, CancellationToken ct)
    {
        FileLog.Info($"Command #{env.CommandId} type={env.Type} purpose={env.Purpose}");

        // The caller's connectorUid, not env.ConnectorUid, goes into the signed string, so a
        // command signed for a different connector fails here as SignatureInvalid.
        var verdict = _verifier.Verify(env, connectorUid);
        if (verdict == VerifyResult.SignatureInvalid)
        {
            return await FailAsync(apiBaseUrl, token(), env.CommandId, Outcomes.SignatureInvalid, "verification failed", ct);
        }
        // Expiry is reached only after the hash and signature have passed, and this outcome is
        // uploaded with no error text.
        if (verdict == VerifyResult.Expired)
        {
            return await FailAsync(apiBaseUrl, token(), env.CommandId, Outcomes.Expired, null, ct);
        }

        // The Tally and backup handlers get the token as a function and read it at each upload,
        // after a possibly long Tally call or zip. Ping, update_connector and the failure branches
        // read it once here. Unknown types are rejected without running anything.
        return env.Type switch
        {
            "tally_request" => await HandleTallyRequestAsync(env, apiBaseUrl, token, tallyUrl, ct),
            "ping" => await HandlePingAsync(env, apiBaseUrl, token(), ct),
            "update_connector" => await HandleUpdateConnectorAsync(env, apiBaseUrl, token(), ct),
            "tally_backup" => await HandleBackupAsync(env, apiBaseUrl, token, tallyDataPath, ct),
            _ => await FailAsync(apiBaseUrl, token(), env.CommandId, Outcomes.RejectedByPolicy, "unknown type " + env.Type, ct),
        };
    }

    // tally_backup is read-only from Tally's side — it only reads files, never talks to Tally —
    // so it deliberately skips TallyCompanyProbe. Packaging the company's Tally data folder
    // into a zip needs the folder path configured locally (Settings > Tally data folder).
    // The result uploads as application/zip (not the usual xml/gzip envelope).
    private async Task<string> HandleBackupAsync(
        Envelope env, string apiBaseUrl, Func<string> token, string tallyDataPath, CancellationToken ct)
    {
        // These stay empty when the body is empty or not JSON, lacks a key, or holds a non-string
        // value, since GetString throws on a non-string and the catch keeps the defaults.
        string companyNumber = "";
        string companyName = "";
        string password = "";
        try
        {
            // The type is tally_backup here, so env.Body is the payload string; an empty payload
            // is parsed as an empty object.
            using var doc = JsonDocument.Parse(string.IsNullOrEmpty(env.Body) ? "{}" : env.Body);
            var root = doc.RootElement;
            if (root.TryGetProperty("company_number", out var n)) { companyNumber = n.GetString() ?? ""; }
            if (root.TryGetProperty("company_name", out var cn)) { companyName = cn.GetString() ?? ""; }
            if (root.TryGetProperty("password", out var pw)) { password = pw.GetString() ?? ""; }
        }
        catch { /* keep defaults; resolution below reports what is missing */ }

        // The three checks below share the BackupPathMissing outcome and differ only in error
        // text; the local data folder setting is checked before anything from the body.
        if (string.IsNullOrWhiteSpace(tallyDataPath))
        {
            return await FailAsync(apiBaseUrl, token(), env.CommandId, Outcomes.BackupPathMissing,
                "Tally data folder is not set in the connector Settings.", ct);
        }
        if (string.IsNullOrWhiteSpace(companyNumber))
        {
            return await FailAsync(apiBaseUrl, token(), env.CommandId, Outcomes.BackupPathMissing,
                "No Tally company number for this company.", ct);
        }

        // One folder per company under the Tally data folder, named by its Tally company number.
        string companyDataDir = Path.Combine(tallyDataPath, companyNumber);
        // Example: data folder "Data" and company number "10001" give "Data/10001", with the
        // platform's separator; that folder must already exist.
        if (!Directory.Exists(companyDataDir))
        {
            return await FailAsync(apiBaseUrl, token(), env.CommandId, Outcomes.BackupPathMissing,
                "Company data folder not found: " + companyDataDir, ct);
        }

        BackupZip zip;
        try
        {
            // Any exception while building the zip is reported as TallyError with its message,
            // although Tally itself is not contacted.
            zip = BackupZipper.Create(env.CommandId, companyDataDir, password);
        }
        catch (Exception ex)
        {
            return await FailAsync(apiBaseUrl, token(), env.CommandId, Outcomes.TallyError, "zip failed: " + ex.Message, ct);
        }

        FileLog.Info($"  backed up '{companyName}' ({companyNumber}) -> {zip.Size} bytes, uploading");

        // Both sha256 and raw_size_bytes describe the zip file as built.
        var meta = new Dictionary<string, object?>
        {
            ["outcome"] = Outcomes.Ok,
            ["sha256"] = zip.Sha256,
            ["raw_size_bytes"] = zip.Size,
        };

        try
        {
            // The zip is deleted once the upload returns without throwing; this path does not
            // consult the response's sha256_verified flag.
            await _api.UploadZipResultAsync(apiBaseUrl, token(), env.CommandId, meta, zip.Path, ct);
            BackupZipper.TryDelete(zip.Path);
            FileLog.Info("  backup uploaded");
        }
        catch (Exception ex)
        {
            FileLog.Warn("  backup upload failed; keeping outbox file " + zip.Path + ": " + ex.Message);
            // No failure result is uploaded here: the exception leaves ProcessAsync and the zip
            // stays on disk.
            throw;
        }
        return Outcomes.Ok;
    }

    private async Task<string> HandleTallyRequestAsync(
        Envelope env, string apiBaseUrl, Func<string> token, string tallyUrl, CancellationToken ct)
    {
        // Guard: skip any command scoped to a company that is not open in Tally,
        // so we never send a request that crashes Tally.
        var target = TallyCompanyProbe.TargetCompany(env.Body);
        // An empty target means the body names no company, so the probe is skipped; otherwise the
        // probe runs with the command's own timeout.
        if (target.Length > 0 && !await TallyCompanyProbe.IsCompanyOpenAsync(tallyUrl, target, env.TimeoutSeconds, ct))
        {
            return await FailAsync(apiBaseUrl, token(), env.CommandId, Outcomes.CompanyNotOpen,
                "Company '" + target + "' is not open in Tally; skipped to avoid a Tally crash.", ct);
        }

        // A new client is built for each command, pointed at the configured Tally URL.
        var tally = new TallyClient(tallyUrl);
        TallyResponse resp;
        try
        {
            // Only timeout and unreachable errors become failure results; any other exception from
            // SendAsync propagates out of ProcessAsync with nothing uploaded.
            resp = await tally.SendAsync(env.Body, env.TimeoutSeconds, ct);
        }
        catch (TallyTimeoutException ex)
        {
            return await FailAsync(apiBaseUrl, token(), env.CommandId, Outcomes.Timeout, ex.Message, ct);
        }
        catch (TallyUnreachableException ex)
        {
            return await FailAsync(apiBaseUrl, token(), env.CommandId, Outcomes.TallyUnreachable, ex.Message, ct);
        }

        // Compression takes the command id and returns the file path that is uploaded and later
        // deleted, plus the hash sent as sha256.
        var gz = GzipHelper.Compress(env.CommandId, resp.Body);
        FileLog.Info($"  Tally {resp.HttpStatus}, {resp.Body.Length} bytes, {resp.DurationMs} ms, charset={resp.Charset} -> uploading");

        var meta = new Dictionary<string, object?>
        {
            ["outcome"] = Outcomes.Ok,
            ["tally_http_status"] = resp.HttpStatus,
            ["source_charset"] = resp.Charset,
            ["raw_size_bytes"] = resp.Body.Length,
            ["tally_duration_ms"] = resp.DurationMs,
            ["sha256"] = gz.Sha256,
        };

        // Upload exceptions are not caught here, so a failed upload leaves the gzip file in place
        // and propagates to the caller.
        var upload = await _api.UploadFileResultAsync(apiBaseUrl, token(), env.CommandId, meta, gz.Path, ct);
        if (upload.Sha256Verified)
        {
            GzipHelper.TryDelete(gz.Path);
            FileLog.Info("  uploaded and confirmed");
        }
        else
        {
            // Keep the file so a later retry can re-attempt this upload.
            FileLog.Warn("  upload not confirmed; keeping outbox file " + gz.Path);
        }
        // Ok is returned even when the upload was not confirmed; only the kept file and the
        // warning record that case.
        return Outcomes.Ok;
    }

    /// <summary>
    /// Every field is a fixed literal except the two versions; write and delete are always reported
    /// as false, as in pair and heartbeat.
    /// </summary>
    private async Task<string> HandlePingAsync(Envelope env, string apiBaseUrl, string token, CancellationToken ct)
    {
        // Answered without touching Tally.
        var meta = new Dictionary<string, object?>
        {
            ["outcome"] = Outcomes.Ok,
            ["result"] = new Dictionary<string, object?>
            {
                ["tally_status"] = "running",
                ["tally_product"] = "TallyPrime",
                ["tally_release"] = "unknown",
                ["connector_version"] = ConnectorApiClient.ConnectorVersion,
                ["os_version"] = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
                ["write_enabled"] = false,
                ["delete_enabled"] = false,
            },
        };

        // Upload errors are not caught and reach the caller.
        await _api.UploadMetaResultAsync(apiBaseUrl, token, env.CommandId, meta, ct);
        FileLog.Info("  ping answered");
        return Outcomes.Ok;
    }

    private async Task<string> HandleUpdateConnectorAsync(Envelope env, string apiBaseUrl, string token, CancellationToken ct)
    {
        // v1 does not self-update: report acknowledged, take no further action.
        string? targetVersion = null;
        // target_version is echoed as null when it is absent, not a string, or when the payload is
        // not JSON.
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrEmpty(env.Body) ? "{}" : env.Body);
            if (doc.RootElement.TryGetProperty("target_version", out var tv)) { targetVersion = tv.GetString(); }
        }
        catch { /* ignore */ }

        var meta = new Dictionary<string, object?>
        {
            ["outcome"] = Outcomes.Ok,
            ["result"] = new Dictionary<string, object?>
            {
                ["acknowledged"] = true,
                ["current_version"] = ConnectorApiClient.ConnectorVersion,
                ["target_version"] = targetVersion,
                ["note"] = "self-update not supported in v1; acknowledged only",
            },
        };

        await _api.UploadMetaResultAsync(apiBaseUrl, token, env.CommandId, meta, ct);
        FileLog.Info("  update_connector acknowledged");
        return Outcomes.Ok;
    }

    /// <summary>
    /// Logs the outcome, uploads a meta-only result and returns the outcome, so callers can return
    /// its value directly.
    /// </summary>
    private async Task<string> FailAsync(string apiBaseUrl, string token, long commandId, string outcome, string? error, CancellationToken ct)
    {
        FileLog.Warn($"  command #{commandId} -> {outcome}" + (error != null ? ": " + error : ""));
        var meta = new Dictionary<string, object?> { ["outcome"] = outcome };
        // The error key is left out rather than sent as null; the Expired case, for example, sends
        // only the outcome.
        if (error != null) { meta["error"] = error; }
        // Upload failures, cancellation included, are logged and swallowed, so this method returns
        // the outcome instead of throwing.
        try
        {
            await _api.UploadMetaResultAsync(apiBaseUrl, token, commandId, meta, ct);
        }
        catch (Exception ex)
        {
            FileLog.Error($"  could not upload failure result for #{commandId}", ex);
        }
        return outcome;
    }
}
