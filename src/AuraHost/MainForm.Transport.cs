/*
 * Runs the transport around the player: who owns a playback run, where play starts, the live view,
 * phrase memory and sub-song stepping. A run is owned by a CancellationTokenSource paired with a
 * TaskCompletionSource. Stopping cancels the source and awaits the completion, which is set when
 * the run finishes and resets the slider and pause state. Slider values become event indexes
 * through sums of the events' wait samples. Replaying register writes up to an event rebuilds the
 * chip state used for seek preloads and phrase snapshots. Player callbacks only store data under
 * locks and mark it dirty; FlushLiveUi later writes it to the controls.
 */
using System.Globalization;
using AuraHost.Services;
using static AuraHost.Services.AuraFirmwareConstants;

namespace AuraHost;

/// <summary>
/// The transport around the player: ownership of a playback run, position and seek, the live view,
/// phrase memory and sub-songs.
/// </summary>
public sealed partial class MainForm
{
    /// <summary>
    /// The slider runs from 0 to 1000, so each step is a thousandth of the file's total wait
    /// samples.
    /// </summary>
    private const int PlayProgressMaximum = 1000;

    /// <summary>
    /// Each run gets a new token source and completion. RunContinuationsAsynchronously keeps code
    /// awaiting the completion from running inside the thread that sets it.
    /// </summary>
    private CancellationTokenSource BeginPlaybackCancellation()
    {
        var cancellation = new CancellationTokenSource();
        _playbackCancellation = cancellation;
        _playbackCompletion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        return cancellation;
    }

    private void CompletePlaybackCancellation(CancellationTokenSource cancellation)
    {
        // The field is cleared only if it still holds this run's source, so a newer run started
        // meanwhile keeps its ownership.
        if (ReferenceEquals(_playbackCancellation, cancellation)) _playbackCancellation = null;
        // Releases any StopPlaybackAndWaitAsync caller waiting on this run.
        _playbackCompletion?.TrySetResult(true);
        // A finished or stopped run leaves the slider at the start, where the next Play begins.
        if (_loadedVgm is { } file) SetPlaybackPosition(file, 0, TimeSpan.Zero);
        _player.Paused = _playbackPaused = false;
        _pauseButton!.Text = "Pause";
    }

    private async Task StopPlaybackAndWaitAsync()
    {
        // Both fields are read before awaiting, and a second caller returns at once while a stop
        // is already running instead of waiting too.
        var cancellation = _playbackCancellation;
        var completion = _playbackCompletion;
        if (cancellation is null || _stopPlaybackInProgress) return;
        _stopPlaybackInProgress = true;
        try
        {
            // Pause is dropped before the cancel, so the player is not left paused after the stop.
            _player.Paused = false;
            CancelRun(cancellation);

            if (completion is not null) await completion.Task;
        }
        finally
        {
            // Cleared in finally so a failed await does not block every later stop.
            _stopPlaybackInProgress = false;
        }
    }

    private bool IsMusicPlaybackActive() =>
        _playbackCancellation is not null || _phrasePlaybackActive || _playlistPlaybackActive || _playlistPlaybackStartInProgress || _trackSwitchInProgress;

    private void StopPlaylistPlayback()
    {
        // Ownership is read before the flags are cleared. The current run is cancelled only if the
        // playlist owned it, so a plain file run keeps playing. An index of -1 means no playlist
        // start is pending.
        bool playlistOwnsPlayback = _playlistPlaybackActive || _playlistPlaybackStartInProgress;
        _playlistPlaybackActive = false;
        _pendingPlaylistStartIndex = -1;
        if (playlistOwnsPlayback) CancelRun(_playbackCancellation);
    }

    /// <summary>Cancels a playback run; one already over and disposed has nothing left to cancel.</summary>
    private static void CancelRun(CancellationTokenSource? cancellation)
    {
        // A source that is already disposed throws ObjectDisposedException on Cancel; that
        // exception is ignored.
        try
        {
            cancellation?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private async Task ApplyPlaybackLoopBoundaryWritesAsync()
    {
        // Does nothing when the device is closed or no file is loaded.
        if (!_client.IsOpen || _loadedVgm is null) return;
        try
        {
            // Passing None lets the writes finish even if playback is being cancelled.
            await _client.SendBatchFastAsync(BuildPlaybackLoopBoundaryWrites(_loadedVgm), CancellationToken.None);
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or InvalidOperationException)
        {
            // Only I/O, timeout and invalid-operation failures are logged; any other exception
            // reaches the caller.
            AppendLog("WARN Loop boundary writes failed: " + ex.Message);
        }
    }

    /// <summary>
    /// The playlist is stopped first so its flags no longer claim playback. The run is then
    /// awaited, so the reset comes after the run's last writes.
    /// </summary>
    private async Task ResetEngineBeforeMusicLoadAsync()
    {
        StopPlaylistPlayback();
        await StopPlaybackAndWaitAsync();
        if (_client.IsOpen) await _client.ResetAsync(CancellationToken.None);
        ClearLiveVgmDisplay(force: true);
    }

    private Task<bool> EnsureLoadedMidiEngineSelectionAsync()
    {
        var file = _loadedVgm;
        // Returns true without reloading when no file is loaded, the file is not MIDI, or the
        // engine selection has not changed since it loaded. Otherwise the same path and track are
        // loaded again.
        if (file is null || !IsMidiFile(file.Path) || _loadedMidiEngineSelectionVersion == _midiEngineSelectionVersion) return Task.FromResult(true);
        return LoadVgmPathAsync(file.Path, "Reloaded for the engine selection", file.TrackNumber, keepEngineSelection: true);
    }

    /// <summary>Live MIDI input stays quiet while a file plays; its voices are released and set up again afterwards.</summary>
    private async Task WaitForLiveMidiBeforePlaybackAsync()
    {
        // The epoch is bumped and the setup flag raised before the dispatch task is awaited. The
        // voice maps are then emptied under the state lock.
        Interlocked.Increment(ref _liveMidiPlaybackEpoch);
        _liveMidiNeedsSetupAfterPlayback = true;
        await _liveMidiDispatchTask;
        lock (_liveMidiStateLock)
        {
            _liveMidiVoicesByKey.Clear();
            _liveMidiVoiceKeysByRouteVoice.Clear();
        }
    }

    /// <summary>
    /// resetLeftover also clears the last load reading. preserveUserLimitConfiguration keeps the
    /// limiter settings instead of reading them from the controls again.
    /// </summary>
    private void ResetPlaybackOverloadLimiterState(bool resetLeftover = false, bool preserveUserLimitConfiguration = false)
    {
        lock (_playbackOverloadLock)
        {
            Array.Clear(_overloadLimiterActiveRows, 0, _overloadLimiterActiveRows.Length);
            Array.Clear(_overloadLimiterSuppressedRows, 0, _overloadLimiterSuppressedRows.Length);
            _playbackOverloadDroppedVoices = 0;
            _lastPlaybackOverloadLoggedDropCount = 0;
            _playbackOverloadLimiterActive = false;
            if (resetLeftover)
            {
                _playbackOverloadLoadPercent = 0;
                _playbackOverloadLoadDetailText = string.Empty;
            }

            if (!preserveUserLimitConfiguration)
            {
                // Before the controls exist, the `?.` yields null and the current field value
                // stays.
                _playbackOverloadLimiterEnabled = _overloadLimiterCheckBox?.Checked ?? _playbackOverloadLimiterEnabled;
                _playbackOverloadThresholdPercent = (int?)_overloadThresholdNumeric?.Value ?? _playbackOverloadThresholdPercent;
                _playbackOverloadPolyphonyLimit = (int?)_overloadPolyphonyNumeric?.Value ?? _playbackOverloadPolyphonyLimit;
            }
        }
    }

    /// <summary>
    /// A multi-track file adds its position, as in "Title [2/5]".
    /// </summary>
    private void ShowPlaybackWindowTitle(VgmFile file) =>
        Text = string.Create(CultureInfo.InvariantCulture, $"{AppWindowTitle} - {file.Metadata.PlaybackTitle(Path.GetFileName(file.Path))}{(file.HasMultipleTracks ? $" [{file.TrackNumber}/{file.TrackCount}]" : string.Empty)}");

    private void ResetPlaybackWindowTitle() => Text = AppWindowTitle;

    /// <summary>Starts a pass from silence: the routed voices, source caches and the live view.</summary>
    private void ClearLiveVgmDisplay(bool force = false)
    {
        // Every row gets a fresh default state.
        for (var row = 0; row < _routedPlaybackVoiceStates.Length; row++) _routedPlaybackVoiceStates[row] = new RoutedPlaybackVoiceState();
        // All source caches are listed in this one array, so one fill covers them; a new cache
        // must be added here to be reset.
        foreach (var cache in new[] { _sourceChannelWaveforms, _sourceChannelPwmEnables, _sourceChannelPwmDuties, _sourceChannelVelocities, _sourceChannelGates, _sourceApgVelocities, _sourceApgGates, _sourcePwm32Velocities, _sourcePwm32Gates, _sourceSid16Velocities, _sourceSid16Gates, _sourceOrgan16Velocities, _sourceOrgan16Gates, _sourcePcm5Volumes, _sourcePcm5Gates, _sourceAyRegisters })
        {
            Array.Fill(cache, -1);
        }

        Array.Clear(_routedWave32AppliedPresets, 0, _routedWave32AppliedPresets.Length);
        // The live AY registers are zeroed and marked dirty under the UI lock, so the next
        // FlushLiveUi redraws them.
        lock (_liveUiLock)
        {
            Array.Clear(_liveAyRegisters, 0, _liveAyRegisters.Length);
            _liveUiDirty = true;
        }

        // Only force blanks the text box at once; otherwise it is redrawn by FlushLiveUi.
        if (force) _liveRegisterTextBox!.Text = string.Empty;
    }

    private void SetPlaybackPosition(VgmFile file, int eventIndex, TimeSpan position)
    {
        _currentPlaybackEventIndex = eventIndex;
        // Seconds are converted to samples and rounded; 1.5 s becomes 1.5 × AURA_SAMPLE_RATE.
        _currentPlaybackSample = (long)Math.Round(position.TotalSeconds * AURA_SAMPLE_RATE);
        // The flag is raised only around the slider write, and finally clears it even if the write
        // throws.
        _updatingPlayPosition = true;
        try
        {
            // Example: sample 50000 of 200000 total gives 50000 × 1000 / 200000 = 250. A file with
            // no wait samples shows 0, and the result is clamped to 0..1000.
            _playProgressBar!.Value = file.TotalWaitSamples <= 0 ? 0 : (int)Math.Clamp(_currentPlaybackSample * PlayProgressMaximum / file.TotalWaitSamples, 0, PlayProgressMaximum);
        }
        finally
        {
            _updatingPlayPosition = false;
        }

        // Shows minutes, seconds and tenths, as in "01:05.3 / 03:20.0".
        _playPositionLabel!.Text = string.Create(CultureInfo.InvariantCulture, $"{position:mm\\:ss\\.f} / {file.Duration:mm\\:ss\\.f}");
    }

    /// <summary>
    /// Sums the waits of the events before the clamped index; with waits 100, 0 and 250, index 2
    /// gives 100.
    /// </summary>
    private static int GetSamplePositionAtEvent(VgmFile file, int eventIndex) =>
        file.Events.Take(Math.Clamp(eventIndex, 0, file.Events.Count)).Sum(item => item.WaitSamples);

    /// <summary>The first event at or after the slider's share of the file; the slider's start is event 0.</summary>
    private static int SliderValueToEventIndex(VgmFile file, int sliderValue)
    {
        // Example: waits 300, 300 and 400 (total 1000) with slider 500 give a target of 500. Index
        // 0 sees 0, index 1 sees 300, and index 2 sees 600 ≥ 500, so 2 is returned. If the target
        // is never reached, Count is returned.
        if (sliderValue <= 0 || file.TotalWaitSamples <= 0) return 0;
        long target = (long)file.TotalWaitSamples * Math.Min(sliderValue, PlayProgressMaximum) / PlayProgressMaximum;
        long sample = 0;
        for (var index = 0; index < file.Events.Count; index++)
        {
            if (sample >= target) return index;
            sample += file.Events[index].WaitSamples;
        }

        return file.Events.Count;
    }

    /// <summary>
    /// The chip state the events before eventIndex leave behind: each register's last value, and the
    /// gates that are still on, set again after everything else.
    /// </summary>
    private static IReadOnlyList<RegisterWrite> FoldRegisterState(VgmFile file, int eventIndex)
    {
        // values keeps the last value of each plain address; gatesOn keeps a running bit mask for
        // each gate-set address.
        var values = new Dictionary<ushort, byte>();
        var gatesOn = new Dictionary<ushort, byte>();
        foreach (var item in file.Events.Take(Math.Clamp(eventIndex, 0, file.Events.Count)).Where(item => item.Kind == VgmEventKind.RegisterBatch))
        {
            foreach (var write in item.Writes)
            {
                // A write that is not a gate mask is a plain register: the later write wins.
                if (!TryDecodeGateMaskAddress(write.Address, out var target, out int firstChannel, out bool gateOn))
                {
                    values[write.Address] = write.Value;
                    continue;
                }

                // First throws if no gate block has the decoded target.
                var block = AuraRegisters.GateBlocks.First(candidate => candidate.Target == target);
                // Each set byte covers eight channels, so firstChannel 10 goes to SetBase + 1.
                var setAddress = (ushort)(block.SetBase + (firstChannel / 8));
                gatesOn.TryGetValue(setAddress, out var bits);
                // Gate-on ORs the mask in and gate-off clears it: bits 0b0011 with off 0b0001
                // become 0b0010.
                gatesOn[setAddress] = gateOn ? (byte)(bits | write.Value) : (byte)(bits & ~write.Value);
            }
        }

        // Plain values come first, then the gate bytes, so gates switch on after everything else
        // is set. A gate byte that ended at zero writes nothing.
        return values.Select(item => new RegisterWrite(item.Key, item.Value))
            .Concat(gatesOn.Where(item => item.Value != 0).Select(item => new RegisterWrite(item.Key, item.Value)))
            .ToArray();
    }

    private IReadOnlyList<RegisterWrite> BuildSeekPreloadWrites(VgmFile file, int eventIndex) =>
        TransformPlaybackWrites(FoldRegisterState(file, eventIndex), playBuffer: false);

    /// <summary>A phrase's start state is kept as address (LE16) and value triples.</summary>
    private static byte[] EncodeRegisterSnapshot(IReadOnlyList<RegisterWrite> writes) =>
        writes.SelectMany(write => new[] { (byte)write.Address, (byte)(write.Address >> 8), write.Value }).ToArray();

    /// <summary>
    /// Null input or a length that is not a multiple of 3 gives no writes. Bytes 0x10 0x02 0x7F
    /// decode to address 0x0210, value 0x7F. Addresses at or above AURA_REG_COUNT are dropped.
    /// </summary>
    private static IReadOnlyList<RegisterWrite> DecodeRegisterSnapshot(byte[]? snapshot)
    {
        if (snapshot is null || snapshot.Length % 3 != 0) return [];
        return Enumerable.Range(0, snapshot.Length / 3)
            .Select(index => new RegisterWrite((ushort)(snapshot[index * 3] | (snapshot[(index * 3) + 1] << 8)), snapshot[(index * 3) + 2]))
            .Where(write => write.Address < AURA_REG_COUNT)
            .ToArray();
    }

    /// <summary>
    /// The slot is clamped, so an out-of-range selection picks the first or last marker.
    /// </summary>
    private PhraseMarker SelectedPhraseMarker() => _phraseMarkers[Math.Clamp(_selectedPhraseSlot, 0, PhraseMemorySlotCount - 1)];

    /// <summary>
    /// Needs a start inside the file by both event and sample, and an end after the start in both.
    /// </summary>
    private static bool PhraseIsPlayable(PhraseMarker phrase, VgmFile file) =>
        phrase.StartEventIndex >= 0 && phrase.StartEventIndex < file.Events.Count &&
        phrase.EndEventIndex > phrase.StartEventIndex &&
        phrase.StartSample >= 0 && phrase.StartSample < file.TotalWaitSamples &&
        phrase.EndSample > phrase.StartSample;

    /// <summary>
    /// The start takes the current position and the folded chip state at it. An end that is not
    /// after the new start is moved to the file's end.
    /// </summary>
    private void SetPhraseStart()
    {
        if (_loadedVgm is null) return;
        var phrase = SelectedPhraseMarker();
        phrase.StartEventIndex = _currentPlaybackEventIndex;
        phrase.StartSample = _currentPlaybackSample;
        phrase.RegisterSnapshotAtStart = EncodeRegisterSnapshot(FoldRegisterState(_loadedVgm, _currentPlaybackEventIndex));
        if (phrase.EndSample <= phrase.StartSample)
        {
            phrase.EndEventIndex = _loadedVgm.Events.Count;
            phrase.EndSample = _loadedVgm.TotalWaitSamples;
        }

        RefreshPhraseList();
    }

    private void SetPhraseEnd()
    {
        if (_loadedVgm is null) return;
        var phrase = SelectedPhraseMarker();
        // At least 1, the smallest end that can follow a start at event 0.
        phrase.EndEventIndex = Math.Max(_currentPlaybackEventIndex, 1);
        phrase.EndSample = _currentPlaybackSample;
        RefreshPhraseList();
    }

    private void ClearPhrase(PhraseMarker phrase)
    {
        // -1 marks an unset bound: the list shows "-" and the buttons treat it as empty.
        phrase.StartEventIndex = phrase.EndEventIndex = -1;
        phrase.StartSample = phrase.EndSample = -1;
        phrase.LoopEnabled = false;
        phrase.RegisterSnapshotAtStart = null;
    }

    private void ResetPhraseMemory()
    {
        foreach (var phrase in _phraseMarkers) ClearPhrase(phrase);
        RefreshPhraseList();
    }

    private void RefreshPhraseList()
    {
        // The flag is raised while the controls are written and cleared in finally.
        _updatingPhraseUi = true;
        try
        {
            // Example: a sample count of 1.25 × AURA_SAMPLE_RATE shows as 00:01.25.
            static string At(long sample) => sample < 0 ? "-" : TimeSpan.FromSeconds(sample / (double)AURA_SAMPLE_RATE).ToString("mm\\:ss\\.ff", CultureInfo.InvariantCulture);
            for (var slot = 0; slot < PhraseMemorySlotCount; slot++)
            {
                var phrase = _phraseMarkers[slot];
                // The list view needs one item for each phrase slot.
                var item = _phraseListView!.Items[slot];
                item.SubItems[1].Text = phrase.Name;
                item.SubItems[2].Text = At(phrase.StartSample);
                item.SubItems[3].Text = At(phrase.EndSample);
                item.SubItems[4].Text = phrase.LoopEnabled ? "loop" : string.Empty;
            }

            var selected = SelectedPhraseMarker();
            _phraseNameTextBox!.Text = selected.Name;
            _phraseLoopCheckBox!.Checked = selected.LoopEnabled;
        }
        finally
        {
            _updatingPhraseUi = false;
        }

        UpdatePhraseButtons();
    }

    private void UpdatePhraseButtons()
    {
        var phrase = SelectedPhraseMarker();
        bool loaded = _loadedVgm is not null;
        _phraseSetStartButton!.Enabled = loaded;
        // An end can be set only after a start.
        _phraseSetEndButton!.Enabled = loaded && phrase.StartSample >= 0;
        // Playing needs an open device, no phrase already playing and a playable range.
        _phrasePlayButton!.Enabled = loaded && _client.IsOpen && !_phrasePlaybackActive && PhraseIsPlayable(phrase, _loadedVgm!);
        _phraseClearButton!.Enabled = phrase.StartSample >= 0 || phrase.EndSample >= 0;
    }

    private static bool TryResolveAdjacentSubSongTrack(VgmFile file, int delta, out int track)
    {
        // Tracks are 1-based; track is set even when false is returned.
        track = file.TrackNumber + delta;
        return file.HasMultipleTracks && track >= 1 && track <= file.TrackCount;
    }

    private bool IsAutoAdvanceSubSongsEnabled() => _autoAdvanceSubSongsCheckBox?.Checked == true;

    private void UpdateNsfTrackControls()
    {
        var file = _loadedVgm;
        bool multiple = file?.HasMultipleTracks == true;
        // Track stepping waits while a track switch or playlist is busy, or while the device is
        // closed.
        bool free = !_trackSwitchInProgress && !_playlistPlaybackStartInProgress && !_playlistPlaybackActive && _client.IsOpen;
        _trackNumberLabel!.Text = file is null ? "Track -" : string.Create(CultureInfo.InvariantCulture, $"Track {file.TrackNumber}/{file.TrackCount}");
        _previousTrackButton!.Enabled = multiple && free && file!.TrackNumber > 1;
        _nextTrackButton!.Enabled = multiple && free && file!.TrackNumber < file.TrackCount;
        _autoAdvanceSubSongsCheckBox!.Enabled = multiple;
    }

    /// <summary>Play starts from the slider; during a phrase it lets the phrase run on to the file's end.</summary>
    private async Task PlayFromSliderAsync()
    {
        // During a phrase, Play only asks for the phrase to run on and starts no new run.
        if (_phrasePlaybackActive)
        {
            _phraseContinueToFullPlaybackRequested = true;
            UpdateVgmStatus("Phrase continues to full playback");
            return;
        }

        if (_loadedVgm is null) return;
        int startEventIndex = SliderValueToEventIndex(_loadedVgm, _playProgressBar!.Value);
        // A slider past the last event starts from event 0.
        await PlayLoadedVgmFromAsync(startEventIndex < _loadedVgm.Events.Count ? startEventIndex : 0);
    }

    private void TogglePause()
    {
        if (_playbackCancellation is null) return;
        _player.Paused = _playbackPaused = !_playbackPaused;
        _pauseButton!.Text = _playbackPaused ? "Resume" : "Pause";
        UpdateVgmStatus(_playbackPaused ? "Paused" : "Resumed");
    }

    /// <summary>
    /// Keeps only the newest report; a report not yet shown is overwritten. FlushLiveUi applies it
    /// on the UI side.
    /// </summary>
    private void OnPlaybackProgress(VgmPlaybackProgress progress)
    {
        lock (_playbackProgressUiLock)
        {
            _pendingPlaybackProgress = progress;
            _playbackProgressUiPending = true;
        }
    }

    private void OnRegisterBatchApplied(VgmRegisterBatchApplied batch)
    {
        lock (_liveUiLock)
        {
            foreach (var write in batch.Writes)
            {
                // Only writes that decode as AY registers are recorded.
                if (TryDecodeAyRegisterAddress(write.Address, out int register)) _liveAyRegisters[register] = write.Value;
            }

            _liveUiDirty = true;
        }
    }

    /// <summary>The position, slider and live register view follow what the player reports.</summary>
    private void FlushLiveUi()
    {
        VgmPlaybackProgress progress;
        lock (_playbackProgressUiLock)
        {
            // The stored report is taken only if one is pending; otherwise default is used. Either
            // way the pending flag is cleared.
            progress = _pendingPlaybackProgress;
            if (!_playbackProgressUiPending) progress = default;
            _playbackProgressUiPending = false;
        }

        // A default report is skipped, so a real report equal to it (event 0 at zero time) does
        // not move the slider. Position follows only while a run exists.
        if (progress != default && _loadedVgm is { } file && _playbackCancellation is not null) SetPlaybackPosition(file, progress.EventIndex, progress.Position);
        string text;
        lock (_liveUiLock)
        {
            // Without dirty data the register text is left as it is.
            if (!_liveUiDirty) return;
            _liveUiDirty = false;
            // The text is built inside the lock so the array does not change while it is read.
            text = "AY  " + string.Join(" ", _liveAyRegisters.Select(value => value.ToString("X2", CultureInfo.InvariantCulture)));
        }

        var lines = new List<string> { text };
        // One line for each row whose gate is on, numbered from 1.
        lines.AddRange(_routedPlaybackVoiceStates.Select((state, row) => (state, row)).Where(item => item.state.Gate)
            .Select(item => string.Create(CultureInfo.InvariantCulture, $"Row {item.row + 1,2} {MidiEngineSelection.ShortName(item.state.SourceEngine),-6} note {item.state.Note,3} vel {item.state.Velocity,3} vol {item.state.Volume,3} pan {item.state.Pan,3}")));
        _liveRegisterTextBox!.Lines = lines.ToArray();
    }

    private void SetMasterVolume(byte volume)
    {
        _masterVolume = volume;
        // Sent only while the device is open and a run exists; otherwise the value is only stored.
        // The send is not awaited, so this returns at once.
        if (_client.IsOpen && _playbackCancellation is not null)
        {
            _ = _client.SendBatchFastAsync([new RegisterWrite((ushort)AURA_REG_MASTER_VOLUME, volume)], CancellationToken.None);
        }
    }

    /// <summary>
    /// Each row takes the volume and pan the file gives it, unless the user holds them; with
    /// volumes at load only, a file's volumes apply when it loads and not again at play.
    /// </summary>
    private void SyncVolumeUiToMusicData(VgmFile file, bool forceResend = false)
    {
        // With volumes at load only, nothing happens unless forceResend is set.
        if (!forceResend && _volumeOnLoadOnly) return;
        // Mappings whose row is outside 0..ChannelCount-1 are skipped.
        foreach (var mapping in file.AuraChannelMap.Where(mapping => mapping.Row is >= 0 and < ChannelCount))
        {
            int row = mapping.Row;
            // Rows the user holds are left alone. A changed or forced value is stored and flagged
            // for sending to the player.
            if (!_channelVolumeUserLocked[row] && (forceResend || _channelVolumes[row] != mapping.Volume))
            {
                _channelVolumes[row] = _pendingPlaybackVolumes[row] = mapping.Volume;
                _pendingPlaybackVolumeUpdates[row] = true;
            }

            if (!_channelPanUserLocked[row] && (forceResend || _channelPans[row] != mapping.Pan))
            {
                _channelPans[row] = _pendingPlaybackPans[row] = mapping.Pan;
                _pendingPlaybackPanUpdates[row] = true;
            }
        }
    }
}
