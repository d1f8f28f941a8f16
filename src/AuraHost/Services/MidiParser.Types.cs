/*
 * Holds the value types and mutable helpers that MidiParser works with: per-voice and per-channel
 * playback records, a parsed source-file model with its events, counters gathered while inspecting
 * a file offline, and per-channel routing bookkeeping. Source events come only from the static
 * factories on MidiSourceEvent, which fix what the shared Note and Value slots mean for each kind.
 * Each event also carries its tick, order and track, and Priority gives it a rank of 0 to 2 by
 * kind.
 */
using System.IO.Compression;

namespace AuraHost.Services;

internal static partial class MidiParser
{
    // -------------------------------
    // Immutable playback state types
    // -------------------------------
    private readonly partial record struct MidiVoice : IEquatable<MidiVoice>
    {
        /// <summary>
        /// Splits a voice into its seven members in this fixed order, so any field added to the
        /// voice must also be added here for positional patterns to see it.
        /// </summary>
        public void Deconstruct(out int Key, out long Serial, out byte Velocity, out byte Note, out bool Released, out bool Sustained, out bool SostenutoLatched)
        {
            Key = this.Key;
            Serial = this.Serial;
            Velocity = this.Velocity;
            Note = this.Note;
            Released = this.Released;
            Sustained = this.Sustained;
            SostenutoLatched = this.SostenutoLatched;
        }
    }

    private readonly record struct MidiChannelRenderState(int PitchBend, byte PitchBendRangeSemitones, byte PitchBendRangeCents, byte Modulation, byte ModulationRate, bool PortamentoEnabled, byte PortamentoTime, byte Attack, byte Decay, byte Release, byte FilterCutoff, byte Resonance)
    {
        public int PitchBend { get; init; } = PitchBend;

        public byte PitchBendRangeSemitones { get; init; } = PitchBendRangeSemitones;

        public byte PitchBendRangeCents { get; init; } = PitchBendRangeCents;

        public byte Modulation { get; init; } = Modulation;

        public byte ModulationRate { get; init; } = ModulationRate;

        public bool PortamentoEnabled { get; init; } = PortamentoEnabled;

        public byte PortamentoTime { get; init; } = PortamentoTime;

        public byte Attack { get; init; } = Attack;

        public byte Decay { get; init; } = Decay;

        public byte Release { get; init; } = Release;

        public byte FilterCutoff { get; init; } = FilterCutoff;

        public byte Resonance { get; init; } = Resonance;
    }

    private readonly record struct MidiPitchState(byte Note, byte Detune)
    {
        public byte Note { get; init; } = Note;

        public byte Detune { get; init; } = Detune;
    }

    // -------------------------------
    // Offline MIDI inspection state
    // -------------------------------
    private sealed class MidiEventProbeChannelStats
    {
        public int NoteOnCount;

        public int NoteOffCount;

        public int ControllerCount;

        public int ProgramChangeCount;

        public int PitchBendCount;

        public int ChannelPressureCount;

        public int PolyPressureCount;

        public int MaxVelocity;

        public int MaxActive;

        public Dictionary<int, int> Programs { get; } = [];

        public Dictionary<int, int> Controllers { get; } = [];

        /// <summary>
        /// Nullable so that an event at tick 0 can be told apart from no event having been seen
        /// yet; LastTick has no such marker and starts at 0.
        /// </summary>
        public long? FirstTick;

        public long LastTick;

        /// <summary>
        /// True once any of the seven message counters is above zero; MaxVelocity, MaxActive, the
        /// note range and the ticks play no part in it.
        /// </summary>
        public bool HasEvents => NoteOnCount > 0
                || NoteOffCount > 0
                || ControllerCount > 0
                || ProgramChangeCount > 0
                || PitchBendCount > 0
                || ChannelPressureCount > 0
                || PolyPressureCount > 0;

        /// <summary>
        /// Starts above the 0-127 note range, with MaxNote below it, so the first real note taken
        /// through min and max would replace both bounds.
        /// </summary>
        public int MinNote = 128;

        public int MaxNote = -1;
    }

    /// <summary>
    /// The record is readonly, but Events is a List reference, so the events it holds can still be
    /// added, removed or reordered through any copy.
    /// </summary>
    private readonly record struct MidiSourceFile(int Format, int TrackCount, int ParsedTrackCount, int TicksPerQuarter, int UnsupportedEventCount, List<MidiSourceEvent> Events, IReadOnlyList<string> UnsupportedDetails)
    {
        public int Format { get; init; } = Format;

        public int TrackCount { get; init; } = TrackCount;

        public int ParsedTrackCount { get; init; } = ParsedTrackCount;

        public int TicksPerQuarter { get; init; } = TicksPerQuarter;

        public int UnsupportedEventCount { get; init; } = UnsupportedEventCount;

        public List<MidiSourceEvent> Events { get; init; } = Events;

        public IReadOnlyList<string> UnsupportedDetails { get; init; } = UnsupportedDetails;
    }

    /// <summary>
    /// Note and Value are shared slots whose meaning depends on Kind. Note holds the key,
    /// controller number or program, and Value holds the velocity, tempo, controller value, bend,
    /// pressure or program.
    /// </summary>
    private readonly record struct MidiSourceEvent(long Tick, MidiEventKind Kind, int Channel, byte Note, int Value, int Order, int Track)
    {
        public long Tick { get; init; } = Tick;

        public MidiEventKind Kind { get; init; } = Kind;

        public int Channel { get; init; } = Channel;

        public byte Note { get; init; } = Note;

        public int Value { get; init; } = Value;

        public int Order { get; init; } = Order;

        public int Track { get; init; } = Track;

        /// <summary>
        /// Packs the channel above the low 8 bits and the note into them, for example channel 2
        /// with note 60 gives (2 &lt;&lt; 8) | 60 = 572. A tempo event's channel of -1 gives -256.
        /// </summary>
        public int Key => (Channel << 8) | Note;

        public int Priority
        {
            get
            {
                // Tempo ranks 0. Controllers, program changes, pitch bend, both pressures and
                // note-offs rank 1. Note-ons and any other kind rank 2, so a note-off ranks ahead
                // of a note-on.
                return Kind switch
                {
                    MidiEventKind.Tempo => 0,
                    MidiEventKind.Controller or MidiEventKind.ProgramChange or MidiEventKind.PitchBend or MidiEventKind.ChannelPressure or MidiEventKind.PolyPressure or MidiEventKind.NoteOff => 1,
                    _ => 2,
                };
            }
        }

        // -------------------------------
        // Source MIDI event construction
        // -------------------------------
        public static MidiSourceEvent Tempo(long tick, int tempo, int order = 0, int track = -1)
            => new(tick, MidiEventKind.Tempo, -1, 0, tempo, order, track);

        public static MidiSourceEvent NoteOn(long tick, int channel, byte note, byte velocity, int order = 0, int track = -1)
            => new(tick, MidiEventKind.NoteOn, channel, note, velocity, order, track);

        /// <summary>
        /// No release velocity is kept, and Value is always 0 for a note-off.
        /// </summary>
        public static MidiSourceEvent NoteOff(long tick, int channel, byte note, int order = 0, int track = -1)
            => new(tick, MidiEventKind.NoteOff, channel, note, 0, order, track);

        public static MidiSourceEvent Controller(long tick, int channel, byte controller, byte value, int order = 0, int track = -1)
            => new(tick, MidiEventKind.Controller, channel, controller, value, order, track);

        /// <summary>
        /// The program number is written into both Note and Value.
        /// </summary>
        public static MidiSourceEvent ProgramChange(long tick, int channel, byte program, int order = 0, int track = -1)
            => new(tick, MidiEventKind.ProgramChange, channel, program, program, order, track);

        /// <summary>
        /// The bend is stored as given in Value, with no range check, and note is 0.
        /// </summary>
        public static MidiSourceEvent PitchBend(long tick, int channel, int bend, int order = 0, int track = -1)
            => new(tick, MidiEventKind.PitchBend, channel, 0, bend, order, track);

        public static MidiSourceEvent ChannelPressure(long tick, int channel, byte pressure, int order = 0, int track = -1)
            => new(tick, MidiEventKind.ChannelPressure, channel, 0, pressure, order, track);

        public static MidiSourceEvent PolyPressure(long tick, int channel, byte note, byte pressure, int order = 0, int track = -1)
            => new(tick, MidiEventKind.PolyPressure, channel, note, pressure, order, track);
    }

    private sealed partial class ChannelRouteState
    {
        public int[] counts;

        public bool[] usedRoutes;

        public MidiEngineRoute[] physicalRoutes;

        public List<MidiEngineRoute> mappedRoutes;

        public IReadOnlyList<MidiEngineRoute> routes;

        /// <summary>
        /// A channel at or past the end of counts is reported as unused rather than indexing out of
        /// range.
        /// </summary>
        internal bool IsChannelUsed(int channel)
        {
            return channel < counts.Length && counts[channel] > 0;
        }
    }
}
