/*
 * Manages the serial link to the board and the session log. ConnectAsync opens the port through
 * _client, saves the port name, enters AURA RUN through EnsureAuraRunReadyAsync and starts the
 * device-load timer, whose ticks run PollDeviceLoadAsync. ReleaseBoardAsync undoes this: it stops
 * the timer, resets the voices and closes the port. RestoreSyncStatusAfterMusicLoad runs in each
 * finally block so the buttons and status label follow the client's state. AppendLog may be called
 * from any thread and only queues lines; FlushLog drains them on the UI timer. Interlocked flags
 * keep RUN entry and load polling from overlapping with themselves.
 */
using System.Globalization;
using AuraHost.Services;

namespace AuraHost;

/// <summary>
/// The link to the board: connect and release, AURA RUN, the device load and the log.
/// </summary>
public sealed partial class MainForm
{
    /// <summary>
    /// Lists the enumerated ports plus the saved one, without blanks; Distinct keeps the saved port
    /// from appearing twice when it is also enumerated.
    /// </summary>
    private void RefreshPorts()
    {
        // Read before the list is rebuilt, so the text already in the box survives the refresh.
        string current = _portComboBox!.Text;
        _portComboBox.Items.Clear();
        foreach (var port in AuraRunClient.GetPortNames().Append(_settings.PortName).Where(port => !string.IsNullOrWhiteSpace(port)).Distinct())
        {
            _portComboBox.Items.Add(port);
        }

        // An empty box falls back to the saved port name.
        _portComboBox.Text = string.IsNullOrWhiteSpace(current) ? _settings.PortName : current;
    }

    /// <summary>
    /// Returns true only when both the connection and AURA RUN succeed; a failed RUN still leaves
    /// the port open and the load timer running.
    /// </summary>
    private async Task<bool> ConnectAsync(int syncTimeoutMs, bool showMessage)
    {
        string port = _portComboBox!.Text.Trim();
        if (port.Length == 0)
        {
            if (showMessage) MessageBox.Show(this, "Enter the serial port of the AURA board.", AppWindowTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        // Disabled across the awaits so a second click cannot start another connect; the finally
        // block turns it back on.
        _connectButton!.Enabled = false;
        _syncStatusLabel!.Text = string.Create(CultureInfo.InvariantCulture, $"Connecting to {port}...");
        try
        {
            _firmwareVersionInfo = await _client.ConnectAsync(port, syncTimeoutMs, _connectionLifetime.Token);
            _settings.PortName = port;
            SaveSettingsFile();
            AppendLog(string.Create(CultureInfo.InvariantCulture, $"INFO Connected to {port}: {_firmwareVersionInfo.ProductName} {_firmwareVersionInfo.Version} ({_firmwareVersionInfo.BuildStamp}){(_client.GateControlSupported ? ", gate control" : string.Empty)}."));
            // Cleared so EnsureAuraRunReadyAsync cannot return early on a readiness flag left over
            // from an earlier session.
            _auraRunReady = false;
            bool ready = await EnsureAuraRunReadyAsync("connect", showMessage);
            _deviceLoadTimer.Start();
            return ready;
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or InvalidDataException or UnauthorizedAccessException)
        {
            AppendLog("ERROR Connect failed: " + ex.Message);
            if (showMessage) MessageBox.Show(this, ex.Message, "Connect", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        finally
        {
            _connectButton.Enabled = true;
            RestoreSyncStatusAfterMusicLoad();
        }
    }

    /// <summary>All voices off, then the port closes.</summary>
    private async Task ReleaseBoardAsync(string reason)
    {
        // While set, PollDeviceLoadAsync skips its ticks so no load query runs against a port that
        // is being reset and closed.
        _connectionReleaseRunning = true;
        try
        {
            _deviceLoadTimer.Stop();
            _counterLabel!.Text = string.Empty;
            // The reset is sent only on an open port, but Close and the state clearing below run
            // either way.
            if (_client.IsOpen)
            {
                AppendLog(string.Create(CultureInfo.InvariantCulture, $"INFO Release ({reason}): all voices off."));
                // Not tied to the connection lifetime token, so cancelling that token does not cut
                // the all-voices-off reset short.
                await _client.ResetAsync(CancellationToken.None);
            }

            _client.Close();
            _auraRunReady = false;
            _firmwareVersionInfo = null;
            AppendLog("INFO Port closed.");
        }
        finally
        {
            // Cleared in finally so a failed reset does not leave load polling blocked for good.
            _connectionReleaseRunning = false;
            RestoreSyncStatusAfterMusicLoad();
        }
    }

    /// <summary>
    /// Enters AURA RUN when the board is not running yet, or again after a long silence, since the
    /// board leaves RUN on its own when nothing plays.
    /// </summary>
    private async Task<bool> EnsureAuraRunReadyAsync(string reason, bool showMessage = true, bool doNotResetMdc8Before = true, bool keepMdc8Halted = false)
    {
        if (!_client.IsOpen)
        {
            if (showMessage) MessageBox.Show(this, "Connect to the AURA board first.", AppWindowTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        // Silence is the time since the last recorded audio activity; past
        // AuraRunReauthAfterSilenceMs, RUN is entered again even if the flag says ready.
        bool silent = (DateTime.UtcNow - _lastAuraRunAudioActivityUtc).TotalMilliseconds > AuraRunReauthAfterSilenceMs;
        if (_auraRunReady && !silent) return true;
        // A second caller that arrives during an entry gets the current flag at once instead of
        // starting a parallel entry.
        if (Interlocked.Exchange(ref _auraRunReauthInProgress, 1) != 0) return _auraRunReady;
        try
        {
            // The parameter is inverted here, so the default of true means no reset before
            // entering RUN.
            _auraRunReady = await _client.EnterRunAsync(!doNotResetMdc8Before, keepMdc8Halted, RunReauthSyncTimeoutMs, _connectionLifetime.Token);
            // A successful entry restarts the silence clock, so the next call within the window
            // returns at once.
            if (_auraRunReady) NoteAuraRunAudioActivity();
            AppendLog(_auraRunReady ? $"INFO AURA RUN ({reason})." : $"ERROR AURA RUN failed ({reason}).");
            if (!_auraRunReady && showMessage) MessageBox.Show(this, "The board did not enter AURA RUN.", AppWindowTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return _auraRunReady;
        }
        finally
        {
            // Reset in finally so an exception does not block every later entry.
            _auraRunReauthInProgress = 0;
            RestoreSyncStatusAfterMusicLoad();
        }
    }

    private void NoteAuraRunAudioActivity() => _lastAuraRunAudioActivityUtc = DateTime.UtcNow;

    /// <summary>
    /// Buttons are updated only when no music is playing, so the controls that playback has
    /// disabled are not turned back on in the middle of a song.
    /// </summary>
    private void RestoreSyncStatusAfterMusicLoad()
    {
        _musicLoadAnimationTimer.Stop();
        if (!IsMusicPlaybackActive())
        {
            // Play and Reverse need both an open port and a loaded file.
            _playButton!.Enabled = _reversePlayButton!.Enabled = _client.IsOpen && _loadedVgm is not null;
            _playlistPlayButton!.Enabled = _client.IsOpen && _playlist.Count > 0;
            UpdateNsfTrackControls();
            UpdatePhraseButtons();
        }

        // Read once so the null check and the text both use the same value.
        var firmware = _firmwareVersionInfo;
        _connectButton!.Text = _client.IsOpen ? "Disconnect" : "Connect";
        _syncStatusLabel!.Text = !_client.IsOpen || firmware is null
            ? "Not connected"
            : string.Create(CultureInfo.InvariantCulture, $"{_client.PortName}: {firmware.ProductName} {firmware.Version}{(_auraRunReady ? " - AURA RUN" : string.Empty)}");
    }

    /// <summary>
    /// The exchange makes a tick that fires while an earlier query is still awaiting return at once
    /// instead of sending a second query.
    /// </summary>
    private async Task PollDeviceLoadAsync()
    {
        if (!_client.IsOpen || _connectionReleaseRunning || Interlocked.Exchange(ref _deviceLoadPollInProgress, 1) != 0) return;
        try
        {
            // A null result leaves both the limiter and the label untouched.
            _pendingDeviceLoad = await _client.QueryLoadAsync(_connectionLifetime.Token);
            if (_pendingDeviceLoad is { } load)
            {
                FeedPlaybackOverloadLimiter(load);
                _counterLabel!.Text = string.Create(CultureInfo.InvariantCulture, $"Load {load.InstantPercent}% (avg {load.AveragePercent}%, peak {load.PeakPercent}%) {load.Breakdown.ToCompactString()}");
            }
        }
        finally
        {
            _deviceLoadPollInProgress = 0;
        }
    }

    /// <summary>
    /// The lines of the session itself (handshake, RUN, flash, reset and every error); the register,
    /// PCM and load lines of playback stay out of the log unless all traffic is asked for.
    /// </summary>
    private static bool IsSessionTraffic(string line)
    {
        // Replies begin with "<"; only errors, a bare OK and the OK replies to HELLO, RUN and
        // FLASH count as session lines.
        if (line.StartsWith("<", StringComparison.Ordinal))
        {
            return line.StartsWith("< ERR", StringComparison.Ordinal) || line == "< OK" || line.StartsWith("< OK HELLO", StringComparison.Ordinal) || line.StartsWith("< OK RUN", StringComparison.Ordinal) || line.StartsWith("< OK FLASH ", StringComparison.Ordinal);
        }

        // The verb is the first word after the two-character prefix; a line of two characters or
        // fewer gives an empty verb, which counts as session traffic.
        string verb = line.Length > 2 ? line.Substring(2).Split(' ')[0] : string.Empty;
        return verb is not ("W" or "A" or "PCM" or "PCMS" or "LOAD" or "FLASHW" or "FLASHR");
    }

    /// <summary>Thread-safe: the line is queued and the log timer writes it to the log view.</summary>
    private void AppendLog(string line)
    {
        lock (_logLock)
        {
            // The time stamp is taken when the line is queued, not when it is shown.
            _pendingLogLines.Enqueue(DateTime.Now.ToString("HH:mm:ss.fff ", CultureInfo.InvariantCulture) + line);
            _logUiDirty = true;
        }
    }

    /// <summary>
    /// Runs on the log timer and takes at most MaxSerialLogFlushLines lines per tick; the dirty
    /// flag stays set while lines remain, so the next tick continues.
    /// </summary>
    private void FlushLog()
    {
        var lines = new List<string>();
        lock (_logLock)
        {
            if (!_logUiDirty) return;
            while (lines.Count < MaxSerialLogFlushLines && _pendingLogLines.Count > 0) lines.Add(_pendingLogLines.Dequeue());
            _logUiDirty = _pendingLogLines.Count > 0;
        }

        // Within the cap, the new lines are appended; past the cap, the oldest lines are removed
        // and the whole box is rewritten to hold exactly MaxSerialLogLines lines.
        _serialLogLines.AddRange(lines);
        if (_serialLogLines.Count > MaxSerialLogLines)
        {
            _serialLogLines.RemoveRange(0, _serialLogLines.Count - MaxSerialLogLines);
            _logTextBox!.Lines = _serialLogLines.ToArray();
        }
        else
        {
            _logTextBox!.AppendText(string.Join(Environment.NewLine, lines) + Environment.NewLine);
        }
    }

    /// <summary>
    /// The first close with an open port is cancelled, the board is released, and the form is then
    /// closed again; that second pass returns at the first check because the allow flag is set.
    /// </summary>
    private async void OnFormClosingRelease(object? sender, FormClosingEventArgs e)
    {
        if (_allowCloseAfterRelease || !_client.IsOpen) return;
        e.Cancel = true;
        // Further close attempts during the release are cancelled without starting a second
        // release.
        if (_exitReleaseRunning) return;
        _exitReleaseRunning = true;
        await ReleaseBoardAsync("exit");
        _allowCloseAfterRelease = true;
        // Posted so that Close runs after this handler has returned.
        BeginInvoke(new Action(Close));
    }
}
