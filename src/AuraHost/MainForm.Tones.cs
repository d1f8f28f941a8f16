using AuraHost.Services;
using static AuraHost.Services.AuraFirmwareConstants;

namespace AuraHost;

/// <summary>
/// Tone audition on the board: a tone's full voice state on each engine, the PCM flash play block.
/// </summary>
public sealed partial class MainForm
{
    private const byte ToneAuditionOwner = 0xFF;

    private static int ToneControlChannelLimit(MidiMelodicEngineKind engine) => MidiEngineSelection.VoiceCount(engine);

    /// <summary>
    /// The whole voice of a tone: parameter A and B follow ChannelToneDialog's labels (Wave32 depth
    /// and detune, PWM duty and LFO depth, SID duty and cutoff, organ key click and rotary, APG duty
    /// and detune); a user tone brings its own waveform, envelope and effects.
    /// </summary>
    private IReadOnlyList<RegisterWrite> BuildToneVoiceWrites(MidiMelodicEngineKind engine, byte channel, byte note, byte velocity, byte volume, byte pan, ToneComboOption tone, byte paramA, byte paramB, bool gate)
    {
        var patch = tone.UserPatch;
        var writes = new List<RegisterWrite>();
        switch (engine)
        {
            case MidiMelodicEngineKind.Apg32:
                writes.AddRange(AuraRegisters.BuildApgChannelState(channel, note, velocity, gate, (byte)tone.Value, paramB, volume, pan, paramA));
                break;
            case MidiMelodicEngineKind.Wave32:
                channel = (byte)(channel % 16);
                writes.Add(AuraRegisters.BuildChannelVolume(channel, volume));
                writes.Add(AuraRegisters.BuildChannelEx(channel, 16, pan));
                writes.AddRange(patch is null ? BuildRoutedWave32PresetWrites(channel, (byte)tone.Value) : BuildWave32CycleWrites(channel, patch.Samples));
                writes.AddRange(AuraRegisters.BuildDirectChannelState(channel, note, velocity, gate, (byte)Wave32Waveform.Apg, paramB));
                break;
            case MidiMelodicEngineKind.Pwm32:
                writes.AddRange(AuraRegisters.BuildPwm32VoiceState(channel, note, velocity, gate, paramA, volume, pan, detune: patch?.Detune ?? 128, flags: paramB != 0 ? (byte)AURA_REG_PWM32_FLAG_DUTY_LFO : (byte)0, dutyLfoDepth: paramB, dutyLfoRate: patch?.LfoRate ?? 0, waveform: (byte)AURA_REG_PWM32_WAVEFORM_PULSE, presetId: 0));
                break;
            case MidiMelodicEngineKind.Sid16:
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
                bool hybrid = tone.Organ16FlagsDefault != 0;
                byte mode = (byte)(tone.Extra == 1 ? AURA_REG_ORGAN16_MODE_DIGITAL : AURA_REG_ORGAN16_MODE_HAMMOND);
                byte preset = (byte)tone.Value;
                if (hybrid)
                {
                    writes.AddRange(AuraRegisters.BuildOrgan16KeyboardHybridRegistration(preset));
                }
                else if (mode == AURA_REG_ORGAN16_MODE_HAMMOND)
                {
                    writes.AddRange(AuraRegisters.BuildOrgan16Registration(channel, patch?.OrganDrawbars ?? BuildToneOrganDrawbars(preset), patch?.OrganPercussion ?? 56, paramA, patch?.OrganLeakage ?? 12, patch?.OrganChorus ?? 32, 0, 0, 0));
                    preset = channel;
                }

                writes.AddRange(AuraRegisters.BuildOrgan16VoiceState(channel, note, velocity, gate, mode, preset, volume, pan, patch?.Attack ?? 0, patch?.Release ?? 0, 0, paramB, tone.Organ16FlagsDefault));
                break;
        }

        return writes;
    }

    private static IEnumerable<RegisterWrite> BuildWave32CycleWrites(byte channel, byte[] samples) =>
        Enumerable.Range(0, (int)AURA_REG_CH_WAVE32_STRIDE).SelectMany(index => new RegisterWrite[]
        {
            new((ushort)(AURA_REG_CH_WAVE32_DATA_LO_BASE + (channel * AURA_REG_CH_WAVE32_STRIDE) + index), samples[index % samples.Length]),
            new((ushort)(AURA_REG_CH_WAVE32_DATA_HI_BASE + (channel * AURA_REG_CH_WAVE32_STRIDE) + index), samples[index % samples.Length]),
        });

    /// <summary>Every gate off and the PCM audition voice stopped, before a new audition.</summary>
    private async Task<bool> ResetTonePreviewVoicesAsync()
    {
        Array.Clear(_routedWave32AppliedPresets, 0, _routedWave32AppliedPresets.Length);
        var writes = GateMaskBlocks
            .SelectMany(block => Enumerable.Range(0, (int)block.ByteCount).Select(index => new RegisterWrite((ushort)(block.ClearBase + index), 0xFF)))
            .Concat(BuildPcmWtAuditionOffWrites())
            .ToArray();
        return await _client.SendBatchFastAsync(writes, CancellationToken.None);
    }

    /// <summary>The extended envelopes (APG_ENV_EXT, PWM32_ENV) need firmware 1.016 or later.</summary>
    private Task EnsureExtendedEnvelopeFirmwareAsync(IReadOnlyList<RegisterWrite> writes)
    {
        bool extended = writes.Any(write => write.Address >= AURA_REG_APG_ENV_EXT_BASE && write.Address <= AURA_REG_PWM32_ENV_END);
        if (extended && string.CompareOrdinal(_firmwareVersionInfo?.Version ?? string.Empty, MinimumApgCustomToneFirmwareVersion) < 0)
        {
            throw new InvalidOperationException($"This tone's envelope needs AURA firmware {MinimumApgCustomToneFirmwareVersion} or later.");
        }

        return Task.CompletedTask;
    }

    private void SetRawSenderText(string text)
    {
        _rawSenderText = text;
        if (_rawTextBox is not null) _rawTextBox.Text = text;
    }

    private async Task<bool> SendPcmFlashPlayRegisterAsync(int slot, byte volume, byte pan, bool waveMode, byte note, CancellationToken cancellationToken)
    {
        _pcmWtAuditionSerial++;
        RegisterWrite[] writes =
        [
            new((ushort)AURA_REG_PCM_FLASH_SLOT_HIGH, (byte)(slot >> 8)),
            new((ushort)AURA_REG_PCM_FLASH_SLOT, (byte)slot),
            new((ushort)AURA_REG_PCM_FLASH_VOLUME, volume),
            new((ushort)AURA_REG_PCM_FLASH_PAN, pan),
            new((ushort)AURA_REG_PCM_FLASH_MODE, (byte)(waveMode ? AURA_REG_PCM_FLASH_MODE_WAVE : AURA_REG_PCM_FLASH_MODE_DRUM)),
            new((ushort)AURA_REG_PCM_FLASH_NOTE, note),
            new((ushort)AURA_REG_PCM_WT_OWNER, ToneAuditionOwner),
            new((ushort)AURA_REG_PCM_WT_KEY, note),
            new((ushort)AURA_REG_PCM_FLASH_COMMAND, (byte)AURA_REG_PCM_FLASH_COMMAND_PLAY),
        ];
        return await _client.SendBatchFastAsync(writes, cancellationToken);
    }

    private Task SendPcmWtAuditionOffAsync() => _client.SendBatchFastAsync(BuildPcmWtAuditionOffWrites(), CancellationToken.None);

    private static RegisterWrite[] BuildPcmWtAuditionOffWrites() =>
    [
        new((ushort)AURA_REG_PCM_WT_OWNER, ToneAuditionOwner),
        new((ushort)AURA_REG_PCM_FLASH_COMMAND, (byte)AURA_REG_PCM_FLASH_COMMAND_WAVE_STOP_OWNER),
    ];

    /// <summary>Ex offsets 0-5: attack, hold, decay, sustain, release and envelope mode.</summary>
    private static bool IsToneEnvOffset(ushort offset) => offset <= AURA_REG_CH_EX_ENV_MODE_OFFSET;

    private int CountMidiEngineSelections() => _midiEngineSelections.Count(engine => engine != MidiMelodicEngineKind.Apg32);

    private void UpdateMidiEngineSelectionStatus(int count, string? detail = null)
    {
        if (_midiEngineStatusLabel is null) return;
        _midiEngineStatusLabel.Text = $"{count} of {ChannelCount} rows on other engines than APG" + (detail is null ? string.Empty : " - " + detail);
    }

    private int SelectedPcmDrumFlashSlotIndex()
    {
        int index = _pcmDrumFlashListView?.SelectedIndices.Count > 0
            ? _pcmDrumFlashListView.SelectedIndices[0]
            : (int?)_pcmDrumFlashSlotNumeric?.Value - 1 ?? 0;
        return Math.Clamp(index, 0, (int)AURA_PCM_DRUM_SLOT_COUNT - 1);
    }

    private void StopPcmDrumFlashLocalAudition()
    {
        _pcmDrumFlashAuditionPlayer?.Stop();
        _pcmDrumFlashAuditionPlayer?.Dispose();
        _pcmDrumFlashAuditionPlayer = null;
    }

    private MidiPcmDrumSlotSource CurrentMidiPcmDrumSlotSource() => CreateCurrentMidiPcmDrumSlotSource(false);

    private Task<bool> EnsureLoadedPcmDrumFlashPackAsync() =>
        EnsurePcmDrumFlashPackForLoadedFileAsync(_loadedVgm, _loadedVgm?.MidiRhythmSource ?? CurrentMidiPcmDrumSlotSource());

    /// <summary>A file that plays no PCM drum flash slot needs nothing on the board's flash.</summary>
    private Task<bool> EnsurePcmDrumFlashPackForLoadedFileAsync(VgmFile? file, MidiPcmDrumSlotSource slotSource, bool forLiveMidi = false) =>
        Task.FromResult(true);
}
