namespace AuraHost.Services;

/// <summary>Applies output master level for MIDI files vs regular files.</summary>
internal static class MidiOutputLevel
{
    /// <summary>Percentage of the user volume used as master level for MIDI files.</summary>
    public const int ReferencePercent = 25;

    /// <summary>
    /// Matches by extension only, ignoring case, e.g. SONG.MID counts as MIDI.
    /// </summary>
    public static bool IsMidi(string path) =>
        Path.GetExtension(path).Equals(".mid", StringComparison.OrdinalIgnoreCase)
        || Path.GetExtension(path).Equals(".midi", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// <paramref name="userVolume"/> is the live slider value.
    /// For MIDI: scaled to <see cref="ReferencePercent"/> percent, rounded.
    /// For regular files: unchanged.
    /// </summary>
    public static byte Master(byte userVolume, bool midi) =>
        midi ? (byte)((userVolume * ReferencePercent + 50) / 100) :
        userVolume;
}
