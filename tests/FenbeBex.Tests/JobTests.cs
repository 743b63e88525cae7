using System.IO;
using GZipStream = System.IO.Compression.GZipStream;
using CompressionMode = System.IO.Compression.CompressionMode;
using System.Text;
using System.Text.Json;
using FenbeBex.Config;
using FenbeBex.Protocol;
using FenbeBex.Worker;
using ICSharpCode.SharpZipLib.Zip;

namespace FenbeBex.Tests;

/// <summary>
/// The connector's jobs through ConnectorWorker as the program joins it (environment Dev), against
/// the gateway and Tally stand-ins.
/// </summary>
public sealed class JobTests : IClassFixture<StandIns>, IDisposable
{
    private readonly StandIns _standIns;
    /// <summary>
    /// Each test gets its own data folder, since xUnit makes a new instance for every test.
    /// </summary>
    private readonly string _dataFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tallydata-" + Guid.NewGuid().ToString("N"))).FullName;
    /// <summary>
    /// Null until a test makes a worker. Dispose releases it if one was made.
    /// </summary>
    private ConnectorWorker? _worker;

    public JobTests(StandIns standIns) => _standIns = standIns;

    private async Task<ConnectorWorker> PairedWorkerAsync()
    {
        // Saved before the worker is created, so it starts on Dev with this test's data folder.
        ConfigStore.Save(new ConnectorConfig { Environment = ConnectorEnvironment.Dev, TallyDataPath = _dataFolder });
        _worker = new ConnectorWorker();
        await _worker.PairAsync(StandIns.PairingCode, default);
        // PairAsync can return before the state reaches Online.
        await UntilAsync(() => _worker.Snapshot().State == ConnectorState.Online);
        return _worker;
    }

    /// <summary>
    /// Polls every 100 ms and fails the test once the deadline passes with the condition still
    /// false.
    /// </summary>
    private static async Task UntilAsync(Func<bool> condition, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < until, "timed out");
            await Task.Delay(100);
        }
    }

    private string ResultPath(string name, string suffix) =>
        Directory.GetFiles(Path.Combine(_standIns.Folder, "results"), $"*-{name}{suffix}").SingleOrDefault() ?? "";

    /// <summary>Queues a command with the gateway stand-in and returns the result meta the connector uploaded.</summary>
    private async Task<(JsonElement meta, string name)> RunAsync(object command)
    {
        // A fresh name for each command, so its result files can be found by that name.
        var name = Guid.NewGuid().ToString("N");
        var queued = Path.Combine(_standIns.Folder, "queue", name);
        File.WriteAllText(queued + ".tmp", JsonSerializer.Serialize(command));
        File.Move(queued + ".tmp", queued + ".json");
        // Waits for the meta file, which is returned parsed.
        await UntilAsync(() => ResultPath(name, ".meta.json").Length > 0);
        return (JsonDocument.Parse(File.ReadAllText(ResultPath(name, ".meta.json"))).RootElement, name);
    }

    /// <summary>
    /// These dates come back as the synced company's range in the settings test.
    /// </summary>
    private static object TallyRequest(string company) => new
    {
        type = "tally_request", purpose = "day book", timeout_seconds = 10,
        request_xml = "<ENVELOPE><HEADER><VERSION>1</VERSION><TALLYREQUEST>Export</TALLYREQUEST><TYPE>Data</TYPE><ID>Day Book</ID></HEADER>"
            + $"<BODY><DESC><STATICVARIABLES><SVCURRENTCOMPANY>{company}</SVCURRENTCOMPANY><SVFROMDATE>20250401</SVFROMDATE><SVTODATE>20260331</SVTODATE></STATICVARIABLES></DESC></BODY></ENVELOPE>",
    };

    private static string Outcome(JsonElement meta) => meta.GetProperty("outcome").GetString()!;

    [Fact]
    public async Task Pairing_shows_the_gateways_error_for_a_wrong_code_and_goes_online_with_the_right_one()
    {
        ConfigStore.Save(new ConnectorConfig { Environment = ConnectorEnvironment.Dev });
        _worker = new ConnectorWorker();
        var ex = await Assert.ThrowsAsync<ApiException>(() => _worker.PairAsync("WRONG", default));
        Assert.Equal("Invalid or expired pairing code.", ex.Message);

        await PairedWorkerAsync();
        var saved = ConfigStore.Load();
        Assert.False(string.IsNullOrEmpty(saved.AccessToken));
        Assert.False(string.IsNullOrEmpty(saved.ConnectorUid));
    }

    [Fact]
    public async Task Tally_request_is_answered_for_an_open_company_only_and_reports_a_stopped_tally()
    {
        var worker = await PairedWorkerAsync();
        var (meta, name) = await RunAsync(TallyRequest(StandIns.Company));
        Assert.Equal("ok", Outcome(meta));
        using (var gz = new GZipStream(File.OpenRead(ResultPath(name, ".xml.gz")), CompressionMode.Decompress))
        {
            // The answer is gzipped UTF-16 text.
            var answer = new StreamReader(gz, Encoding.Unicode).ReadToEnd();
            Assert.Contains($"<ID>Day Book</ID>", answer);
            Assert.Contains($"<COMPANY>{StandIns.Company}</COMPANY>", answer);
        }

        Assert.Equal("company_not_open", Outcome((await RunAsync(TallyRequest("Closed Co"))).meta));

        _standIns.StopTally();
        try
        {
            Assert.Equal("tally_unreachable", Outcome((await RunAsync(TallyRequest(StandIns.Company))).meta));
            // The state must follow within 3 seconds of the failed request.
            await UntilAsync(() => worker.Snapshot().State == ConnectorState.TallyUnreachable, 3);
        }
        finally
        {
            _standIns.StartTally();
        }
    }

    [Fact]
    public async Task Ping_and_update_connector_are_acknowledged()
    {
        await PairedWorkerAsync();
        // The payload is JSON carried as a string.
        var (ping, _) = await RunAsync(new { type = "ping", payload = "{}" });
        Assert.Equal("ok", Outcome(ping));
        Assert.Equal("running", ping.GetProperty("result").GetProperty("tally_status").GetString());

        var (update, _) = await RunAsync(new { type = "update_connector", payload = "{\"target_version\":\"2.0.0\"}" });
        Assert.Equal("ok", Outcome(update));
        Assert.Equal("2.0.0", update.GetProperty("result").GetProperty("target_version").GetString());
    }

    [Fact]
    public async Task Backup_zips_the_company_folder_or_reports_the_missing_path()
    {
        var worker = await PairedWorkerAsync();
        Directory.CreateDirectory(Path.Combine(_dataFolder, "10001"));
        File.WriteAllText(Path.Combine(_dataFolder, "10001", "Company.900"), "books");
        // company_number names a subfolder of the data folder.
        object Backup(string number) => new { type = "tally_backup", payload = $"{{\"company_number\":\"{number}\",\"company_name\":\"{StandIns.Company}\"}}" };

        var (meta, name) = await RunAsync(Backup("10001"));
        Assert.Equal("ok", Outcome(meta));
        using (var zip = new ZipFile(ResultPath(name, ".zip")))
        {
            Assert.NotNull(zip.GetEntry("Company.900"));
        }

        // A number with no folder, a payload with no number and a blank data folder all give
        // backup_path_missing.
        Assert.Equal("backup_path_missing", Outcome((await RunAsync(Backup("20002"))).meta));
        Assert.Equal("backup_path_missing", Outcome((await RunAsync(new { type = "tally_backup", payload = "{}" })).meta));
        worker.ApplySettings(ConnectorEnvironment.Dev, "localhost", 9000, "");
        Assert.Equal("backup_path_missing", Outcome((await RunAsync(Backup("10001"))).meta));
    }

    [Fact]
    public async Task Unknown_foreign_and_expired_commands_are_refused()
    {
        await PairedWorkerAsync();
        // Covers an unknown type, a command for another connector, and one past its expiry.
        Assert.Equal("rejected_by_policy", Outcome((await RunAsync(new { type = "format_disk", payload = "" })).meta));
        Assert.Equal("signature_invalid", Outcome((await RunAsync(new { type = "ping", payload = "{}", connector_uid = "another-connector" })).meta));
        Assert.Equal("expired", Outcome((await RunAsync(new { type = "ping", payload = "{}", expires_at = "2020-01-01T00:00:00Z" })).meta));
    }

    [Fact]
    public async Task Heartbeat_saves_the_refreshed_token()
    {
        await PairedWorkerAsync();
        var paired = ConfigStore.Load().AccessToken;
        // The first heartbeat comes 60 s after start.
        await UntilAsync(() => ConfigStore.Load().AccessToken != paired, 75);
    }

    [Fact]
    public async Task A_restarted_gateway_that_forgot_the_token_asks_for_pairing()
    {
        var worker = await PairedWorkerAsync();
        _standIns.StopGateway();
        try
        {
            Assert.False(await worker.TestApiAsync(default));
        }
        finally
        {
            // Restarted in finally so later tests find the gateway up.
            _standIns.StartGateway();
        }
        Assert.True(await worker.TestApiAsync(default));
        // Allows up to 40 s for the worker's next gateway call to meet the forgotten token.
        await UntilAsync(() => worker.Snapshot().State == ConnectorState.NeedsPairing, 40);
    }

    [Fact]
    public async Task Settings_calls_read_synced_companies_tally_info_and_reachability()
    {
        var worker = await PairedWorkerAsync();
        Assert.Equal("ok", Outcome((await RunAsync(TallyRequest(StandIns.Company))).meta));
        // The tally_request above is what makes this company show as synced, with the request's
        // dates.
        var company = Assert.Single(await worker.FetchSyncedCompaniesAsync(default), c => c.Name == StandIns.Company);
        Assert.Equal(("synced", "20250401", "20260331"), (company.SyncStatus, company.FromDate, company.ToDate));

        var info = await worker.FetchTallyInfoAsync(default);
        Assert.Equal(("TallyPrime 6.0", true), (info!.Display, info.IsEducational));

        Assert.True((await worker.TestTallyAsync("localhost", 9000, default)).reachable);
        Assert.False((await worker.TestTallyAsync("localhost", 9001, default)).reachable);
    }

    [Fact]
    public async Task ApplySettings_saves_defaults_for_a_blank_host_and_zero_port_and_restarts_polling()
    {
        var worker = await PairedWorkerAsync();
        // Stopped first, so a running worker afterwards can only come from ApplySettings.
        worker.Stop();
        await UntilAsync(() => worker.Snapshot().State == ConnectorState.Stopped);

        worker.ApplySettings(ConnectorEnvironment.Dev, " ", 0, _dataFolder);
        Assert.Equal((ConnectorEnvironment.Dev, "localhost", 9000, _dataFolder), worker.CurrentSettings());
        // Read from the file itself, to check that the defaults were written and not just held in
        // memory.
        var saved = JsonDocument.Parse(File.ReadAllText(Path.Combine(ConfigStore.DataDirectory, "config.json"))).RootElement;
        Assert.Equal(("localhost", 9000), (saved.GetProperty("TallyHost").GetString(), saved.GetProperty("TallyPort").GetInt32()));
        Assert.True(worker.IsRunning);
        await UntilAsync(() => worker.Snapshot().State == ConnectorState.Online);

        // Starts on several threads at once, as when settings are applied while pairing completes,
        // neither throw nor leave loops that Stop cannot reach.
        await Task.WhenAll(Enumerable.Range(0, 50).Select(_ => Task.Run(worker.Start)));
        worker.Stop();
        await UntilAsync(() => worker.Snapshot().State == ConnectorState.Stopped);
        // Waits four more seconds to check that no loop brings the state back from Stopped.
        await Task.Delay(4000);
        Assert.Equal(ConnectorState.Stopped, worker.Snapshot().State);
    }

    /// <summary>
    /// Null when the test failed before a worker was made.
    /// </summary>
    public void Dispose() => _worker?.Dispose();
}
