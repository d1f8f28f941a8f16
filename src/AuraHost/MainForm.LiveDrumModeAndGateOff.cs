/*
 * Switches live MIDI input channel 10 between PCM and noise drums, and gates off surplus MIDI
 * playback voices when the CPU load limiter is active. The drum switch uses a semaphore and a
 * revision counter. Each call bumps the revision, and a call that sees a newer revision after an
 * await gives up, so only the latest request completes. The gate-off chooses rows under a lock,
 * then sends register writes outside it and refreshes the status label.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text.Json;
using AuraHost.Services;
using Timer = System.Windows.Forms.Timer;

namespace AuraHost;

public sealed partial class MainForm : Form
{
    // ---- Live MIDI input drum mode ------------------------------------

    private async Task ApplyLiveMidiDrumModeAsync()
    {
        if (IsLiveMidiBlockedByPlayback())
        {
            // Records that the switch was skipped because of playback, instead of applying it now.
            _liveMidiStartDeferredForPlayback = true;
            return;
        }

        if (_connectionReleaseRunning || _exitReleaseRunning || !_midiInputPort.IsOpen || !_client.IsOpen || !_auraRunReady)
            return;

        // The revision is taken before waiting on the lock. For example, if quick calls get
        // revisions 5 and 6, call 5 later sees 6 and returns at the check below without sending
        // anything.
        int revision = ++_liveMidiDrumModeRevision;
        _liveMidiDrumModeChanging = true;
        await _liveMidiDrumModeLock.WaitAsync();
        try
        {
            try
            {
                // Rechecked after the wait, since playback, ports or a newer request may have
                // changed while this call was queued.
                if (IsLiveMidiBlockedByPlayback() || revision != _liveMidiDrumModeRevision || !_midiInputPort.IsOpen || !_client.IsOpen || !_auraRunReady)
                    return;

                // Silences every note on the drum channel first, so no note keeps sounding across
                // the engine change.
                await SendLiveMidiWritesAsync(BuildLiveMidiAllNotesOffWrites(BuildLiveMidiEngineSelection(), LiveMidiDrumChannel));

                bool usePcmDrums = _midiPcmDrumsCheckBox.Checked;
                _liveMidiUsesPcmDrums = usePcmDrums;
                // If the pack check below fails, the kit stays null while PCM mode remains
                // recorded as selected.
                _liveMidiDrumKit = null;

                if (usePcmDrums && !await EnsurePcmDrumFlashPackForLoadedFileAsync(null, CurrentMidiPcmDrumSlotSource(), true))
                {
                    AppendLog("WARN MIDI input PCM drum switch: pack is not ready.");
                    return;
                }

                // Rechecked because the pack preparation awaited; the client port is not rechecked
                // here.
                if (IsLiveMidiBlockedByPlayback() || revision != _liveMidiDrumModeRevision || !_midiInputPort.IsOpen)
                    return;

                _liveMidiDrumKit = usePcmDrums
                    ? MidiParser.MidiPcmDrumKit.TryLoadDefault(
                        CurrentMidiPcmDrumToneAssignments(),
                        CurrentPcmDrumFlashTonePitchAssignments(),
                        _midiPcmDrumToneGainPercent,
                        CurrentMidiPcmDrumSlotSource())
                    : null;

                if (!usePcmDrums)
                {
                    // Release voices that currently occupy the noise drum channels.
                    MidiEngineSelection selection = BuildLiveMidiEngineSelection();
                    var writes = new List<RegisterWrite>();
                    lock (_liveMidiStateLock)
                    {
                        // Iterates a copy of the entries, so voices can be removed inside the
                        // loop.
                        foreach (var item in _liveMidiVoicesByKey.ToArray())
                        {
                            MidiEngineRoute? route = selection.Routes.FirstOrDefault(r => r.Voice == item.Value.RouteVoice);
                            // Only Wave32 slots on channels 13 to 15 inclusive count as drum
                            // channels. A voice whose route voice matches no route is left
                            // playing.
                            bool usesDrumChannel = route != null && route.Slots.Any(slot =>
                                slot.Engine == MidiMelodicEngineKind.Wave32 &&
                                slot.Channel >= 13 &&
                                slot.Channel <= 15);
                            if (usesDrumChannel)
                                RemoveLiveMidiVoice(item.Key, selection, writes);
                        }
                    }

                    // Drum setup follows the release writes in the same batch, so the releases are
                    // sent first.
                    writes.AddRange(MidiParser.BuildLiveDrumSetup());
                    await SendLiveMidiWritesAsync(writes);
                }

                _liveMidiUsesPcmDrums = usePcmDrums;
                AppendLog(usePcmDrums ? "INFO MIDI input CH10: PCM drums." : "INFO MIDI input CH10: noise drums.");
            }
            catch (Exception ex)
            {
                AppendLog("WARN MIDI input drum mode switch: " + ex.Message);
            }
        }
        finally
        {
            _liveMidiDrumModeLock.Release();
            // Only the newest call clears the flag, so an older call that finishes late leaves it
            // set for the one still running.
            if (revision == _liveMidiDrumModeRevision)
                _liveMidiDrumModeChanging = false;
        }
    }

    // ---- Playback overload limiter ------------------------------------

    private async Task ApplyPlaybackOverloadImmediateGateOffAsync()
    {
        List<int> droppedRows;
        MidiEngineSelection selection;
        lock (_playbackOverloadLock)
        {
            // Nothing is dropped when the limiter is off or idle, when the limit already covers
            // every channel, or when the loaded file is not MIDI.
            if (!_playbackOverloadLimiterEnabled || !_playbackOverloadLimiterActive || _playbackOverloadPolyphonyLimit >= ChannelCount || _loadedVgm == null || !IsMidiFile(_loadedVgm.Path))
                return;

            int limit = PlaybackOverloadEffectiveLimitLocked();
            int activeVoices = PlaybackOverloadActiveVoiceCountLocked();
            if (activeVoices <= limit)
                return;

            droppedRows = new List<int>(activeVoices - limit);
            // Drops from the highest row downward until the count reaches the limit. With limit 4
            // and active rows 1, 3, 5, 7, 9 and 11, rows 11 and 9 are dropped.
            for (int row = ChannelCount - 1; row >= 0 && activeVoices > limit; row--)
            {
                if (_overloadLimiterActiveRows[row])
                {
                    _overloadLimiterActiveRows[row] = false;
                    _overloadLimiterSuppressedRows[row] = true;
                    _playbackOverloadDroppedVoices++;
                    droppedRows.Add(row);
                    activeVoices--;
                }
            }

            // Built inside the lock so the routes match the state the rows were chosen from.
            selection = BuildMidiEngineSelection();
        }

        if (droppedRows.Count == 0)
            return;

        var writes = new List<RegisterWrite>(droppedRows.Count * 2);
        foreach (int row in droppedRows)
            AddPlaybackOverloadGateOffWrites(writes, row, selection);

        try
        {
            // Dropped rows stay marked suppressed whether or not the batch succeeds.
            if (await _client.SendBatchFastAsync(writes, CancellationToken.None).ConfigureAwait(true))
                AppendLog(string.Create(CultureInfo.InvariantCulture, $"WARN AURA CPU load limiter gate-off {droppedRows.Count} active MIDI voices."));
            else
                AppendLog("WARN AURA CPU load limiter immediate gate-off failed.");
        }
        catch (Exception ex)
        {
            AppendLog("WARN AURA CPU load limiter immediate gate-off error: " + ex.Message);
        }

        // Runs even after a failed or thrown send.
        UpdatePlaybackOverloadStatusLabelThreadSafe();
    }
}
