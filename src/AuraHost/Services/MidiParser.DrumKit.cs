using static AuraHost.Services.AuraFirmwareConstants;

namespace AuraHost.Services;

internal static partial class MidiParser
{
    /// <summary>MIDI channel 10, the GM drum channel.</summary>
    private const int DrumChannel = 9;
    private const byte NoiseDrumFirstChannel = 13;

    /// <summary>The drum tones by index: bass drum, snare, closed hat, open hat, low, mid and high tom, crash, ride, clap.</summary>
    internal static IReadOnlyList<string> PcmDrumToneAssignmentShortLabels { get; } = ["BD", "SD", "CH", "OH", "LT", "MT", "HT", "CR", "RD", "CP"];

    /// <summary>
    /// The noise drum of each tone. Direct channel 13 plays kick and toms, 14 snare and clap, 15
    /// hats and cymbals, each on its own noise source (Generator = channel - 13).
    /// </summary>
    private static readonly MidiDrumSpec[] DrumSpecs =
    [
        NoiseDrum(13, AURA_REG_NOISE_TYPE_LFSR, 24, 150, 96, 100),
        NoiseDrum(14, AURA_REG_NOISE_TYPE_WHITE, 160, 200, 200, 85),
        NoiseDrum(15, AURA_REG_NOISE_TYPE_WHITE, 250, 50, 160, 60),
        NoiseDrum(15, AURA_REG_NOISE_TYPE_WHITE, 230, 300, 160, 65),
        NoiseDrum(13, AURA_REG_NOISE_TYPE_LFSR, 40, 200, 80, 90),
        NoiseDrum(13, AURA_REG_NOISE_TYPE_LFSR, 56, 200, 80, 90),
        NoiseDrum(13, AURA_REG_NOISE_TYPE_LFSR, 72, 180, 80, 90),
        NoiseDrum(15, AURA_REG_NOISE_TYPE_WHITE, 200, 700, 180, 70),
        NoiseDrum(15, AURA_REG_NOISE_TYPE_LFSR, 220, 400, 120, 55),
        NoiseDrum(14, AURA_REG_NOISE_TYPE_WHITE, 180, 120, 220, 80),
    ];

    private static MidiDrumSpec NoiseDrum(byte channel, uint noiseType, byte frequency, int milliseconds, byte noiseLevel, int volumePercent) =>
        new(channel, (byte)(channel - NoiseDrumFirstChannel), (byte)noiseType, frequency, SampleRate * milliseconds / 1000, noiseLevel, volumePercent);

    /// <summary>
    /// GM drum note to drum tone index: kicks 35-36, snares 37/38/40, clap 39, closed and pedal hat
    /// 42/44, open hat 46, toms 41/43, 45/47, 48/50, crashes 49/52/55/57, rides 51/53/59; the shakers
    /// and bells play as closed hat and the Latin drums (60-68) as high tom. Other notes have no tone.
    /// </summary>
    private static int DrumToneForNote(byte note) => note switch
    {
        35 or 36 => 0,
        37 or 38 or 40 => 1,
        42 or 44 or 54 or 56 or 69 or 70 or 80 or 81 => 2,
        46 => 3,
        41 or 43 => 4,
        45 or 47 => 5,
        48 or 50 or (>= 60 and <= 68) => 6,
        49 or 52 or 55 or 57 => 7,
        51 or 53 or 59 => 8,
        39 => 9,
        _ => -1,
    };

    private static byte NoiseWaveform(byte channel) => (byte)(channel switch
    {
        13 => AURA_REG_WAVEFORM_NOISE_DRUM,
        14 => AURA_REG_WAVEFORM_NOISE_SNARE,
        _ => AURA_REG_WAVEFORM_NOISE_WHITE,
    });

    /// <summary>
    /// One noise drum: its noise source (AURA_REG_NOISE_BASE: type, then frequency), the channel's
    /// noise (AURA_REG_CH_NOISE_BASE: enable | source, then level), then the channel state with the
    /// noise waveform; the gate write comes last.
    /// </summary>
    private static IReadOnlyList<RegisterWrite> NoiseDrumWrites(MidiDrumSpec spec, byte note, byte velocity, bool gate)
    {
        var source = (ushort)(AURA_REG_NOISE_BASE + spec.Generator * AURA_REG_NOISE_STRIDE);
        var channel = (ushort)(AURA_REG_CH_NOISE_BASE + spec.Channel * AURA_REG_CH_NOISE_STRIDE);
        return
        [
            new(source, spec.NoiseType),
            new((ushort)(source + 1), spec.Frequency),
            new(channel, (byte)(AURA_REG_CH_NOISE_ENABLE | spec.Generator)),
            new((ushort)(channel + 1), spec.NoiseLevel),
            .. AuraRegisters.BuildDirectChannelState(spec.Channel, note, velocity, gate, NoiseWaveform(spec.Channel), (byte)AURA_DETUNE_CENTER),
        ];
    }

    /// <summary>Direct channels 13..15 made ready as noise drums (gate off), for live MIDI channel 10 and the file renderer.</summary>
    internal static IEnumerable<RegisterWrite> BuildLiveDrumSetup() =>
        DrumSpecs.Take(3).SelectMany(spec => new[]
            {
                AuraRegisters.BuildChannelVolume(spec.Channel, 200),
                AuraRegisters.BuildChannelEx(spec.Channel, AURA_REG_CH_EX_PAN_OFFSET, 128),
            }
            .Concat(AuraRegisters.BuildDirectChannelPwm(spec.Channel, false, (byte)AURA_PWM_DUTY_CENTER))
            .Concat(NoiseDrumWrites(spec, 60, 0, false)));

    /// <summary>A live channel 10 note as its noise drum; nothing for a note with no drum tone.</summary>
    internal static IReadOnlyList<RegisterWrite> BuildLiveNoiseDrumWrites(byte note, byte velocity, bool gate) =>
        DrumToneForNote(note) is var tone and >= 0 ? NoiseDrumWrites(DrumSpecs[tone], note, velocity, gate) : [];

    /// <summary>The PCM drum slots that MIDI channel 10 plays.</summary>
    internal sealed class MidiPcmDrumKit
    {
        private readonly int[] _slots;
        private readonly bool[] _pitched;
        private readonly int[] _gainPercent;

        private MidiPcmDrumKit(int[] slots, bool[] pitched, int[] gainPercent)
        {
            _slots = slots;
            _pitched = pitched;
            _gainPercent = gainPercent;
        }

        /// <summary>
        /// A tone plays its slot when it is switched on and has one (0..127); entries missing from
        /// the arrays count as on, not pitched and 100 %. Null when no tone has a slot.
        /// </summary>
        public static MidiPcmDrumKit? TryLoadDefault(bool[] toneEnabled, bool[] tonePitchEnabled, int[] toneGainPercent, MidiPcmDrumSlotSource slotSource)
        {
            var tones = Enumerable.Range(0, PcmDrumToneAssignmentShortLabels.Count).ToArray();
            int[] slots = tones
                .Select(tone => tone < slotSource.ToneSlots.Count && slotSource.ToneSlots[tone] is >= 0 and < (int)AURA_PCM_DRUM_SLOT_COUNT
                    && (tone >= toneEnabled.Length || toneEnabled[tone]) ? slotSource.ToneSlots[tone] : -1)
                .ToArray();
            return slots.All(slot => slot < 0)
                ? null
                : new(slots,
                    tones.Select(tone => tone < tonePitchEnabled.Length && tonePitchEnabled[tone]).ToArray(),
                    tones.Select(tone => tone < toneGainPercent.Length ? toneGainPercent[tone] : 100).ToArray());
        }

        /// <summary>
        /// The slot a drum note plays, whether pitched by the note (wave mode) or at the slot's root
        /// (drum mode), and its tone's gain; false when the note's tone has no slot (a noise drum).
        /// </summary>
        public bool TryGetSlot(byte note, out int slot, out bool pitched, out int gainPercent)
        {
            int tone = DrumToneForNote(note);
            slot = tone >= 0 ? _slots[tone] : -1;
            pitched = slot >= 0 && _pitched[tone];
            gainPercent = slot >= 0 ? _gainPercent[tone] : 100;
            return slot >= 0;
        }
    }
}
