/*
 * Turns a tone patch's SID16 effect settings into register writes for one channel's block of the
 * effect range, and guards the sending of them. HasRegisters spots any write inside that range,
 * and RequireFirmwareAsync uses it to refuse such a batch when the board reports an older firmware
 * version. A preview length is also derived from the patch's sweep times.
 */
using static AuraHost.Services.AuraFirmwareConstants;

namespace AuraHost.Services;

/// <summary>
/// The SID16 editor effects (pitch sweep, vibrato, pulse and filter LFOs) of a user tone, which the
/// firmware plays from the SID16_FX block.
/// </summary>
internal static class SidEditorEffects
{
    /// <summary>
    /// Compared ordinally, character by character, so "1.015" sorts below this and is refused while
    /// "1.016" and "1.020" pass.
    /// </summary>
    public const string MinimumFirmwareVersion = "1.016";
    /// <summary>
    /// Floor of PreviewDurationMs: a 1000 ms pitch sweep gives 1200 ms, while a 100 ms one still
    /// gives 420 ms.
    /// </summary>
    private const int DefaultPreviewMs = 420;

    public static bool HasRegisters(IReadOnlyList<RegisterWrite> writes) =>
        writes.Any(write => write.Address >= AURA_REG_SID16_FX_BASE && write.Address <= AURA_REG_SID16_FX_END);

    /// <summary>Refuses effect writes that the connected firmware is too old to understand.</summary>
    public static Task RequireFirmwareAsync(AuraRunClient client, IReadOnlyList<RegisterWrite> writes, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (HasRegisters(writes) && string.CompareOrdinal(client.FirmwareVersionInfo?.Version ?? string.Empty, MinimumFirmwareVersion) < 0)
        {
            throw new InvalidOperationException($"SID editor effects need AURA firmware {MinimumFirmwareVersion} or later.");
        }

        // The method is not async, so a refusal or a cancellation throws at the call itself rather
        // than inside the returned task.
        return Task.CompletedTask;
    }

    /// <summary>Long enough to hear the slowest sweep of the tone, and never shorter than a plain preview.</summary>
    public static int PreviewDurationMs(AuraTonePatch patch) =>
        Math.Max(DefaultPreviewMs, Math.Max(patch.SidPitchSweepMs, patch.SidFilterSweepMs) + 200);

    public static IReadOnlyList<RegisterWrite> BuildWrites(byte channel, AuraTonePatch patch)
    {
        // With effects off nothing is built, so the batch holds no SID16_FX write and the firmware
        // check lets it through.
        if (!patch.SidEffectsEnabled) return [];
        // Each channel owns a block of STRIDE registers: channel 2 starts at base + 2 × stride.
        ushort Address(uint offset) => (ushort)(AURA_REG_SID16_FX_BASE + (channel * AURA_REG_SID16_FX_STRIDE) + offset);
        // Signed amounts are clamped and stored as two's complement, so -12 semitones becomes 244.
        // Times go in 10 ms units, so 420 ms becomes 42 and anything over 2550 ms saturates at
        // 255. The enable flag is the last write.
        return
        [
            new(Address(AURA_REG_SID16_FX_PITCH_START_OFFSET), (byte)(sbyte)Math.Clamp(patch.SidPitchSweepSemitones, -48, 48)),
            new(Address(AURA_REG_SID16_FX_PITCH_TIME_OFFSET), (byte)Math.Clamp(patch.SidPitchSweepMs / 10, 0, 255)),
            new(Address(AURA_REG_SID16_FX_PULSE_DEPTH_OFFSET), patch.SidPulseLfoDepth),
            new(Address(AURA_REG_SID16_FX_PULSE_RATE_OFFSET), patch.SidPulseLfoRate),
            new(Address(AURA_REG_SID16_FX_FILTER_DEPTH_OFFSET), patch.SidFilterLfoDepth),
            new(Address(AURA_REG_SID16_FX_FILTER_RATE_OFFSET), patch.SidFilterLfoRate),
            new(Address(AURA_REG_SID16_FX_FILTER_START_OFFSET), (byte)(sbyte)Math.Clamp(patch.SidFilterSweepAmount, -127, 127)),
            new(Address(AURA_REG_SID16_FX_FILTER_TIME_OFFSET), (byte)Math.Clamp(patch.SidFilterSweepMs / 10, 0, 255)),
            new(Address(AURA_REG_SID16_FX_VIBRATO_DEPTH_OFFSET), patch.SidVibratoCents),
            new(Address(AURA_REG_SID16_FX_VIBRATO_RATE_OFFSET), patch.SidVibratoRate),
            new(Address(AURA_REG_SID16_FX_FILTER_MODE_OFFSET), patch.SidFilterMode),
            new(Address(AURA_REG_SID16_FX_FILTER_CUTOFF_OFFSET), patch.FilterCutoff),
            new(Address(AURA_REG_SID16_FX_FILTER_RESONANCE_OFFSET), patch.FilterResonance),
            new(Address(AURA_REG_SID16_FX_FILTER_MIX_OFFSET), patch.FilterMix),
            new(Address(AURA_REG_SID16_FX_ENABLE_OFFSET), 1),
        ];
    }
}
