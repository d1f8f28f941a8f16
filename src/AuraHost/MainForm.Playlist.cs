/*
 * Builds the playlist panel and keeps the in-memory _playlist and its ListBox in step. Every
 * change edits _playlist first and then calls RefreshPlaylistList: adding files or archive
 * entries, removing, moving, or setting loops. RefreshPlaylistList rebuilds the item text and the
 * enabled state of the controls, holding _updatingPlaylistUi so the selection and loop handlers
 * ignore the events it raises. ZIP import runs asynchronously behind an in-progress flag with its
 * own cancellation source. Track-path splitting and status and log lines about loaded MIDI PCM
 * drums and P/ECE PWM PCM sit alongside.
 */
using System.Globalization;
using AuraHost.Services;

namespace AuraHost;

/// <summary>
/// The playlist: files and the music entries of ZIP archives, each with its own loop count.
/// </summary>
public sealed partial class MainForm
{
    /// <summary>
    /// Marks a track number after a path. TrySplitTrackPath splits at the last occurrence.
    /// </summary>
    private const string TrackPathSeparator = "::";

    private Control BuildPlaylistPanel()
    {
        _playlistListBox = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        // Each entry loops 0-99 times. The control stays disabled until an entry is selected.
        _playlistLoopNumeric = new NumericUpDown { Minimum = 0, Maximum = 99, Value = 1, Width = 50, Enabled = false };
        _playlistMoveUpButton = new Button { Text = "Up", AutoSize = true, Enabled = false };
        _playlistMoveDownButton = new Button { Text = "Down", AutoSize = true, Enabled = false };
        var addFiles = new Button { Text = "Add Files...", AutoSize = true };
        var addZip = new Button { Text = "Add ZIP...", AutoSize = true };
        var remove = new Button { Text = "Remove", AutoSize = true };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
        buttons.Controls.AddRange([addFiles, addZip, remove, _playlistMoveUpButton, _playlistMoveDownButton, Caption("Loops"), _playlistLoopNumeric]);
        var group = new GroupBox { Text = "Playlist", Dock = DockStyle.Right, Width = 400 };
        group.Controls.AddRange([_playlistListBox, buttons]);

        addFiles.Click += (_, _) => AddPlaylistFiles();
        addZip.Click += async (_, _) => await AddPlaylistZipAsync();
        remove.Click += (_, _) => RemovePlaylistEntry();
        _playlistMoveUpButton.Click += (_, _) => MovePlaylistEntry(-1);
        _playlistMoveDownButton.Click += (_, _) => MovePlaylistEntry(1);
        // Selecting an entry rebuilds the list so the loop count and the move buttons follow it.
        // The guard stops the SelectedIndex set inside RefreshPlaylistList from coming back here.
        _playlistListBox.SelectedIndexChanged += (_, _) =>
        {
            if (_updatingPlaylistUi) return;
            RefreshPlaylistList(_playlistListBox.SelectedIndex);
        };
        _playlistListBox.DoubleClick += async (_, _) =>
        {
            if (_playlistListBox.SelectedIndex >= 0) await PlayPlaylistAsync(_playlistListBox.SelectedIndex);
        };
        _playlistLoopNumeric.ValueChanged += (_, _) =>
        {
            // Ignored during a rebuild, when Value is being set from the entry itself rather than
            // by the user.
            if (_updatingPlaylistUi || _playlistListBox.SelectedIndex < 0) return;
            _playlist[_playlistListBox.SelectedIndex].Loops = (int)_playlistLoopNumeric.Value;
            RefreshPlaylistList(_playlistListBox.SelectedIndex);
        };
        return group;
    }

    private void AddPlaylistFiles()
    {
        using var dialog = new OpenFileDialog { Filter = MusicFileDialogFilter, Multiselect = true, Title = "Add to playlist" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Each chosen path becomes an entry with the default loop count, and the last one added is
        // selected.
        _playlist.AddRange(dialog.FileNames.Select(path => new PlaylistEntry { Path = path }));
        RefreshPlaylistList(_playlist.Count - 1);
    }

    private async Task AddPlaylistZipAsync()
    {
        // A second import while one is running is ignored before any dialog opens.
        if (_playlistArchiveImportInProgress) return;
        using var dialog = new OpenFileDialog { Filter = "ZIP archives (*.zip)|*.zip", Title = "Add ZIP to playlist" };
        if (dialog.ShowDialog(this) == DialogResult.OK) await AddPlaylistArchiveAsync(dialog.FileName);
    }

    private async Task AddPlaylistArchiveAsync(string zipPath)
    {
        _playlistArchiveImportInProgress = true;
        // The token source lives only for this import and is disposed in finally, whether the
        // import finished, failed or was cancelled.
        _playlistArchiveImportCancellation = new CancellationTokenSource();
        try
        {
            // The Progress<string> is created on the UI thread, so progress messages are posted
            // back to it for UpdateVgmStatus.
            var tracks = await ZipMusicArchive.ImportAsync(zipPath, _playlistArchiveImportCancellation.Token, new Progress<string>(UpdateVgmStatus));
            _playlist.AddRange(tracks.Select(track => new PlaylistEntry { Path = track.Path, IsArchive = true, ArchivePath = track.ArchivePath, ArchiveEntry = track.ArchiveEntry, ArchiveEntryIndex = track.ArchiveEntryIndex }));
            UpdateVgmStatus(string.Create(CultureInfo.InvariantCulture, $"Added {tracks.Count} entries from {Path.GetFileName(zipPath)}"));
            RefreshPlaylistList(_playlist.Count - 1);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or OperationCanceledException)
        {
            // Only I/O, invalid-data, access and cancellation failures become this status message;
            // other exceptions reach the caller.
            UpdateVgmStatus("ZIP not added: " + ex.Message);
        }
        finally
        {
            _playlistArchiveImportCancellation.Dispose();
            _playlistArchiveImportCancellation = null;
            _playlistArchiveImportInProgress = false;
        }
    }

    private void RemovePlaylistEntry()
    {
        int index = _playlistListBox!.SelectedIndex;
        if (index < 0) return;
        _playlist.RemoveAt(index);
        // Keeps the same position, or the new last entry when the last one was removed. An emptied
        // list gives Math.Min(0, -1) = -1, meaning no selection.
        RefreshPlaylistList(Math.Min(index, _playlist.Count - 1));
    }

    private void MovePlaylistEntry(int delta)
    {
        int index = _playlistListBox!.SelectedIndex;
        int target = index + delta;
        // Moves past either end are refused. The tuple swap exchanges the two entries, and the
        // selection follows the moved one.
        if (index < 0 || target < 0 || target >= _playlist.Count) return;
        (_playlist[index], _playlist[target]) = (_playlist[target], _playlist[index]);
        RefreshPlaylistList(target);
    }

    /// <summary>
    /// An explicit index wins, then the selection, then 0. The result is clamped into the list: 7
    /// in a five-entry list gives 4, and an empty list gives 0.
    /// </summary>
    private int ResolvePlaylistStartIndex(int? requestedStartIndex) =>
        Math.Clamp(requestedStartIndex ?? (_playlistListBox!.SelectedIndex >= 0 ? _playlistListBox.SelectedIndex : 0), 0, Math.Max(0, _playlist.Count - 1));

    /// <summary>
    /// The next start of the playlist; a restart while it plays cancels the running entry, and the
    /// run's own cleanup then starts it again from here.
    /// </summary>
    private void QueuePlaylistRestart(int startIndex, bool requeueCurrent)
    {
        // Without requeueCurrent, only the pending index is set, for the next start to pick up.
        _pendingPlaylistStartIndex = startIndex;
        if (requeueCurrent) CancelRun(_playbackCancellation);
    }

    private void RefreshPlaylistList(int selectedIndex)
    {
        // Held over the whole rebuild, including the SelectedIndex and loop Value sets, which
        // raise the handlers wired in BuildPlaylistPanel.
        _updatingPlaylistUi = true;
        try
        {
            _playlistListBox!.BeginUpdate();
            _playlistListBox.Items.Clear();
            for (var index = 0; index < _playlist.Count; index++)
            {
                var entry = _playlist[index];
                string name = entry.IsArchive ? $"{Path.GetFileName(entry.ArchivePath)}: {entry.ArchiveEntry}" : Path.GetFileName(entry.Path);
                // Items read like "> 3. name  x2" for the current entry and start with two spaces
                // for the rest; numbers are 1-based.
                _playlistListBox.Items.Add(string.Create(CultureInfo.InvariantCulture, $"{(index == _playlistCurrentIndex ? "> " : "  ")}{index + 1}. {name}  x{entry.Loops}"));
            }

            _playlistListBox.EndUpdate();
            // An index outside the rebuilt list becomes -1, which clears the selection and
            // disables the loop and move controls.
            _playlistListBox.SelectedIndex = selectedIndex >= 0 && selectedIndex < _playlist.Count ? selectedIndex : -1;
            bool selected = _playlistListBox.SelectedIndex >= 0;
            _playlistLoopNumeric!.Enabled = selected;
            if (selected) _playlistLoopNumeric.Value = _playlist[_playlistListBox.SelectedIndex].Loops;
            _playlistMoveUpButton!.Enabled = selected && _playlistListBox.SelectedIndex > 0;
            _playlistMoveDownButton!.Enabled = selected && _playlistListBox.SelectedIndex < _playlist.Count - 1;
            // While a playlist run is active or starting, the Play button is left alone. Otherwise
            // it needs an open connection and at least one entry.
            if (!_playlistPlaybackActive && !_playlistPlaybackStartInProgress) _playlistPlayButton!.Enabled = _client.IsOpen && _playlist.Count > 0;
        }
        finally
        {
            _updatingPlaylistUi = false;
        }
    }

    /// <summary>A playlist path may name one track of a file as "path::track".</summary>
    private static bool TrySplitTrackPath(string path, out string sourcePath, out int trackNumber)
    {
        // With separator > 0, a path that starts with "::" is never split. NumberStyles.None
        // accepts digits only, with no sign or spaces, and track 0 is refused. Example: "a.nsf::3"
        // gives "a.nsf" and 3 and returns true, while "a.nsf::0" still yields sourcePath "a.nsf"
        // but returns false.
        int separator = path.LastIndexOf(TrackPathSeparator, StringComparison.Ordinal);
        sourcePath = separator > 0 ? path.Substring(0, separator) : path;
        trackNumber = 0;
        return separator > 0 && int.TryParse(path.Substring(separator + TrackPathSeparator.Length), NumberStyles.None, CultureInfo.InvariantCulture, out trackNumber) && trackNumber > 0;
    }

    private void RefreshFmNoisePercussionUi()
    {
        // Held while the checkboxes are set from _channelFmNoisePercussionEnabled. Rows without a
        // checkbox are skipped.
        _updatingChannelControls = true;
        try
        {
            for (var row = 0; row < ChannelCount; row++)
            {
                if (_channelFmNoisePercussionCheckBoxes[row] is { } box) box.Checked = _channelFmNoisePercussionEnabled[row];
            }
        }
        finally
        {
            _updatingChannelControls = false;
        }
    }

    /// <summary>
    /// Empty for a non-MIDI file. For MIDI it shows whether channel 10 plays PCM drums or noise
    /// drums.
    /// </summary>
    private void UpdateMidiPcmDrumStatus(VgmFile file) =>
        _midiPcmDrumStatusLabel!.Text = !IsMidiFile(file.Path)
            ? string.Empty
            : file.MidiPcmDrumsRequested ? $"CH10: PCM drums ({MidiPcmDrumApgBalanceText})" : "CH10: noise drums";

    private void AppendMidiPcmDrumSummary(VgmFile file)
    {
        if (!IsMidiFile(file.Path) || !file.MidiPcmDrumsRequested) return;
        // Slots are printed 1-based, distinct and ascending: hits on slots 0, 2 and 0 give "1, 3".
        var hits = file.Events.Where(item => item.Kind == VgmEventKind.PcmDrumFlashPlay).ToArray();
        AppendLog(string.Create(CultureInfo.InvariantCulture, $"INFO MIDI PCM drums: {hits.Length} hits on slots {string.Join(", ", hits.Select(hit => hit.PcmDrumFlashSlot + 1).Distinct().OrderBy(slot => slot))}."));
    }

    private void AppendPcePmdSummary(VgmFile file)
    {
        // Logs only for .pd or .pmd files that carry a PWM PCM payload.
        if (Path.GetExtension(file.Path).ToLowerInvariant() is not (".pd" or ".pmd") || !file.PwmPcmPlan.HasPayload) return;
        AppendLog(string.Create(CultureInfo.InvariantCulture, $"INFO P/ECE PWM PCM: {file.PwmPcmPlan.SourceFrames} frames at {file.PwmPcmPlan.RawSampleRate} Hz."));
    }
}
