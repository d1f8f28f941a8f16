/*
 * Drives tone choice and tone audition on the board. BuildToneVoiceWrites turns an engine, channel
 * and tone into the register writes for one voice. ApplyToneToRowAsync uses it to load a chosen
 * tone silently, and PreviewToneCycleAsync uses it to sound an edited cycle as a short note.
 * OpenChannelToneDialogAsync gathers the row's current tone and parameters, shows the dialog, and
 * on OK hands the choice to ApplyToneToRowAsync, which stores it per channel and locks it against
 * program changes. PCM flash auditions play under the owner byte ToneAuditionOwner, and the
 * audition stop writes name that same owner.
 */
using System.Globalization;
using AuraHost.Services;
using static AuraHost.Services.AuraFirmwareConstants;

namespace AuraHost;

/// <summary>
/// Tone audition on the board: a tone's full voice state on each engine, the PCM flash play block.
/// </summary>
public sealed partial class MainForm
{
    /// <summary>
    /// Owner byte for PCM flash auditions. Rows pass their row number instead, in
    /// BuildPcmWavetablePlayWritesForRow.
    /// </summary>
    private const byte ToneAuditionOwner = 0xFF;

    private static int ToneControlChannelLimit(MidiMelodicEngineKind engine) => MidiEngineSelection.VoiceCount(engine);

    /// <summary>
    /// The whole voice of a tone: parameter A and B follow ChannelToneDialog's labels (Wave32 depth
    /// and detune, PWM duty and LFO depth, SID duty and cutoff, organ key click and rotary, APG duty
    /// and detune); a user tone brings its own waveform, envelope and effects.
    /// </summary>
    private IReadOnlyList<RegisterWrite> BuildToneVoiceWrites(MidiMelodicEngineKind engine, byte channel, byte note, byte velocity, byte volume, byte pan, ToneComboOption tone, byte paramA, byte paramB, bool gate)
    {
        // For every engine, wave data, filter and registration writes are added before the voice
        // state. An engine not handled here yields an empty list.
        var patch = tone.UserPatch;
        var writes = new List<RegisterWrite>();
        switch (engine)
        {
            case MidiMelodicEngineKind.Apg32:
                // The user wave bank is written only for a user patch on the custom 32-sample
                // waveform; built-in waveforms are chosen by tone.Value alone.
                if (patch?.Waveform == AURA_REG_WAVEFORM_APG_CUSTOM32) writes.AddRange(BuildApgCustomCycleWrites(channel, patch.Samples));
                writes.AddRange(AuraRegisters.BuildApgChannelState(channel, note, velocity, gate, (byte)tone.Value, paramB, volume, pan, paramA));
                break;
            case MidiMelodicEngineKind.Wave32:
                // Direct Wave32 channels wrap at 16, so channel 19 becomes 3.
                channel = (byte)(channel % 16);
                writes.Add(AuraRegisters.BuildChannelVolume(channel, volume));
                writes.Add(AuraRegisters.BuildChannelEx(channel, 16, pan));
                // A built-in preset goes through the applied-preset cache and may add nothing,
                // while a user patch's samples are written every time.
                writes.AddRange(patch is null ? BuildRoutedWave32PresetWrites(channel, (byte)tone.Value) : BuildWave32CycleWrites(channel, patch.Samples));
                writes.AddRange(AuraRegisters.BuildDirectChannelState(channel, note, velocity, gate, (byte)Wave32Waveform.Apg, paramB));
                break;
            case MidiMelodicEngineKind.Pwm32:
                // A nonzero paramB both turns on the duty-LFO flag and sets its depth. A user
                // patch supplies detune and LFO rate, otherwise 128 and 0 are used.
                writes.AddRange(AuraRegisters.BuildPwm32VoiceState(channel, note, velocity, gate, paramA, volume, pan, detune: patch?.Detune ?? 128, flags: paramB != 0 ? (byte)AURA_REG_PWM32_FLAG_DUTY_LFO : (byte)0, dutyLfoDepth: paramB, dutyLfoRate: patch?.LfoRate ?? 0, waveform: (byte)AURA_REG_PWM32_WAVEFORM_PULSE, presetId: 0));
                break;
            case MidiMelodicEngineKind.Sid16:
                // The filter bus is written, and flag value 4 set, only when paramB (the cutoff)
                // is nonzero. Patch values override the defaults.
                if (paramB != 0) writes.AddRange(AuraRegisters.BuildSid16FilterBusState(0, true, patch?.SidFilterMode ?? 1, paramB, patch?.FilterResonance ?? 48, patch?.FilterMix ?? 192, patch?.FilterDrive ?? 16, 128));
                if (patch is not null) writes.AddRange(SidEditorEffects.BuildWrites(channel, patch));
                writes.AddRange(AuraRegisters.BuildSid16VoiceState(
                    channel, note, velocity, gate, patch?.Waveform ?? (byte)tone.Value, volume, pan,
                    (byte)((paramB != 0 ? 4 : 0) | (patch?.SidEffectsEnabled == true ? AURA_REG_SID16_FLAG_EDITOR_FX : 0)),
                    paramA, patch?.Detune ?? 128, patch?.Attack ?? 0, patch?.Decay ?? 0, patch?.Sustain ?? 255, patch?.Release ?? 0,
                    paramB != 0 ? (byte)160 : (byte)0, 0, 0u));
                break;
            case MidiMelodicEngineKind.Organ16:
                channel = (byte)(channel % 16);
                // A nonzero default flag marks a keyboard hybrid tone, which takes the keyboard
                // registration for its preset and skips the Hammond registration.
                bool hybrid = tone.Organ16FlagsDefault != 0;
                byte mode = (byte)(tone.Extra == 1 ? AURA_REG_ORGAN16_MODE_DIGITAL : AURA_REG_ORGAN16_MODE_HAMMOND);
                byte preset = (byte)tone.Value;
                if (hybrid)
                {
                    writes.AddRange(AuraRegisters.BuildOrgan16KeyboardHybridRegistration(preset));
                }
                else if (mode == AURA_REG_ORGAN16_MODE_HAMMOND)
                {
                    // The Hammond registration is written on the channel itself, using the patch's
                    // drawbars or the preset table's. The voice's preset argument then becomes
                    // that channel number, while digital mode keeps tone.Value.
                    writes.AddRange(AuraRegisters.BuildOrgan16Registration(channel, patch?.OrganDrawbars ?? BuildToneOrganDrawbars(preset), patch?.OrganPercussion ?? 56, paramA, patch?.OrganLeakage ?? 12, patch?.OrganChorus ?? 32, 0, 0, 0));
                    preset = channel;
                }

                writes.AddRange(AuraRegisters.BuildOrgan16VoiceState(channel, note, velocity, gate, mode, preset, volume, pan, patch?.Attack ?? 0, patch?.Release ?? 0, 0, paramB, tone.Organ16FlagsDefault));
                break;
        }

        return writes;
    }

    /// <summary>
    /// Fills every index of the channel's wave area, putting the same sample in the low and high
    /// register. A shorter sample array repeats by index modulo its length, so it must not be
    /// empty.
    /// </summary>
    private static IEnumerable<RegisterWrite> BuildWave32CycleWrites(byte channel, byte[] samples) =>
        Enumerable.Range(0, (int)AURA_REG_CH_WAVE32_STRIDE).SelectMany(index => new RegisterWrite[]
        {
            new((ushort)(AURA_REG_CH_WAVE32_DATA_LO_BASE + (channel * AURA_REG_CH_WAVE32_STRIDE) + index), samples[index % samples.Length]),
            new((ushort)(AURA_REG_CH_WAVE32_DATA_HI_BASE + (channel * AURA_REG_CH_WAVE32_STRIDE) + index), samples[index % samples.Length]),
        });

    /// <summary>Every gate off and the PCM audition voice stopped, before a new audition.</summary>
    private async Task<bool> ResetTonePreviewVoicesAsync()
    {
        // With every gate off, the preset cache is emptied so the next Wave32 audition sends its
        // cycle again.
        Array.Clear(_routedWave32AppliedPresets, 0, _routedWave32AppliedPresets.Length);
        return await _client.SendBatchFastAsync(AuraRegisters.AllGatesOff.Concat(BuildPcmWtAuditionOffWrites()).ToArray(), CancellationToken.None);
    }

    /// <summary>The extended envelopes (APG_ENV_EXT, PWM32_ENV) need firmware 1.016 or later.</summary>
    private Task EnsureExtendedEnvelopeFirmwareAsync(IReadOnlyList<RegisterWrite> writes)
    {
        // Any write between AURA_REG_APG_ENV_EXT_BASE and AURA_REG_PWM32_ENV_END counts. Versions
        // are compared as ordinal strings, and a missing version counts as empty, so it is
        // refused.
        bool extended = writes.Any(write => write.Address >= AURA_REG_APG_ENV_EXT_BASE && write.Address <= AURA_REG_PWM32_ENV_END);
        if (extended && string.CompareOrdinal(_firmwareVersionInfo?.Version ?? string.Empty, MinimumApgCustomToneFirmwareVersion) < 0)
        {
            // The method is not async, so this exception is thrown at the call itself, not inside
            // a returned Task.
            throw new InvalidOperationException($"This tone's envelope needs AURA firmware {MinimumApgCustomToneFirmwareVersion} or later.");
        }

        return Task.CompletedTask;
    }

    private void SetRawSenderText(string text)
    {
        // The text is kept in the field even before the text box exists.
        _rawSenderText = text;
        if (_rawTextBox is not null) _rawTextBox.Text = text;
    }

    private async Task<bool> SendPcmFlashPlayRegisterAsync(int slot, byte volume, byte pan, bool waveMode, byte note, CancellationToken cancellationToken)
    {
        // The serial is bumped before every flash audition send.
        _pcmWtAuditionSerial++;
        var writes = AuraRegisters.BuildPcmFlashPlay(slot, volume, pan, waveMode, note, ToneAuditionOwner);
        return await _client.SendBatchFastAsync(writes, cancellationToken);
    }

    private Task SendPcmWtAuditionOffAsync() => _client.SendBatchFastAsync(BuildPcmWtAuditionOffWrites(), CancellationToken.None);

    /// <summary>
    /// The owner register comes before the stop-by-owner command in the same batch.
    /// </summary>
    private static RegisterWrite[] BuildPcmWtAuditionOffWrites() =>
    [
        new((ushort)AURA_REG_PCM_WT_OWNER, ToneAuditionOwner),
        new((ushort)AURA_REG_PCM_FLASH_COMMAND, (byte)AURA_REG_PCM_FLASH_COMMAND_WAVE_STOP_OWNER),
    ];

    /// <summary>Ex offsets 0-5: attack, hold, decay, sustain, release and envelope mode.</summary>
    private static bool IsToneEnvOffset(ushort offset) => offset <= AURA_REG_CH_EX_ENV_MODE_OFFSET;

    /// <summary>
    /// Counts the rows whose engine is not APG, for the status line.
    /// </summary>
    private int CountMidiEngineSelections() => _midiEngineSelections.Count(engine => engine != MidiMelodicEngineKind.Apg32);

    private void UpdateMidiEngineSelectionStatus(int count, string? detail = null)
    {
        if (_midiEngineStatusLabel is null) return;
        _midiEngineStatusLabel.Text = $"{count} of {ChannelCount} rows on other engines than APG" + (detail is null ? string.Empty : " - " + detail);
    }

    private int SelectedPcmDrumFlashSlotIndex()
    {
        // The list selection wins, then the 1-based slot numeric minus one, then 0 when neither
        // control exists. The result is clamped into the drum slot range, so numeric 5 gives index
        // 4.
        int index = _pcmDrumFlashListView?.SelectedIndices.Count > 0
            ? _pcmDrumFlashListView.SelectedIndices[0]
            : (int?)_pcmDrumFlashSlotNumeric?.Value - 1 ?? 0;
        return Math.Clamp(index, 0, (int)AURA_PCM_DRUM_SLOT_COUNT - 1);
    }

    private void StopPcmDrumFlashLocalAudition()
    {
        // Does nothing when no local player exists.
        _pcmDrumFlashAuditionPlayer?.Stop();
        _pcmDrumFlashAuditionPlayer?.Dispose();
        _pcmDrumFlashAuditionPlayer = null;
    }

    private MidiPcmDrumSlotSource CurrentMidiPcmDrumSlotSource() => CreateCurrentMidiPcmDrumSlotSource(false);

    /// <summary>
    /// Prefers the loaded file's rhythm source, and uses the current slot source when there is no
    /// file or none was recorded.
    /// </summary>
    private Task<bool> EnsureLoadedPcmDrumFlashPackAsync() =>
        EnsurePcmDrumFlashPackForLoadedFileAsync(_loadedVgm, _loadedVgm?.MidiRhythmSource ?? CurrentMidiPcmDrumSlotSource());

    /// <summary>The tone a row plays now on its engine, for the dialog to start from.</summary>
    private ToneComboOption CurrentToneOption(int row, MidiMelodicEngineKind engine, IReadOnlyList<ToneComboOption> options)
    {
        int channel = MidiEngineSelection.MidiChannelForVoice(row);
        // A stored user patch is found again by name. The Wave32 preset is read per row, while the
        // other engines read per MIDI channel. options must not be empty, since options[0] is the
        // fallback.
        if (_selectedUserTones.TryGetValue((row, engine), out var patch)) return options.FirstOrDefault(option => option.UserPatch?.Name == patch.Name) ?? options[0];
        int value = engine switch
        {
            MidiMelodicEngineKind.Apg32 => _midiChannelApgWaveforms[channel],
            MidiMelodicEngineKind.Wave32 => _channelWave32Presets[row],
            MidiMelodicEngineKind.Sid16 => _midiChannelSid16Waveforms[channel],
            MidiMelodicEngineKind.Organ16 => _midiChannelOrgan16Presets[channel],
            MidiMelodicEngineKind.PcmWavetable => _midiChannelPcmWaveSlots[channel],
            _ => 0,
        };
        // Organ options tell the modes apart by Extra: 1 for digital, 0 for Hammond.
        int extra = engine == MidiMelodicEngineKind.Organ16 && _midiChannelOrgan16Modes[channel] == AURA_REG_ORGAN16_MODE_DIGITAL ? 1 : 0;
        return options.FirstOrDefault(option => option.UserPatch is null && option.Value == value && option.Extra == extra) ?? options[0];
    }

    private async Task OpenChannelToneDialogAsync(int row)
    {
        var engine = _midiEngineSelections[row];
        // For the PCM wavetable, only slots with Wave on in the current flash pack are offered. If
        // none qualify, the method stops with a status message.
        var options = engine == MidiMelodicEngineKind.PcmWavetable
            ? ToneComboOption.OptionsFor(engine).Where(option => _pcmDrumFlashPack.GetSlot(option.Value).WaveEnabled).ToArray()
            : ToneComboOption.OptionsFor(engine);
        if (options.Count == 0)
        {
            UpdateMidiEngineSelectionStatus(CountMidiEngineSelections(), "No PCM Flash slot has Wave on");
            return;
        }

        int channel = MidiEngineSelection.MidiChannelForVoice(row);
        var current = CurrentToneOption(row, engine, options);
        // Parameters come from the channel's stored state where the engine keeps them, else from
        // the tone's default, else 128.
        byte paramA = engine switch
        {
            MidiMelodicEngineKind.Apg32 => _midiChannelApgDuties[channel],
            MidiMelodicEngineKind.Pwm32 => _midiChannelPwm32Duties[channel],
            MidiMelodicEngineKind.Sid16 => _midiChannelSid16Duties[channel],
            _ => current.ParamADefault ?? 128,
        };
        byte paramB = engine switch
        {
            MidiMelodicEngineKind.Pwm32 => _midiChannelPwm32DutyLfoDepths[channel],
            MidiMelodicEngineKind.Sid16 => _midiChannelSid16FilterCutoffs[channel],
            MidiMelodicEngineKind.Organ16 => _midiChannelOrgan16RotarySends[channel],
            _ => current.ParamBDefault ?? 128,
        };
        using var dialog = new ChannelToneDialog(row, channel, engine, current, paramA, paramB, options, (tone, a, b) => PreviewTone(row, engine, tone, a, b));
        // Read while the dialog still has its tree: under Mono the selected node is gone once it closes.
        (ToneComboOption Tone, byte A, byte B) chosen = (current, paramA, paramB);
        dialog.FormClosing += (_, _) => chosen = (dialog.SelectedTone, dialog.ParamA, dialog.ParamB);
        // On cancel nothing is stored or sent.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        await ApplyToneToRowAsync(row, engine, chosen.Tone, chosen.A, chosen.B);
    }

    /// <summary>
    /// The row's MIDI channel takes the tone on the engine (the tone is then held against program
    /// changes), and the board's voice gets it at once.
    /// </summary>
    private async Task ApplyToneToRowAsync(int row, MidiMelodicEngineKind engine, ToneComboOption tone, byte paramA, byte paramB)
    {
        int channel = MidiEngineSelection.MidiChannelForVoice(row);
        // A built-in tone removes any stored user patch for this row and engine.
        if (tone.UserPatch is { } patch) _selectedUserTones[(row, engine)] = patch;
        else _selectedUserTones.Remove((row, engine));
        switch (engine)
        {
            case MidiMelodicEngineKind.Apg32:
                _midiChannelApgWaveforms[channel] = (byte)tone.Value;
                _midiChannelApgDuties[channel] = paramA;
                _midiChannelApgToneUserLocked[channel] = true;
                break;
            case MidiMelodicEngineKind.Wave32:
                _channelWave32Presets[row] = (byte)tone.Value;
                _channelWave32ToneUserLocked[row] = true;
                break;
            case MidiMelodicEngineKind.Pwm32:
                _midiChannelPwm32Duties[channel] = paramA;
                _midiChannelPwm32DutyLfoDepths[channel] = paramB;
                _midiChannelPwm32Flags[channel] = paramB != 0 ? (byte)AURA_REG_PWM32_FLAG_DUTY_LFO : (byte)0;
                _midiChannelPwm32ToneUserLocked[channel] = true;
                break;
            case MidiMelodicEngineKind.Sid16:
                _midiChannelSid16Waveforms[channel] = tone.UserPatch?.Waveform ?? (byte)tone.Value;
                _midiChannelSid16Duties[channel] = paramA;
                _midiChannelSid16FilterCutoffs[channel] = paramB;
                _midiChannelSid16ToneUserLocked[channel] = true;
                break;
            case MidiMelodicEngineKind.Organ16:
                _midiChannelOrgan16Modes[channel] = (byte)(tone.Extra == 1 ? AURA_REG_ORGAN16_MODE_DIGITAL : AURA_REG_ORGAN16_MODE_HAMMOND);
                _midiChannelOrgan16Presets[channel] = (byte)tone.Value;
                _midiChannelOrgan16Flags[channel] = tone.Organ16FlagsDefault;
                _midiChannelOrgan16RotarySends[channel] = paramB;
                _midiChannelOrgan16ToneUserLocked[channel] = true;
                break;
            case MidiMelodicEngineKind.PcmWavetable:
                _midiChannelPcmWaveSlots[channel] = (ushort)tone.Value;
                _midiChannelPcmWaveToneUserLocked[channel] = true;
                break;
        }

        // The button caption is cut to 10 characters.
        _channelToneButtons[row].Text = tone.Text.Length > 10 ? tone.Text.Substring(0, 10) : tone.Text;
        UpdateMidiEngineSelectionStatus(CountMidiEngineSelections(), string.Create(CultureInfo.InvariantCulture, $"CH{row + 1} tone {MidiEngineSelection.ShortName(engine)} {tone.Text}"));
        // Without a connection, or for the PCM wavetable, only the stored state changes.
        if (!_client.IsOpen || engine == MidiMelodicEngineKind.PcmWavetable) return;
        var slot = MidiEngineSelection.SlotFor(engine, row);
        // Note 60 at velocity 0 with the gate off loads the tone into the row's voice without
        // sounding it.
        await _client.SendBatchFastAsync(BuildToneVoiceWrites(engine, slot.Channel, 60, 0, _channelVolumes[row], _channelPans[row], tone, paramA, paramB, false), CancellationToken.None);
    }

    /// <summary>The edited cycle goes to the board's wave memory and sounds as a short note.</summary>
    private async Task PreviewToneCycleAsync(AuraTonePatch patch)
    {
        // The tone exists only for this preview. The channel is clamped into the engine's voice
        // count, so 40 on a 16-voice engine gives 15.
        if (!_client.IsOpen) throw new InvalidOperationException("Connect to the AURA board to preview the cycle.");
        var tone = new ToneComboOption(patch.Name, "User", patch.Waveform, paramADefault: patch.Duty, paramBDefault: patch.Detune, userPatch: patch);
        var channel = (byte)Math.Clamp(patch.Channel, 0, ToneControlChannelLimit(patch.Engine) - 1);
        var writes = BuildToneVoiceWrites(patch.Engine, channel, patch.Note, 220, patch.Volume, 128, tone, patch.Duty, patch.Detune, true);
        // Wave32 data writes whose value already matches _toneWaveRamShadow are skipped, and every
        // other write is sent. The shadow is updated for all writes before the send.
        var changed = writes.Where(write => !TryDecodeChannelWave32DataAddress(write.Address, out _, out _) || !_toneWaveRamShadow.TryGetValue(write.Address, out var value) || value != write.Value).ToArray();
        foreach (var write in writes) _toneWaveRamShadow[write.Address] = write.Value;
        await _client.SendBatchFastAsync(changed, CancellationToken.None);
        // The note sounds for 420 ms; then the same voice is rebuilt with velocity 0 and the gate
        // off.
        await Task.Delay(420);
        await _client.SendBatchFastAsync(BuildToneVoiceWrites(patch.Engine, channel, patch.Note, 0, patch.Volume, 128, tone, patch.Duty, patch.Detune, false), CancellationToken.None);
    }

    /// <summary>A 32-sample APG cycle goes to the user wave bank of the channel, one sample at a time.</summary>
    private static IEnumerable<RegisterWrite> BuildApgCustomCycleWrites(byte channel, byte[] samples) =>
        samples.Take(32).SelectMany((sample, index) => new RegisterWrite[]
        {
            new((ushort)AURA_REG_WAVE32_USER_BANK, channel),
            new((ushort)AURA_REG_WAVE32_USER_INDEX, (byte)index),
            new((ushort)AURA_REG_WAVE32_USER_DATA_LO, sample),
            new((ushort)AURA_REG_WAVE32_USER_DATA_HI, sample),
            new((ushort)AURA_REG_WAVE32_COMMAND, (byte)AURA_REG_WAVE32_COMMAND_WRITE_USER_SAMPLE),
        });

    /// <summary>The edited cycle becomes a user tone, offered in the tone dialog's User group.</summary>
    private Task RegisterToneCycleAsync(AuraTonePatch patch)
    {
        UserToneCatalog.Shared.Register(patch);
        // Bumped once for each registration.
        _userToneCacheVersion++;
        AppendLog(string.Create(CultureInfo.InvariantCulture, $"INFO User tone registered: {patch.Name} ({MidiEngineSelection.ShortName(patch.Engine)})."));
        UpdateMidiEngineSelectionStatus(CountMidiEngineSelections(), "User tone " + patch.Name + " registered");
        return Task.CompletedTask;
    }
}
