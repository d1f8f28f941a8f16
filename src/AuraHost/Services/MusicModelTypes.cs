namespace AuraHost.Services;

/// <summary>One AURA row of a loaded file: which engine and channel plays it, at what volume and pan.</summary>
internal sealed record AuraChannelMapping(int Row, MidiMelodicEngineKind Engine, byte Channel, byte Volume, byte Pan);

internal readonly record struct MidiEngineSlot(MidiMelodicEngineKind Engine, byte Channel);

/// <summary>One routed voice of a MIDI channel and the engine slots it sounds on.</summary>
internal sealed record MidiEngineRoute(byte Voice, IReadOnlyList<MidiEngineSlot> Slots);

internal enum MidiEventKind
{
    NoteOn,
    NoteOff,
    Controller,
    ProgramChange,
    PitchBend,
    ChannelPressure,
    PolyPressure,
    Tempo,
}

internal sealed record ZipMusicTrack(string Path, string ArchivePath, string ArchiveEntry, int ArchiveEntryIndex);

/// <summary>The PCM flash slot each MIDI drum tone plays; -1 where a tone has no slot.</summary>
internal sealed record MidiPcmDrumSlotSource(IReadOnlyList<int> ToneSlots);

/// <summary>The PCM flash slot that the MIDI PCM wavetable engine plays on each MIDI channel.</summary>
internal sealed record MidiPcmWaveSlotSource(IReadOnlyList<ushort> ChannelSlots);
