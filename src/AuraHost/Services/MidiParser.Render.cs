/*
 * Turns a parsed MIDI file into a timed stream of AURA register batches, waits and PCM drum plays.
 * Load reads and checks the file, builds the optional PCM drum kit, runs a MidiRenderer over the
 * sorted events, and wraps the result with statistics and a notes line. The renderer keeps
 * controller and voice state for each MIDI channel. It queues register writes in one batch and
 * flushes the batch into an event whenever time advances or a PCM drum plays, so writes land
 * before the Wait that follows them. ChannelRouteState ties MIDI channels to the selection's rows
 * and records which rows sounded.
 */
using System.Globalization;
using System.Text;
using static AuraHost.Services.AuraFirmwareConstants;

namespace AuraHost.Services;

internal static partial class MidiParser
{
    /// <summary>
    /// The output clock for every Wait and for the lengths of noise drums.
    /// </summary>
    private const int SampleRate = 44_100;
    /// <summary>
    /// Microseconds per quarter note until the first tempo event: 120 beats a minute.
    /// </summary>
    private const int DefaultTempo = 500_000;
    /// <summary>The master slider's default; a MIDI file plays at MidiOutputLevel's share of it.</summary>
    private const byte DefaultUserVolume = 200;

    /// <summary>
    /// Every channel starts from this value; changes go through with-expressions, so a channel
    /// never alters the shared default.
    /// </summary>
    private static readonly MidiChannelRenderState DefaultRenderState = new(0, 2, 0, 0, 128, false, 0, 0, 0, 0, 0, 0);

    /// <summary>APG waveform of each GM family of 16 programs (piano, organ/guitar, bass/strings, ...).</summary>
    private static readonly uint[] ApgFamilyWaveforms =
    [
        AURA_REG_WAVEFORM_TRIANGLE, AURA_REG_WAVEFORM_ORGAN1, AURA_REG_WAVEFORM_SAW01, AURA_REG_WAVEFORM_SAW_DOWN,
        AURA_REG_WAVEFORM_SQUARE, AURA_REG_WAVEFORM_PULSE_SQUARE, AURA_REG_WAVEFORM_SINE, AURA_REG_WAVEFORM_TRAPEZOID,
    ];

    /// <summary>
    /// Reads a .mid/.midi file and renders it onto the board's engines (see MidiRenderer). A file
    /// with no MThd signature is an unsupported source; a broken one throws InvalidDataException.
    /// </summary>
    internal static VgmFile Load(
        string path, bool pcmDrumsEnabled, MidiPcmDrumSlotSource drumSlotSource, bool[] drumToneEnabled, bool[] drumTonePitchEnabled,
        MidiFilterSettings filter, MidiPcmWaveSlotSource? waveSlotSource, MidiEngineSelection engineSelection, bool keepToneSelection)
    {
        // The whole file is read at once; the MThd check comes before parsing, so a non-MIDI file
        // is reported as unsupported rather than malformed.
        byte[] data = File.ReadAllBytes(path);
        if (data.Length < 4 || Encoding.ASCII.GetString(data, 0, 4) != "MThd")
        {
            throw new UnsupportedMusicSourceException(Path.GetExtension(path).ToLowerInvariant(), "no MThd header");
        }
        var source = ReadSourceFile(data, Path.GetFileName(path), out string? trackName);
        // The gain array is empty, so every tone counts as 100 %; with PCM drums off, or no tone
        // with a slot, channel 10 plays only noise drums.
        var kit = pcmDrumsEnabled ? MidiPcmDrumKit.TryLoadDefault(drumToneEnabled, drumTonePitchEnabled, [], drumSlotSource) : null;
        var renderer = new MidiRenderer(source, filter, engineSelection, waveSlotSource, kit, keepToneSelection);
        // Run fills Stats, Routes, Map and the counters read below, so it must come first.
        var events = renderer.Run();

        var stats = renderer.Stats;
        // The short engine names of the rows that sounded, in first-use order without repeats; the
        // drum kinds that played are appended after them.
        var converted = renderer.Routes.mappedRoutes.Select(route => MidiEngineSelection.ShortName(route.Slots[0].Engine)).Distinct().ToList();
        if (renderer.NoiseDrumHits > 0) converted.Add("Noise drums");
        if (renderer.PcmDrumHits > 0) converted.Add("PCM drums");
        // The invariant culture keeps the numbers in the notes free of locale separators.
        string notes = string.Create(CultureInfo.InvariantCulture,
            $"MIDI format {source.Format}, {source.ParsedTrackCount} tracks, {source.TicksPerQuarter} ticks per quarter; up to {stats.Limit} voices per channel on {stats.MaxRoutedVoices} rows, peak {stats.MaxTotal} ({stats.MaxMelodic} melodic, {stats.MaxFallbackDrums} noise drums) at tick {stats.PeakTick}, {stats.VoiceStealCount} voice steals")
            + (source.UnsupportedDetails.Count > 0 ? "; skipped: " + string.Join(", ", source.UnsupportedDetails) : "");
        // The write count adds one for each PCM drum hit to the flushed register writes; the title
        // falls back to the file name when the track has no name.
        return new VgmFile(
            path, 0, renderer.TotalWait, events, renderer.Writes + renderer.PcmDrumHits, source.UnsupportedEventCount, ["MIDI"], converted,
            auraChannelMap: renderer.Map,
            metadata: new VgmMetadata(string.IsNullOrEmpty(trackName) ? Path.GetFileName(path) : trackName!, "", "MIDI", "", "", "", notes))
        {
            // PCM drums are requested only when at least one drum actually played from flash.
            MidiPcmDrumsRequested = renderer.PcmDrumHits > 0,
            MidiRhythmSource = drumSlotSource,
        };
    }

    /// <summary>
    /// Turns a pitch-bent MIDI note into the engines' note and detune: the bend times its RPN 0
    /// range, rounded to a note, with the rest as detune in cents around 128.
    /// </summary>
    private static MidiPitchState Pitch(byte note, MidiChannelRenderState state)
    {
        // Example: note 60, bend 2048, range 2 semitones and 0 cents gives 60 + 0.25 * 2 = 60.5.
        double semitones = note + (state.PitchBend / 8192.0 * (state.PitchBendRangeSemitones + (state.PitchBendRangeCents / 100.0)));
        // Midpoints round away from zero, so 60.5 becomes 61, leaving -0.5 semitone, which is 50
        // cents below the detune centre.
        int whole = (int)Math.Round(semitones, MidpointRounding.AwayFromZero);
        // The note is clamped to 0..127 and the detune to a byte, so very wide bends pin at the
        // ends.
        return new((byte)Math.Clamp(whole, 0, 127), (byte)Math.Clamp((int)AURA_DETUNE_CENTER + (int)Math.Round((semitones - whole) * 100), 0, 255));
    }

    /// <summary>
    /// A program's tone, by its GM family of 16 (program / 16): the APG waveform above, a Wave32
    /// preset, a SID waveform (triangle, pulse or saw) or an organ preset. PWM32 and PCM wavetable
    /// keep their own tone.
    /// </summary>
    private static byte Tone(MidiMelodicEngineKind engine, byte program)
    {
        // Programs are 0..127, so the family is 0..7 and indexes the eight APG entries; for
        // example, program 33 is family 2, which gives APG the third waveform, SID the saw and
        // Organ16 preset 2.
        int family = program / 16;
        return (byte)(engine switch
        {
            MidiMelodicEngineKind.Apg32 => ApgFamilyWaveforms[family],
            MidiMelodicEngineKind.Wave32 => (uint)(family % Wave32PresetCatalog.Presets.Count),
            MidiMelodicEngineKind.Sid16 => family switch { 0 or 6 => AURA_REG_SID16_WAVEFORM_TRIANGLE, 2 or 3 => AURA_REG_SID16_WAVEFORM_SAW, _ => AURA_REG_SID16_WAVEFORM_PULSE },
            MidiMelodicEngineKind.Organ16 => (uint)family,
            _ => 0u,
        });
    }

    private sealed partial class ChannelRouteState
    {
        /// <summary>
        /// routes and physicalRoutes are the selection's routes (rows not suppressed); counts holds
        /// the note-ons of each MIDI channel; usedRoutes marks the physical routes that sounded, and
        /// mappedRoutes lists them in the order they first did.
        /// </summary>
        public ChannelRouteState(MidiEngineSelection selection, IEnumerable<MidiSourceEvent> events)
        {
            // Suppressed rows are already left out of the selection's routes.
            routes = selection.Routes;
            physicalRoutes = routes.ToArray();
            usedRoutes = new bool[physicalRoutes.Length];
            mappedRoutes = [];
            counts = new int[MidiFilterSettings.MidiChannelCount];
            // Note-ons are counted over the whole file before rendering, whatever the filter later
            // allows.
            foreach (var e in events.Where(e => e.Kind == MidiEventKind.NoteOn)) counts[e.Channel]++;
        }

        /// <summary>
        /// Rows c and c + 16 both follow channel c, so a channel gets its routed rows in row order,
        /// one for each of those rows that is not suppressed.
        /// </summary>
        public MidiEngineRoute[] ForChannel(int channel) =>
            physicalRoutes.Where(route => MidiEngineSelection.MidiChannelForVoice(route.Voice) == channel).ToArray();

        /// <summary>True the first time a route sounds.</summary>
        public bool MarkUsed(MidiEngineRoute route)
        {
            // ForChannel hands out entries of this same array, so the lookup finds the route that
            // NoteOn passes in.
            int index = Array.IndexOf(physicalRoutes, route);
            if (usedRoutes[index]) return false;
            usedRoutes[index] = true;
            mappedRoutes.Add(route);
            return true;
        }
    }

    /// <summary>The controller state of one MIDI channel and the voices it sounds on.</summary>
    private sealed class MidiChannelState(int index, MidiEngineRoute[] routes)
    {
        public readonly int Index = index;
        public readonly MidiEngineRoute[] Routes = routes;
        /// <summary>
        /// Voice slot i sounds on Routes[i]; null marks a free slot.
        /// </summary>
        public readonly MidiVoice?[] Voices = new MidiVoice?[routes.Length];
        public MidiChannelRenderState Render = DefaultRenderState;
        /// <summary>
        /// The MIDI defaults: volume 100, expression 127, centred pan 64 and program 0.
        /// </summary>
        public byte Volume = 100, Expression = 127, Pan = 64, Program;
        public bool Sustain, Sostenuto;
        /// <summary>The selected RPN (MSB &lt;&lt; 7 | LSB); 0x3FFF is none.</summary>
        public int Rpn = 0x3FFF;

        /// <summary>
        /// Example: volume 100 and expression 127 give 100 * 127 * 2 / 127 = 200; both at 127 give
        /// 254.
        /// </summary>
        public byte VolumeByte => (byte)Math.Min(255, Volume * Expression * 2 / 127);

        /// <summary>
        /// MIDI pan 0..127 is doubled, so the centre 64 becomes 128.
        /// </summary>
        public byte PanByte => (byte)(Pan * 2);
    }

    /// <summary>
    /// Plays the sorted events in one loop, with a Wait before each new tick (tempo map at 44,100
    /// samples a second). Voice rule: a MIDI channel sounds on the routed rows whose
    /// MidiChannelForVoice is that channel (row c and row c + 16, so up to two voices), each on its
    /// row's engine slot; a note takes the voice already on its key, else a free one, else steals
    /// the oldest released voice, else the oldest (VoiceStealCount). Channel 10 is drums only: PCM
    /// drum events where the kit has the tone's slot, noise drums on direct channels 13..15 otherwise.
    /// </summary>
    private sealed class MidiRenderer
    {
        private readonly MidiSourceFile _source;
        private readonly MidiFilterSettings _filter;
        private readonly MidiPcmWaveSlotSource? _waveSlots;
        private readonly MidiPcmDrumKit? _kit;
        private readonly bool _keepTone;
        private readonly MidiChannelState[] _channels;
        private readonly List<VgmEvent> _events = [];
        private readonly List<RegisterWrite> _batch = [];
        private readonly List<MidiDrumCutoff> _cutoffs = [];
        /// <summary>Per noise drum channel 13..15: the serial of its latest hit, 0 once cut off.</summary>
        private readonly long[] _noiseDrumSerials = new long[3];
        /// <summary>
        /// The last preset loaded into each direct Wave32 channel; -1 forces the first load.
        /// </summary>
        private readonly int[] _wave32Presets = Enumerable.Repeat(-1, (int)AURA_WAVE_VOICE_COUNT).ToArray();
        /// <summary>
        /// _tick is the MIDI time already turned into samples; _serial ages voices and drum hits
        /// alike; _emittedSamples counts the whole samples already written as Waits.
        /// </summary>
        private long _tick, _serial, _emittedSamples;
        /// <summary>
        /// The exact sample position is kept as a fraction, so rounding does not drift over many
        /// ticks.
        /// </summary>
        private double _exactSamples;
        private int _tempo = DefaultTempo;

        public MidiRenderer(MidiSourceFile source, MidiFilterSettings filter, MidiEngineSelection selection, MidiPcmWaveSlotSource? waveSlots, MidiPcmDrumKit? kit, bool keepTone)
        {
            (_source, _filter, _waveSlots, _kit, _keepTone) = (source, filter, waveSlots, kit, keepTone);
            // The route state sees every source event, before any filtering.
            Routes = new ChannelRouteState(selection, source.Events);
            _channels = Enumerable.Range(0, MidiFilterSettings.MidiChannelCount)
                .Select(channel => new MidiChannelState(channel, channel == DrumChannel ? [] : Routes.ForChannel(channel)))
                .ToArray();
            // The first field takes the largest number of routes any channel has.
            Stats = new MidiPolyphonyStats(_channels.Max(channel => channel.Routes.Length), 0, 0, 0, 0, 0, 0);
        }

        public ChannelRouteState Routes { get; }
        public MidiPolyphonyStats Stats { get; private set; }
        public List<AuraChannelMapping> Map { get; } = [];
        public int Writes { get; private set; }
        public int TotalWait { get; private set; }
        public int PcmDrumHits { get; private set; }
        public int NoiseDrumHits { get; private set; }

        public IReadOnlyList<VgmEvent> Run()
        {
            // The first batch sets the master volume; it is flushed with the first Wait, or at the
            // end.
            _batch.Add(new((ushort)AURA_REG_MASTER_VOLUME, MidiOutputLevel.Master(DefaultUserVolume, true)));
            // Drums need the channel filter, the drum switch and the route state's check for
            // channel 10; without all three, channel 10 events are dropped.
            bool drums = _filter.AllowsChannel(DrumChannel) && _filter.AllowsDrumChannel && Routes.IsChannelUsed(DrumChannel);
            // Noise channels 13..15 are prepared once, gated off, before any event.
            if (drums) _batch.AddRange(BuildLiveDrumSetup());
            foreach (var e in _source.Events)
            {
                // Drum cutoffs due by this event are written first, each at its own tick.
                CutOffDrumsUntil(e.Tick);
                AdvanceTo(e.Tick);
                // A tempo change takes effect after the clock has advanced to its tick, so the
                // span before it keeps the old tempo.
                if (e.Kind == MidiEventKind.Tempo) _tempo = e.Value;
                else if (_filter.AllowsChannel(e.Channel) && (e.Channel != DrumChannel || drums)) Apply(_channels[e.Channel], e);
            }
            // Cutoffs still pending fire after the last event and can extend the output to their
            // ticks.
            CutOffDrumsUntil(long.MaxValue);
            // Notes still held at the end of the file are released with it.
            foreach (var channel in _channels)
            {
                for (int index = 0; index < channel.Voices.Length; index++) if (channel.Voices[index] is not null) GateOff(channel, index);
            }
            // The last gate-offs are flushed with no Wait after them.
            Flush();
            Stats = Stats with { MaxRoutedVoices = Routes.mappedRoutes.Count };
            return _events;
        }

        private void Apply(MidiChannelState channel, MidiSourceEvent e)
        {
            switch (e.Kind)
            {
                // On channel 10 every note-on is a drum hit; its note-offs find no voice there and
                // do nothing.
                case MidiEventKind.NoteOn when channel.Index == DrumChannel:
                    Drum(channel, e);
                    break;
                case MidiEventKind.NoteOn:
                    NoteOn(channel, e);
                    break;
                case MidiEventKind.NoteOff:
                    // Only a voice still held on that key is released, so a repeated note-off for
                    // the key finds nothing.
                    int index = Array.FindIndex(channel.Voices, voice => voice is { Released: false } held && held.Key == e.Key);
                    if (index < 0) break;
                    // A voice released while the sustain pedal is down stays Sustained until
                    // controller 64 lifts.
                    channel.Voices[index] = channel.Voices[index]!.Value with { Released = true, Sustained = channel.Sustain };
                    ReleaseVoices(channel);
                    break;
                // When tones are filtered out or the selection is kept, program changes are
                // ignored and the channel keeps program 0's tone.
                case MidiEventKind.ProgramChange when _filter.AllowsTone && !_keepTone:
                    channel.Program = (byte)e.Value;
                    break;
                case MidiEventKind.PitchBend:
                    // The bend is resent to every sounding voice of the channel.
                    channel.Render = channel.Render with { PitchBend = e.Value };
                    UpdateVoices(channel);
                    break;
                // For controllers, e.Note carries the controller number and e.Value its value.
                case MidiEventKind.Controller when _filter.AllowsControlChange(e.Note):
                    Controller(channel, e.Note, (byte)e.Value);
                    break;
            }
        }

        private void Controller(MidiChannelState channel, byte controller, byte value)
        {
            switch (controller)
            {
                // The modulation wheel drives both the channel LFO writes and the PWM32 duty LFO.
                case 1:
                    channel.Render = channel.Render with { Modulation = value };
                    ModulationWrites(channel);
                    break;
                // Data entry MSB and LSB take effect only while RPN 0, the pitch bend range, is
                // selected.
                case 6 when channel.Rpn == 0:
                    channel.Render = channel.Render with { PitchBendRangeSemitones = value };
                    break;
                case 38 when channel.Rpn == 0:
                    channel.Render = channel.Render with { PitchBendRangeCents = value };
                    break;
                case 7 when _filter.AllowsVolume:
                    channel.Volume = value;
                    UpdateVoices(channel);
                    break;
                case 10:
                    channel.Pan = value;
                    UpdateVoices(channel);
                    break;
                case 11 when _filter.AllowsExpression:
                    channel.Expression = value;
                    UpdateVoices(channel);
                    break;
                case 64:
                    // The pedal is down at 64 and above; lifting it gates off voices already
                    // released by key unless sostenuto latched them.
                    channel.Sustain = value >= 64;
                    if (!channel.Sustain) ReleaseVoices(channel, voice => voice with { Sustained = false });
                    break;
                // Acts only when the pedal state changes, so a repeated press does not latch newly
                // held keys.
                case 66 when value >= 64 != channel.Sostenuto:
                    // Pressed, it latches the keys held now; let go, it frees them.
                    channel.Sostenuto = value >= 64;
                    ReleaseVoices(channel, voice => voice with { SostenutoLatched = channel.Sostenuto && !voice.Released });
                    break;
                case 72 or 73 or 75 or 76:
                    // Release (72), attack (73), decay (75) and 76 are doubled, 127 to 254;
                    // nothing is written here, and they reach the engines with the next state
                    // built for a voice.
                    var scaled = (byte)(value * 2);
                    channel.Render = controller switch
                    {
                        72 => channel.Render with { Release = scaled },
                        73 => channel.Render with { Attack = scaled },
                        75 => channel.Render with { Decay = scaled },
                        _ => channel.Render with { ModulationRate = scaled },
                    };
                    break;
                case 98 or 99:
                    channel.Rpn = 0x3FFF; // an NRPN: data entry then goes nowhere
                    break;
                case 100:
                    // The LSB replaces the low 7 bits; from 0x3FFF, CC 101 = 0 gives 0x7F, then CC
                    // 100 = 0 gives 0, which selects RPN 0.
                    channel.Rpn = (channel.Rpn & 0x3F80) | value;
                    break;
                case 101:
                    channel.Rpn = (value << 7) | (channel.Rpn & 0x7F);
                    break;
                case 121:
                    // Reset all controllers clears bend, modulation, expression, both pedals and
                    // the RPN; volume, pan, program and the envelope values stay.
                    channel.Render = channel.Render with { PitchBend = 0, Modulation = 0 };
                    (channel.Expression, channel.Sustain, channel.Sostenuto, channel.Rpn) = (127, false, false, 0x3FFF);
                    // With the pedal flags cleared, voices already released by key are gated off.
                    ReleaseVoices(channel, voice => voice with { Sustained = false, SostenutoLatched = false });
                    UpdateVoices(channel);
                    break;
                case 120 or 123:
                    // All sound off and all notes off cut every voice at once, whatever the
                    // pedals.
                    for (int index = 0; index < channel.Voices.Length; index++) if (channel.Voices[index] is not null) GateOff(channel, index);
                    break;
            }
        }

        private void NoteOn(MidiChannelState channel, MidiSourceEvent e)
        {
            // A channel with no routed rows drops its notes.
            if (channel.Routes.Length == 0) return;
            // A key that is struck again reuses its own voice, whether it is held or released.
            int index = Array.FindIndex(channel.Voices, voice => voice?.Key == e.Key);
            if (index < 0) index = Array.IndexOf(channel.Voices, null);
            if (index < 0)
            {
                // Every slot is taken here; released voices are stolen before held ones, and the
                // lowest serial, the oldest note-on, goes first.
                index = Enumerable.Range(0, channel.Voices.Length)
                    .OrderBy(voice => channel.Voices[voice]!.Value.Released ? 0 : 1)
                    .ThenBy(voice => channel.Voices[voice]!.Value.Serial)
                    .First();
                Stats = Stats with { VoiceStealCount = Stats.VoiceStealCount + 1 };
            }
            // The slot's previous note is gated off before the new state, so a slot never carries
            // two notes.
            if (channel.Voices[index] is not null) GateOff(channel, index);

            // The serial rises with every note and drum hit, giving one age across channels and
            // drums.
            var voice = new MidiVoice(e.Key, ++_serial, Velocity(e), e.Note);
            channel.Voices[index] = voice;
            var route = channel.Routes[index];
            var slot = route.Slots[0];
            // The Wave32 cycle is loaded before the voice state that plays it.
            LoadWave32Preset(slot, Tone(slot.Engine, channel.Program));
            _batch.AddRange(VoiceState(channel, index, voice, true));
            // Only the first note on a route adds its map entry, with the channel's volume and pan
            // at that moment.
            if (Routes.MarkUsed(route)) Map.Add(new AuraChannelMapping(route.Voice, slot.Engine, slot.Channel, channel.VolumeByte, channel.PanByte));
            CountPolyphony(e.Tick);
        }

        private void Drum(MidiChannelState channel, MidiSourceEvent e)
        {
            // Example: velocity 100 becomes 200, and with a volume byte of 200 the level is 200 *
            // 200 / 255 = 156.
            byte level = (byte)(Velocity(e) * channel.VolumeByte / 255);
            // A tone with a PCM slot plays from flash and never uses the noise channels.
            if (_kit is not null && _kit.TryGetSlot(e.Note, out int slot, out bool pitched, out _))
            {
                // The flush keeps queued register writes ahead of the drum event in the stream.
                Flush();
                // An unpitched hit plays at note 60.
                _events.Add(VgmEvent.PcmDrumFlashPlay(slot, level, channel.PanByte, pitched, pitched ? e.Note : (byte)60));
                PcmDrumHits++;
                return;
            }
            int tone = DrumToneForNote(e.Note);
            if (tone < 0) return;
            var spec = DrumSpecs[tone];
            int drum = spec.Channel - NoiseDrumFirstChannel;
            // A noise channel still sounding is gated off first, so the new hit starts again.
            if (_noiseDrumSerials[drum] != 0) _batch.Add(NoiseDrumWrites(spec, e.Note, 0, false)[^1]);
            // The spec's volume scales the level: 156 at 85 % gives 132.
            _batch.AddRange(NoiseDrumWrites(spec, e.Note, (byte)(level * spec.VolumePercent / 100), true));
            _noiseDrumSerials[drum] = ++_serial;
            // The spec's length in ticks at the tempo of the hit.
            long ticks = (long)Math.Ceiling(spec.DurationSamples * 1_000_000.0 * _source.TicksPerQuarter / ((double)_tempo * SampleRate));
            // At least one tick later; example: 150 ms is 6615 samples, which at 480 ticks per
            // quarter and tempo 500000 gives 6615 * 1e6 * 480 / (500000 * 44100) = 144 ticks.
            _cutoffs.Add(new MidiDrumCutoff(e.Tick + Math.Max(1, ticks), spec, _serial));
            NoiseDrumHits++;
            CountPolyphony(e.Tick);
        }

        /// <summary>Gates off the noise drums whose time is up by the given tick, unless struck again since.</summary>
        private void CutOffDrumsUntil(long tick)
        {
            // ToList takes a snapshot, so entries can be removed inside the loop; due cutoffs run
            // in tick order, then serial order.
            foreach (var cutoff in _cutoffs.Where(cutoff => cutoff.Tick <= tick).OrderBy(cutoff => cutoff.Tick).ThenBy(cutoff => cutoff.Serial).ToList())
            {
                _cutoffs.Remove(cutoff);
                int drum = cutoff.Spec.Channel - NoiseDrumFirstChannel;
                // A newer hit on the channel changed the serial, so this stale cutoff is dropped
                // without a write.
                if (_noiseDrumSerials[drum] != cutoff.Serial) continue;
                // Advancing to the cutoff's own tick puts the gate-off at its time, before the
                // event that is about to be applied.
                AdvanceTo(cutoff.Tick);
                // Note and velocity are 0 because only the gate write is kept.
                _batch.Add(NoiseDrumWrites(cutoff.Spec, 0, 0, false)[^1]);
                _noiseDrumSerials[drum] = 0;
            }
        }

        /// <summary>
        /// Velocity 0..127 is doubled to 0..254; with velocity filtered out, every note uses 200.
        /// </summary>
        private byte Velocity(MidiSourceEvent e) => _filter.AllowsVelocity ? (byte)(e.Value * 2) : (byte)200;

        /// <summary>Applies a change to the channel's voices, then gates off those neither held by key nor by a pedal.</summary>
        private void ReleaseVoices(MidiChannelState channel, Func<MidiVoice, MidiVoice>? change = null)
        {
            for (int index = 0; index < channel.Voices.Length; index++)
            {
                if (channel.Voices[index] is not { } voice) continue;
                // The changed voice is stored back even when it keeps sounding.
                channel.Voices[index] = voice = change?.Invoke(voice) ?? voice;
                // A voice is gated off only when it is released by key and held by neither pedal.
                if (voice is { Released: true, Sustained: false, SostenutoLatched: false }) GateOff(channel, index);
            }
        }

        /// <summary>Every state builder ends with the voice's gate write; PCM wavetable has its own release.</summary>
        private void GateOff(MidiChannelState channel, int index)
        {
            // The full off state is built, but outside PCM wavetable only its last write, the
            // gate, is queued.
            var writes = VoiceState(channel, index, channel.Voices[index]!.Value, false);
            if (channel.Routes[index].Slots[0].Engine == MidiMelodicEngineKind.PcmWavetable) _batch.AddRange(writes);
            else _batch.Add(writes[^1]);
            // The slot is freed at once, so the next note-on can take it.
            channel.Voices[index] = null;
        }

        /// <summary>Sends a controller change to the sounding voices: their state without the gate write (PCM wavetable notes play on).</summary>
        private void UpdateVoices(MidiChannelState channel)
        {
            for (int index = 0; index < channel.Voices.Length; index++)
            {
                // PCM wavetable voices are left untouched.
                if (channel.Voices[index] is not { } voice || channel.Routes[index].Slots[0].Engine == MidiMelodicEngineKind.PcmWavetable) continue;
                var writes = VoiceState(channel, index, voice, true);
                // The final gate write is dropped, so the voice's gate is not rewritten.
                _batch.AddRange(writes.Take(writes.Count - 1));
            }
        }

        /// <summary>Modulation: the channel LFO of APG and Wave32 voices below 16, the duty LFO of PWM32 voices.</summary>
        private void ModulationWrites(MidiChannelState channel)
        {
            var state = channel.Render;
            foreach (var slot in channel.Routes.Select(route => route.Slots[0]))
            {
                // Only APG and Wave32 slots below AURA_WAVE_VOICE_COUNT get channel LFO writes;
                // PWM32 takes its LFO from its voice state through UpdateVoices.
                if (slot.Engine is not (MidiMelodicEngineKind.Apg32 or MidiMelodicEngineKind.Wave32) || slot.Channel >= AURA_WAVE_VOICE_COUNT) continue;
                _batch.Add(AuraRegisters.BuildChannelEx(slot.Channel, AURA_REG_CH_EX_LFO_ENABLE_OFFSET, state.Modulation > 0 ? (byte)1 : (byte)0));
                _batch.Add(AuraRegisters.BuildChannelEx(slot.Channel, AURA_REG_CH_EX_LFO_RATE_OFFSET, state.ModulationRate));
                // The depth is the modulation doubled, 127 to 254.
                _batch.Add(AuraRegisters.BuildChannelEx(slot.Channel, AURA_REG_CH_EX_LFO_DEPTH_OFFSET, (byte)(state.Modulation * 2)));
            }
            UpdateVoices(channel);
        }

        /// <summary>The voice's full state on its row's engine slot, gate write last.</summary>
        private IReadOnlyList<RegisterWrite> VoiceState(MidiChannelState channel, int index, MidiVoice voice, bool gate)
        {
            var route = channel.Routes[index];
            var slot = route.Slots[0];
            var state = channel.Render;
            var pitch = Pitch(voice.Note, state);
            // Tone, volume and pan are read from the channel on every rebuild, so each state write
            // carries the latest controllers.
            byte tone = Tone(slot.Engine, channel.Program), volume = channel.VolumeByte, pan = channel.PanByte;
            return slot.Engine switch
            {
                MidiMelodicEngineKind.Apg32 => AuraRegisters.BuildApgChannelState(
                    slot.Channel, pitch.Note, voice.Velocity, gate, tone, pitch.Detune, volume, pan, (byte)AURA_PWM_DUTY_CENTER),
                MidiMelodicEngineKind.Wave32 when slot.Channel < AURA_WAVE_VOICE_COUNT =>
                [
                    AuraRegisters.BuildChannelVolume(slot.Channel, volume),
                    AuraRegisters.BuildChannelEx(slot.Channel, AURA_REG_CH_EX_PAN_OFFSET, pan),
                    .. AuraRegisters.BuildDirectChannelPwm(slot.Channel, false, (byte)AURA_PWM_DUTY_CENTER),
                    .. AuraRegisters.BuildDirectChannelState(slot.Channel, pitch.Note, voice.Velocity, gate, (byte)Wave32Waveform.Apg, pitch.Detune),
                ],
                MidiMelodicEngineKind.Wave32 => AuraRegisters.BuildApgChannelState(
                    slot.Channel, pitch.Note, voice.Velocity, gate, (byte)Wave32Waveform.Apg, pitch.Detune, volume, pan, tone),
                MidiMelodicEngineKind.Pwm32 => AuraRegisters.BuildPwm32VoiceState(
                    slot.Channel, pitch.Note, voice.Velocity, gate, (byte)AURA_PWM_DUTY_CENTER, volume, pan, pitch.Detune,
                    state.Modulation > 0 ? (byte)AURA_REG_PWM32_FLAG_DUTY_LFO : (byte)0, (byte)(state.Modulation * 2), state.ModulationRate,
                    (byte)AURA_REG_PWM32_WAVEFORM_PULSE, 0),
                MidiMelodicEngineKind.Sid16 => AuraRegisters.BuildSid16VoiceState(
                    slot.Channel, pitch.Note, voice.Velocity, gate, tone, volume, pan, 0, (byte)AURA_PWM_DUTY_CENTER, pitch.Detune,
                    state.Attack, state.Decay, 255, state.Release, 0, 0, 0),
                MidiMelodicEngineKind.Organ16 => AuraRegisters.BuildOrgan16VoiceState(
                    slot.Channel, pitch.Note, voice.Velocity, gate, (byte)AURA_REG_ORGAN16_MODE_DIGITAL, tone, volume, pan,
                    state.Attack, state.Release, 0, 0, 0),
                _ when !gate => AuraRegisters.BuildPcmWtNoteOff(route.Voice),
                _ => PcmWavetablePlay(channel.Index, route.Voice, pitch.Note, voice.Velocity, volume, pan),
            };
        }

        /// <summary>The PCM flash wave play block; the row owns the voice and the note is its key.</summary>
        private IReadOnlyList<RegisterWrite> PcmWavetablePlay(int midiChannel, byte row, byte note, byte velocity, byte volume, byte pan)
        {
            // The flash slot is the MIDI channel's entry; without a source or an entry it is 0.
            ushort slot = _waveSlots is { } slots && midiChannel < slots.ChannelSlots.Count ? slots.ChannelSlots[midiChannel] : (ushort)0;
            // Example: volume 200 and velocity 200 give 200 * 200 / 255 = 156.
            return AuraRegisters.BuildPcmFlashPlay(slot, (byte)(volume * velocity / 255), pan, true, note, row);
        }

        /// <summary>A direct Wave32 channel gets its preset's cycle whenever the preset changes.</summary>
        private void LoadWave32Preset(MidiEngineSlot slot, byte preset)
        {
            // Only direct Wave32 channels are loaded, and only when the preset changes.
            if (slot.Engine != MidiMelodicEngineKind.Wave32 || slot.Channel >= AURA_WAVE_VOICE_COUNT || _wave32Presets[slot.Channel] == preset) return;
            _wave32Presets[slot.Channel] = preset;
            byte[] samples = Wave32PresetCatalog.BuildSamples(preset, 255);
            // Each sample goes to both the low and the high data register in the channel's block.
            for (uint index = 0; index < AURA_REG_CH_WAVE32_STRIDE; index++)
            {
                _batch.Add(new((ushort)(AURA_REG_CH_WAVE32_DATA_LO_BASE + (slot.Channel * AURA_REG_CH_WAVE32_STRIDE) + index), samples[index]));
                _batch.Add(new((ushort)(AURA_REG_CH_WAVE32_DATA_HI_BASE + (slot.Channel * AURA_REG_CH_WAVE32_STRIDE) + index), samples[index]));
            }
        }

        private void CountPolyphony(long tick)
        {
            // Counts occupied voice slots, including released notes that a pedal still holds.
            int melodic = _channels.Sum(channel => channel.Voices.Count(voice => voice is not null));
            // A noise drum counts from its hit until its cutoff clears the serial.
            int drums = _noiseDrumSerials.Count(serial => serial != 0);
            Stats = Stats with
            {
                MaxMelodic = Math.Max(Stats.MaxMelodic, melodic),
                MaxFallbackDrums = Math.Max(Stats.MaxFallbackDrums, drums),
                MaxTotal = Math.Max(Stats.MaxTotal, melodic + drums),
                PeakTick = melodic + drums > Stats.MaxTotal ? tick : Stats.PeakTick,
            };
        }

        /// <summary>Moves the clock to a tick at the current tempo; whole samples gone by become a Wait.</summary>
        private void AdvanceTo(long tick)
        {
            // Time never moves back; an equal tick adds nothing.
            if (tick <= _tick) return;
            // Example: 240 ticks at tempo 500000 and 480 ticks per quarter give 240 * 500000 *
            // 44100 / (1e6 * 480) = 11025 samples.
            _exactSamples += (tick - _tick) * (double)_tempo * SampleRate / (1_000_000.0 * _source.TicksPerQuarter);
            _tick = tick;
            // The running total is rounded, not each step, so the stream stays within half a
            // sample of exact time.
            long target = (long)Math.Round(_exactSamples);
            if (target <= _emittedSamples) return;
            // Queued writes are flushed before the Wait, so they take effect at the earlier time.
            Flush();
            int samples = (int)(target - _emittedSamples);
            _emittedSamples = target;
            TotalWait += samples;
            // Back-to-back waits merge into one event.
            if (_events.Count > 0 && _events[^1].Kind == VgmEventKind.Wait) _events[^1] = VgmEvent.Wait(_events[^1].WaitSamples + samples);
            else _events.Add(VgmEvent.Wait(samples));
        }

        private void Flush()
        {
            // An empty batch makes no event; each flush becomes one register batch and adds its
            // size to Writes.
            if (_batch.Count == 0) return;
            _events.Add(VgmEvent.RegisterBatch(_batch.ToArray()));
            Writes += _batch.Count;
            _batch.Clear();
        }
    }
}
