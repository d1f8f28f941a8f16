using AuraHost.Services;

namespace AuraHost;

/// <summary>
/// The main window's controls and their events.
/// </summary>
public sealed partial class MainForm
{
    private MenuStrip _mainMenu = null!;
    private TabControl _mainTabs = null!;
    private TabPage _playerTab = null!;
    private TabPage _mixerTab = null!;
    private TabPage _tonesTab = null!;
    private TabPage _pcmFlashTab = null!;
    private TabPage _midiTab = null!;
    private TabPage _logTab = null!;

    private void InitializeComponent()
    {
        SuspendLayout();
        Text = AppWindowTitle;
        using (var iconStream = typeof(MainForm).Assembly.GetManifestResourceStream(ApplicationIconResourceName))
        {
            if (iconStream != null) Icon = _applicationIcon = new Icon(iconStream);
        }

        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1180, 760);
        MinimumSize = new Size(800, 560);
        Font = new Font("Segoe UI", 9F);

        _aboutMenuItem = new ToolStripMenuItem("&About AURA HOST");
        _mainMenu = new MenuStrip { Dock = DockStyle.Top };
        _mainMenu.Items.Add(new ToolStripMenuItem("&Help", null, _aboutMenuItem));
        MainMenuStrip = _mainMenu;

        _portComboBox = new ComboBox { Width = 220, DropDownStyle = ComboBoxStyle.DropDown, Text = _settings.PortName };
        _refreshPortsButton = new Button { Text = "Refresh", AutoSize = true };
        _connectButton = new Button { Text = "Connect", AutoSize = true };
        _autoConnectCheckBox = new CheckBox { Text = "Connect at start", AutoSize = true, Checked = _settings.AutoConnect, Margin = new Padding(8, 6, 8, 0) };
        _syncStatusLabel = new Label { Text = "Not connected", AutoSize = true, Margin = new Padding(8, 7, 8, 0) };
        _counterLabel = new Label { AutoSize = true, Margin = new Padding(8, 7, 0, 0) };
        var connectionBar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(4, 2, 4, 2) };
        connectionBar.Controls.AddRange([new Label { Text = "Port:", AutoSize = true, Margin = new Padding(0, 7, 2, 0) }, _portComboBox, _refreshPortsButton, _connectButton, _autoConnectCheckBox, _syncStatusLabel, _counterLabel]);

        _mainTabs = new TabControl { Dock = DockStyle.Fill };
        _playerTab = new TabPage("Player");
        _mixerTab = new TabPage("Mixer");
        _tonesTab = new TabPage("Tones");
        _pcmFlashTab = new TabPage("PCM Flash");
        _midiTab = new TabPage("MIDI");
        _logTab = new TabPage("Log");
        _mainTabs.TabPages.AddRange([_playerTab, _mixerTab, _tonesTab, _pcmFlashTab, _midiTab, _logTab]);
        _loadVgmButton = new Button { Text = "Open...", AutoSize = true };
        _vgmPathTextBox = new TextBox { Width = 520, ReadOnly = true };
        _vgmStatusLabel = new Label { AutoSize = true, Text = "No file loaded", Margin = new Padding(6, 7, 6, 0) };
        _chipStatusLabel = new Label { AutoSize = true, Margin = new Padding(6, 7, 6, 0) };
        var fileBar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4) };
        fileBar.Controls.AddRange([_loadVgmButton, _vgmPathTextBox, _chipStatusLabel]);
        fileBar.SetFlowBreak(_chipStatusLabel, true);
        fileBar.Controls.Add(_vgmStatusLabel);
        _playerTab.Controls.Add(fileBar);
        _logTextBox = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = new Font(FontFamily.GenericMonospace, 9F) };
        _logTab.Controls.Add(_logTextBox);

        Controls.Add(_mainTabs);
        Controls.Add(connectionBar);
        Controls.Add(_mainMenu);
        ResumeLayout(true);
    }

    private void WireEvents()
    {
        _aboutMenuItem!.Click += (_, _) =>
        {
            using var about = new AboutForm(_firmwareVersionInfo, _client.IsOpen);
            about.ShowDialog(this);
        };
        _refreshPortsButton!.Click += (_, _) => RefreshPorts();
        _loadVgmButton!.Click += async (_, _) => await OpenMusicFileAsync();
        _musicLoadAnimationTimer.Interval = 200;
        _musicLoadAnimationTimer.Tick += (_, _) => AnimateMusicLoad();
        _connectButton!.Click += async (_, _) =>
        {
            if (_client.IsOpen) await ReleaseBoardAsync("disconnect");
            else await ConnectAsync(ManualConnectSyncTimeoutMs, showMessage: true);
        };
        _autoConnectCheckBox!.CheckedChanged += (_, _) =>
        {
            _settings.AutoConnect = _autoConnectCheckBox.Checked;
            SaveSettingsFile();
        };
        // The once-a-second load poll stays out of the log; the load shows beside the port.
        _client.TrafficLogged += line =>
        {
            if (!line.StartsWith("> LOAD", StringComparison.Ordinal) && !line.StartsWith("< OK LOAD", StringComparison.Ordinal)) AppendLog("SERIAL " + line);
        };
        _logUiTimer.Interval = DefaultSerialLogFlushIntervalMs;
        _logUiTimer.Tick += (_, _) => FlushLog();
        _logUiTimer.Start();
        _deviceLoadTimer.Interval = DeviceLoadWatchdogIntervalMs;
        _deviceLoadTimer.Tick += async (_, _) => await PollDeviceLoadAsync();
        FormClosing += OnFormClosingRelease;
        Shown += async (_, _) =>
        {
            InitialPaintCompleted?.Invoke(this, EventArgs.Empty);
            RefreshPorts();
            if (_autoConnectCheckBox.Checked && !string.IsNullOrWhiteSpace(_portComboBox!.Text))
            {
                await ConnectAsync(StartupConnectSyncTimeoutMs, showMessage: false);
            }
        };
    }
}
