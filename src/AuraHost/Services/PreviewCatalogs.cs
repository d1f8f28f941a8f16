namespace AuraHost.Services;

/// <summary>
/// Waveform tables for the tone preview that are not synthesised by ToneWaveformPreview itself.
/// </summary>
internal static class ApgWavePreview
{
    private static readonly byte[] Sine = Enumerable.Range(0, 256)
        .Select(phase => (byte)Math.Clamp((int)Math.Round(128 + (127 * Math.Sin(Math.Tau * phase / 256))), 0, 255))
        .ToArray();

    /// <summary>The 256-point table of a waveform code, or null when the preview synthesises it.</summary>
    public static byte[]? Get(byte waveform) =>
        waveform == AuraFirmwareConstants.AURA_REG_WAVEFORM_SINE ? (byte[])Sine.Clone() : null;
}

/// <summary>The built-in Wave32 cycles: 32 unsigned samples each, centred on 128.</summary>
internal static class Wave32PresetCatalog
{
    public static IReadOnlyList<(string Name, Func<int, double> Shape)> Presets { get; } =
    [
        ("Sine", index => Math.Sin(Math.Tau * index / 32)),
        ("Triangle", index => index < 16 ? (index / 8.0) - 1 : 3 - (index / 8.0)),
        ("Saw", index => (index / 16.0) - 1),
        ("Square", index => index < 16 ? 1 : -1),
        ("Pulse 25%", index => index < 8 ? 1 : -1),
        ("Organ", index => (Math.Sin(Math.Tau * index / 32) + (0.5 * Math.Sin(Math.Tau * 2 * index / 32)) + (0.25 * Math.Sin(Math.Tau * 4 * index / 32))) / 1.75),
    ];

    public static byte[] BuildSamples(byte preset, byte level)
    {
        var shape = Presets[preset % Presets.Count].Shape;
        return Enumerable.Range(0, 32)
            .Select(index => (byte)Math.Clamp((int)Math.Round(128 + (shape(index) * 127 * level / 255)), 0, 255))
            .ToArray();
    }
}
