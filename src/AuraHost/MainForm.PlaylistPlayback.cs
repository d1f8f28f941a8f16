/*
 * Plays the playlist entries in order on the connected device. For each entry it resolves a file
 * path, snapshots the current UI settings, loads the music on a background thread and applies it
 * to the form, then plays it the number of times the entry sets. Two flags,
 * `_playlistPlaybackStartInProgress` and `_playlistPlaybackActive`, stop a second run from
 * starting: a request made while either is set goes to `QueuePlaylistRestart` instead. The finally
 * block restarts from `_pendingPlaylistStartIndex` when it is non-negative. Transport state is
 * reset only by the run whose `CancellationTokenSource` is still the current
 * `_playbackCancellation`.
 */
using System.Globalization;
using AuraHost.Services;

namespace AuraHost;

public sealed partial class MainForm : Form
{
    private async Task PlayPlaylistAsync(int? requestedStartIndex = null)
    {
        // A PCM playback check in progress makes the request a silent no-op rather than a queued
        // restart.
        if (_pcmPlaybackCheckInProgress)
        {
            return;
        }

        if (!_client.IsOpen || _playlist.Count == 0)
        {
            return;
        }

        int startIndex = ResolvePlaylistStartIndex(requestedStartIndex);
        // When a playlist is already playing, the request becomes a restart with `requeueCurrent`
        // set, so two playlist loops never run side by side.
        if (_playlistPlaybackActive)
        {
            QueuePlaylistRestart(startIndex, requeueCurrent: true);
            return;
        }

        if (_playlistPlaybackStartInProgress)
        {
            QueuePlaylistRestart(startIndex, requeueCurrent: false);
            return;
        }

        // This is set before the first await, so calls arriving during the readiness check and the
        // stop below take the queued path above.
        _playlistPlaybackStartInProgress = true;
        UpdateNsfTrackControls();
        _playButton.Enabled = false;
        _reversePlayButton.Enabled = false;
        _playlistPlayButton.Enabled = false;

        CancellationTokenSource? cancellation = null;
        bool completed = false;
        IProgress<string>? musicLoadProgress = null;
        try
        {
            // Returning here leaves `cancellation` null, so the finally block takes its second
            // branch and re-enables the buttons only if no other transport is busy.
            if (!await EnsureAuraRunReadyAsync("playlist playback"))
            {
                UpdateVgmStatus("Playlist waits for AURA RUN");
                return;
            }

            // Both playback modes are marked inactive while the previous playback is stopped, and
            // playlist mode is marked active again only after the stop has completed.
            _playlistPlaybackActive = false;
            _phrasePlaybackActive = false;
            _phraseContinueToFullPlaybackRequested = false;
            await StopPlaybackAndWaitAsync();

            _playlistPlaybackActive = true;
            _playbackPaused = false;
            cancellation = BeginPlaybackCancellation();
            await WaitForLiveMidiBeforePlaybackAsync();
            UpdateNsfTrackControls();
            _pauseButton.Enabled = true;
            _stopButton.Enabled = true;
            CancellationToken cancellationToken = cancellation.Token;
            // The start index is clamped again because the playlist can change during the awaits
            // above; for example, a start of 7 with 5 entries becomes 4.
            int currentIndex = Math.Clamp(startIndex, 0, _playlist.Count - 1);
            // A restart queued during the awaits above replaces the requested start and is
            // consumed here, so the finally block does not restart it a second time.
            if (_pendingPlaylistStartIndex >= 0)
            {
                currentIndex = Math.Clamp(_pendingPlaylistStartIndex, 0, _playlist.Count - 1);
                _pendingPlaylistStartIndex = -1;
            }

            while (currentIndex < _playlist.Count)
            {
                cancellationToken.ThrowIfCancellationRequested();

                _playlistCurrentIndex = currentIndex;
                RefreshPlaylistList(currentIndex);
                UpdateNsfTrackControls();
                PlaylistEntry entry = _playlist[currentIndex];
                string loadPath;
                try
                {
                    // Archive entries are extracted to a readable path, and I/O or format failures
                    // skip only that entry.
                    loadPath = entry.IsArchive
                        ? await ZipMusicArchive.ResolveAsync(entry.ArchivePath!, entry.ArchiveEntry!, entry.ArchiveEntryIndex, cancellationToken)
                        : entry.Path;
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or NotSupportedException)
                {
                    AppendLog($"ERR Playlist ZIP entry skipped: {ex.Message}");
                    currentIndex++;
                    continue;
                }

                int? nextTrack = null;
                // A track suffix on the entry's own path pins one sub-song and replaces the load
                // path with the source file.
                if (TrySplitTrackPath(entry.Path, out string sourcePath, out int trackNumber))
                {
                    loadPath = sourcePath;
                    nextTrack = trackNumber;
                }

                bool continueConcreteM3u = IsM3uPath(loadPath);
                // Sub-songs advance automatically only when the setting is on, no track was pinned
                // and the file is not an M3U list.
                bool continueSubSongs = IsAutoAdvanceSubSongsEnabled() && nextTrack is null && !continueConcreteM3u;

                // Each pass loads and plays one sub-song of the same entry; `continue` reloads
                // with the next track number and `break` moves on to the next entry.
                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    _vgmStatusLabel.Text = nextTrack is null
                        ? string.Create(CultureInfo.InvariantCulture, $"Playlist {currentIndex + 1}/{_playlist.Count} loading: {Path.GetFileName(loadPath)}")
                        : string.Create(CultureInfo.InvariantCulture, $"Playlist {currentIndex + 1}/{_playlist.Count} loading: {Path.GetFileName(loadPath)} track {nextTrack.Value}");
                    // The settings are read into locals here on the UI thread, so the background
                    // load below never touches controls; the default engine selection is applied
                    // before they are read.
                    ApplyDefaultMidiEngineSelectionForLoad(loadPath);
                    bool midiPcmDrumsEnabled = _midiPcmDrumsCheckBox.Checked;
                    bool[] midiPcmDrumToneEnabled = CurrentMidiPcmDrumToneAssignments();
                    bool[] midiPcmDrumTonePitchEnabled = CurrentPcmDrumFlashTonePitchAssignments();
                    MidiPcmDrumSlotSource midiPcmDrumSlotSource = CreateCurrentMidiPcmDrumSlotSource(IsMidiFile(loadPath));
                    MidiPcmWaveSlotSource? midiPcmWaveSlotSource = CurrentMidiPcmWaveSlotSource();
                    MidiFilterSettings midiFilterSettings = CurrentMidiFilterSettings();
                    bool keepMidiToneSelection = _keepUserMidiToneSelectionCheckBox?.Checked == true;
                    MidiEngineSelection midiEngineSelection = BuildMidiEngineSelection();
                    bool fileVgmFmPitchAdsrEnabled = EffectiveVgmFmPitchAdsrEmulationEnabled(loadPath);
                    bool[] fileVgmFmNoisePercussionChannels =
                        CurrentVgmFmNoisePercussionChannelsForLoad(loadPath, fileVgmFmPitchAdsrEnabled);
                    musicLoadProgress = CreateMusicLoadProgress(loadPath);
                    musicLoadProgress.Report(string.Create(CultureInfo.InvariantCulture, $"playlist {currentIndex + 1}/{_playlist.Count}"));
                    VgmFile file;
                    try
                    {
                        // `ConfigureAwait(true)` resumes on the UI thread, which the control
                        // updates that follow require. The token passed to `Task.Run` only
                        // prevents a start that has not yet begun, so cancellation is checked
                        // again once the load returns.
                        file = await Task.Run(() => MusicFileLoader.Load(
                            loadPath,
                            nextTrack,
                            midiPcmDrumsEnabled,
                            midiPcmDrumSlotSource,
                            true,
                            fileVgmFmPitchAdsrEnabled,
                            fileVgmFmNoisePercussionChannels,
                            midiPcmDrumToneEnabled,
                            midiPcmDrumTonePitchEnabled,
                            midiFilterSettings,
                            midiPcmWaveSlotSource,
                            midiEngineSelection,
                            keepMidiToneSelection,
                            musicLoadProgress),
                            cancellationToken).ConfigureAwait(true);
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                    catch (Exception ex) when (IsUnsupportedMusicSourceException(ex))
                    {
                        AppendLog(string.Create(CultureInfo.InvariantCulture, $"WARN Playlist {currentIndex + 1}/{_playlist.Count} skipped: {Path.GetFileName(loadPath)} - {ex.Message}"));
                        UpdateVgmStatus(string.Create(CultureInfo.InvariantCulture, $"Playlist skipped {currentIndex + 1}/{_playlist.Count}: unsupported sound source"));
                        break;
                    }

                    using (new UiPaintBatch(this, false, true))
                    {
                        _loadedVgm = file;
                        ApplyLoadedFileEngineSelection(file);
                        // The engine-selection version is recorded only for MIDI files and is -1
                        // otherwise.
                        _loadedMidiEngineSelectionVersion = IsMidiFile(file.Path) ? _midiEngineSelectionVersion : -1;
                        _vgmPathTextBox.Text = loadPath;
                        SetPlaybackPosition(file, 0, TimeSpan.Zero);
                        ResetPhraseMemory();
                        SyncVolumeUiToMusicData(file, forceResend: true);
                        RefreshMidiLogicalChannelUi();
                        RefreshFmNoisePercussionUi();
                        ClearLiveVgmDisplay(force: true);
                        UpdateNsfTrackControls();
                        RestoreSyncStatusAfterMusicLoad();
                        UpdateMidiPcmDrumStatus(file);
                        UpdateMidiEngineSelectionStatus(CountMidiEngineSelections());
                        AppendLoadedMusicFileDetails(file);
                        AppendMidiPcmDrumSummary(file);
                        AppendPcePmdSummary(file);
                    }

                    // If the PCM drum flash pack cannot be synced, the file is left loaded but
                    // unplayed and the entry is skipped.
                    if (!await EnsurePcmDrumFlashPackForLoadedFileAsync(file, midiPcmDrumSlotSource))
                    {
                        AppendLog(string.Create(CultureInfo.InvariantCulture, $"WARN Playlist {currentIndex + 1}/{_playlist.Count} skipped: PCM Flash sync failed."));
                        UpdateVgmStatus(string.Create(CultureInfo.InvariantCulture, $"Playlist skipped {currentIndex + 1}/{_playlist.Count}: PCM Flash sync failed"));
                        break;
                    }
                    // The entry is played `entry.Loops` times, and fade-out applies only to the
                    // last pass; with 3 loops, `fadeEnd` is true only when `loop` is 2. A `Loops`
                    // value of 0 loads the file without playing it.
                    for (int loop = 0; loop < entry.Loops; loop++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (loop > 0)
                        {
                            // The display was already cleared during the load, so it is cleared
                            // again only between repeats.
                            ClearLiveVgmDisplay(force: true);
                        }

                        SetPlaybackPosition(file, 0, TimeSpan.Zero);
                        ShowPlaybackWindowTitle(file);
                        UpdateVgmStatus(file.HasMultipleTracks
                            ? string.Create(CultureInfo.InvariantCulture, $"Playlist {_playlistCurrentIndex + 1}/{_playlist.Count} track {file.TrackNumber}/{file.TrackCount} loop {loop + 1}/{entry.Loops}")
                            : string.Create(CultureInfo.InvariantCulture, $"Playlist {_playlistCurrentIndex + 1}/{_playlist.Count} loop {loop + 1}/{entry.Loops}"));
                        NoteAuraRunAudioActivity();
                        await _player.PlayAsync(
                            file,
                            Decimal.ToInt32(_speedNumeric.Value),
                            cancellationToken,
                            clearBeforePlayback: true,
                            fadeOutAfterFileEnd: false,
                            fadeEnd: _playbackFadeOutCheckBox.Checked && loop == entry.Loops - 1,
                            fromMasterVolume: _masterVolume,
                            initialMasterVolume: _masterVolume).ConfigureAwait(true);
                        NoteAuraRunAudioActivity();
                        await ApplyPlaybackLoopBoundaryWritesAsync();
                    }

                    // When auto-advance is on, the next sub-song (offset +1) is loaded and played
                    // after this one has finished all its loops.
                    if (continueSubSongs && TryResolveAdjacentSubSongTrack(file, 1, out int resolvedNextTrack))
                    {
                        nextTrack = resolvedNextTrack;
                        continue;
                    }

                    break;
                }

                // The entry is looked up again because the playlist may have been edited while it
                // played. If an earlier entry was removed, index 2 becomes 1 and playback
                // continues at 2. If the entry itself was removed, the outer loop ends and the
                // playlist is reported as complete.
                currentIndex = _playlist.IndexOf(entry);
                if (currentIndex < 0)
                {
                    break;
                }

                currentIndex++;
            }

            completed = true;
            UpdateVgmStatus("Playlist complete");
        }
        catch (OperationCanceledException)
        {
            // A stop is reported only if this run still counts as the active playlist.
            if (_playlistPlaybackActive)
            {
                UpdateVgmStatus("Playlist stopped");
            }
        }
        catch (Exception ex)
        {
            // Any other failure ends the playlist and is shown only in the status label.
            _vgmStatusLabel.Text = $"Playlist error: {ex.Message}";
        }
        finally
        {
            // The pending index is captured and cleared first, so the restart scheduled at the end
            // is taken from it exactly once.
            int pendingRestartIndex = _pendingPlaylistStartIndex;
            _pendingPlaylistStartIndex = -1;
            if (musicLoadProgress is not null)
            {
                StopMusicLoadAnimationFor(musicLoadProgress);
            }

            _playlistPlaybackStartInProgress = false;
            // Only the run that still owns the current cancellation source resets the shared
            // transport state; otherwise a newer playback has taken over and its controls are left
            // alone.
            if (cancellation is not null && ReferenceEquals(_playbackCancellation, cancellation))
            {
                _playlistPlaybackActive = false;
                _playlistCurrentIndex = -1;
                ResetPlaybackOverloadLimiterState(resetLeftover: true);
                // After a full run the first entry is selected; in every other case the user's
                // selection is kept.
                RefreshPlaylistList(completed && _playlist.Count > 0 ? 0 : _playlistListBox.SelectedIndex);
                _pauseButton.Enabled = false;
                _stopButton.Enabled = false;
                _playButton.Enabled = _client.IsOpen && _loadedVgm is not null;
                _reversePlayButton.Enabled = _client.IsOpen && _loadedVgm is not null;
                _playlistPlayButton.Enabled = _client.IsOpen && _playlist.Count > 0;
                UpdateNsfTrackControls();
                CompletePlaybackCancellation(cancellation);
            }
            else if (cancellation is null)
            {
                _playlistPlaybackActive = false;
                _playlistCurrentIndex = -1;
                bool transportBusy = _phrasePlaybackActive
                    || _playbackCancellation is { IsCancellationRequested: false };
                _playButton.Enabled = _client.IsOpen && _loadedVgm is not null && !transportBusy;
                _reversePlayButton.Enabled = _client.IsOpen && _loadedVgm is not null && !transportBusy;
                _playlistPlayButton.Enabled = _client.IsOpen && _playlist.Count > 0 && !transportBusy;
                UpdateNsfTrackControls();
            }

            // The source is disposed whichever branch ran above.
            cancellation?.Dispose();
            if (!_playbackPaused)
            {
                ResetPlaybackWindowTitle();
            }

            if (pendingRestartIndex >= 0 && _client.IsOpen && _playlist.Count > 0)
            {
                int restartIndex = Math.Clamp(pendingRestartIndex, 0, _playlist.Count - 1);
                // `BeginInvoke` defers the restart until this call has fully unwound, so the new
                // run sees the flags already cleared; the returned task is deliberately discarded.
                BeginInvoke(new Action(() => _ = PlayPlaylistAsync(restartIndex)));
            }
        }
    }
}
