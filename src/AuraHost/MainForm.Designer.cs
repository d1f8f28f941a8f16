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

        _mainTabs = new TabControl { Dock = DockStyle.Fill };
        _playerTab = new TabPage("Player");
        _mixerTab = new TabPage("Mixer");
        _tonesTab = new TabPage("Tones");
        _pcmFlashTab = new TabPage("PCM Flash");
        _midiTab = new TabPage("MIDI");
        _logTab = new TabPage("Log");
        _mainTabs.TabPages.AddRange([_playerTab, _mixerTab, _tonesTab, _pcmFlashTab, _midiTab, _logTab]);

        Controls.Add(_mainTabs);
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
        Shown += (_, _) => InitialPaintCompleted?.Invoke(this, EventArgs.Empty);
    }
}
