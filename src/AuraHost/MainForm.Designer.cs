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
        _counterLabel = new Label { Dock = DockStyle.Bottom, Height = 22, Padding = new Padding(6, 4, 0, 0) };
        var connectionBar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false, Padding = new Padding(4, 2, 4, 2) };
        connectionBar.Controls.AddRange([new Label { Text = "Port:", AutoSize = true, Margin = new Padding(0, 7, 2, 0) }, _portComboBox, _refreshPortsButton, _connectButton, _autoConnectCheckBox, _syncStatusLabel]);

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
        _playButton = PlaybackButton("Play", false);
        _reversePlayButton = PlaybackButton("Reverse", false);
        _pauseButton = PlaybackButton("Pause", false);
        _stopButton = PlaybackButton("Stop", false);
        _playlistPlayButton = PlaybackButton("Play List", false);
        _speedNumeric = new NumericUpDown { Minimum = 10, Maximum = 400, Value = 100, Increment = 10, Width = 60 };
        _singleLoopNumeric = new NumericUpDown { Minimum = 1, Maximum = 99, Value = 1, Width = 50 };
        _playbackFadeOutCheckBox = new CheckBox { Text = "Fade out", AutoSize = true, Margin = new Padding(6, 8, 6, 0) };
        _masterVolumeNumeric = new NumericUpDown { Minimum = 0, Maximum = 255, Value = _masterVolume, Width = 60 };
        _previousTrackButton = PlaybackButton("< Track", false);
        _nextTrackButton = PlaybackButton("Track >", false);
        _autoAdvanceSubSongsCheckBox = new CheckBox { Text = "Auto-advance", AutoSize = true, Enabled = false, Margin = new Padding(6, 8, 6, 0) };
        _trackNumberLabel = new Label { Text = "Track -", AutoSize = true, Margin = new Padding(6, 9, 6, 0) };
        var transportBar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4) };
        transportBar.Controls.AddRange([_playButton, _reversePlayButton, _pauseButton, _stopButton, Caption("Speed %"), _speedNumeric, Caption("Loops"), _singleLoopNumeric, _playbackFadeOutCheckBox, Caption("Master"), _masterVolumeNumeric, _previousTrackButton, _nextTrackButton, _trackNumberLabel, _autoAdvanceSubSongsCheckBox, _playlistPlayButton]);
        _playProgressBar = new TrackBar { Dock = DockStyle.Fill, Minimum = 0, Maximum = PlayProgressMaximum, TickStyle = TickStyle.None, LargeChange = 50 };
        _playPositionLabel = new Label { Dock = DockStyle.Right, Width = 160, Text = "00:00.0 / 00:00.0", TextAlign = ContentAlignment.MiddleLeft };
        var positionBar = new Panel { Dock = DockStyle.Top, Height = 36 };
        positionBar.Controls.AddRange([_playProgressBar, _playPositionLabel]);

        _phraseListView = new ListView { View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false, Dock = DockStyle.Fill };
        _phraseListView.Columns.Add("Slot", 40);
        _phraseListView.Columns.Add("Name", 120);
        _phraseListView.Columns.Add("Start", 70);
        _phraseListView.Columns.Add("End", 70);
        _phraseListView.Columns.Add("Loop", 45);
        foreach (var phrase in _phraseMarkers) _phraseListView.Items.Add(new ListViewItem([phrase.Slot.ToString(System.Globalization.CultureInfo.InvariantCulture), phrase.Name, "-", "-", string.Empty]));
        _phraseListView.Items[0].Selected = true;
        _phraseNameTextBox = new TextBox { Width = 110, Text = _phraseMarkers[0].Name };
        _phraseLoopCheckBox = new CheckBox { Text = "Loop", AutoSize = true, Margin = new Padding(4, 6, 4, 0) };
        _phraseSetStartButton = new Button { Text = "Set Start", AutoSize = true, Enabled = false };
        _phraseSetEndButton = new Button { Text = "Set End", AutoSize = true, Enabled = false };
        _phrasePlayButton = new Button { Text = "Play Phrase", AutoSize = true, Enabled = false };
        _phraseClearButton = new Button { Text = "Clear", AutoSize = true, Enabled = false };
        var phraseButtons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
        phraseButtons.Controls.AddRange([_phraseNameTextBox, _phraseLoopCheckBox, _phraseSetStartButton, _phraseSetEndButton, _phrasePlayButton, _phraseClearButton]);
        var phraseGroup = new GroupBox { Text = "Phrase memory", Dock = DockStyle.Left, Width = 420 };
        phraseGroup.Controls.AddRange([_phraseListView, phraseButtons]);
        _liveRegisterTextBox = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font(FontFamily.GenericMonospace, 9F) };
        var liveGroup = new GroupBox { Text = "Live registers", Dock = DockStyle.Fill };
        liveGroup.Controls.Add(_liveRegisterTextBox);

        _playerTab.Controls.AddRange([liveGroup, BuildPlaylistPanel(), phraseGroup, positionBar, transportBar, fileBar]);
        _midiPcmDrumsCheckBox = new CheckBox { Text = "MIDI channel 10 as PCM drums", AutoSize = true };
        _midiPcmDrumStatusLabel = new Label { AutoSize = true };
        var midiPage = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        var drumAssignments = BuildMidiPcmDrumToneAssignmentPanel();
        drumAssignments.Dock = DockStyle.None;
        _midiSourceFilterEnabledCheckBox = new CheckBox { Text = "Filter files:", AutoSize = true };
        _midiFilterVelocityCheckBox = new CheckBox { Text = "Velocity", AutoSize = true, Checked = true };
        _midiFilterVolumeCheckBox = new CheckBox { Text = "Volume", AutoSize = true, Checked = true };
        _midiFilterExpressionCheckBox = new CheckBox { Text = "Expression", AutoSize = true, Checked = true };
        _midiFilterToneCheckBox = new CheckBox { Text = "Tone", AutoSize = true, Checked = true };
        _midiFilterDrumChannelCheckBox = new CheckBox { Text = "Drum channel", AutoSize = true, Checked = true };
        var fileFilters = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        fileFilters.Controls.AddRange([_midiSourceFilterEnabledCheckBox, _midiFilterVelocityCheckBox, _midiFilterVolumeCheckBox, _midiFilterExpressionCheckBox, _midiFilterToneCheckBox, _midiFilterDrumChannelCheckBox]);
        midiPage.Controls.AddRange([_midiPcmDrumsCheckBox, drumAssignments, _midiPcmDrumStatusLabel, fileFilters, BuildMidiInputPanel(), BuildOverloadLimiterPanel()]);
        _midiTab.Controls.Add(midiPage);
        _tonesTab.Controls.Add(BuildToneControllerPanel());
        _pcmFlashTab.Controls.Add(BuildPcmDrumFlashPanel());
        _mixerTab.Controls.Add(BuildMixerPanel());
        _logTextBox = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = new Font(FontFamily.GenericMonospace, 9F) };
        _allSerialTrafficLogCheckBox = new CheckBox { Text = "Log all serial traffic (every register and PCM line)", AutoSize = true, Dock = DockStyle.Top };
        _logTab.Controls.AddRange([_logTextBox, _allSerialTrafficLogCheckBox]);

        Controls.Add(_mainTabs);
        Controls.Add(_counterLabel);
        Controls.Add(connectionBar);
        Controls.Add(_mainMenu);
        ResumeLayout(true);
    }

    private static Label Caption(string text) => new() { Text = text, AutoSize = true, Margin = new Padding(8, 9, 2, 0) };

    private void WireEvents()
    {
        _aboutMenuItem!.Click += (_, _) =>
        {
            using var about = new AboutForm(_firmwareVersionInfo, _client.IsOpen);
            about.ShowDialog(this);
        };
        _refreshPortsButton!.Click += (_, _) => RefreshPorts();
        _loadVgmButton!.Click += async (_, _) => await OpenMusicFileAsync();
        _playButton!.Click += async (_, _) => await PlayFromSliderAsync();
        _reversePlayButton!.Click += async (_, _) => await PlayLoadedVgmReverseAsync();
        _playlistPlayButton!.Click += async (_, _) => await PlayPlaylistAsync();
        _midiPcmDrumsCheckBox!.CheckedChanged += async (_, _) =>
        {
            UpdateMidiPcmDrumToneAssignmentUiEnabled();
            await ApplyLiveMidiDrumModeAsync();
        };
        for (var row = 0; row < ChannelCount; row++)
        {
            int index = row;
            _channelToneButtons[row].Click += async (_, _) => await OpenChannelToneDialogAsync(index);
        }

        _pauseButton!.Click += (_, _) => TogglePause();
        _stopButton!.Click += async (_, _) =>
        {
            StopPlaylistPlayback();
            await StopPlaybackAndWaitAsync();
        };
        _masterVolumeNumeric!.ValueChanged += (_, _) => SetMasterVolume((byte)_masterVolumeNumeric.Value);
        _previousTrackButton!.Click += async (_, _) => await PlayAdjacentSubSongAsync(-1);
        _nextTrackButton!.Click += async (_, _) => await PlayAdjacentSubSongAsync(1);
        _playProgressBar!.Scroll += (_, _) =>
        {
            if (_updatingPlayPosition || _loadedVgm is not { } file || _playbackCancellation is not null) return;
            int eventIndex = SliderValueToEventIndex(file, _playProgressBar.Value);
            SetPlaybackPosition(file, eventIndex, TimeSpan.FromSeconds(GetSamplePositionAtEvent(file, eventIndex) / 44100.0));
        };
        _phraseListView!.SelectedIndexChanged += (_, _) =>
        {
            if (_updatingPhraseUi || _phraseListView.SelectedIndices.Count == 0) return;
            _selectedPhraseSlot = _phraseListView.SelectedIndices[0];
            RefreshPhraseList();
        };
        _phraseNameTextBox!.TextChanged += (_, _) =>
        {
            if (_updatingPhraseUi) return;
            SelectedPhraseMarker().Name = _phraseNameTextBox.Text;
            _phraseListView.Items[_selectedPhraseSlot].SubItems[1].Text = _phraseNameTextBox.Text;
        };
        _phraseLoopCheckBox!.CheckedChanged += (_, _) =>
        {
            if (_updatingPhraseUi) return;
            SelectedPhraseMarker().LoopEnabled = _phraseLoopCheckBox.Checked;
            RefreshPhraseList();
        };
        _phraseSetStartButton!.Click += (_, _) => SetPhraseStart();
        _phraseSetEndButton!.Click += (_, _) => SetPhraseEnd();
        _phrasePlayButton!.Click += async (_, _) => await PlaySelectedPhraseAsync();
        _phraseClearButton!.Click += (_, _) =>
        {
            ClearPhrase(SelectedPhraseMarker());
            RefreshPhraseList();
        };
        _player.ProgressChanged += OnPlaybackProgress;
        _player.RegisterBatchApplied += OnRegisterBatchApplied;
        _liveUiTimer.Interval = LiveRegisterDumpFlushIntervalMs;
        _liveUiTimer.Tick += (_, _) => FlushLiveUi();
        _liveUiTimer.Start();
        _player.PcmActivity += OnPcmActivity;
        _meterUiTimer.Interval = MeterUiIntervalMs;
        _meterUiTimer.Tick += (_, _) => UpdateMeters();
        _meterUiTimer.Start();
        _autoSendTimer.Interval = 50;
        _autoSendTimer.Tick += async (_, _) => await SendPendingMixerChangesAsync();
        _autoSendTimer.Start();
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
        _client.TrafficLogged += line =>
        {
            if (_allSerialTrafficLogCheckBox!.Checked || IsSessionTraffic(line)) AppendLog("SERIAL " + line);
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
