/*
 * Shapes the register traffic sent to the board during playback. ApplySystemSettingsToRuntime
 * copies gains and options from the settings into the fields the pipeline reads. Each pass opens
 * with BuildPlaybackSetupWrites and each loop ends with BuildPlaybackLoopBoundaryWrites. In
 * between, TransformPlaybackWrites filters every batch from the file: AY mixer and level writes,
 * gate mask bytes and per-engine voice writes are matched to rows. A write is moved to the row's
 * selected engine when that differs from its source engine, then passed through MuteRowWrites. The
 * remaining helpers decode addresses and pick per-engine register offsets for these steps.
 */
using AuraHost.Services;
using static AuraHost.Services.AuraFirmwareConstants;

namespace AuraHost;

/// <summary>
/// The playback write pipeline: what the player asks of the form before, during and between passes.
/// </summary>
public sealed partial class MainForm
{
    /// <summary>
    /// Nine drawbar levels per preset. BuildToneOrganDrawbars picks a row by preset modulo the row
    /// count, so every byte value maps to a row.
    /// </summary>
    private static readonly byte[][] OrganDrawbarPresets =
    [
        [8, 8, 8, 8, 8, 8, 8, 8, 8],
        [8, 8, 8, 0, 0, 0, 0, 0, 0],
        [8, 8, 8, 8, 0, 0, 0, 0, 0],
        [8, 3, 8, 0, 0, 0, 0, 0, 0],
        [6, 8, 8, 6, 0, 0, 0, 0, 6],
        [8, 8, 6, 8, 0, 0, 0, 8, 8],
        [0, 0, 8, 8, 8, 0, 0, 0, 0],
        [8, 0, 0, 0, 0, 0, 0, 0, 0],
    ];

    /// <summary>
    /// Later edits to _settings do not reach playback until this runs again. The three per-source
    /// gain maps are built as new dictionaries with case-insensitive keys, so a source name matches
    /// in any casing.
    /// </summary>
    private void ApplySystemSettingsToRuntime()
    {
        _melodyGainPercent = _settings.MelodyGainPercent;
        _wave32GainPercent = _settings.Wave32GainPercent;
        _sidGainPercent = _settings.SidGainPercent;
        _organGainPercent = _settings.OrganGainPercent;
        _midiDrumGainPercent = _settings.MidiDrumGainPercent;
        _pcmGainPercent = _settings.PcmGainPercent;
        _dpcmGainPercent = _settings.DpcmGainPercent;
        _ddaGainPercent = _settings.DdaGainPercent;
        _piecePcmGainPercent = _settings.PiecePcmGainPercent;
        _ymFmHostPcmGainPercent = _settings.YmFmHostPcmGainPercent;
        _ym2151HostPcmGainPercent = _settings.Ym2151HostPcmGainPercent;
        _vgmNativePcmGainPercent = _settings.VgmNativePcmGainPercent;
        _vgmPcmSourceGainPercent = AuraHostSettings.NormalizeVgmPcmSourceGainPercent(_settings.VgmPcmSourceGainPercent).ToDictionary(item => item.Key, item => item.Value, StringComparer.OrdinalIgnoreCase);
        _apgSourceGainPercent = AuraHostSettings.NormalizeVgmPcmSourceGainPercent(_settings.ApgSourceGainPercent).ToDictionary(item => item.Key, item => item.Value, StringComparer.OrdinalIgnoreCase);
        _wave32SourceGainPercent = AuraHostSettings.NormalizeVgmPcmSourceGainPercent(_settings.Wave32SourceGainPercent).ToDictionary(item => item.Key, item => item.Value, StringComparer.OrdinalIgnoreCase);
        _c140PitchScalePercent = _settings.C140PitchScalePercent;
        // The drum-tone gain table must have exactly ten entries. A table of any other length is
        // replaced whole by the defaults, not used in part.
        _midiPcmDrumToneGainPercent = _settings.MidiPcmDrumToneGainPercent.Length == 10 ? _settings.MidiPcmDrumToneGainPercent : AuraHostSettings.CreateDefaultMidiPcmDrumToneGainPercent();
        _s98FmDataVolumeBias = _settings.S98FmDataVolumeBias;
        _pcmPlaybackAlignmentMs = _settings.PcmPlaybackAlignmentMs;
        _lowRatePcmUpconvertEnabled = _settings.LowRatePcmUpconvertEnabled;
        _vgmFmPitchAdsrEmulationEnabled = _settings.VgmFmPitchAdsrEmulationEnabled;
        _ym2413Vrc7HostPcmEnabled = _settings.Ym2413Vrc7HostPcmEnabled;
        _oplHostPcmEnabled = _settings.OplHostPcmEnabled;
        _ymFmHostPcmEnabled = _settings.YmFmHostPcmEnabled;
        _c352PcmOutputEnabled = _settings.C352PcmOutputEnabled;
        _waveMemoryQualityFilterEnabled = _settings.WaveMemoryQualityFilterEnabled;
        _waveMemoryQualityMode = (WaveMemoryQualityMode)_settings.WaveMemoryQualityMode;
    }

    private bool SaveSettingsFile() => _settings.Save();

    private IReadOnlyList<RegisterWrite> BuildPlaybackSetupWrites(VgmFile file)
    {
        // Emptying the applied Wave32 preset cache lets BuildRoutedWave32PresetWrites send each
        // direct channel's preset cycle again in the new pass.
        Array.Clear(_routedWave32AppliedPresets, 0, _routedWave32AppliedPresets.Length);
        var writes = new List<RegisterWrite>
        {
            new((ushort)AURA_REG_MASTER_VOLUME, _masterVolume),
            new((ushort)AURA_REG_CH_SYNTH_MODE, _chSynthMode),
            new((ushort)AURA_REG_CH_SYNTH_LEVEL, _chSynthLevel),
            new((ushort)AURA_REG_DAC_EQ_LOW, _dacEqLow),
            new((ushort)AURA_REG_DAC_EQ_MID, _dacEqMid),
            new((ushort)AURA_REG_DAC_EQ_HIGH, _dacEqHigh),
        };
        // The user's held volumes and pans follow the global registers.
        writes.AddRange(BuildUserMixWrites());
        // Then, for every row, the ex registers at each offset listed in ExOffsets.
        for (var row = 0; row < ChannelCount; row++) writes.AddRange(BuildRowExWrites(row, ExOffsets.Select(item => item.Offset)));
        return writes;
    }

    /// <summary>
    /// At the end of a pass, voices held on another engine than their source are released, and the
    /// user's held volumes and pans are sent again, so the next pass starts clean.
    /// </summary>
    private IReadOnlyList<RegisterWrite> BuildPlaybackLoopBoundaryWrites(VgmFile file)
    {
        var writes = new List<RegisterWrite>();
        for (var row = 0; row < ChannelCount; row++)
        {
            var state = _routedPlaybackVoiceStates[row];
            var slot = MidiEngineSelection.SlotFor(_midiEngineSelections[row], row);
            // Only a voice that is still gated and sits on a different engine than its source
            // wrote to is released here.
            if (state.Gate && slot.Engine != state.SourceEngine)
            {
                // Gate is cleared on the state before the routing writes are built, so they are
                // built from the released state.
                state.Gate = false;
                writes.AddRange(BuildSelectedEngineRoutingWrites(row, slot, RoutedPlaybackUpdateKind.Gate));
            }
        }

        // Held volumes and pans are resent after the releases.
        writes.AddRange(BuildUserMixWrites());
        return writes;
    }

    /// <summary>
    /// This is a lazy iterator, so the fields are read only as the caller enumerates, row by row.
    /// PCM wavetable rows are skipped. A held volume goes through ApplyPlaybackDacGain, as file
    /// volumes do, while a locked pan goes out unchanged.
    /// </summary>
    private IEnumerable<RegisterWrite> BuildUserMixWrites()
    {
        for (var row = 0; row < ChannelCount; row++)
        {
            var slot = MidiEngineSelection.SlotFor(_midiEngineSelections[row], row);
            if (slot.Engine == MidiMelodicEngineKind.PcmWavetable) continue;
            if (IsPlaybackVolumeHeld(row))
            {
                foreach (var write in BuildSelectedEngineSingleWrite(row, slot, NativeVolumeOffset(slot.Engine), _channelVolumes[row])) yield return ApplyPlaybackDacGain(write);
            }

            if (_channelPanUserLocked[row])
            {
                foreach (var write in BuildSelectedEngineSingleWrite(row, slot, NativePanOffset(slot.Engine), _channelPans[row])) yield return write;
            }
        }
    }

    /// <summary>
    /// The per-batch filter between the file and the board: the AY mixer and levels follow the mute
    /// and solo of rows 5-7; every engine voice write updates its row's routed state and either goes
    /// out as it is (with the user's held volume or pan, and the engine gain) or, when the row plays
    /// on another engine, is replaced by that engine's writes; a muted row sounds nothing.
    /// </summary>
    private IReadOnlyList<RegisterWrite> TransformPlaybackWrites(IReadOnlyList<RegisterWrite> writes, bool playBuffer)
    {
        // Computed once per batch. While any row is soloed, every row without solo counts as muted
        // in ChannelMutedByController.
        bool anySolo = _channelSoloEnabled.Any(solo => solo);
        // A MIDI file is rendered onto the engines selected when it loaded; its voices move only
        // when the selection has changed since.
        bool renderedForSelection = _loadedVgm is { } loaded && IsMidiFile(loaded.Path) && _loadedMidiEngineSelectionVersion == _midiEngineSelectionVersion;
        var output = new List<RegisterWrite>(writes.Count);
        foreach (var write in writes)
        {
            // Register 7 (the mixer) is masked by ApplySunsoft5bMixerMask. Registers 8-10 are the
            // levels of rows 5-7 (row = 5 + register - 8, so register 9 is row 6) and go out as
            // zero while that row is muted.
            if (TryDecodeAyRegisterAddress(write.Address, out int ayRegister))
            {
                // With playBuffer set, the file's own value is recorded before any masking or
                // muting.
                if (playBuffer) _sourceAyRegisters[ayRegister] = write.Value;
                output.Add(ayRegister switch
                {
                    7 => write with { Value = ApplySunsoft5bMixerMask(write.Value, anySolo) },
                    >= 8 and <= 10 when ChannelMutedByController(5 + ayRegister - 8, anySolo) => write with { Value = 0 },
                    _ => write,
                });
                continue;
            }

            // A gate mask byte covers eight channels starting at firstChannel, and each set bit is
            // handled on its own. A bit that maps to no routed row is kept as it was.
            if (TryDecodeGateMaskAddress(write.Address, out var target, out int firstChannel, out bool gateOn))
            {
                byte keptMask = 0;
                // Example: firstChannel 16 with value 0b00001010 handles channels 17 and 19.
                for (var bit = 0; bit < 8; bit++)
                {
                    if ((write.Value & (1 << bit)) == 0) continue;
                    var gateWrite = new GateMaskChannelWrite(target, firstChannel + bit, gateOn);
                    if (!TryUpdateRoutedPlaybackGateMaskWrite(gateWrite, out int gateRow, out var gateSource, out var gateKind))
                    {
                        keptMask |= (byte)(1 << bit);
                        continue;
                    }

                    var gateSlot = MidiEngineSelection.SlotFor(_midiEngineSelections[gateRow], gateRow);
                    // With playBuffer set, AdmitPlaybackGate may refuse the gate. The bit is then
                    // dropped and nothing is sent in its place.
                    if (playBuffer && !AdmitPlaybackGate(gateRow, gateOn)) continue;
                    // A row played on another engine loses its bit from the mask and gets that
                    // engine's writes instead, with mute applied. Otherwise the bit stays unless
                    // it would gate on a muted row; in that branch a gate-off bit is always kept,
                    // so sounding notes can end.
                    if (gateSlot.Engine != gateSource && !renderedForSelection)
                    {
                        output.AddRange(MuteRowWrites(gateRow, anySolo, BuildSelectedEngineRoutingWrites(gateRow, gateSlot, gateKind)));
                    }
                    else if (!gateOn || !ChannelMutedByController(gateRow, anySolo))
                    {
                        keptMask |= (byte)(1 << bit);
                    }
                }

                // A mask with no bits left is not sent at all.
                if (keptMask != 0) output.Add(write with { Value = keptMask });
                continue;
            }

            // Writes that carry no row voice state pass through untouched.
            if (!TryUpdateRoutedPlaybackSourceState(write, out int row, out var sourceEngine, out var updateKind))
            {
                output.Add(write);
                continue;
            }

            // A held volume can override only a volume write, and a locked pan only a pan write.
            bool volumeHeld = updateKind == RoutedPlaybackUpdateKind.Volume && IsPlaybackVolumeHeld(row);
            bool panHeld = updateKind == RoutedPlaybackUpdateKind.Pan && _channelPanUserLocked[row];
            var slot = MidiEngineSelection.SlotFor(_midiEngineSelections[row], row);
            if (slot.Engine != sourceEngine && !renderedForSelection)
            {
                // When the user holds the value being written, nothing is sent, so the target
                // engine keeps what BuildUserMixWrites gave it. Otherwise the target engine's
                // writes get the DAC gain and then the mute check.
                if (!volumeHeld && !panHeld)
                {
                    output.AddRange(MuteRowWrites(row, anySolo, BuildSelectedEngineRoutingWrites(row, slot, updateKind).Select(ApplyPlaybackDacGain)));
                }

                continue;
            }

            // On the source's own engine the write keeps its address and only its value is swapped
            // for the user's. The gain and the mute check follow.
            var passed = volumeHeld ? write with { Value = _channelVolumes[row] } : panHeld ? write with { Value = _channelPans[row] } : write;
            output.AddRange(MuteRowWrites(row, anySolo, [ApplyPlaybackDacGain(passed)]));
        }

        return output;
    }

    /// <summary>A muted row keeps its writes but with no level and no gate on.</summary>
    private IEnumerable<RegisterWrite> MuteRowWrites(int row, bool anySolo, IEnumerable<RegisterWrite> writes)
    {
        // Unmuted rows get their writes back untouched. For a muted row, gate-set writes and PCM
        // flash commands are removed, but gate clears stay so sounding voices still release.
        // Volume and velocity writes are zeroed rather than dropped.
        if (!ChannelMutedByController(row, anySolo)) return writes;
        return writes
            .Where(write => !IsGateSetAddress(write.Address) && write.Address != AURA_REG_PCM_FLASH_COMMAND)
            .Select(write => IsPlaybackVolumeWrite(write.Address) || IsPlaybackVelocityWrite(write.Address) ? write with { Value = 0 } : write);
    }

    /// <summary>
    /// Scans GateBlocks in order. For each block, an address below ClearBase is tried against the
    /// set range and any other address against the clear range. The byte offset into the range
    /// times eight gives the first channel, so offset 2 starts at channel 16. When nothing matches,
    /// the out values are default, -1 and false.
    /// </summary>
    private static bool TryDecodeGateMaskAddress(ushort address, out GateMaskTarget target, out int firstChannel, out bool gateOn)
    {
        foreach (var block in AuraRegisters.GateBlocks)
        {
            gateOn = address < block.ClearBase;
            var start = gateOn ? block.SetBase : block.ClearBase;
            if (address >= start && address < start + block.ByteCount)
            {
                target = block.Target;
                firstChannel = (int)(address - start) * 8;
                return true;
            }
        }

        target = default;
        firstChannel = -1;
        gateOn = false;
        return false;
    }

    private static bool IsGateSetAddress(ushort address) =>
        TryDecodeGateMaskAddress(address, out _, out _, out bool gateOn) && gateOn;

    /// <summary>
    /// A row is muted by its own mute, or by a solo elsewhere when it is not soloed itself.
    /// </summary>
    private bool ChannelMutedByController(int row, bool anySolo) =>
        _channelMuteEnabled[row] || (anySolo && !_channelSoloEnabled[row]);

    /// <summary>The user's volume wins while the row is locked or volumes apply only at load.</summary>
    private bool IsPlaybackVolumeHeld(int row) => _channelVolumeUserLocked[row] || _volumeOnLoadOnly;

    private bool IsPcmPlaybackPathMuted(PcmPlaybackPath path) => IsPcmPlaybackPathMuted(path, -1);

    /// <summary>
    /// Mute follows the lane's control only, with the same solo rule as ChannelMutedByController.
    /// </summary>
    private bool IsPcmPlaybackPathMuted(PcmPlaybackPath path, int lane)
    {
        int index = PcmControlIndex(lane);
        return _pcmMuteEnabled[index] || (_pcmSoloEnabled.Any(solo => solo) && !_pcmSoloEnabled[index]);
    }

    private byte PcmPlaybackPathVolume(PcmPlaybackPath path, int lane) => _pcmVolumes[PcmControlIndex(lane)];

    private byte PcmPlaybackPathPan(PcmPlaybackPath path, int lane) => _pcmPans[PcmControlIndex(lane)];

    /// <summary>
    /// A lane outside 0..PcmControlCount-1, including the -1 from the one-argument overload, falls
    /// back to the primary control.
    /// </summary>
    private static int PcmControlIndex(int lane) => lane is >= 0 and < PcmControlCount ? lane : PcmPrimaryControlIndex;

    /// <summary>A drum slot plays at the gain of the MIDI drum tone it is assigned to.</summary>
    private int PcmDrumSlotGainPercent(int slot)
    {
        // Array.IndexOf finds the first drum tone mapped to this slot. A slot no tone uses, or a
        // tone index past the gain table, plays at 100 percent.
        int tone = Array.IndexOf(_settings.MidiPcmDrumToneSlots, slot);
        return tone >= 0 && tone < _midiPcmDrumToneGainPercent.Length ? _midiPcmDrumToneGainPercent[tone] : 100;
    }

    /// <summary>
    /// Matches a case-insensitive substring in the detected or converted chip names, or a .gb or
    /// .gbs extension.
    /// </summary>
    private static bool IsGameBoyDmgPlaybackFile(VgmFile file) =>
        file.DetectedChips.Concat(file.ConvertedChips).Any(chip => chip.Contains("DMG", StringComparison.OrdinalIgnoreCase) || chip.Contains("Game Boy", StringComparison.OrdinalIgnoreCase)) ||
        Path.GetExtension(file.Path).ToLowerInvariant() is ".gb" or ".gbs";

    /// <summary>A self-contained PCM flash wave note-on for a row; the row owns the voice.</summary>
    private IReadOnlyList<RegisterWrite> BuildPcmWavetablePlayWritesForRow(int row, byte note, byte velocity, byte volume, byte pan)
    {
        // The row's MIDI channel chooses the flash slot, and the row number is passed as the owner
        // byte. Volume is scaled by velocity with integer division: volume 200 at velocity 128
        // gives 200*128/255 = 100.
        ushort slot = _midiChannelPcmWaveSlots[MidiEngineSelection.MidiChannelForVoice(row)];
        return AuraRegisters.BuildPcmFlashPlay(slot, (byte)(volume * velocity / 255), pan, true, note, (byte)row);
    }

    /// <summary>Loads a Wave32 preset cycle into a direct channel's wave memory, once per preset.</summary>
    private IEnumerable<RegisterWrite> BuildRoutedWave32PresetWrites(byte channel, byte preset)
    {
        // Returns nothing while this channel already holds the preset; setup and tone reset clear
        // the cache. ToArray builds the cycle writes straight away.
        if (Equals(_routedWave32AppliedPresets[channel], preset)) return [];
        _routedWave32AppliedPresets[channel] = preset;
        return BuildWave32CycleWrites(channel, Wave32PresetCatalog.BuildSamples(preset, 255)).ToArray();
    }

    /// <summary>
    /// ToArray returns a copy, so callers cannot change the shared table. Example: preset 9 takes
    /// row 9 % 8 = 1.
    /// </summary>
    private static byte[] BuildToneOrganDrawbars(byte preset) => OrganDrawbarPresets[preset % OrganDrawbarPresets.Length].ToArray();

    private static bool TryDecodeChannelExAddress(ushort address, out int channel, out int register) =>
        TryDecodeStridedStateAddress(address, 7206, 49, 16, out channel, out register);

    /// <summary>
    /// Passes the same base 48 and stride 6 that ChannelStateAddress builds with.
    /// </summary>
    private static bool TryDecodeChannelStateAddress(ushort address, out int channel, out int offset) =>
        TryDecodeStridedStateAddress(address, 48, 6, 16, out channel, out offset);

    private static bool TryDecodeApgStateAddress(ushort address, out int channel, out int offset) =>
        TryDecodeStridedStateAddress(address, 172, 7, 32, out channel, out offset);

    private static bool TryDecodePwm32StateAddress(ushort address, out int channel, out int offset) =>
        TryDecodeStridedStateAddress(address, 1444, 12, 32, out channel, out offset);

    private static bool TryDecodeSid16StateAddress(ushort address, out int channel, out int offset) =>
        TryDecodeStridedStateAddress(address, 1836, 15, 16, out channel, out offset);

    /// <summary>
    /// Example: channel 2 at offset 3 gives 48 + 12 + 3 = 63.
    /// </summary>
    private static ushort ChannelStateAddress(byte channel, ushort offset) => (ushort)(48 + (6 * channel) + offset);

    /// <summary>
    /// Per-engine register offsets inside a voice. Engines without that register, PcmWavetable
    /// among them, get ushort.MaxValue.
    /// </summary>
    private static ushort NativeVelocityOffset(MidiMelodicEngineKind engine) => engine switch
    {
        MidiMelodicEngineKind.Wave32 or MidiMelodicEngineKind.Apg32 => 1,
        MidiMelodicEngineKind.Pwm32 or MidiMelodicEngineKind.Sid16 or MidiMelodicEngineKind.Organ16 => 2,
        _ => ushort.MaxValue,
    };

    private static ushort NativeVolumeOffset(MidiMelodicEngineKind engine) => engine switch
    {
        MidiMelodicEngineKind.Wave32 or MidiMelodicEngineKind.Apg32 or MidiMelodicEngineKind.Sid16 => 4,
        MidiMelodicEngineKind.Pwm32 => 3,
        MidiMelodicEngineKind.Organ16 => 5,
        _ => ushort.MaxValue,
    };

    private static ushort NativePanOffset(MidiMelodicEngineKind engine) => engine switch
    {
        MidiMelodicEngineKind.Wave32 or MidiMelodicEngineKind.Apg32 or MidiMelodicEngineKind.Sid16 => 5,
        MidiMelodicEngineKind.Pwm32 => 4,
        MidiMelodicEngineKind.Organ16 => 6,
        _ => ushort.MaxValue,
    };
}
