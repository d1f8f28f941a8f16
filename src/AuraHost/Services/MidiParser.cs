/*
 * Declares private readonly record structs nested in the static partial class, which hold MIDI
 * polyphony and density statistics, note intervals, drum settings, cutoff events and voice state.
 */
using System.IO.Compression;
using System.Media;
using System.Windows.Forms;

namespace AuraHost.Services {
    internal static partial class MidiParser {
        private readonly record struct MidiPolyphonyStats(int Limit, int MaxMelodic, int MaxFallbackDrums, int MaxTotal, int MaxRoutedVoices, long PeakTick, int VoiceStealCount);
        private readonly record struct MidiDensityTrimStats(int SkippedNoteOns, int DenseNoteCount, int MinGapTicks);
        /// <summary>
        /// Because record structs compare by value, two intervals with the same key and ticks are
        /// still unequal when their note-on or note-off order fields differ.
        /// </summary>
        private readonly record struct MidiNoteInterval(int Key, long StartTick, long EndTick, int NoteOnOrder, int NoteOffOrder);
        private readonly record struct MidiDrumSpec(byte Channel, byte Generator, byte NoiseType, byte Frequency, int DurationSamples, byte NoiseLevel, int VolumePercent);
        /// <summary>
        /// Embeds a whole MidiDrumSpec, so equality compares every drum setting along with the tick
        /// and serial.
        /// </summary>
        private readonly record struct MidiDrumCutoff(long Tick, MidiDrumSpec Spec, long Serial);
        private readonly record struct MidiMelodicCutoff(long Tick, int VoiceIndex, int Key, long Serial, bool ReleasedOnly);
        private readonly partial record struct MidiVoice(int Key, long Serial, byte Velocity, byte Note = 0, bool Released = false, bool Sustained = false, bool SostenutoLatched = false);
    }
}
