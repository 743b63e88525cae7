/*
 * Runs the connector's gateway link. Pairing stores a token, then Start launches two cancellable
 * loops that share one token: a poll loop that fetches up to two commands at a time and hands each
 * to CommandProcessor, and a heartbeat loop that reports Tally status once a minute and saves
 * refreshed tokens. Config and status fields are read and written under _lock; network calls work
 * on copies taken under the lock. Every state change builds a StatusSnapshot and raises
 * StatusChanged. A 401 from either loop sets NeedsPairing and ends that loop.
 */
using FenbeBex.Config;
using FenbeBex.Logging;
using FenbeBex.Protocol;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace FenbeBex.Worker;

/// A friendly view of the running Tally (e.g. "TallyPrime 6.0", education copy).
public sealed record TallyInfo(string Product, string? Version, bool IsEducational)
{
    /// <summary>
    /// With Version "6.0" this gives "TallyPrime 6.0"; with a null Version only the product name.
    /// </summary>
    public string Display => Version != null ? $"{Product} {Version}" : Product;
}

/// The connector's background service: poll loop + heartbeat. Runs on thread-pool tasks;
/// reports status via StatusChanged, which is raised on a thread-pool thread.
public sealed class ConnectorWorker : IDisposable
{
    private readonly ConnectorApiClient _api = new();
    private readonly CommandVerifier _verifier = new();
    private readonly CommandProcessor _processor;
    /// <summary>
    /// Guards _config, _cts and the status fields below; no network call is awaited while it is
    /// held.
    /// </summary>
    private readonly object _lock = new();

    private ConnectorConfig _config;
    /// <summary>
    /// Non-null exactly while the loops are meant to run; IsRunning reports this.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _pollTask, _heartbeatTask;
    private ConnectorState _state = ConnectorState.Stopped;
    private string _message = "";
    private DateTime? _lastPollUtc;
    private string? _lastCommandInfo;

    public event Action<StatusSnapshot>? StatusChanged;

    /// <summary>
    /// Loads the saved config and derives the initial state, but does not start the loops; the
    /// caller must call Start.
    /// </summary>
    public ConnectorWorker()
    {
        _processor = new CommandProcessor(_api, _verifier);
        _config = ConfigStore.Load();
        _state = InitialState();
        _message = DefaultMessage(_state);
    }

    public (ConnectorEnvironment env, string host, int port, string dataPath) CurrentSettings()
    {
        // A null data path is returned as an empty string.
        lock (_lock) return (_config.Environment, _config.TallyHost, _config.TallyPort, _config.TallyDataPath ?? "");
    }

    public bool NotificationsEnabled
    {
        get { lock (_lock) return _config.NotificationsEnabled; }
    }

    public void SetNotificationsEnabled(bool on)
    {
        lock (_lock) { _config.NotificationsEnabled = on; ConfigStore.Save(_config); }
    }

    public bool IsRunning { get { lock (_lock) return _cts != null; } }

    public StatusSnapshot Snapshot()
    {
        lock (_lock)
        {
            return new StatusSnapshot
            {
                State = _state,
                Message = _message,
                LastPollUtc = _lastPollUtc,
                LastCommandInfo = _lastCommandInfo,
                ConnectorName = _config.ConnectorName,
                ConnectorUid = _config.ConnectorUid,
                IsPaired = _config.IsPaired,
                IsConfigured = _config.IsConfigured,
            };
        }
    }

    /// Update settings from the UI; restarts polling when paired.
    public void ApplySettings(ConnectorEnvironment environment, string tallyHost, int tallyPort, string? tallyDataPath)
    {
        lock (_lock)
        {
            _config.Environment = environment;
            _config.TallyHost = string.IsNullOrWhiteSpace(tallyHost) ? "localhost" : tallyHost.Trim();
            _config.TallyPort = tallyPort <= 0 ? 9000 : tallyPort;
            _config.TallyDataPath = string.IsNullOrWhiteSpace(tallyDataPath) ? null : tallyDataPath.Trim();
            ConfigStore.Save(_config);
        }

        // Start stops any running loops first, so this restarts them with the new settings. When
        // unpaired, the null message leaves the previous message in place.
        if (IsPaired()) Start();
        else SetState(InitialState());
    }

    /// Pair with the gateway. Throws on failure.
    public async Task PairAsync(string code, CancellationToken ct)
    {
        string apiBase, host;
        int port;
        lock (_lock) { apiBase = _config.ApiBaseUrl; host = _config.TallyHost; port = _config.TallyPort; }

        SetState(ConnectorState.Connecting, "Pairing…");
        // API exceptions propagate to the caller before anything is saved, so the old token stays
        // in the config.
        var result = await _api.PairAsync(apiBase, code.Trim(), host, port, ct);

        lock (_lock)
        {
            _config.AccessToken = result.Token.AccessToken;
            // A null Connector in the result leaves the uid and name null.
            _config.ConnectorUid = result.Connector?.ConnectorUid;
            _config.ConnectorName = result.Connector?.Name;
            _config.TokenExpiresAt = result.Token.ExpiresAt;
            ConfigStore.Save(_config);
        }
        FileLog.Info($"Paired. connector_uid={_config.ConnectorUid}");
        Start();
    }

    /// Probe the configured Tally by fetching the company list. Returns (reachable, message).
    public async Task<(bool reachable, string message)> TestTallyAsync(string tallyHost, int tallyPort, CancellationToken ct)
    {
        // Tally's company-list collection export.
        const string collectionXml = """<ENVELOPE><HEADER><VERSION>1</VERSION><TALLYREQUEST>Export</TALLYREQUEST><TYPE>Collection</TYPE><ID>List of Companies</ID></HEADER><BODY><DESC><STATICVARIABLES><SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT></STATICVARIABLES><TDL><TDLMESSAGE><COLLECTION NAME="List of Companies" ISMODIFY="No"><TYPE>Company</TYPE><NATIVEMETHOD>Name</NATIVEMETHOD></COLLECTION></TDLMESSAGE></TDL></DESC></BODY></ENVELOPE>""";

        // Uses the host and port passed in rather than the saved ones, so values can be tested
        // before ApplySettings stores them. Every exception is turned into a false result with a
        // message.
        var tally = new TallyClient($"http://{tallyHost.Trim()}:{tallyPort}/");
        try
        {
            var resp = await tally.SendAsync(collectionXml, 15, ct);
            return (true, $"Tally responded (HTTP {resp.HttpStatus}, {resp.Body.Length} bytes).");
        }
        catch (TallyTimeoutException) { return (false, "Tally did not respond in time."); }
        catch (TallyUnreachableException ex) { return (false, ex.Message); }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// Probe the gateway HTTP API. Returns (healthy, message).
    public Task<bool> TestApiAsync(CancellationToken ct)
    {
        string baseUrl;
        lock (_lock) baseUrl = _config.ApiBaseUrl;
        return _api.HealthAsync(baseUrl, ct);
    }

    /// The companies the gateway reports as synced for this connector. Empty if unpaired.
    public async Task<IReadOnlyList<SyncedCompanyDto>> FetchSyncedCompaniesAsync(CancellationToken ct)
    {
        string baseUrl, accessToken;
        lock (_lock) { baseUrl = _config.ApiBaseUrl; accessToken = _config.AccessToken ?? ""; }
        // An empty token skips the network call.
        if (accessToken.Length == 0) return Array.Empty<SyncedCompanyDto>();
        return await _api.CompaniesAsync(baseUrl, accessToken, ct);
    }

    /// The Tally product/version and whether it's an education copy, learned from the running
    /// Tally (e.g. "TallyPrime 6.0"). Null if Tally can't be reached.
    public async Task<TallyInfo?> FetchTallyInfoAsync(CancellationToken ct)
    {
        string host; int port;
        lock (_lock) { host = _config.TallyHost; port = _config.TallyPort; }
        var tally = new TallyClient($"http://{host}:{port}/");
        try
        {
            // Asks Tally's $$LicenseInfo function for IsEducationalMode. Any failure, including a
            // decode or parse error, ends in the catch and yields null.
            var resp = await tally.SendAsync(LicenseInfoXml("IsEducationalMode"), 8, ct);
            var body = DecodeTallyBody(resp);
            // Version from the major/minor release numbers.
            var maj = Regex.Match(body, @"<PRODMAJORREL>(\d+)</PRODMAJORREL>");
            var min = Regex.Match(body, @"<PRODMINORREL>(\d+)</PRODMINORREL>");
            // Major 6 with minor 0 gives "6.0", major alone gives "6", and no major gives null.
            string? version = maj.Success
                ? (min.Success ? $"{maj.Groups[1].Value}.{min.Groups[1].Value}" : maj.Groups[1].Value)
                : null;
            var educ = Regex.Match(body, @"<RESULT\b[^>]*>\s*([^<]*?)\s*</RESULT>", RegexOptions.IgnoreCase);
            // Only the first RESULT element is read; the copy counts as educational only when its
            // trimmed text is "Yes", in any case.
            var isEdu = educ.Success && educ.Groups[1].Value.Trim().Equals("Yes", StringComparison.OrdinalIgnoreCase);
            return new TallyInfo("TallyPrime", version, isEdu);
        }
        catch { return null; }
    }

    /// <summary>
    /// The parameter is inserted without XML escaping; it is only called with a fixed name.
    /// </summary>
    private static string LicenseInfoXml(string param) =>
        "<ENVELOPE><HEADER><VERSION>1</VERSION><TALLYREQUEST>Export</TALLYREQUEST>" +
        "<TYPE>Function</TYPE><ID>$$LicenseInfo</ID></HEADER>" +
        $"<BODY><DESC><FUNCPARAMLIST><PARAM>{param}</PARAM></FUNCPARAMLIST></DESC></BODY></ENVELOPE>";

    /// <summary>
    /// A byte-order mark decides first: FF FE is UTF-16 little-endian, FE FF big-endian and EF BB
    /// BF UTF-8, with the mark skipped. Without one, a charset containing "16" means little-endian
    /// UTF-16; anything else is read as UTF-8.
    /// </summary>
    private static string DecodeTallyBody(TallyResponse r)
    {
        var b = r.Body;
        if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return Encoding.Unicode.GetString(b, 2, b.Length - 2);
        if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) return Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2);
        if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return Encoding.UTF8.GetString(b, 3, b.Length - 3);
        if (r.Charset.Contains("16")) return Encoding.Unicode.GetString(b);
        return Encoding.UTF8.GetString(b);
    }

    public void Start()
    {
        Stop();

        CancellationToken ct;
        lock (_lock)
        {
            // When not configured or not paired, Start sets the state and returns without creating
            // a source, so IsRunning stays false.
            if (!_config.IsConfigured) { SetStateLocked(ConnectorState.NotConfigured, "Set the connector_api URL in Settings."); return; }
            if (!_config.IsPaired) { SetStateLocked(ConnectorState.NeedsPairing, "Enter a pairing code in Settings."); return; }
            // A Start on another thread may have set a source since the Stop above; it is cancelled
            // too, and the token is read under the lock so a concurrent Stop cannot null it first.
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            ct = _cts.Token;
        }

        // The tasks start outside the lock; both get the same token, so one Stop cancels both.
        _pollTask = Task.Run(() => PollLoopAsync(ct));
        _heartbeatTask = Task.Run(() => HeartbeatLoopAsync(ct));
    }

    public void Stop()
    {
        CancellationTokenSource? cts;
        // The source is detached under the lock and cancelled outside it, so handlers run by
        // Cancel never execute under _lock. Stop does not wait for the loops to finish.
        lock (_lock) { cts = _cts; _cts = null; }
        if (cts != null)
        {
            try { cts.Cancel(); } catch { }
            cts.Dispose();
        }
    }

    private async Task PollLoopAsync(CancellationToken ct)
    {
        SetState(ConnectorState.Connecting, "Connecting to gateway…");
        const int idlePollMs = 3000;

        int errorBackoff = 0;
        while (!ct.IsCancellationRequested)
        {
            string apiBaseUrl, accessToken, uid, tallyUrl;
            string? dataPath;
            // Settings are copied on every pass, so changes from ApplySettings or a refreshed
            // token apply from the next poll.
            lock (_lock) { apiBaseUrl = _config.ApiBaseUrl; accessToken = _config.AccessToken ?? ""; uid = _config.ConnectorUid ?? ""; tallyUrl = _config.TallyUrl; dataPath = _config.TallyDataPath; }

            try
            {
                var resp = await _api.PollAsync(apiBaseUrl, accessToken, limit: 2, ct);
                lock (_lock) _lastPollUtc = DateTime.UtcNow;

                errorBackoff = 0;

                if (resp.Commands.Count == 0)
                {
                    SetState(ConnectorState.Online, "Online — waiting for commands.");
                }
                else
                {
                    foreach (var env in resp.Commands)
                    {
                        if (ct.IsCancellationRequested) break;
                        var companyName = TallyCompanyProbe.TargetCompany(env.Body);
                        var forCompany = companyName.Length > 0 ? $" {companyName}" : "";
                        SetState(ConnectorState.Online, $"Processing #{env.CommandId}{forCompany} ({env.Purpose}).");
                        // CurrentToken is passed as a method group, so each call reads the token
                        // current at that moment under the lock.
                        var result = await _processor.ProcessAsync(env, apiBaseUrl, CurrentToken, uid, tallyUrl, dataPath, ct);
                        lock (_lock) _lastCommandInfo = $"#{env.CommandId} {env.Type}{forCompany} → {result} at {DateTime.Now:HH:mm:ss}";
                        // A later poll with no commands sets the state back to Online.
                        if (result == Outcomes.TallyUnreachable) SetState(ConnectorState.TallyUnreachable, "Tally unreachable at " + tallyUrl);
                    }
                }

                // Runs after every successful poll, including one that processed commands.
                await Task.Delay(idlePollMs, ct);
            }
            catch (OperationCanceledException) { break; }
            catch (ApiException ex) when (ex.StatusCode == 401)
            {
                SetState(ConnectorState.NeedsPairing, "Session rejected — re-pair the connector.");
                FileLog.Warn("Poll got 401; stopping loop until re-pair.");
                break;
            }
            catch (Exception ex)
            {
                // The wait is 3000 ms times 2 to the power errorBackoff, capped at 5: the first
                // error waits 6 s, the second 12 s, and from the fifth on 96 s. A successful poll
                // resets the count.
                errorBackoff = Math.Min(errorBackoff + 1, 5);
                SetState(ConnectorState.Error, "Gateway unreachable: " + ex.Message);
                FileLog.Warn("Poll error: " + ex.Message);
                try { await Task.Delay(idlePollMs * (1 << errorBackoff), ct); } catch (OperationCanceledException) { break; }
            }
        }

        // Only a cancelled loop reports Stopped; an exit after a 401 leaves NeedsPairing showing.
        if (!ct.IsCancellationRequested) return;
        SetState(ConnectorState.Stopped, "Stopped.");
    }

    private async Task HeartbeatLoopAsync(CancellationToken ct)
    {
        const int heartbeatMs = 60000;
        while (!ct.IsCancellationRequested)
        {
            // The delay comes first, so the first heartbeat is sent a minute after Start.
            try { await Task.Delay(heartbeatMs, ct); }
            catch (OperationCanceledException) { break; }

            string apiBaseUrl, accessToken;
            lock (_lock) { apiBaseUrl = _config.ApiBaseUrl; accessToken = _config.AccessToken ?? ""; }
            if (accessToken == "") continue;

            try
            {
                // Tally is reported as not running only when the last poll outcome set
                // TallyUnreachable.
                var tallyStatus = _state == ConnectorState.TallyUnreachable ? "not_running" : "running";
                var refreshed = await _api.HeartbeatAsync(apiBaseUrl, accessToken, tallyStatus, ct);
                // A null result means no new token was issued; the stored token is kept.
                if (refreshed != null)
                {
                    lock (_lock)
                    {
                        _config.AccessToken = refreshed.AccessToken;
                        _config.TokenExpiresAt = refreshed.ExpiresAt;
                        ConfigStore.Save(_config);
                    }
                    FileLog.Info("Heartbeat ok; token refreshed.");
                }
            }
            catch (OperationCanceledException) { break; }
            catch (ApiException ex) when (ex.StatusCode == 401) { SetState(ConnectorState.NeedsPairing, "Session rejected — re-pair the connector."); break; }
            catch (Exception ex) { FileLog.Warn("Heartbeat failed: " + ex.Message); }
        }
    }

    private string CurrentToken() { lock (_lock) return _config.AccessToken ?? ""; }

    private bool IsPaired() { lock (_lock) return _config.IsPaired; }

    /// <summary>
    /// Configured and paired maps to Stopped, since nothing has started yet.
    /// </summary>
    private ConnectorState InitialState()
    {
        if (!_config.IsConfigured) return ConnectorState.NotConfigured;
        if (!_config.IsPaired) return ConnectorState.NeedsPairing;
        return ConnectorState.Stopped;
    }

    /// <summary>
    /// Every state other than these two gets "Ready.".
    /// </summary>
    private static string DefaultMessage(ConnectorState s) => s switch
    {
        ConnectorState.NotConfigured => "Set the connector_api URL in Settings.",
        ConnectorState.NeedsPairing => "Enter a pairing code in Settings.",
        _ => "Ready.",
    };

    private void SetState(ConnectorState state, string? message = null)
    {
        lock (_lock) SetStateLocked(state, message);
    }

    /// <summary>
    /// The caller must already hold _lock; Start calls this inside its locked block. A null message
    /// keeps the previous message. The snapshot is built while the lock is held, so all its fields
    /// come from one consistent moment.
    /// </summary>
    private void SetStateLocked(ConnectorState state, string? message)
    {
        _state = state;
        if (message != null) _message = message;

        // Fire-and-forget event notification, never blocks status update
        var snapshot = new StatusSnapshot
        {
            State = _state,
            Message = _message,
            LastPollUtc = _lastPollUtc,
            LastCommandInfo = _lastCommandInfo,
            ConnectorName = _config.ConnectorName,
            ConnectorUid = _config.ConnectorUid,
            IsPaired = _config.IsPaired,
            IsConfigured = _config.IsConfigured,
        };

        _ = Task.Run(() => StatusChanged?.Invoke(snapshot));

    }

    /// <summary>
    /// Cancels the loops without waiting for them to end.
    /// </summary>
    public void Dispose()
    {
        Stop();
    }
}
