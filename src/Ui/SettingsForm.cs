using FenbeBex.Config;
using FenbeBex.Worker;

namespace FenbeBex.Ui;

/// <summary>
/// The Settings window, built in code: status, Tally and synced companies, the connection
/// settings, pairing and options. Worker calls run off the UI thread; their failures are shown
/// here rather than thrown.
/// </summary>
public sealed class SettingsForm : Form
{
    private readonly ConnectorWorker _worker;

    private readonly Label _state = Wrapping(), _lastPoll = Wrapping(), _lastCommand = Wrapping(), _connector = Wrapping();
    private readonly Label _tally = Wrapping(), _companiesNote = Wrapping(), _connectionResult = Wrapping(), _pairResult = Wrapping();
    private readonly ListView _companies = new() { View = View.Details, FullRowSelect = true, Size = new Size(590, 120) };
    private readonly ComboBox _environment = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
    private readonly TextBox _host = new() { Width = 200 }, _port = new() { Width = 70 }, _dataPath = new() { Width = 380 }, _code = new() { Width = 160 };
    private readonly CheckBox _notifications = new() { Text = "Show notifications", AutoSize = true };
    private readonly CheckBox _autoStart = new() { Text = "Start at login", AutoSize = true };

    public SettingsForm(ConnectorWorker worker)
    {
        _worker = worker;
        Text = "Zalralio Biz Connector – Settings";
        Icon = Program.LoadAppIcon();
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(660, 780);

        // Company gets 170 and the other four columns 100 each, 570 in all, which fits inside the
        // 590-wide list.
        foreach (var column in new[] { "Company", "Status", "From", "To", "Last synced" }) _companies.Columns.Add(column, column == "Company" ? 170 : 100);
        // The items are the enum values themselves, so SelectedItem can be set from a
        // ConnectorEnvironment and cast back to one.
        _environment.Items.AddRange(new object[] { ConnectorEnvironment.Production, ConnectorEnvironment.Dev });
        var (env, host, port, dataPath) = _worker.CurrentSettings();
        _environment.SelectedItem = env;
        _host.Text = host;
        _port.Text = port.ToString();
        _dataPath.Text = dataPath;
        // Set before the handlers are attached, so filling them in changes nothing.
        _notifications.Checked = _worker.NotificationsEnabled;
        _autoStart.Checked = AutoStart.IsEnabled();
        _notifications.CheckedChanged += (_, _) => _worker.SetNotificationsEnabled(_notifications.Checked);
        _autoStart.CheckedChanged += (_, _) => ToggleAutoStart();

        var page = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(12) };
        var logo = Program.LoadLogo();
        if (logo != null) page.Controls.Add(new PictureBox { Image = logo, SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(240, 60) });
        page.Controls.Add(new Label { Text = $"Zalralio Biz Connector v{Program.ConnectorVersion}", AutoSize = true, Font = new Font(Font.FontFamily, 12, FontStyle.Bold) });
        page.Controls.AddRange(new Control[]
        {
            Heading("Status"), _state, _lastPoll, _lastCommand, _connector,
            Heading("Tally"), _tally,
            Heading("Synced companies"), _companies, Row(MakeButton("Refresh", (_, _) => RefreshTallyAndCompanies()), _companiesNote),
            Heading("Connection"),
            Row(Caption("Environment"), _environment),
            Row(Caption("Tally host"), _host, Caption("Port"), _port),
            Row(Caption("Tally data folder"), _dataPath, MakeButton("Detect", (_, _) => Detect())),
            Row(MakeButton("Save", (_, _) => Save()), MakeButton("Test Tally", (_, _) => TestTally()), MakeButton("Test gateway", (_, _) => TestGateway())),
            _connectionResult,
            Heading("Pairing"),
            Row(Caption("Pairing code"), _code, MakeButton("Pair", (_, _) => Pair())),
            _pairResult,
            Heading("Options"), _notifications, _autoStart,
        });
        Controls.Add(page);

        // Filled once from the current snapshot, so the labels are not empty until the first
        // StatusChanged.
        ShowStatus(_worker.Snapshot());
        _worker.StatusChanged += MarshalStatus;
        // Unsubscribed on close, so the worker's event stops holding the closed form.
        FormClosed += (_, _) => _worker.StatusChanged -= MarshalStatus;
        // The Tally and companies refresh starts only once the form is displayed.
        Shown += (_, _) => RefreshTallyAndCompanies();
    }

    /// <summary>StatusChanged arrives on a pool thread.</summary>
    private void MarshalStatus(StatusSnapshot s)
    {
        // BeginInvoke needs a window handle, so an update that comes before the handle exists or
        // after disposal is dropped. Unlike Invoke, it does not make the pool thread wait on the
        // UI.
        if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(() => ShowStatus(s)));
    }

    private void ShowStatus(StatusSnapshot s)
    {
        _state.Text = $"{s.StateText} – {s.Message}";
        // "g" is the local culture's short date and short time. A null time reads as never.
        _lastPoll.Text = "Last poll: " + (s.LastPollUtc?.ToLocalTime().ToString("g") ?? "never");
        _lastCommand.Text = "Last command: " + (s.LastCommandInfo ?? "none");
        _connector.Text = s.IsPaired ? $"Connector: {s.ConnectorName} ({s.ConnectorUid})" : "Not paired.";
    }

    /// <summary>
    /// Worker calls go through Task.Run so the UI thread is not blocked. Each await resumes on the
    /// UI thread, where the labels may be set.
    /// </summary>
    private async void RefreshTallyAndCompanies()
    {
        _tally.Text = "Asking Tally…";
        var info = await Task.Run(() => _worker.FetchTallyInfoAsync(CancellationToken.None));
        // A null info means Tally did not answer.
        _tally.Text = info == null ? "Tally not reachable" : info.Display + (info.IsEducational ? " (Educational)" : "");
        try
        {
            var companies = await Task.Run(() => _worker.FetchSyncedCompaniesAsync(CancellationToken.None));
            // Cleared only after a successful fetch, so a failure leaves the previous list in
            // place.
            _companies.Items.Clear();
            foreach (var c in companies)
                _companies.Items.Add(new ListViewItem(new[] { c.Name, c.SyncStatus ?? "", c.FromDate ?? "", c.ToDate ?? "", c.LastSyncedAt ?? "" }));
            // An empty note clears any earlier error text.
            _companiesNote.Text = companies.Count == 0 ? "No synced companies yet." : "";
        }
        catch (Exception ex)
        {
            _companiesNote.Text = "Could not load synced companies: " + ex.Message;
        }
    }

    private async void Save()
    {
        // A port that is not a number goes in as 0, so ApplySettings' own default applies.
        int.TryParse(_port.Text.Trim(), out var port);
        var env = (ConnectorEnvironment)_environment.SelectedItem;
        // Control values are read here, on the UI thread, before the pool thread runs.
        var (host, dataPath) = (_host.Text, _dataPath.Text);
        await Task.Run(() => _worker.ApplySettings(env, host, port, dataPath));
        // Shows what was saved, defaults included.
        (_, host, port, dataPath) = _worker.CurrentSettings();
        (_host.Text, _port.Text, _dataPath.Text) = (host, port.ToString(), dataPath);
        _connectionResult.Text = "Saved.";
    }

    private async void TestTally()
    {
        // Tests the host and port as typed, saved or not. A port that is not a number goes in as
        // 0.
        int.TryParse(_port.Text.Trim(), out var port);
        var host = _host.Text;
        _connectionResult.Text = "Testing Tally…";
        var (_, message) = await Task.Run(() => _worker.TestTallyAsync(host, port, CancellationToken.None));
        _connectionResult.Text = message;
    }

    private async void TestGateway()
    {
        _connectionResult.Text = "Testing the gateway…";
        // Uses the saved environment, not the current selection, as the message says.
        var healthy = await Task.Run(() => _worker.TestApiAsync(CancellationToken.None));
        _connectionResult.Text = healthy ? "The gateway answered." : "The gateway did not answer (saved environment).";
    }

    private async void Detect()
    {
        var found = await Task.Run(TallyDataLocator.Detect);
        // Only the text box changes. Nothing is saved until Save.
        if (found != null) _dataPath.Text = found;
        _connectionResult.Text = found == null ? "No Tally data folder found." : "Found " + found + " – Save to keep it.";
    }

    private async void Pair()
    {
        var code = _code.Text;
        _pairResult.Text = "Pairing…";
        try
        {
            await Task.Run(() => _worker.PairAsync(code, CancellationToken.None));
            // Read after PairAsync has finished, so the snapshot carries the new name.
            _pairResult.Text = $"Paired as {_worker.Snapshot().ConnectorName}.";
            // Not awaited. The refresh reports its own outcome in its labels.
            RefreshTallyAndCompanies();
        }
        catch (Exception ex)
        {
            _pairResult.Text = "Pairing failed: " + ex.Message;
        }
    }

    private void ToggleAutoStart()
    {
        // AutoStart logs its own failures.
        if (!(_autoStart.Checked ? AutoStart.Enable() : AutoStart.Disable()))
            _connectionResult.Text = "Could not change Start at login; see the log.";
    }

    /// <summary>
    /// A MaximumSize height of 0 leaves the height free, so long text wraps at 600 wide and grows
    /// downward.
    /// </summary>
    private static Label Wrapping() => new() { AutoSize = true, MaximumSize = new Size(600, 0) };

    private static Label Caption(string text) => new() { Text = text, AutoSize = true, Margin = new Padding(3, 7, 3, 0) };

    /// <summary>
    /// Not static, because the font is built from this form's Font.
    /// </summary>
    private Label Heading(string text) =>
        new() { Text = text, AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(0, 12, 0, 4) };

    private static Button MakeButton(string text, EventHandler click)
    {
        var button = new Button { Text = text, AutoSize = true };
        button.Click += click;
        return button;
    }

    private static FlowLayoutPanel Row(params Control[] controls)
    {
        // AutoSize with no wrapping keeps a row's controls on one line. A zero margin lines rows
        // up with the headings.
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        row.Controls.AddRange(controls);
        return row;
    }
}
