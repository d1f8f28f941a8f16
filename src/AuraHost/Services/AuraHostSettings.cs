using System.Text.Json;

namespace AuraHost.Services;

/// <summary>
/// The user's settings, kept as JSON in the local application data folder.
/// </summary>
internal sealed class AuraHostSettings
{
    private const int MidiChannelCount = 16;
    private const int MidiPcmDrumToneCount = 10;
    /// <summary>
    /// Case-insensitive names let a hand-edited file with different property casing still load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    internal static string FilePath { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AuraHost", "settings.json");

    public string PortName { get; set; } = "/tmp/ttyAURA";
    public bool AutoConnect { get; set; } = true;
    public int MelodyGainPercent { get; set; } = 100;
    public int Wave32GainPercent { get; set; } = 100;
    public int SidGainPercent { get; set; } = 100;
    public int OrganGainPercent { get; set; } = 100;
    public int MidiDrumGainPercent { get; set; } = 100;
    public int PcmGainPercent { get; set; } = 100;
    public int DpcmGainPercent { get; set; } = 100;
    public int DdaGainPercent { get; set; } = 100;
    public int PiecePcmGainPercent { get; set; } = 100;
    public int YmFmHostPcmGainPercent { get; set; } = 100;
    public int Ym2151HostPcmGainPercent { get; set; } = 100;
    public int VgmNativePcmGainPercent { get; set; } = 100;
    public Dictionary<string, int> VgmPcmSourceGainPercent { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> ApgSourceGainPercent { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> Wave32SourceGainPercent { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public int C140PitchScalePercent { get; set; } = 100;
    public int[] MidiPcmDrumToneGainPercent { get; set; } = CreateDefaultMidiPcmDrumToneGainPercent();
    public int S98FmDataVolumeBias { get; set; }
    public int PcmPlaybackAlignmentMs { get; set; }
    public bool LowRatePcmUpconvertEnabled { get; set; } = true;
    public bool VgmFmPitchAdsrEmulationEnabled { get; set; }
    public bool Ym2413Vrc7HostPcmEnabled { get; set; }
    public bool OplHostPcmEnabled { get; set; } = true;
    public bool YmFmHostPcmEnabled { get; set; } = true;
    public bool C352PcmOutputEnabled { get; set; } = true;
    public bool WaveMemoryQualityFilterEnabled { get; set; }
    /// <summary>The main window's wave memory quality mode, by its number (1 = normal).</summary>
    public int WaveMemoryQualityMode { get; set; } = 1;
    /// <summary>
    /// Null input gives ten entries of the default: all enabled here, all disabled for pitch below.
    /// </summary>
    public bool[] MidiPcmDrumToneEnabled { get; set; } = NormalizeMidiPcmDrumToneEnabled(null);
    public bool[] MidiPcmDrumTonePitchEnabled { get; set; } = NormalizeMidiPcmDrumTonePitchEnabled(null);
    public bool MidiPcmDrumSlotAssignmentEnabled { get; set; }
    public int[] MidiPcmDrumToneSlots { get; set; } = Enumerable.Repeat(-1, MidiPcmDrumToneCount).ToArray();
    public Dictionary<string, UiWindowLayout> Windows { get; set; } = new(StringComparer.Ordinal);

    public static AuraHostSettings LoadOrCreate()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // A file holding JSON null yields defaults, and properties absent from the file
                // keep their initializer values.
                return JsonSerializer.Deserialize<AuraHostSettings>(File.ReadAllText(FilePath), JsonOptions) ?? new();
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // A damaged or unreadable file starts over from the defaults; the next save replaces it.
        }

        // Writing the defaults creates the file on first run. Save's result is ignored, so an
        // unwritable folder still gives working defaults.
        var settings = new AuraHostSettings();
        settings.Save();
        return settings;
    }

    public bool Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Writing to a temporary file first means a failed write leaves the previous settings
            // untouched.
            var temporary = FilePath + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(this, JsonOptions));
            // File.Move does not replace an existing target, so the old file goes first. A stop
            // between the two steps leaves only the .tmp, and the next load starts from defaults.
            if (File.Exists(FilePath)) File.Delete(FilePath);
            File.Move(temporary, FilePath);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Failure is reported through the result; serialization errors are not caught here.
            return false;
        }
    }

    public static bool[] CreateDefaultMidiInputChannelEnabled() => Enumerable.Repeat(true, MidiChannelCount).ToArray();

    public static IReadOnlyDictionary<string, int> CreateDefaultVgmPcmSourceGainPercent() => new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

    public static IReadOnlyDictionary<string, int> CreateDefaultApgSourceGainPercent() => new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

    public static IReadOnlyDictionary<string, int> CreateDefaultWave32SourceGainPercent() => new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

    public static int[] CreateDefaultMidiPcmDrumToneGainPercent() => Enumerable.Repeat(100, MidiPcmDrumToneCount).ToArray();

    public static bool[] NormalizeMidiPcmDrumToneEnabled(bool[]? enabled) => Normalize(enabled, true);

    public static bool[] NormalizeMidiPcmDrumTonePitchEnabled(bool[]? enabled) => Normalize(enabled, false);

    /// <summary>Drops blank keys and clamps each gain to 0..400 %.</summary>
    public static IEnumerable<KeyValuePair<string, int>> NormalizeVgmPcmSourceGainPercent(IReadOnlyDictionary<string, int>? gains) =>
        (gains ?? CreateDefaultVgmPcmSourceGainPercent())
            .Where(item => !string.IsNullOrWhiteSpace(item.Key))
            .Select(item => new KeyValuePair<string, int>(item.Key.Trim(), Math.Clamp(item.Value, 0, 400)));

    private static bool[] Normalize(bool[]? values, bool fill)
    {
        var normalized = Enumerable.Repeat(fill, MidiPcmDrumToneCount).ToArray();
        // The result always has ten entries: extra input is dropped and missing entries keep fill.
        // Example: [false, false] with fill true gives two false, then eight true.
        values?.Take(MidiPcmDrumToneCount).ToArray().CopyTo(normalized, 0);
        return normalized;
    }
}
