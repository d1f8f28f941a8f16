/*
 * Builds the tone choices for each melodic engine: fixed tables of built-in waveforms, presets,
 * pulse widths, oscillator combinations, organ registrations and PCM slots, followed by the user
 * tones for that same engine. Each option carries a numeric Value, an Extra that tells apart
 * entries sharing a Value, optional parameter defaults and, for user tones, the patch itself.
 * Built-in entries display with their Value as a three-digit prefix; user tones display only their
 * name.
 */
using System.Globalization;
using AuraHost.Services;
using static AuraHost.Services.AuraFirmwareConstants;

namespace AuraHost;

/// <summary>
/// One tone an engine can play: a built-in waveform, preset or slot (Value, with Extra telling
/// variants of one value apart), or a user tone from UserToneCatalog.
/// </summary>
internal sealed class ToneComboOption
{
    /// <summary>
    /// Every field of the constants class whose name has the waveform prefix becomes an entry, with
    /// the rest of the name title-cased and the value read through a uint cast, so such a field
    /// must hold a uint. The WAVE32 waveform is filtered out, so it is not offered among the APG32
    /// choices.
    /// </summary>
    private static readonly (string Name, byte Value)[] ApgWaveforms = typeof(AuraFirmwareConstants).GetFields()
        .Where(field => field.Name.StartsWith("AURA_REG_WAVEFORM_", StringComparison.Ordinal))
        .Select(field => (TitleCase(field.Name.Substring("AURA_REG_WAVEFORM_".Length)), (byte)(uint)field.GetValue(null)!))
        .Where(item => item.Item2 != AURA_REG_WAVEFORM_WAVE32)
        .ToArray();

    public ToneComboOption(string text, string group, int value, int extra = 0, byte? paramADefault = null, byte? paramBDefault = null, byte organ16FlagsDefault = 0, AuraTonePatch? userPatch = null)
    {
        Text = text;
        Group = group;
        Value = value;
        Extra = extra;
        ParamADefault = paramADefault;
        ParamBDefault = paramBDefault;
        Organ16FlagsDefault = organ16FlagsDefault;
        UserPatch = userPatch;
    }

    public string Text { get; }
    public string Group { get; }
    public int Value { get; }
    public int SlotValue => Value;
    public int Extra { get; }
    public byte? ParamADefault { get; }
    public byte? ParamBDefault { get; }
    public byte Organ16FlagsDefault { get; }
    public AuraTonePatch? UserPatch { get; }
    /// <summary>
    /// For example, Value 6 with Text "Pulse + Saw" gives "006 Pulse + Saw"; invariant culture
    /// keeps the digits the same under any locale.
    /// </summary>
    public string DisplayText => UserPatch is null ? string.Create(CultureInfo.InvariantCulture, $"{Value:D3} {Text}") : Text;

    public override string ToString() => DisplayText;

    /// <summary>The built-in tones of an engine, then the user's tones for it.</summary>
    public static IReadOnlyList<ToneComboOption> OptionsFor(MidiMelodicEngineKind engine)
    {
        // Value means something different for each engine: a waveform code for APG32, a preset or
        // pulse index for Wave32 and Pwm32 (the duty goes in ParamA: 128, 64, 32), an oscillator
        // mix for Sid16 (Triangle + Saw is 1 + 2 = 3), and a 0-based slot for PCM, shown 1-based.
        // Organ16 Values repeat: Digital entries are told apart by Extra 1, and Hybrid entries
        // share Value and Extra with Full and Jazz, differing only in their organ flag. Any other
        // engine has no built-in tones.
        IEnumerable<ToneComboOption> builtIn = engine switch
        {
            MidiMelodicEngineKind.Apg32 => ApgWaveforms.Select(item => new ToneComboOption(item.Name, item.Name.Contains("Noise") ? "Noise" : "Wave", item.Value, paramADefault: 128, paramBDefault: 128)),
            MidiMelodicEngineKind.Wave32 => Wave32PresetCatalog.Presets.Select((preset, index) => new ToneComboOption(preset.Name, "Wave32", index, paramADefault: 3, paramBDefault: 128)),
            MidiMelodicEngineKind.Pwm32 => new[] { ("Square", 128), ("Pulse 25%", 64), ("Pulse 12.5%", 32) }.Select((item, index) => new ToneComboOption(item.Item1, "Pulse", index, paramADefault: (byte)item.Item2, paramBDefault: 0)),
            MidiMelodicEngineKind.Sid16 => new[] { ("Triangle", 1), ("Saw", 2), ("Triangle + Saw", 3), ("Pulse", 4), ("Pulse + Saw", 6), ("Noise", 8) }.Select(item => new ToneComboOption(item.Item1, "OSC", item.Item2, paramADefault: 128, paramBDefault: 0)),
            MidiMelodicEngineKind.Organ16 =>
                new[] { "Full", "Jazz", "Gospel", "Blues", "Theatre", "Bright", "Flute", "Sub" }.Select((name, index) => new ToneComboOption(name, "Hammond", index, 0, 32, 32))
                    .Concat(new[] { "Digital Organ", "Church", "Reed" }.Select((name, index) => new ToneComboOption(name, "Digital", index, 1, 32, 32)))
                    .Concat(new[] { "Keyboard Hybrid", "Keyboard Hybrid 2" }.Select((name, index) => new ToneComboOption(name, "Hybrid", index, 0, 32, 32, (byte)AURA_REG_ORGAN16_FLAG_KEYBOARD_HYBRID))),
            MidiMelodicEngineKind.PcmWavetable => Enumerable.Range(0, (int)AURA_PCM_DRUM_SLOT_COUNT).Select(slot => new ToneComboOption(string.Create(CultureInfo.InvariantCulture, $"Slot {slot + 1}"), "PCM Flash Wave", slot)),
            _ => [],
        };
        // A user tone uses its waveform as Value and its duty and detune as the parameter
        // defaults.
        var user = UserToneCatalog.Shared.Snapshot()
            .Where(patch => patch.Engine == engine)
            .Select(patch => new ToneComboOption(patch.Name, "User", patch.Waveform, paramADefault: patch.Duty, paramBDefault: patch.Detune, userPatch: patch));
        // Built-in tones come first. The array is materialized here, so the catalog is read once
        // per call.
        return builtIn.Concat(user).ToArray();
    }

    /// <summary>
    /// A suffix such as WHITE_NOISE would become "White Noise"; an empty word from a doubled
    /// underscore is kept as it is.
    /// </summary>
    private static string TitleCase(string name) =>
        string.Join(" ", name.Split('_').Select(word => word.Length == 0 ? word : word.Substring(0, 1) + word.Substring(1).ToLowerInvariant()));
}
