/*
 * Plays the loaded VGM backwards for a user-chosen number of loops, and declares two private enums
 * for scale and wave memory quality settings. Playback starts only when nothing else is playing or
 * checking, a file is loaded and the client is open, and only after the readiness checks pass.
 * Each loop picks a start event, moves the position display there, and passes that event index to
 * the player as the point to run backwards from. The finally block restores the buttons only if
 * this run still owns the shared cancellation source, so a newer playback keeps its state.
 */
using AuraHost.Services;
using System.Globalization;

namespace AuraHost;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Each member has an explicit value, so reordering the members does not change the integer a
    /// mode maps to.
    /// </summary>
    private enum ScaleMode
    {
        Normal = 0,
        Major = 1,
        NaturalMinor = 2,
        HarmonicMinor = 3,
        MelodicMinor = 4,
        Chromatic = 5,
        WholeTone = 6,
        Ionian = 7,
        Dorian = 8,
        Phrygian = 9,
        Lydian = 10,
        Mixolydian = 11,
        Aeolian = 12,
        Locrian = 13,
        HarmonicMinorIonianAug5 = 14,
        HarmonicMinorDorianSharp4 = 15,
        HarmonicMinorPhrygianDominant = 16,
        MelodicMinorDorianFlat2 = 17,
        MelodicMinorLydianAugmented = 18,
        MelodicMinorAltered = 19,
        DiminishedHalfWhole = 20,
        DiminishedWholeHalf = 21,
        AugmentedSymmetric = 22,
        MajorPentatonic = 23,
        MinorPentatonic = 24,
        Blues = 25,
        BlueNote = 26,
        ChinaMajor = 27,
        JapanMiyako = 28,
        JapanRitsu = 29,
        JapanMinyo = 30,
        OkinawaRyukyu = 31,
        IrelandCeltic = 32,
        Egypt = 33,
        IndiaBhairav = 34,
        Arabian = 35,
        Gypsy = 36,
        IndonesiaSlendro = 37,
        IndonesiaPelog = 38,
    }

    private enum WaveMemoryQualityMode
    {
        High = 0,
        Normal = 1,
        Low = 2,
    }

    private async Task PlayLoadedVgmReverseAsync()
    {
        // Any of these states returns silently, with no status text.
        if (_pcmPlaybackCheckInProgress || _playlistPlaybackStartInProgress || _playlistPlaybackActive || _loadedVgm == null || !_client.IsOpen)
        {
            return;
        }

        if (!await EnsureAuraRunReadyAsync("reverse playback", doNotResetMdc8Before: false, keepMdc8Halted: true))
        {
            UpdateVgmStatus("Reverse playback waits for AURA RUN");
            return;
        }

        if (!await EnsureLoadedMidiEngineSelectionAsync())
        {
            return;
        }

        // Current playback is stopped only after the readiness and engine checks pass, so a failed
        // check leaves it running.
        StopPlaylistPlayback();
        await StopPlaybackAndWaitAsync();
        ClearLiveVgmDisplay(true);
        if (!await EnsureLoadedPcmDrumFlashPackAsync())
        {
            return;
        }

        // Taking a local copy keeps this run on one file even if _loadedVgm changes during the
        // awaits.
        VgmFile vgm = _loadedVgm;
        SyncVolumeUiToMusicData(vgm, false);
        ShowPlaybackWindowTitle(vgm);
        _playbackPaused = false;
        _phraseContinueToFullPlaybackRequested = false;
        // This token is checked at the start of each loop and passed to the player, and the source
        // is compared against _playbackCancellation in finally.
        CancellationTokenSource cancellation = BeginPlaybackCancellation();
        _playButton.Enabled = false;
        _reversePlayButton.Enabled = false;
        _playlistPlayButton.Enabled = false;
        UpdateNsfTrackControls();
        _pauseButton.Enabled = true;
        _stopButton.Enabled = true;
        try
        {
            await WaitForLiveMidiBeforePlaybackAsync();
            int loopCount = (int)_singleLoopNumeric.Value;
            int sliderEventIndex = SliderValueToEventIndex(vgm, _playProgressBar.Value);
            // A slider at event 0 is treated as the end of the file. With 500 events, slider 0
            // starts at 500 and slider 120 starts at 120.
            int firstLoopEventIndex = (sliderEventIndex > 0) ? sliderEventIndex : vgm.Events.Count;
            for (int loop = 0; loop < loopCount; loop++)
            {
                cancellation.Token.ThrowIfCancellationRequested();
                if (loop > 0)
                {
                    ClearLiveVgmDisplay(true);
                }
                // Only the first loop uses the slider position. Every later loop starts from the
                // last event.
                int eventIndex = (loop == 0) ? firstLoopEventIndex : vgm.Events.Count;
                int samplePosition = GetSamplePositionAtEvent(vgm, eventIndex);
                // Sample positions assume 44100 per second, so 88200 samples become 2 seconds.
                SetPlaybackPosition(vgm, eventIndex, TimeSpan.FromSeconds(samplePosition / 44100d));
                if (loopCount > 1)
                {
                    UpdateVgmStatus(string.Create(CultureInfo.InvariantCulture, $"Reverse playback loop {loop + 1}/{loopCount}"));
                }
                else
                {
                    UpdateVgmStatus("Reverse playback");
                }
                NoteAuraRunAudioActivity();
                // Fade-out applies only on the final loop when the checkbox is on. With 3 loops,
                // that is loop index 2.
                await _player.PlayReverseAsync(vgm, (int)_speedNumeric.Value, cancellation.Token, logBoardTrafficToText: true, applyFadeOut: _playbackFadeOutCheckBox.Checked && loop == loopCount - 1, _masterVolume, _masterVolume, eventIndex);
                NoteAuraRunAudioActivity();
                await ApplyPlaybackLoopBoundaryWritesAsync();
            }
            UpdateVgmStatus("Reverse playback complete");
        }
        catch (OperationCanceledException)
        {
            UpdateVgmStatus("Reverse playback stopped");
        }
        catch (Exception ex)
        {
            _vgmStatusLabel.Text = "Reverse playback error: " + ex.Message;
        }
        finally
        {
            // A newer playback may have replaced the source, so only the owner resets the limiter
            // and buttons.
            if (_playbackCancellation == cancellation)
            {
                ResetPlaybackOverloadLimiterState(preserveUserLimitConfiguration: true);
                _pauseButton.Enabled = false;
                _stopButton.Enabled = false;
                _playButton.Enabled = _client.IsOpen && _loadedVgm != null;
                _reversePlayButton.Enabled = _client.IsOpen && _loadedVgm != null;
                _playlistPlayButton.Enabled = _client.IsOpen && _playlist.Count > 0;
                UpdateNsfTrackControls();
                CompletePlaybackCancellation(cancellation);
            }
            // The source is disposed whether or not this run still owns it.
            cancellation.Dispose();
            ResetPlaybackWindowTitle();
        }
    }
}
