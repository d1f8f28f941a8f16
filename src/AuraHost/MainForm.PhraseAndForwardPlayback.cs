/*
 * Plays loaded music data to the device in two ways: a single phrase marker's range, which can
 * loop or hand over to full playback, or forward from an event index for a set number of passes,
 * optionally moving on to the next sub-song. Both paths run the same sequence: guard checks, then
 * stopping the playlist and any current playback, clearing the live display, ensuring the PCM drum
 * pack, and only then starting a new cancellation source and calling _player.PlayAsync. The
 * finally blocks compare _playbackCancellation with their own source, so only the run that still
 * owns playback restores the buttons and completes cancellation.
 */
using System.Text.Json;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using AuraHost.Services;

namespace AuraHost;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Plays the selected phrase between its start and end, seeding chip state from the phrase's
    /// stored register snapshot, or from a preload scan when the snapshot is empty.
    /// </summary>
    private async Task PlaySelectedPhraseAsync()
    {
        // While a PCM check runs, playback is ignored silently rather than queued.
        if (_pcmPlaybackCheckInProgress)
        {
            return;
        }

        if (_loadedVgm is null || !_client.IsOpen)
        {
            return;
        }

        // showMessage is false, so a device that is not ready is reported only through the status
        // line.
        if (!await EnsureAuraRunReadyAsync("phrase playback", showMessage: false))
        {
            UpdateVgmStatus("Phrase waits for AURA RUN");
            return;
        }

        if (!await EnsureLoadedMidiEngineSelectionAsync())
        {
            return;
        }

        var phrase = SelectedPhraseMarker();
        // A phrase without both boundaries is logged and skipped before any running playback is
        // stopped.
        if (!PhraseIsPlayable(phrase, _loadedVgm))
        {
            AppendLog(string.Create(CultureInfo.InvariantCulture, $"WARN Phrase {phrase.Slot} needs Start and End before playback."));
            return;
        }

        // The old run is stopped and awaited first, so its finally sees a different cancellation
        // source and cannot reset the controls of this new run.
        StopPlaylistPlayback();
        await StopPlaybackAndWaitAsync();
        ClearLiveVgmDisplay();
        if (!await EnsureLoadedPcmDrumFlashPackAsync())
        {
            return;
        }
        var vgm = _loadedVgm;

        SyncVolumeUiToMusicData(vgm);
        ShowPlaybackWindowTitle(vgm);
        _playbackPaused = false;
        // Cleared before the run because the callback passed to PlayAsync reads this flag to
        // decide whether the phrase should continue into full playback.
        _phraseContinueToFullPlaybackRequested = false;
        var cts = BeginPlaybackCancellation();
        _phrasePlaybackActive = true;

        // Unlike forward playback, Play stays enabled during a phrase when the data has events,
        // while reverse and playlist playback are locked out.
        _playButton.Enabled = _client.IsOpen && _auraRunReady && vgm.Events.Count > 0;
        _reversePlayButton.Enabled = false;
        _playlistPlayButton.Enabled = false;
        UpdateNsfTrackControls();
        UpdatePhraseButtons();
        _pauseButton.Enabled = true;
        _stopButton.Enabled = true;
        try
        {
            await WaitForLiveMidiBeforePlaybackAsync();

            // Boundaries are clamped so that the end is at least one past the start, for example a
            // start of -5 and an end of 0 over 1000 samples becomes 0 to 1.
            var startSample = (int)Math.Clamp(phrase.StartSample, 0, vgm.TotalWaitSamples);
            var endSample = (int)Math.Clamp(phrase.EndSample, startSample + 1, vgm.TotalWaitSamples);
            var startEvent = Math.Clamp(phrase.StartEventIndex, 0, vgm.Events.Count);
            var endEvent = Math.Clamp(phrase.EndEventIndex, startEvent + 1, vgm.Events.Count);
            // The stored snapshot is passed through the same transform as live writes; an empty
            // snapshot past event 0 falls back to rebuilding state by scanning events up to the
            // start.
            var phraseStateWrites = DecodeRegisterSnapshot(phrase.RegisterSnapshotAtStart);
            if (phraseStateWrites.Count > 0)
            {
                phraseStateWrites = TransformPlaybackWrites(phraseStateWrites, playBuffer: false);
            }
            if (phraseStateWrites.Count == 0 && startEvent > 0)
            {
                phraseStateWrites = BuildSeekPreloadWrites(vgm, startEvent);
            }
            // Positions are counted in 44100 Hz samples, so a start at sample 88200 shows as 2.0
            // seconds.
            SetPlaybackPosition(vgm, startEvent, TimeSpan.FromSeconds(startSample / 44100.0));
            UpdateVgmStatus(string.Create(CultureInfo.InvariantCulture, $"Phrase {phrase.Slot}: {phrase.Name} {(phrase.LoopEnabled ? "loop" : "play")}"));
            // Set by the last PlayAsync callback when the phrase hands over to full playback,
            // which selects the final status text.
            var continuedToFullPlayback = false;
            NoteAuraRunAudioActivity();
            await _player.PlayAsync(
                vgm,
                (int)_speedNumeric.Value,
                cts.Token,
                true,
                false,
                false,
                _masterVolume,
                _masterVolume,
                startEvent,
                startSample,
                phraseStateWrites,
                endEvent,
                endSample,
                phrase.LoopEnabled,
                () => _phraseContinueToFullPlaybackRequested,
                () => continuedToFullPlayback = true);
            NoteAuraRunAudioActivity();
            // Applied once PlayAsync returns normally; cancellation and errors skip these boundary
            // writes.
            await ApplyPlaybackLoopBoundaryWritesAsync();
            UpdateVgmStatus(continuedToFullPlayback ? "Playback complete" : string.Create(CultureInfo.InvariantCulture, $"Phrase {phrase.Slot} complete"));
        }
        catch (OperationCanceledException)
        {
            UpdateVgmStatus(string.Create(CultureInfo.InvariantCulture, $"Phrase {phrase.Slot} stopped"));
        }
        catch (Exception ex)
        {
            _vgmStatusLabel.Text = "Phrase playback error: " + ex.Message;
        }
        finally
        {
            // Only the run that still owns _playbackCancellation clears the phrase flags and
            // restores the buttons, since a newer run may already have replaced it.
            if (ReferenceEquals(_playbackCancellation, cts))
            {
                _phrasePlaybackActive = false;
                _phraseContinueToFullPlaybackRequested = false;
                ResetPlaybackOverloadLimiterState();
                _pauseButton.Enabled = false;
                _stopButton.Enabled = false;
                _playButton.Enabled = _client.IsOpen && _loadedVgm is not null;
                _reversePlayButton.Enabled = _client.IsOpen && _loadedVgm is not null;
                _playlistPlayButton.Enabled = _client.IsOpen && _playlist.Count > 0;
                UpdateNsfTrackControls();
                UpdatePhraseButtons();
                CompletePlaybackCancellation(cts);
            }

            // The source is disposed in every case, whether or not this run still owned playback.
            cts.Dispose();
            ResetPlaybackWindowTitle();
        }
    }

    /// <summary>
    /// Plays the loaded data forward, with the first pass starting at startEventIndex and every
    /// later pass starting from the beginning.
    /// </summary>
    private async Task PlayLoadedVgmFromAsync(int startEventIndex)
    {
        if (_pcmPlaybackCheckInProgress)
        {
            return;
        }

        if (_loadedVgm is null || !_client.IsOpen)
        {
            return;
        }

        if (!await EnsureAuraRunReadyAsync("playback", showMessage: false))
        {
            UpdateVgmStatus("Playback waits for AURA RUN");
            return;
        }

        if (!await EnsureLoadedMidiEngineSelectionAsync())
        {
            return;
        }

        StopPlaylistPlayback();
        await StopPlaybackAndWaitAsync();
        ClearLiveVgmDisplay();
        if (!await EnsureLoadedPcmDrumFlashPackAsync())
        {
            return;
        }
        var vgm = _loadedVgm;

        SyncVolumeUiToMusicData(vgm);
        ShowPlaybackWindowTitle(vgm);
        _playbackPaused = false;
        _phraseContinueToFullPlaybackRequested = false;
        var cts = BeginPlaybackCancellation();

        _playButton.Enabled = false;
        _reversePlayButton.Enabled = false;
        _playlistPlayButton.Enabled = false;
        UpdateNsfTrackControls();
        _pauseButton.Enabled = true;
        _stopButton.Enabled = true;
        // These values are captured before playback so that finally can schedule the next track
        // from them, even if other code changes _loadedVgm in the meantime.
        var autoAdvanceStarted = false;
        var autoAdvancePath = vgm.Path;
        var autoAdvanceNextTrack = 0;
        var autoAdvanceTrackCount = vgm.TrackCount;
        try
        {
            await WaitForLiveMidiBeforePlaybackAsync();

            // With a loop count of zero, no pass runs and control goes straight to the
            // auto-advance check.
            var loopCount = (int)_singleLoopNumeric.Value;
            var initialStartEvent = Math.Clamp(startEventIndex, 0, vgm.Events.Count);
            for (var loopIndex = 0; loopIndex < loopCount; loopIndex++)
            {
                cts.Token.ThrowIfCancellationRequested();
                if (loopIndex > 0)
                {
                    ClearLiveVgmDisplay();
                }
                // Only the first pass seeks, and preload writes are built only when it starts past
                // event 0 so the chips hold the state that earlier events would have set.
                var seekToEvent = loopIndex == 0 ? initialStartEvent : 0;
                var seekToSample = GetSamplePositionAtEvent(vgm, seekToEvent);
                var seekStateWrites = seekToEvent > 0
                    ? BuildSeekPreloadWrites(vgm, seekToEvent)
                    : Array.Empty<RegisterWrite>();
                SetPlaybackPosition(vgm, seekToEvent, TimeSpan.FromSeconds(seekToSample / 44100.0));
                if (loopCount > 1)
                {
                    UpdateVgmStatus(string.Create(CultureInfo.InvariantCulture, $"Playback loop {loopIndex + 1}/{loopCount}"));
                }

                NoteAuraRunAudioActivity();
                // Fade-out applies only to the last pass; with three loops, it runs on loopIndex
                // 2.
                var fadeOut = _playbackFadeOutCheckBox.Checked && loopIndex == loopCount - 1;
                await _player.PlayAsync(vgm, (int)_speedNumeric.Value, cts.Token, true, false, fadeOut, _masterVolume, _masterVolume, seekToEvent, seekToSample, seekStateWrites);
                NoteAuraRunAudioActivity();
                await ApplyPlaybackLoopBoundaryWritesAsync();
            }

            // Auto-advance is only recorded here, and the track switch is left to finally once the
            // controls are reset.
            if (IsAutoAdvanceSubSongsEnabled() && TryResolveAdjacentSubSongTrack(vgm, 1, out var nextTrack))
            {
                autoAdvanceStarted = true;
                autoAdvanceNextTrack = nextTrack;
                UpdateVgmStatus(string.Create(CultureInfo.InvariantCulture, $"Track {vgm.TrackNumber}/{vgm.TrackCount} complete; loading track {nextTrack}"));
            }
            else
            {
                UpdateVgmStatus("Playback complete");
            }
        }
        catch (OperationCanceledException)
        {
            UpdateVgmStatus("Playback stopped");
        }
        catch (Exception ex)
        {
            _vgmStatusLabel.Text = "Playback error: " + ex.Message;
        }
        finally
        {
            var shouldLoadNextTrack = false;
            if (ReferenceEquals(_playbackCancellation, cts))
            {
                ResetPlaybackOverloadLimiterState();
                _pauseButton.Enabled = false;
                _stopButton.Enabled = false;
                _playButton.Enabled = _client.IsOpen && _loadedVgm is not null;
                _reversePlayButton.Enabled = _client.IsOpen && _loadedVgm is not null;
                _playlistPlayButton.Enabled = _client.IsOpen && _playlist.Count > 0;
                UpdateNsfTrackControls();

                // The next track loads only if this run still owned playback and the device is
                // still open, so a newer run or a disconnect stops the advance.
                shouldLoadNextTrack = autoAdvanceStarted && _client.IsOpen;
                CompletePlaybackCancellation(cts);
            }

            cts.Dispose();
            ResetPlaybackWindowTitle();

            if (shouldLoadNextTrack)
            {
                // BeginInvoke posts the switch to the UI thread to run after this method has fully
                // unwound, and the returned task is discarded.
                BeginInvoke(new Action(() => _ = SwitchNsfTrackAsync(autoAdvanceNextTrack, autoAdvanceTrackCount, autoAdvancePath)));
            }
        }
    }
}
