/*
 * Plays short auditions and switches NSF tracks from the main form. PreviewTone checks the
 * connection and playback state and resets the preview voices. For a PCM wavetable engine it
 * triggers a flash play register, then sends an audition-off after 750 ms. For other engines it
 * sends built on-writes, waits, and then sends matching off-writes.
 * PlayPcmDrumFlashLocalAuditionAsync writes a slot's audition wave to a temp WAV file and plays it
 * on the PC. SwitchNsfTrackAsync guards itself with _trackSwitchInProgress, resets the engine,
 * loads the chosen track, and plays it from the start.
 */
using System.Buffers.Binary;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO.Compression;
using System.IO.Ports;
using System.Media;
using System.Text.Json;
using System.Text.Json.Serialization;
using AuraHost.Services;

namespace AuraHost;

public sealed partial class MainForm : Form
{
    private async Task PreviewTone(int row, MidiMelodicEngineKind engine, ToneComboOption tone, byte paramA, byte paramB)
    {
        if (!_client.IsOpen)
        {
            AppendLog("INFO tone audition skipped: AURA is not connected.");
            UpdateMidiEngineSelectionStatus(CountMidiEngineSelections(), "Tone audition needs RUN");
            return;
        }
        if (IsMusicPlaybackActive())
        {
            AppendLog("INFO tone audition skipped during playback.");
            UpdateMidiEngineSelectionStatus(CountMidiEngineSelections(), "Tone applied; audition skipped during playback");
            return;
        }
        if (!await ResetTonePreviewVoicesAsync().ConfigureAwait(true))
        {
            UpdateMidiEngineSelectionStatus(CountMidiEngineSelections(), "Tone audition reset failed");
            return;
        }

        // The row is clamped to the engine's channel range, so row -1 gives channel 0, and row 12
        // with a limit of 8 gives channel 7.
        var channel = (byte)Math.Clamp(row, 0, ToneControlChannelLimit(engine) - 1);
        // Only rows 0 to 31 read the per-channel volume and pan arrays; any other row falls back
        // to volume 220 and pan 128.
        var volume = row is >= 0 and < 32 ? _channelVolumes[row] : (byte)220;
        var pan = row is >= 0 and < 32 ? _channelPans[row] : (byte)128;
        if (engine == MidiMelodicEngineKind.PcmWavetable)
        {
            if (!await SendPcmFlashPlayRegisterAsync(tone.Value, volume, pan, true, 60, CancellationToken.None).ConfigureAwait(true))
            {
                UpdateMidiEngineSelectionStatus(CountMidiEngineSelections(), "Tone audition send failed");
                return;
            }

            // The serial is snapshotted before the wait. If it changed during the 750 ms, or the
            // link closed, or playback started, the audition-off is not sent.
            var auditionSerial = _pcmWtAuditionSerial;
            await Task.Delay(750).ConfigureAwait(true);
            if (auditionSerial == _pcmWtAuditionSerial &&
                _client.IsOpen &&
                !IsMusicPlaybackActive())
            {
                await SendPcmWtAuditionOffAsync().ConfigureAwait(true);
            }

            UpdateMidiEngineSelectionStatus(CountMidiEngineSelections(), $"Tone audition {MidiEngineSelection.ShortName(engine)} {tone.Text}");
            return;
        }

        // The on and off writes are built the same way and differ only in the fifth argument (220
        // versus 0) and the final flag.
        var onWrites = BuildToneVoiceWrites(engine, channel, 60, 220, volume, pan, tone, paramA, paramB, true);
        var offWrites = BuildToneVoiceWrites(engine, channel, 60, 0, volume, pan, tone, paramA, paramB, false);

        // Both firmware checks run on the on-writes before any command is built or sent.
        await EnsureExtendedEnvelopeFirmwareAsync(onWrites).ConfigureAwait(true);
        await SidEditorEffects.RequireFirmwareAsync(_client, onWrites, CancellationToken.None).ConfigureAwait(true);
        var onCommands = AuraRegisters.BuildTransferCommands(onWrites, _client.GateControlSupported);
        SetRawSenderText(string.Join(Environment.NewLine, onCommands.Select(static command => command.Text)));
        // Writes that include SID editor registers go as one atomic batch; all others use the
        // plain fast transfer.
        var ok = SidEditorEffects.HasRegisters(onWrites)
            ? await _client.SendAtomicRegisterBatchFastAsync(onCommands, CancellationToken.None).ConfigureAwait(true)
            : await _client.SendTransferCommandsFastAsync(onCommands, CancellationToken.None).ConfigureAwait(true);
        if (!ok)
        {
            UpdateMidiEngineSelectionStatus(CountMidiEngineSelections(), "Tone audition send failed");
            return;
        }

        // The tone is held for 420 ms, unless its user patch has SID effects enabled, in which
        // case SidEditorEffects supplies the hold time.
        var previewDurationMs = tone.UserPatch is { SidEffectsEnabled: true } effectPatch
            ? SidEditorEffects.PreviewDurationMs(effectPatch)
            : 420;
        await Task.Delay(previewDurationMs).ConfigureAwait(true);
        var offCommands = AuraRegisters.BuildTransferCommands(offWrites, _client.GateControlSupported);
        // The result of the off send is not checked, so the status line below is set either way.
        await _client.SendTransferCommandsFastAsync(offCommands, CancellationToken.None).ConfigureAwait(true);

        UpdateMidiEngineSelectionStatus(CountMidiEngineSelections(), $"Tone audition {MidiEngineSelection.ShortName(engine)} {tone.Text}");
    }

    private async Task PlayPcmDrumFlashLocalAuditionAsync(bool waveMode)
    {
        if (IsMusicPlaybackActive())
        {
            _pcmDrumFlashStatusLabel.Text = "PCM Flash audition skipped during playback";
            return;
        }

        var slotIndex = SelectedPcmDrumFlashSlotIndex();
        var slot = _pcmDrumFlashPack.GetSlot(slotIndex);
        // An unused slot is rejected, and so is a slot that lacks the requested mode, Wave or
        // Drum.
        if (!slot.IsUsed || (waveMode ? !slot.WaveEnabled : !slot.DrumEnabled))
        {
            _pcmDrumFlashStatusLabel.Text = waveMode
                ? "PCM Flash Wave is not enabled for this slot"
                : "PCM Flash Drum is not enabled for this slot";
            return;
        }

        var wave = _pcmDrumFlashPack.BuildAuditionWave(slotIndex, waveMode);
        if (wave.Length == 0)
        {
            _pcmDrumFlashStatusLabel.Text = "PCM Flash audition has no sample data";
            return;
        }

        // Any running local audition is stopped before the file is rewritten. Slot index 2 writes
        // aura-pcm-slot-3.wav in the temp folder, so auditioning a slot again reuses the same
        // path.
        StopPcmDrumFlashLocalAudition();
        _pcmDrumFlashAuditionPath = Path.Combine(
            Path.GetTempPath(),
            string.Create(CultureInfo.InvariantCulture, $"aura-pcm-slot-{slotIndex + 1}.wav"));
        await File.WriteAllBytesAsync(_pcmDrumFlashAuditionPath, wave).ConfigureAwait(true);
        _pcmDrumFlashAuditionPlayer = new SoundPlayer(_pcmDrumFlashAuditionPath);
        // SoundPlayer.Play returns without waiting for the sound to finish, so the status text
        // updates at once.
        _pcmDrumFlashAuditionPlayer.Play();
        _pcmDrumFlashStatusLabel.Text = string.Format(
            CultureInfo.InvariantCulture,
            "PCM {0} local audition: Slot {1}",
            waveMode ? "Wave" : "Drum",
            slotIndex + 1);
    }

    private async Task SwitchNsfTrackAsync(int trackNumber, int trackCount, string path)
    {
        // The call is ignored when disconnected, when a switch is already running, or when
        // trackNumber falls outside 1 to trackCount.
        if (!_client.IsOpen || _trackSwitchInProgress || trackNumber <= 0 || trackNumber > trackCount)
        {
            return;
        }

        // The flag is set before the first await and cleared in finally, so a failed load cannot
        // leave the track controls locked.
        _trackSwitchInProgress = true;
        UpdateNsfTrackControls();
        try
        {
            await ResetEngineBeforeMusicLoadAsync();
            await LoadVgmPathAsync(
                path,
                string.Create(CultureInfo.InvariantCulture, $"Loaded track {trackNumber}/{trackCount}"),
                trackNumber);
        }
        finally
        {
            _trackSwitchInProgress = false;
            UpdateNsfTrackControls();
        }

        // Playback starts only after the flag is cleared, and only if the load left a VGM loaded
        // and the link is still open.
        if (_loadedVgm != null && _client.IsOpen)
        {
            await PlayLoadedVgmFromAsync(0);
        }
    }
}
