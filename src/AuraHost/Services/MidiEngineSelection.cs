namespace AuraHost.Services;

/// <summary>
/// The engine each of the 32 rows plays on. A row keeps its own channel number on the engine, wrapped
/// to the engine's voice count, so a row routed to the engine its source already uses stays where it is.
/// </summary>
internal sealed class MidiEngineSelection
{
    public MidiEngineSelection(IReadOnlyList<MidiMelodicEngineKind> rowEngines, IReadOnlyList<bool>? suppressedRows = null)
    {
        RowEngines = rowEngines.ToArray();
        Routes = Enumerable.Range(0, RowEngines.Count)
            .Where(row => suppressedRows is null || !suppressedRows[row])
            .Select(row => new MidiEngineRoute((byte)row, [SlotForRow(row)]))
            .ToArray();
    }

    public IReadOnlyList<MidiMelodicEngineKind> RowEngines { get; }

    public IReadOnlyList<MidiEngineRoute> Routes { get; }

    public MidiEngineSlot SlotForRow(int row) => SlotFor(RowEngines[row], row);

    public static MidiEngineSlot SlotFor(MidiMelodicEngineKind engine, int row) => new(engine, (byte)(row % VoiceCount(engine)));

    public static int VoiceCount(MidiMelodicEngineKind engine) =>
        engine is MidiMelodicEngineKind.Apg32 or MidiMelodicEngineKind.Pwm32 ? 32 : 16;

    /// <summary>Rows 0-15 and 16-31 both follow MIDI channels 1-16.</summary>
    public static byte MidiChannelForVoice(int row) => (byte)(row % MidiFilterSettings.MidiChannelCount);

    public static string ShortName(MidiMelodicEngineKind engine) => engine switch
    {
        MidiMelodicEngineKind.Wave32 => "W32",
        MidiMelodicEngineKind.PcmWavetable => "PCM WT",
        MidiMelodicEngineKind.Apg32 => "APG",
        MidiMelodicEngineKind.Pwm32 => "PWM",
        MidiMelodicEngineKind.Sid16 => "SID",
        MidiMelodicEngineKind.Organ16 => "ORG",
        _ => engine.ToString(),
    };
}
