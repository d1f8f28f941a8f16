/*
 * Turns a change to one stored per-row parameter into device register writes, and steps between
 * sub-songs of a multi-track file. EnvelopeWritesForRow picks a register mapping by the engine of
 * the row's slot. It reads the row's full parameter array from _channelExValues, so one change can
 * combine with values stored at other offsets. PlayAdjacentSubSongAsync blocks re-entry with
 * _trackSwitchInProgress, stops playlist playback and resets the engine, reloads the same path at
 * the target track, and restarts playback only if it was running before.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Ports;
using System.Media;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;
using AuraHost.Services;
using Microsoft.VisualBasic;

namespace AuraHost;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// An iterator method: nothing runs, and _channelExValues is not read, until the result is
    /// enumerated. An offset that no branch of the slot's engine matches yields no writes.
    /// </summary>
    private IEnumerable<RegisterWrite> EnvelopeWritesForRow(int row, MidiEngineSlot slot, ushort offset, byte value)
    {
        var values = _channelExValues[row];
        var sidWaveform = values[17];
        var sidRing = values[18];
        var sidAdMode = values[38];
        var sidHardRestart = values[39] != 0;
        var sidGate = values[25] != 0;
        // Explicit release needs index 22 to be exactly 1 and index 24 to be nonzero.
        var sidExplicitRelease = values[22] == 1 && values[24] != 0;
        switch (slot.Engine)
        {
            case MidiMelodicEngineKind.Pwm32:
                // Tone and envelope offsets take the envelope builder path. Every other offset
                // maps to a PWM32 state slot below.
                if (IsToneEnvOffset(offset))
                    yield return AuraRegisters.BuildPwmEnvelope(slot.Channel, offset, value);
                else
                {
                    int midiChannel = MidiEngineSelection.MidiChannelForVoice(row);
                    // On a Game Boy DMG file, rows 0 and 1 use flags 2 in place of the channel's
                    // stored flags, unless the user has locked that MIDI channel's tone.
                    bool pwm32Gb = !_midiChannelPwm32ToneUserLocked[midiChannel]
                                   && _loadedVgm != null
                                   && IsGameBoyDmgPlaybackFile(_loadedVgm)
                                   && row is >= 0 and <= 1;
                    byte pwm32Flags = pwm32Gb ? (byte)2 : _midiChannelPwm32Flags[midiChannel];

                    // Offsets 34 to 37 are passed through only for channels below 16. On higher
                    // channels they match no later branch, so they yield nothing.
                    if (offset is >= 34 and <= 37
                        && slot.Channel < 16)
                    {
                        yield return AuraRegisters.BuildChannelEx(slot.Channel, offset, value);
                    }
                    else if (offset == 49)
                    {
                        yield return new RegisterWrite(
                            AuraRegisters.Pwm32StateAddress(slot.Channel, 10),
                            value);
                    }
                    else if (offset == 51)
                    {
                        yield return new RegisterWrite(
                            AuraRegisters.Pwm32StateAddress(slot.Channel, 7),
                            value);
                    }
                    else if (offset == 16)
                    {
                        yield return new RegisterWrite(
                            AuraRegisters.Pwm32StateAddress(slot.Channel, 4),
                            value);
                    }
                    else if (offset is 6 or 8)
                    {
                        // Pedal and pan are always written together because flag bit 0 depends on
                        // both. The changed one comes from value and the other from the stored
                        // array. Example: offset 6, value 1, stored pan 64, flags 2 gives slot 8 =
                        // 64 and slot 6 = (2 & ~1) | 1 = 3. With a pan of 0, bit 0 stays clear.
                        var sustainPedalDown = offset == 6
                            ? value != 0
                            : values[6] != 0;
                        var panCenter = offset == 8
                            ? value
                            : values[8];
                        yield return new RegisterWrite(AuraRegisters.Pwm32StateAddress(slot.Channel, 8), panCenter);
                        yield return new RegisterWrite(
                            AuraRegisters.Pwm32StateAddress(slot.Channel, 6),
                            (byte)((pwm32Flags & ~1) | (sustainPedalDown && panCenter != 0 ? 1 : 0)));
                    }
                    else if (offset == 7)
                    {
                        yield return new RegisterWrite(
                            AuraRegisters.Pwm32StateAddress(slot.Channel, 9),
                            value);
                    }
                    else if (offset is 38 or 39)
                    {
                        // With hard restart on and mode 100, the write is 192 + 50 = 242; with it
                        // off, 128 + 33 = 161. The Math.Min keeps the hard-restart result at or
                        // below 255 when mode is above 125.
                        yield return new RegisterWrite(
                            AuraRegisters.Pwm32StateAddress(slot.Channel, 3),
                            sidHardRestart ? (byte)Math.Min(255, 192 + sidAdMode / 2) : (byte)Math.Min(255, 128 + sidAdMode / 3));
                    }
                }

                break;

            case MidiMelodicEngineKind.Sid16:
                if (offset == 49)
                {
                    yield return new RegisterWrite(AuraRegisters.Sid16StateAddress(slot.Channel, 3), value);
                }
                else if (offset == 51)
                {
                    yield return new RegisterWrite(AuraRegisters.Sid16StateAddress(slot.Channel, 7), value);
                }
                else if (offset == 16)
                {
                    yield return new RegisterWrite(AuraRegisters.Sid16StateAddress(slot.Channel, 5), value);
                }
                else if (offset == 0)
                {
                    yield return new RegisterWrite(AuraRegisters.Sid16StateAddress(slot.Channel, 8), value);
                }
                else if (offset == 2)
                {
                    yield return new RegisterWrite(AuraRegisters.Sid16StateAddress(slot.Channel, 9), value);
                }
                else if (offset == 3)
                {
                    yield return new RegisterWrite(AuraRegisters.Sid16StateAddress(slot.Channel, 10), value);
                }
                else if (offset == 4)
                {
                    yield return new RegisterWrite(AuraRegisters.Sid16StateAddress(slot.Channel, 11), value);
                }
                else if (offset is 17 or 18 or 19 or 21)
                {
                    // Only waveform values 1 and 2 set routing flags; any other value gives 0.
                    var sidWaveformFlags = sidWaveform switch
                    {
                        1 => (byte)0x01,
                        2 => (byte)0x02,
                        _ => (byte)0x00
                    };
                    // Routing turns on when the waveform sets a flag or when index 19 is nonzero.
                    var sidRouteEnabled = sidWaveformFlags != 0 || values[19] != 0;
                    // Channels are folded onto four filter buses, so channels 0, 4, 8 and so on
                    // share bus 0. The last channel written sets that bus's settings.
                    var filterBus = (byte)(slot.Channel % 4);
                    yield return new RegisterWrite(AuraRegisters.Sid16StateAddress(slot.Channel, 13), filterBus);
                    yield return new RegisterWrite(AuraRegisters.Sid16StateAddress(slot.Channel, 12), sidRouteEnabled ? (byte)255 : (byte)0);
                    // When routing is on only because of index 19, the bus mode becomes 1 rather
                    // than 0.
                    yield return new RegisterWrite(AuraRegisters.SidFilterBusAddress(filterBus, 1),
                        sidRouteEnabled && sidWaveformFlags == 0 ? (byte)1 : sidWaveformFlags);
                    // Example: ring 100 and index 21 = 50 give 125. The clamp caps at 255 a sum
                    // that can reach 382.
                    yield return new RegisterWrite(AuraRegisters.SidFilterBusAddress(filterBus, 2),
                        sidRouteEnabled && values[19] != 0 ? (byte)Math.Clamp(sidRing + values[21] / 2, 0, 255) : sidRing);
                    yield return new RegisterWrite(AuraRegisters.SidFilterBusAddress(filterBus, 0), (byte)(sidRouteEnabled ? 1 : 0));
                }
                else if (offset == 25 || offset == 22 || offset == 24)
                {
                    // Bit 0 is the gate and bit 1 is the explicit release. Any of the three
                    // offsets rewrites both bits from the stored values.
                    yield return new RegisterWrite(AuraRegisters.Sid16StateAddress(slot.Channel, 6),
                        (byte)((sidGate ? 1 : 0) | (sidExplicitRelease ? 2 : 0)));
                }
                else if (offset is 31 or 38 or 39 or 32 or 33)
                {
                    var filterBus = (byte)(slot.Channel % 4);
                    var sidCutoff = values[31];
                    // Resonance is the larger of indexes 38 and 32, plus 32 on hard restart,
                    // capped at 255.
                    var sidResonance = Math.Max(sidAdMode, values[32]);
                    yield return new RegisterWrite(AuraRegisters.Sid16StateAddress(slot.Channel, 13), filterBus);
                    yield return new RegisterWrite(AuraRegisters.SidFilterBusAddress(filterBus, 5),
                        (byte)Math.Min(255, sidResonance + (sidHardRestart ? 32 : 0)));
                    // The cutoff at index 31 only decides on or off. When it is nonzero, the
                    // written value is index 33 raised to at least 96; for example, 40 becomes 96.
                    yield return new RegisterWrite(AuraRegisters.SidFilterBusAddress(filterBus, 4),
                        sidCutoff == 0 ? (byte)0 : (byte)Math.Max(96, (int)values[33]));
                }

                break;

            case MidiMelodicEngineKind.Organ16:
                if (offset == 0)
                {
                    yield return new RegisterWrite(AuraRegisters.Organ16StateAddress(slot.Channel, 7), value);
                }
                else if (offset == 4)
                {
                    yield return new RegisterWrite(AuraRegisters.Organ16StateAddress(slot.Channel, 8), value);
                }
                else if (offset == 16)
                {
                    yield return new RegisterWrite(AuraRegisters.Organ16StateAddress(slot.Channel, 6), value);
                }
                else if (offset is 46 or 47 or 48)
                {
                    yield return AuraRegisters.BuildChannelEx(slot.Channel, offset, value);
                }
                else if (offset is 19 or 21)
                {
                    // The rotary sends come from index 21 while index 19 is set. Otherwise they
                    // fall back to the MIDI channel's stored default.
                    var organRotarySends = values[19] != 0
                        ? values[21]
                        : _midiChannelOrgan16RotarySends[
                            MidiEngineSelection.MidiChannelForVoice(row)];
                    yield return new RegisterWrite(AuraRegisters.Organ16StateAddress(slot.Channel, 10), organRotarySends);
                }
                else if (offset is 38 or 39)
                {
                    // Example: mode 240 with hard restart gives 272, which is capped at 255.
                    yield return new RegisterWrite(AuraRegisters.Organ16StateAddress(slot.Channel, 9), (byte)Math.Min(255, sidAdMode + (sidHardRestart ? 32 : 0)));
                }

                break;

            case MidiMelodicEngineKind.Apg32:
                // Tone and envelope offsets always pass through. Channels below 16 pass through
                // every other offset except 49, 51 and 16, which go to APG state slots for any
                // channel. Other offsets on channels 16 and up yield nothing.
                if (IsToneEnvOffset(offset))
                {
                    yield return AuraRegisters.BuildChannelEx(slot.Channel, offset, value);
                }
                else if (slot.Channel < 16 && offset != 49 && offset != 51 && offset != 16)
                {
                    yield return AuraRegisters.BuildChannelEx(slot.Channel, offset, value);
                }
                else if (offset == 49)
                {
                    yield return new RegisterWrite(AuraRegisters.ApgStateAddress(slot.Channel, 2), value);
                }
                else if (offset == 51)
                {
                    yield return new RegisterWrite(AuraRegisters.ApgStateAddress(slot.Channel, 6), value);
                }
                else if (offset == 16)
                {
                    yield return new RegisterWrite(AuraRegisters.ApgStateAddress(slot.Channel, 5), value);
                }

                break;
        }
    }

    /// <summary>
    /// delta gives the direction and distance from the current track, as resolved by
    /// TryResolveAdjacentSubSongTrack.
    /// </summary>
    private async Task PlayAdjacentSubSongAsync(int delta)
    {
        // Returns quietly when there is no file, when a switch is already running (this stops
        // overlapping reloads), or when the file has a single track.
        if (_loadedVgm == null || _trackSwitchInProgress || !_loadedVgm.HasMultipleTracks)
            return;

        if (!TryResolveAdjacentSubSongTrack(_loadedVgm, delta, out var targetTrack))
            return;

        // Path and track count are read before the reload, so the status text describes the file
        // that was open when the switch began.
        var filePath = _loadedVgm.Path;
        var trackCount = _loadedVgm.TrackCount;
        // Records before stopping whether playback was active, so it can be resumed after the
        // load.
        var shouldRestartPlayback = _playbackCancellation != null && _client.IsOpen;
        // Set before the first await. The finally block clears it and refreshes the controls even
        // when the reset or load throws.
        _trackSwitchInProgress = true;
        UpdateNsfTrackControls();

        try
        {
            StopPlaylistPlayback();
            await ResetEngineBeforeMusicLoadAsync();
            await LoadVgmPathAsync(filePath, string.Create(CultureInfo.InvariantCulture, $"Loaded track {targetTrack}/{trackCount}"), targetTrack);
        }
        finally
        {
            _trackSwitchInProgress = false;
            UpdateNsfTrackControls();
        }

        // Restarts from position 0 only if playback was active before and a file is loaded and the
        // client is still open afterward.
        if (shouldRestartPlayback && _loadedVgm != null && _client.IsOpen)
            await PlayLoadedVgmFromAsync(0);
    }
}
