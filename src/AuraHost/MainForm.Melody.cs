/*
 * Records register writes aimed at the source engines in a per-row voice table, then rebuilds each
 * row's voice as writes for the melodic engine that row is routed to. The TryUpdate methods decode
 * an address or gate-mask write into a row, a source engine and a kind of change, and
 * UpdateRoutedPlaybackVoice stores it in _routedPlaybackVoiceStates.
 * BuildSelectedEngineRoutingWrites reads that stored state, so it must run after the update. It
 * returns either one native register write or a full replay of the voice, and a full replay keeps
 * the user's held volume, pan and tone settings. Separately, volume writes are scaled by
 * per-engine gain percentages just before reaching the DAC, and the PCM gain settings are folded
 * into one signature string.
 */
#pragma warning disable CA1416

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using SysTimer = System.Windows.Forms.Timer;
using AuraHost.Services;
using static AuraHost.Services.AuraFirmwareConstants;

namespace AuraHost;

public sealed partial class MainForm
{
    /// <summary>
    /// Tries each register window in a fixed order, and the first decoder that matches decides the
    /// outcome. It returns false when no window matches or when the offset maps to Other, and in
    /// that case the stored state is not touched. Each decoder assigns row through its own out
    /// parameter, so after a false return row holds whatever the last decoder tried produced.
    /// </summary>
    private bool TryUpdateRoutedPlaybackSourceState(
        RegisterWrite write,
        out int row,
        out MidiMelodicEngineKind sourceEngine,
        out RoutedPlaybackUpdateKind updateKind)
    {
        row = -1;
        sourceEngine = MidiMelodicEngineKind.Apg32;
        updateKind = RoutedPlaybackUpdateKind.Other;

        // Addresses 0 through 15 count as Wave32 volume for the row equal to the address.
        // IsPlaybackVolumeWrite and TryGetMixerVolumeSlot use the same rule.
        if (write.Address >= 0 && write.Address < 16)
        {
            row = write.Address;
            sourceEngine = MidiMelodicEngineKind.Wave32;
            updateKind = RoutedPlaybackUpdateKind.Volume;
            return UpdateRoutedPlaybackVoice(row, sourceEngine, updateKind, write.Value);
        }

        // Only extended register 16 is taken as pan, which matches how
        // BuildSelectedEngineSingleWrite writes direct-channel pan through BuildChannelEx(channel,
        // 16, value). Other extended registers fall through to the later decoders.
        if (TryDecodeChannelExAddress(write.Address, out row, out int channelExRegister) &&
            channelExRegister == 16)
        {
            sourceEngine = MidiMelodicEngineKind.Wave32;
            updateKind = RoutedPlaybackUpdateKind.Pan;
            return UpdateRoutedPlaybackVoice(row, sourceEngine, updateKind, write.Value);
        }

        if (TryDecodeChannelStateAddress(write.Address, out row, out int directOffset))
        {
            sourceEngine = MidiMelodicEngineKind.Wave32;
            // Offset 4 is classed as Tone, so it still triggers a full refresh.
            // UpdateRoutedPlaybackToneState stores only offsets 2, 3 and 5, so offset 4 changes
            // nothing in the state.
            updateKind = directOffset switch
            {
                0 => RoutedPlaybackUpdateKind.Note,
                1 => RoutedPlaybackUpdateKind.Velocity,
                2 or 3 or 4 or 5 => RoutedPlaybackUpdateKind.Tone,
                _ => RoutedPlaybackUpdateKind.Other,
            };
            // Short-circuiting means an Other offset returns false before
            // UpdateRoutedPlaybackVoice can overwrite SourceEngine.
            return updateKind != RoutedPlaybackUpdateKind.Other &&
                   UpdateRoutedPlaybackVoice(row, sourceEngine, updateKind, write.Value, directOffset);
        }

        if (TryDecodeApgStateAddress(write.Address, out row, out int apgOffset))
        {
            sourceEngine = MidiMelodicEngineKind.Apg32;
            // For APG, offsets 2, 3 and 6 are stored as waveform, detune and duty. Volume and pan
            // have their own offsets, 4 and 5.
            updateKind = apgOffset switch
            {
                0 => RoutedPlaybackUpdateKind.Note,
                1 => RoutedPlaybackUpdateKind.Velocity,
                4 => RoutedPlaybackUpdateKind.Volume,
                5 => RoutedPlaybackUpdateKind.Pan,
                2 or 3 or 6 => RoutedPlaybackUpdateKind.Tone,
                _ => RoutedPlaybackUpdateKind.Other,
            };
            return updateKind != RoutedPlaybackUpdateKind.Other &&
                   UpdateRoutedPlaybackVoice(row, sourceEngine, updateKind, write.Value, apgOffset);
        }

        if (TryDecodePwm32StateAddress(write.Address, out row, out int pwm32Offset))
        {
            sourceEngine = MidiMelodicEngineKind.Pwm32;
            // Offsets 0 and 11 count as Tone and force a full refresh, but nothing is stored for
            // them in the tone state.
            updateKind = pwm32Offset switch
            {
                1 => RoutedPlaybackUpdateKind.Note,
                2 => RoutedPlaybackUpdateKind.Velocity,
                3 => RoutedPlaybackUpdateKind.Volume,
                4 => RoutedPlaybackUpdateKind.Pan,
                0 or 5 or 6 or 7 or 8 or 9 or 10 or 11 => RoutedPlaybackUpdateKind.Tone,
                _ => RoutedPlaybackUpdateKind.Other,
            };
            return updateKind != RoutedPlaybackUpdateKind.Other &&
                   UpdateRoutedPlaybackVoice(row, sourceEngine, updateKind, write.Value, pwm32Offset);
        }

        if (TryDecodeSid16StateAddress(write.Address, out row, out int sid16Offset))
        {
            sourceEngine = MidiMelodicEngineKind.Sid16;
            // Offsets 8 to 11 count as Tone without being stored. Only 3, 6, 7 and 14 reach the
            // state fields.
            updateKind = sid16Offset switch
            {
                1 => RoutedPlaybackUpdateKind.Note,
                2 => RoutedPlaybackUpdateKind.Velocity,
                4 => RoutedPlaybackUpdateKind.Volume,
                5 => RoutedPlaybackUpdateKind.Pan,
                3 or 6 or 7 or 8 or 9 or 10 or 11 or 14 => RoutedPlaybackUpdateKind.Tone,
                _ => RoutedPlaybackUpdateKind.Other,
            };
            return updateKind != RoutedPlaybackUpdateKind.Other &&
                   UpdateRoutedPlaybackVoice(row, sourceEngine, updateKind, write.Value, sid16Offset);
        }

        if (TryDecodeOrgan16StateAddress(write.Address, out row, out int organ16Offset))
        {
            sourceEngine = MidiMelodicEngineKind.Organ16;
            // Offsets 0, 7, 8 and 9 refresh the voice without being stored. The Organ16 tone
            // fields take only offsets 3, 4, 10 and 11.
            updateKind = organ16Offset switch
            {
                1 => RoutedPlaybackUpdateKind.Note,
                2 => RoutedPlaybackUpdateKind.Velocity,
                5 => RoutedPlaybackUpdateKind.Volume,
                6 => RoutedPlaybackUpdateKind.Pan,
                0 or 3 or 4 or 7 or 8 or 9 or 10 or 11 => RoutedPlaybackUpdateKind.Tone,
                _ => RoutedPlaybackUpdateKind.Other,
            };
            return updateKind != RoutedPlaybackUpdateKind.Other &&
                   UpdateRoutedPlaybackVoice(row, sourceEngine, updateKind, write.Value, organ16Offset);
        }

        return false;
    }

    /// <summary>
    /// Turns a gate-mask write for one channel into a Gate update on the row with the same number
    /// as that channel. Unknown targets fall back to Apg32 as the source engine.
    /// </summary>
    private bool TryUpdateRoutedPlaybackGateMaskWrite(
        GateMaskChannelWrite write,
        out int row,
        out MidiMelodicEngineKind sourceEngine,
        out RoutedPlaybackUpdateKind updateKind)
    {
        updateKind = RoutedPlaybackUpdateKind.Gate;
        sourceEngine = write.Target switch
        {
            GateMaskTarget.Direct => MidiMelodicEngineKind.Wave32,
            GateMaskTarget.Apg => MidiMelodicEngineKind.Apg32,
            GateMaskTarget.Pwm32 => MidiMelodicEngineKind.Pwm32,
            GateMaskTarget.Sid16 => MidiMelodicEngineKind.Sid16,
            GateMaskTarget.Organ16 => MidiMelodicEngineKind.Organ16,
            _ => MidiMelodicEngineKind.Apg32,
        };

        // Gate masks clear slots directly through the inner engine. That is
        // enough for the inner renderer, but the stable public MIDI route must
        // replay the native state when a held slot comes back.
        if (write.Target == GateMaskTarget.Pcm5)
        {
            // A Pcm5 gate write reports no routed change, so the caller builds no routing writes
            // for it.
            row = -1;
            updateKind = RoutedPlaybackUpdateKind.Other;
            return false;
        }

        // Any nonzero gate is stored as 1. A channel outside 0 to 31 is rejected by
        // UpdateRoutedPlaybackVoice.
        row = write.Channel;
        return UpdateRoutedPlaybackVoice(row, sourceEngine, updateKind, write.Gate ? (byte)1 : (byte)0);
    }

    /// <summary>
    /// Stores one decoded change into the row's voice state and returns true for any row from 0 to
    /// 31, even when the kind changes no field. SourceEngine is overwritten by the latest writer's
    /// engine. This is what MapSourceWaveformToApg later uses to decide how to read the waveform.
    /// </summary>
    private bool UpdateRoutedPlaybackVoice(
        int row,
        MidiMelodicEngineKind sourceEngine,
        RoutedPlaybackUpdateKind updateKind,
        byte value,
        int sourceOffset = -1)
    {
        // The state table covers 32 rows, and any other row is ignored with a false result.
        if (row < 0 || row >= 32)
        {
            return false;
        }

        RoutedPlaybackVoiceState state = _routedPlaybackVoiceStates[row];
        state.SourceEngine = sourceEngine;
        switch (updateKind)
        {
            case RoutedPlaybackUpdateKind.Note:
                state.Note = value;
                break;
            case RoutedPlaybackUpdateKind.Velocity:
                state.Velocity = value;
                break;
            case RoutedPlaybackUpdateKind.Gate:
                state.Gate = value != 0;
                break;
            case RoutedPlaybackUpdateKind.Volume:
                state.Volume = value;
                break;
            case RoutedPlaybackUpdateKind.Pan:
                state.Pan = value;
                break;
            case RoutedPlaybackUpdateKind.Tone:
                UpdateRoutedPlaybackToneState(state, sourceEngine, sourceOffset, value);
                break;
        }

        return true;
    }

    /// <summary>
    /// Maps a source engine's tone offset to a field of the state. Offsets not listed here leave
    /// the state unchanged, even though the caller classed them as Tone.
    /// </summary>
    private static void UpdateRoutedPlaybackToneState(
        RoutedPlaybackVoiceState state,
        MidiMelodicEngineKind sourceEngine,
        int sourceOffset,
        byte value)
    {
        switch (sourceEngine)
        {
            case MidiMelodicEngineKind.Wave32:
                if (sourceOffset == 2) state.Waveform = value;
                else if (sourceOffset == 3) state.Detune = value;
                else if (sourceOffset == 5) state.Duty = value;
                break;

            case MidiMelodicEngineKind.Apg32:
                if (sourceOffset == 2) state.Waveform = value;
                else if (sourceOffset == 3) state.Detune = value;
                else if (sourceOffset == 6) state.Duty = value;
                break;

            case MidiMelodicEngineKind.Pwm32:
                if (sourceOffset == 7) state.Duty = value;
                else if (sourceOffset == 5) state.Detune = value;
                else if (sourceOffset == 10) state.Pwm32Waveform = value;
                else if (sourceOffset == 6) state.Pwm32Flags = value;
                else if (sourceOffset == 8) state.Pwm32DutyLfoDepth = value;
                else if (sourceOffset == 9) state.Pwm32DutyLfoRate = value;
                break;

            case MidiMelodicEngineKind.Sid16:
                if (sourceOffset == 3) state.Sid16Waveform = value;
                else if (sourceOffset == 7) state.Duty = value;
                else if (sourceOffset == 14) state.Detune = value;
                else if (sourceOffset == 6) state.Sid16Flags = value;
                break;

            case MidiMelodicEngineKind.Organ16:
                if (sourceOffset == 3) state.Organ16Mode = value;
                else if (sourceOffset == 4) state.Organ16Preset = value;
                else if (sourceOffset == 10) state.Organ16RotarySend = value;
                else if (sourceOffset == 11) state.Organ16Flags = value;
                break;
        }
    }

    /// <summary>
    /// Builds the writes that mirror one stored change onto the routed engine slot. The state it
    /// reads must already include the change.
    /// </summary>
    private IReadOnlyList<RegisterWrite> BuildSelectedEngineRoutingWrites(
        int row,
        MidiEngineSlot slot,
        RoutedPlaybackUpdateKind updateKind)
    {
        RoutedPlaybackVoiceState state = _routedPlaybackVoiceStates[row];

        // PCM WT has no separate note/velocity/gate state registers.
        // Keep the routed controls meaningful by replaying the full self-
        // contained note-on sequence after each source-channel update.
        if (slot.Engine == MidiMelodicEngineKind.PcmWavetable)
        {
            // Worked example for PCM WT: with the gate held, a velocity write of 0 sends a
            // note-off, and a later velocity of 64 replays the whole note-on. A note change while
            // the gate is off sends nothing, and the new pitch takes effect on the next gate-on.
            return updateKind switch
            {
                RoutedPlaybackUpdateKind.Gate => state.Gate && state.Velocity != 0
                    ? BuildSelectedEngineFullState(row, slot)
                    : AuraRegisters.BuildPcmWtNoteOff((byte)row),
                RoutedPlaybackUpdateKind.Velocity => !state.Gate
                    ? Array.Empty<RegisterWrite>()
                    : state.Velocity == 0
                        ? AuraRegisters.BuildPcmWtNoteOff((byte)row)
                        : BuildSelectedEngineFullState(row, slot),
                RoutedPlaybackUpdateKind.Note => !state.Gate || state.Velocity == 0
                    ? Array.Empty<RegisterWrite>()
                    : BuildSelectedEngineFullState(row, slot),
                _ => Array.Empty<RegisterWrite>(),
            };
        }

        // Gate-on still goes through the full-state replay below. Only release takes this
        // single-write path.
        if (slot.Engine == MidiMelodicEngineKind.Pwm32 &&
            updateKind == RoutedPlaybackUpdateKind.Gate &&
            !state.Gate)
        {
            // Do not re-send the held patch/filter banks when a routed voice is
            // released. Native PWM32 gate-off must be cheap and self-contained.
            return new[] { AuraRegisters.BuildPwm32Gate(slot.Channel, false) };
        }

        // Note, velocity, volume and pan become one write at the engine's native offset. Gate and
        // Tone replay the whole voice so that tone fields stay consistent, and Other produces
        // nothing.
        return updateKind switch
        {
            RoutedPlaybackUpdateKind.Note => BuildSelectedEngineSingleWrite(
                row,
                slot,
                NativeNoteOffset(slot.Engine),
                state.Note),

            RoutedPlaybackUpdateKind.Velocity => BuildSelectedEngineSingleWrite(
                row,
                slot,
                NativeVelocityOffset(slot.Engine),
                state.Velocity),

            RoutedPlaybackUpdateKind.Gate => BuildSelectedEngineFullState(row, slot),
            RoutedPlaybackUpdateKind.Volume => BuildSelectedEngineSingleWrite(
                row,
                slot,
                NativeVolumeOffset(slot.Engine),
                state.Volume),
            RoutedPlaybackUpdateKind.Pan => BuildSelectedEngineSingleWrite(
                row,
                slot,
                NativePanOffset(slot.Engine),
                state.Pan),
            RoutedPlaybackUpdateKind.Tone => BuildSelectedEngineFullState(row, slot),
            _ => Array.Empty<RegisterWrite>(),
        };
    }

    /// <summary>
    /// An offset of ushort.MaxValue means the engine has no such register, so the whole voice is
    /// replayed instead.
    /// </summary>
    private IReadOnlyList<RegisterWrite> BuildSelectedEngineSingleWrite(
        int row,
        MidiEngineSlot slot,
        ushort offset,
        byte value)
    {
        if (offset == ushort.MaxValue)
        {
            return BuildSelectedEngineFullState(row, slot);
        }

        // Wave32 slots from channel 16 up, and any direct-channel offset not handled below, are
        // written into the APG state window at the same offset.
        if (slot.Engine == MidiMelodicEngineKind.Wave32)
        {
            // Direct channels route note/velocity through their state window
            // and volume/pan through their dedicated register groups.
            if (slot.Channel < 16 && (offset == 0 || offset == 1))
            {
                return new[]
                {
                    new RegisterWrite(ChannelStateAddress(slot.Channel, offset), value),
                };
            }

            if (slot.Channel < 16 && offset == 4)
            {
                return new[] { AuraRegisters.BuildChannelVolume(slot.Channel, value) };
            }

            if (slot.Channel < 16 && offset == 5)
            {
                return new[] { AuraRegisters.BuildChannelEx(slot.Channel, 16, value) };
            }

            return new[]
            {
                new RegisterWrite(AuraRegisters.ApgStateAddress((byte)slot.Channel, offset), value),
            };
        }

        // Apg32, Pwm32, Sid16 and Organ16 each resolve the offset inside their own state window
        // through NativeStateAddress.
        return new[]
        {
            new RegisterWrite(NativeStateAddress(slot, offset), value),
        };
    }

    /// <summary>
    /// Rebuilds the complete native voice for a row from its stored state, using the user's held
    /// settings where they override the source.
    /// </summary>
    private IReadOnlyList<RegisterWrite> BuildSelectedEngineFullState(int row, MidiEngineSlot slot)
    {
        RoutedPlaybackVoiceState state = _routedPlaybackVoiceStates[row];

        // A full tone/note refresh must not overwrite a player's manual volume
        // or pan with the source row's old observed mixer byte.
        byte routedVolume = IsPlaybackVolumeHeld(row)
            ? _channelVolumes[row]
            : state.Volume;

        // A user-locked pan wins over the source row's stored pan in the same way the held volume
        // does above.
        byte routedPan = _channelPanUserLocked[row]
            ? _channelPans[row]
            : state.Pan;

        // The per-MIDI-channel tone arrays below are indexed by the MIDI channel that owns this
        // voice, not by the row.
        byte midiChannel = MidiEngineSelection.MidiChannelForVoice(row);

        switch (slot.Engine)
        {
            case MidiMelodicEngineKind.PcmWavetable:
                // No writes are built while the gate is off or velocity is zero, so a replay never
                // starts silent PCM notes.
                return state.Gate && state.Velocity != 0
                    ? BuildPcmWavetablePlayWritesForRow(row, state.Note, state.Velocity, routedVolume, routedPan)
                    : Array.Empty<RegisterWrite>();

            case MidiMelodicEngineKind.Wave32 when slot.Channel < 16:
            {
                // Volume and pan are written before the cycle and note state. The capacity of 80
                // only pre-sizes the list.
                var writes = new List<RegisterWrite>(80)
                {
                    AuraRegisters.BuildChannelVolume(slot.Channel, routedVolume),
                    AuraRegisters.BuildChannelEx(slot.Channel, 16, routedPan),
                };
                // A user tone brings its own cycle, loaded once like a preset's.
                if (_selectedUserTones.TryGetValue((row, MidiMelodicEngineKind.Wave32), out var userTone))
                {
                    // The cache is keyed by native channel, so the cycle is reloaded only when a
                    // different user tone last went to this channel.
                    if (_routedWave32AppliedPresets[slot.Channel] != userTone) writes.AddRange(BuildWave32CycleWrites(slot.Channel, userTone.Samples));
                    _routedWave32AppliedPresets[slot.Channel] = userTone;
                }
                else
                {
                    writes.AddRange(BuildRoutedWave32PresetWrites(slot.Channel, _channelWave32Presets[row]));
                }

                // PWM is written with fixed arguments false and 128, and the waveform below is
                // fixed as well. The source's duty and waveform are therefore not carried onto a
                // direct channel.
                writes.AddRange(AuraRegisters.BuildDirectChannelPwm(slot.Channel, false, 128));
                writes.AddRange(AuraRegisters.BuildDirectChannelState(
                    slot.Channel,
                    state.Note,
                    state.Velocity,
                    state.Gate,
                    (byte)Wave32Waveform.Apg,
                    state.Detune));
                return writes;
            }

            case MidiMelodicEngineKind.Wave32:
                // Wave32 slots from channel 16 up are built as APG voices that carry the row's
                // Wave32 preset.
                return AuraRegisters.BuildApgChannelState(
                    (byte)slot.Channel,
                    state.Note,
                    state.Velocity,
                    state.Gate,
                    (byte)Wave32Waveform.Apg,
                    state.Detune,
                    routedVolume,
                    routedPan,
                    _channelWave32Presets[row]);

            case MidiMelodicEngineKind.Apg32:
            {
                // When the user has locked the APG tone for this MIDI channel, that channel's
                // waveform and duty replace the ones derived from the source voice.
                bool apgToneLocked = _midiChannelApgToneUserLocked[midiChannel];
                return AuraRegisters.BuildApgChannelState(
                    (byte)slot.Channel,
                    state.Note,
                    state.Velocity,
                    state.Gate,
                    apgToneLocked
                        ? _midiChannelApgWaveforms[midiChannel]
                        : MapSourceWaveformToApg(state),
                    state.Detune,
                    routedVolume,
                    routedPan,
                    apgToneLocked
                        ? _midiChannelApgDuties[midiChannel]
                        : state.Duty);
            }

            case MidiMelodicEngineKind.Pwm32:
            {
                bool pwm32ToneLocked = _midiChannelPwm32ToneUserLocked[midiChannel];
                // Only rows 0 and 1 of a loaded Game Boy DMG file qualify, and a user lock cancels
                // it. Those rows get flags value 2 instead of the channel's stored flags.
                bool gameBoyPulseVoice = !pwm32ToneLocked &&
                                         _loadedVgm != null &&
                                         IsGameBoyDmgPlaybackFile(_loadedVgm) &&
                                         (uint)row <= 1u;
                return AuraRegisters.BuildPwm32VoiceState(
                    (byte)slot.Channel,
                    state.Note,
                    state.Velocity,
                    state.Gate,
                    pwm32ToneLocked
                        ? _midiChannelPwm32Duties[midiChannel]
                        : state.Duty,
                    routedVolume,
                    routedPan,
                    detune: state.Detune,
                    flags: gameBoyPulseVoice
                        ? (byte)2
                        : _midiChannelPwm32Flags[midiChannel],
                    dutyLfoDepth: _midiChannelPwm32DutyLfoDepths[midiChannel],
                    dutyLfoRate: _midiChannelPwm32DutyLfoRates[midiChannel],
                    waveform: _midiChannelPwm32Waveforms[midiChannel],
                    presetId: _midiChannelPwm32PresetIds[midiChannel]);
            }

            case MidiMelodicEngineKind.Sid16:
            {
                byte filterCutoff = _midiChannelSid16FilterCutoffs[midiChannel];
                // Bit value 4 of the source's SID flags is cleared and then set only when the
                // channel has a filter cutoff. For example, flags 0x05 with cutoff 0 become 0x01,
                // and with cutoff 40 they stay 0x05.
                byte sidFlags = (byte)(state.Sid16Flags & ~4 | (filterCutoff != 0 ? 4 : 0));
                var writes = new List<RegisterWrite>();
                if (filterCutoff != 0)
                {
                    // The filter bus is written before the voice state, and only when a cutoff is
                    // set.
                    writes.AddRange(AuraRegisters.BuildSid16FilterBusState(
                        0, true, 1, filterCutoff, 48, 192, 16, 128));
                }

                // Waveform and duty come from the MIDI channel's settings, not from the source
                // voice. The argument switches from 0 to 160 together with the filter bit.
                writes.AddRange(AuraRegisters.BuildSid16VoiceState(
                    slot.Channel,
                    state.Note,
                    state.Velocity,
                    state.Gate,
                    _midiChannelSid16Waveforms[midiChannel],
                    routedVolume,
                    routedPan,
                    sidFlags,
                    _midiChannelSid16Duties[midiChannel],
                    state.Detune,
                    (byte)0,
                    (byte)0,
                    (byte)255,
                    (byte)0,
                    filterCutoff != 0 ? (byte)160 : (byte)0,
                    0,
                    0u));
                return writes;
            }

            case MidiMelodicEngineKind.Organ16:
            {
                byte organMode = _midiChannelOrgan16Modes[midiChannel];
                byte organPreset = _midiChannelOrgan16Presets[midiChannel];
                var writes = new List<RegisterWrite>();
                byte organFlags = _midiChannelOrgan16Flags[midiChannel];
                // Flag bit 0 selects the keyboard hybrid registration for the stored preset. Mode
                // 0 instead writes a registration into the slot's own preset index, with drawbars
                // built from the channel's preset. Any other mode writes no registration.
                if ((organFlags & 1) != 0)
                {
                    writes.AddRange(AuraRegisters.BuildOrgan16KeyboardHybridRegistration(organPreset));
                }
                else if (organMode == 0)
                {
                    // In mode 0 the voice plays the registration just written at its own channel
                    // index, so the preset passed on below becomes slot.Channel.
                    organPreset = slot.Channel;
                    writes.AddRange(AuraRegisters.BuildOrgan16Registration(
                        organPreset,
                        BuildToneOrganDrawbars(_midiChannelOrgan16Presets[midiChannel]),
                        56, 32, 12, 32, 0, 0, 0));
                }

                writes.AddRange(AuraRegisters.BuildOrgan16VoiceState(
                    slot.Channel,
                    state.Note,
                    state.Velocity,
                    state.Gate,
                    organMode,
                    organPreset,
                    routedVolume,
                    routedPan,
                    0,
                    0,
                    0,
                    _midiChannelOrgan16RotarySends[midiChannel],
                    organFlags));
                return writes;
            }

            default:
                return Array.Empty<RegisterWrite>();
        }
    }

    /// <summary>
    /// Returns the note register offset inside each engine's state window. ushort.MaxValue tells
    /// BuildSelectedEngineSingleWrite to replay the full state instead.
    /// </summary>
    private static ushort NativeNoteOffset(MidiMelodicEngineKind engine)
    {
        return engine switch
        {
            MidiMelodicEngineKind.Wave32 => 0x0000,
            MidiMelodicEngineKind.Apg32 => 0x0000,
            MidiMelodicEngineKind.Pwm32 => 0x0001,
            MidiMelodicEngineKind.Sid16 => 0x0001,
            MidiMelodicEngineKind.Organ16 => 0x0001,
            _ => ushort.MaxValue,
        };
    }

    /// <summary>
    /// Wave32 and any unlisted engine resolve to the APG state window, which matches the Wave32
    /// fallback in BuildSelectedEngineSingleWrite.
    /// </summary>
    private static ushort NativeStateAddress(MidiEngineSlot slot, ushort offset)
    {
        return slot.Engine switch
        {
            MidiMelodicEngineKind.Apg32 =>
                AuraRegisters.ApgStateAddress((byte)slot.Channel, offset),

            MidiMelodicEngineKind.Pwm32 =>
                AuraRegisters.Pwm32StateAddress((byte)slot.Channel, offset),

            MidiMelodicEngineKind.Sid16 =>
                AuraRegisters.Sid16StateAddress((byte)slot.Channel, offset),

            MidiMelodicEngineKind.Organ16 =>
                AuraRegisters.Organ16StateAddress((byte)slot.Channel, offset),

            _ =>
                AuraRegisters.ApgStateAddress((byte)slot.Channel, offset),
        };
    }
    /// <summary>
    /// For SID sources the bits are tested in order, so a pulse plus saw waveform maps to square.
    /// For other sources only square, noise and saw pass through, and every other value becomes
    /// triangle.
    /// </summary>
    private static byte MapSourceWaveformToApg(RoutedPlaybackVoiceState state)
    {
        // SID waveform bits are translated: pulse becomes square, then noise, saw, and anything else
        // triangle.
        if (state.SourceEngine == MidiMelodicEngineKind.Sid16)
        {
            return state.Sid16Waveform switch
            {
                var waveform when (waveform & AURA_REG_SID16_WAVEFORM_PULSE) != 0 => (byte)ApgWaveform.Square,
                var waveform when (waveform & AURA_REG_SID16_WAVEFORM_NOISE) != 0 => (byte)ApgWaveform.Noise,
                var waveform when (waveform & AURA_REG_SID16_WAVEFORM_SAW) != 0 => (byte)ApgWaveform.Saw,
                _ => (byte)ApgWaveform.Triangle,
            };
        }

        return state.Waveform switch
        {
            (byte)ApgWaveform.Square => (byte)ApgWaveform.Square,
            (byte)ApgWaveform.Noise => (byte)ApgWaveform.Noise,
            (byte)ApgWaveform.Saw => (byte)ApgWaveform.Saw,
            _ => (byte)ApgWaveform.Triangle,
        };
    }

    /// <summary>
    /// Recognises the same volume registers as TryGetMixerVolumeSlot: direct addresses 0 to 15, APG
    /// offset 4, PWM32 offset 3, SID16 offset 4 and Organ16 offset 5.
    /// </summary>
    private static bool IsPlaybackVolumeWrite(ushort address)
    {
        if (address >= 0 && address < 16)
        {
            return true;
        }

        return TryDecodeApgStateAddress(address, out _, out int apgOffset) && apgOffset == 4 ||
               TryDecodePwm32StateAddress(address, out _, out int pwm32Offset) && pwm32Offset == 3 ||
               TryDecodeSid16StateAddress(address, out _, out int sid16Offset) && sid16Offset == 4 ||
               TryDecodeOrgan16StateAddress(address, out _, out int organ16Offset) && organ16Offset == 5;
    }

    /// <summary>
    /// Velocity sits at offset 1 in the direct and APG windows and at offset 2 in the PWM32, SID16
    /// and Organ16 windows.
    /// </summary>
    private static bool IsPlaybackVelocityWrite(ushort address)
    {
        return TryDecodeChannelStateAddress(address, out _, out int directOffset) && directOffset == 1 ||
               TryDecodeApgStateAddress(address, out _, out int apgOffset) && apgOffset == 1 ||
               TryDecodePwm32StateAddress(address, out _, out int pwm32Offset) && pwm32Offset == 2 ||
               TryDecodeSid16StateAddress(address, out _, out int sid16Offset) && sid16Offset == 2 ||
               TryDecodeOrgan16StateAddress(address, out _, out int organ16Offset) && organ16Offset == 2;
    }

    /// <summary>
    /// Applies the host monitor/DAC policy immediately before writing to the
    /// hardware DAC. This is intentionally not a native FPGA mixer feature.
    /// </summary>
    private RegisterWrite ApplyPlaybackDacGain(RegisterWrite write)
    {
        // Writes that are not mixer volume registers reach the DAC unchanged.
        if (!TryGetMixerVolumeSlot(write.Address, out MidiEngineSlot slot))
        {
            return write;
        }

        // The with-expression returns a copy with only the value scaled, keeping the address.
        return write with { Value = EngineMixerVolume(slot, write.Value) };
    }

    /// <summary>
    /// Maps a volume register address back to the engine slot that owns it, using the same offsets
    /// as IsPlaybackVolumeWrite.
    /// </summary>
    private static bool TryGetMixerVolumeSlot(ushort address, out MidiEngineSlot slot)
    {
        if (address is >= 0 and < 16)
        {
            slot = new MidiEngineSlot(MidiMelodicEngineKind.Wave32, (byte)address);
            return true;
        }

        if (TryDecodeApgStateAddress(address, out int apgChannel, out int apgOffset) &&
            apgOffset == 4)
        {
            slot = new MidiEngineSlot(MidiMelodicEngineKind.Apg32, (byte)apgChannel);
            return true;
        }

        if (TryDecodePwm32StateAddress(address, out int pwmChannel, out int pwmOffset) &&
            pwmOffset == 3)
        {
            slot = new MidiEngineSlot(MidiMelodicEngineKind.Pwm32, (byte)pwmChannel);
            return true;
        }

        if (TryDecodeSid16StateAddress(address, out int sidChannel, out int sidOffset) &&
            sidOffset == 4)
        {
            slot = new MidiEngineSlot(MidiMelodicEngineKind.Sid16, (byte)sidChannel);
            return true;
        }

        if (TryDecodeOrgan16StateAddress(address, out int organChannel, out int organOffset) &&
            organOffset == 5)
        {
            slot = new MidiEngineSlot(MidiMelodicEngineKind.Organ16, (byte)organChannel);
            return true;
        }

        slot = default;
        return false;
    }

    private byte EngineMixerVolume(MidiEngineSlot slot, byte volume)
    {
        // The Game Boy pulse rows are first mapped through the native DMG pulse level table, and
        // only then is the engine gain applied.
        if (slot.Engine == MidiMelodicEngineKind.Pwm32 &&
            slot.Channel < 2 &&
            _loadedVgm != null && IsGameBoyDmgPlaybackFile(_loadedVgm))
        {
            volume = NativeGameBoyLevels.PulseMixerVolume(volume);
        }

        // Wave32 and Pwm32 share one gain setting. Engines without their own entry get 100, which
        // is the gain TryGetMixerVolumeSlot never produces, since it yields only the five engines
        // listed.
        int engineGain = slot.Engine switch
        {
            MidiMelodicEngineKind.Apg32 => _melodyGainPercent,
            MidiMelodicEngineKind.Wave32 or MidiMelodicEngineKind.Pwm32 => _wave32GainPercent,
            MidiMelodicEngineKind.Sid16 => _sidGainPercent,
            MidiMelodicEngineKind.Organ16 => _organGainPercent,
            _ => 100,
        };

        // PCM WT intentionally has no live mix block in this integration. Its
        // native playback path must remain a pure byte-for-byte passthrough.
        return VolumeLevelPolicy.ApplyGain(volume, engineGain);
    }

    /// <summary>
    /// Multiplies two percentages, then rounds and clamps the result to 0 to 400. For example, 150
    /// and 200 give 300, while 300 and 200 give 600 and clamp to 400. Math.Round rounds halves to
    /// even, so 50 and 5 give 2.5, which rounds to 2.
    /// </summary>
    private int EffectiveVgmNativePcmGainPercent()
    {
        return Math.Clamp(
            (int)Math.Round(
                (double)_vgmNativePcmGainPercent *
                _pcmGainPercent /
                100.0),
            0,
            400);
    }

    /// <summary>
    /// Builds a string that changes whenever any PCM-related gain setting changes. The per-source
    /// gains are normalised, sorted by key ignoring case, and formatted with the invariant culture.
    /// Equal settings therefore give equal strings regardless of dictionary order or the current
    /// culture.
    /// </summary>
    private string CurrentPcmPlanGainSignature()
    {
        string fmGains = string.Join(
            "|",
            AuraHostSettings
                .NormalizeVgmPcmSourceGainPercent(
                    _settings.VgmPcmSourceGainPercent)
                .OrderBy(item => item.Key,
                         StringComparer.OrdinalIgnoreCase)
                .Select(item => string.Create(CultureInfo.InvariantCulture, $"{item.Key}:{item.Value}")));

        return string.Create(
            CultureInfo.InvariantCulture,
            $"{_settings.YmFmHostPcmGainPercent}|{_settings.Ym2151HostPcmGainPercent}|{_settings.S98FmDataVolumeBias}|{_settings.PcmGainPercent}|{_settings.VgmNativePcmGainPercent}|{fmGains}");
    }
}
