/*
 * Holds one editable tone patch for a melodic synth engine, with a default for every setting, and
 * brings it into a consistent state. Normalize clamps the SID effect values, sets Version to 2,
 * picks a waveform that fits the engine, resizes the sample and drawbar arrays, and folds Inverted
 * into the samples of the custom APG waveform. It changes this instance and returns it. Copy
 * builds a separate instance with new array copies, so editing one patch leaves the other
 * unchanged.
 */
using System;
using System.Linq;
using AuraHost.Services;
using static AuraHost.Services.AuraFirmwareConstants;

namespace AuraHost
{
    internal sealed class AuraTonePatch
    {
        public int Version { get; set; } = 2;
        public string Name { get; set; } = "New Tone";
        public MidiMelodicEngineKind Engine { get; set; }
        public int Channel { get; set; }
        public byte Note { get; set; } = 60;
        public byte Waveform { get; set; } = (byte)AURA_REG_WAVEFORM_WAVE32;
        public byte Preset { get; set; }
        public byte Flags { get; set; }
        public byte Duty { get; set; } = 0x80;
        public byte Volume { get; set; } = 0xC8;
        public byte Detune { get; set; } = 0x80;
        public bool Inverted { get; set; }
        public byte Attack { get; set; }
        public byte Decay { get; set; }
        public byte Sustain { get; set; } = 0xFF;
        public byte Release { get; set; }
        public byte LfoDepth { get; set; }
        public byte LfoRate { get; set; }
        public byte FilterCutoff { get; set; }
        public byte FilterResonance { get; set; } = 0x30;
        public byte FilterMix { get; set; } = 0xC0;
        public byte FilterDrive { get; set; } = 0x10;
        public bool SidEffectsEnabled { get; set; }
        public int SidPitchSweepSemitones { get; set; }
        public int SidPitchSweepMs { get; set; } = 200;
        public byte SidVibratoCents { get; set; }
        public byte SidVibratoRate { get; set; } = 50;
        public byte SidPulseLfoDepth { get; set; }
        public byte SidPulseLfoRate { get; set; } = 50;
        public byte SidFilterMode { get; set; } = 1;
        public int SidFilterSweepAmount { get; set; }
        public int SidFilterSweepMs { get; set; } = 200;
        public byte SidFilterLfoDepth { get; set; }
        public byte SidFilterLfoRate { get; set; } = 20;
        /// <summary>
        /// Starts as 32 midpoint values; Normalize resizes it to 256 entries, padded with 128,
        /// unless the patch uses the custom APG waveform.
        /// </summary>
        public byte[] Samples { get; set; } = Enumerable.Repeat((byte)128, 32).ToArray();
        public byte[] OrganDrawbars { get; set; } = new byte[9];
        public byte OrganPercussion { get; set; } = 0x38;
        public byte OrganKeyClick { get; set; } = 0x20;
        public byte OrganLeakage { get; set; } = 0x0C;
        public byte OrganChorus { get; set; } = 0x20;
        public byte OrganRotarySend { get; set; } = 0x20;

        public AuraTonePatch Normalize()
        {
            SidPitchSweepSemitones = Math.Clamp(SidPitchSweepSemitones, -24, 24);
            // Clamps to 0..2550 and then rounds to the nearest 10 ms, so 1234 becomes 1230 and
            // 1235 becomes 1240.
            SidPitchSweepMs = ((Math.Clamp(SidPitchSweepMs, 0, 2550) + 5) / 10) * 10;
            SidFilterSweepAmount = Math.Clamp(SidFilterSweepAmount, -127, 127);
            SidFilterSweepMs = ((Math.Clamp(SidFilterSweepMs, 0, 2550) + 5) / 10) * 10;
            // Byte properties cannot be negative, so the depths and rates below need only an upper
            // bound.
            SidPulseLfoDepth = (byte)Math.Min((int)SidPulseLfoDepth, 127);
            SidFilterLfoDepth = (byte)Math.Min((int)SidFilterLfoDepth, 127);
            SidVibratoCents = (byte)Math.Min((int)SidVibratoCents, 200);
            SidVibratoRate = (byte)Math.Min((int)SidVibratoRate, 200);
            SidPulseLfoRate = (byte)Math.Min((int)SidPulseLfoRate, 200);
            SidFilterLfoRate = (byte)Math.Min((int)SidFilterLfoRate, 200);
            SidFilterMode = (byte)Math.Min((int)SidFilterMode, 7);
            Version = 2;
            // Must run before the sample resize, because the sample count depends on the final
            // waveform. Sid16 keeps only the low nibble and falls back to 0x04 when that nibble is
            // zero: 0x21 gives 0x01 and 0x30 gives 0x04. Organ16 accepts only 0 or 1 and maps
            // anything else to 0. Engines without a case keep their waveform.
            Waveform = Engine switch
            {
                MidiMelodicEngineKind.Wave32 => (byte)AURA_REG_WAVEFORM_WAVE32,
                MidiMelodicEngineKind.Pwm32 => 0x00,
                MidiMelodicEngineKind.Sid16 => (Waveform & 0x0F) == 0 ? (byte)0x04 : (byte)(Waveform & 0x0F),
                MidiMelodicEngineKind.Organ16 when Waveform is not 0 and not 1 => 0x00,
                _ => Waveform
            };
            // A 32-byte table on a 256-sample engine gets 224 bytes of 128 appended. A longer
            // table is cut to length.
            Samples = NormalizeArray(Samples, SampleCountFor(Engine, Waveform), 128);
            // Inverting the custom APG table flips each value, so 0 becomes 255 and 128 becomes
            // 127. Clearing the flag keeps a second Normalize call from flipping the table back.
            // Other engines keep Inverted as it is.
            if (Inverted && Engine == MidiMelodicEngineKind.Apg32 && Waveform == AURA_REG_WAVEFORM_APG_CUSTOM32)
            {
                Samples = Samples.Select(value => (byte)(255 - value)).ToArray();
                Inverted = false;
            }
            OrganDrawbars = NormalizeArray(OrganDrawbars, 9, 0);
            Channel = Math.Max(0, Channel);
            Note = (byte)Math.Clamp((int)Note, 0, 127);
            // A null or blank name falls back to the default, and any other name is trimmed.
            Name = string.IsNullOrWhiteSpace(Name) ? "New Tone" : Name.Trim();
            return this;
        }

        /// <summary>
        /// Does not normalize. A null array becomes an empty array, not the default size.
        /// </summary>
        public AuraTonePatch Copy() => new()
        {
            Version = Version,
            Name = Name,
            Engine = Engine,
            Channel = Channel,
            Note = Note,
            Waveform = Waveform,
            Preset = Preset,
            Flags = Flags,
            Duty = Duty,
            Volume = Volume,
            Detune = Detune,
            Inverted = Inverted,
            Attack = Attack,
            Decay = Decay,
            Sustain = Sustain,
            Release = Release,
            LfoDepth = LfoDepth,
            LfoRate = LfoRate,
            FilterCutoff = FilterCutoff,
            FilterResonance = FilterResonance,
            FilterMix = FilterMix,
            FilterDrive = FilterDrive,
            SidEffectsEnabled = SidEffectsEnabled,
            SidPitchSweepSemitones = SidPitchSweepSemitones,
            SidPitchSweepMs = SidPitchSweepMs,
            SidVibratoCents = SidVibratoCents,
            SidVibratoRate = SidVibratoRate,
            SidPulseLfoDepth = SidPulseLfoDepth,
            SidPulseLfoRate = SidPulseLfoRate,
            SidFilterMode = SidFilterMode,
            SidFilterSweepAmount = SidFilterSweepAmount,
            SidFilterSweepMs = SidFilterSweepMs,
            SidFilterLfoDepth = SidFilterLfoDepth,
            SidFilterLfoRate = SidFilterLfoRate,
            Samples = Samples?.ToArray() ?? Array.Empty<byte>(),
            OrganDrawbars = OrganDrawbars?.ToArray() ?? Array.Empty<byte>(),
            OrganPercussion = OrganPercussion,
            OrganKeyClick = OrganKeyClick,
            OrganLeakage = OrganLeakage,
            OrganChorus = OrganChorus,
            OrganRotarySend = OrganRotarySend
        };

        /// <summary>
        /// Always returns a new array of exactly the given length, filled with fill. It copies as
        /// many leading bytes from source as fit, and a null source yields only fill values.
        /// </summary>
        private static byte[] NormalizeArray(byte[] source, int length, byte fill)
        {
            var output = Enumerable.Repeat(fill, length).ToArray();
            if (source is not null)
            {
                Array.Copy(source, output, Math.Min(source.Length, output.Length));
            }
            return output;
        }

        /// <summary>
        /// Gives 32 for any Apg32 patch whatever its waveform, unlike the overload below, which
        /// also requires the custom waveform.
        /// </summary>
        public static int SampleCountFor(MidiMelodicEngineKind engine) =>
            engine == MidiMelodicEngineKind.Apg32 ? 32 : 256;

        public static int SampleCountFor(MidiMelodicEngineKind engine, byte waveform) =>
            engine == MidiMelodicEngineKind.Apg32 && waveform == AURA_REG_WAVEFORM_APG_CUSTOM32 ? 32 : 256;
    }
}
