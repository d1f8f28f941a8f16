/*
 * Builds one cycle of a preview waveform for a tone patch as unsigned bytes centred on 128. Build
 * normalizes a copy of the patch, folds inversion into the duty, then dispatches on the engine
 * kind to a builder. Most builders fill 256 phase steps from signed values in about -127..127 made
 * by shared shape helpers and shifted by 128. The Wave32 engine and the APG custom waveform return
 * up to the first 32 patch samples. The two sine tables are static fields, so a bad PWM resource
 * throws when the type is first used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static AuraHost.Services.AuraFirmwareConstants;

namespace AuraHost.Services;

internal static class ToneWaveformPreview
{
    /// <summary>
    /// Phase indexes wrap with &amp; 255 throughout, which matches this length of 256.
    /// </summary>
    private const int PhaseSamples = 256;
    /// <summary>
    /// Sine values from the captured APG sine preview, shifted from 0..255 to signed -128..127;
    /// Sine masks its index, so only entries 0..255 are read.
    /// </summary>
    private static readonly int[] SineTable = ApgWavePreview.Get((byte)AURA_REG_WAVEFORM_SINE).Select(value => value - 128).ToArray();
    private static readonly int[] PwmSineTable = LoadPwmSine();

    private static int[] LoadPwmSine()
    {
        using Stream stream = typeof(ToneWaveformPreview).Assembly
            .GetManifestResourceStream("AuraHost.Assets.PwmSinePreview.bin")
            ?? throw new InvalidDataException("PWM sine preview resource is missing.");
        using MemoryStream memory = new();
        stream.CopyTo(memory);
        // BuildPwm reads this table at phase and at (phase * 3) & 255, so it must hold exactly one
        // 256-step cycle.
        if (memory.Length != PhaseSamples)
        {
            throw new InvalidDataException("PWM sine preview resource is invalid.");
        }

        return memory.ToArray().Select(value => value - 128).ToArray();
    }

    public static byte[] Build(AuraTonePatch patch)
    {
        // Works on a copy so neither Normalize nor the duty rewrite below changes the caller's
        // patch.
        patch = patch.Copy().Normalize();
        if (patch.Inverted && patch.Engine != MidiMelodicEngineKind.Wave32)
        {
            // Inversion mirrors the effective duty around 255. The lower bound of 1 keeps an inverted
            // duty of 255 from becoming 0, which EffectiveDuty would read as 128.
            patch.Duty = (byte)Math.Clamp(255 - EffectiveDuty(patch.Duty), 1, 255);
        }

        switch (patch.Engine)
        {
            case MidiMelodicEngineKind.Wave32:
                // Yields at most 32 bytes, or fewer if Samples is shorter, rather than 256 phase
                // steps.
                return patch.Samples.Take(32).ToArray();
            case MidiMelodicEngineKind.Pwm32:
                return BuildPwm(patch);
            case MidiMelodicEngineKind.Sid16:
                return BuildSid(patch);
            case MidiMelodicEngineKind.Apg32:
                return BuildApg(patch);
            case MidiMelodicEngineKind.Organ16:
                return BuildOrgan(patch);
            default:
                // An unmatched engine gives a flat line at the midpoint.
                return Enumerable.Repeat((byte)128, PhaseSamples).ToArray();
        }
    }

    /// <summary>
    /// Presets below 53 give a plain pulse; higher presets blend an offset-corrected pulse with the
    /// PWM sine table.
    /// </summary>
    private static byte[] BuildPwm(AuraTonePatch patch)
    {
        byte[] output = new byte[PhaseSamples];
        int duty = EffectiveDuty(patch.Duty);
        if (patch.Preset < 53)
        {
            for (int phase = 0; phase < output.Length; phase++)
            {
                // Example: duty 64 makes phases 0..63 full scale and 64..255 zero.
                output[phase] = phase < duty ? (byte)255 : (byte)0;
            }

            return output;
        }

        ReadOnlySpan<byte> vowels =
        [
            198, 188, 86, 166, 138, 142, 148, 84,
            114, 188, 0, 148, 120, 142, 170, 64
        ];
        // Offset is clamped to 0..127, so mode is 0..15, one per table entry. Example: preset 80
        // gives offset 27, mode 3, which also takes the harmonic branch below.
        int offset = Math.Clamp(patch.Preset - 53, 0, 127);
        int mode = offset / 8;
        byte strength = vowels[mode];
        for (int phase = 0; phase < output.Length; phase++)
        {
            // Subtracting (duty - 128) * 127 >> 7 recentres an uneven pulse. Example: duty 192
            // gives a correction of 63, so the high part becomes 64 and the low part -190, which
            // ToByte clamps to -127.
            int rectangular = (phase < duty ? 127 : -127) - ((duty - 128) * 127 >> 7);
            int sine = PwmSineTable[phase] * 127 >> 7;
            // Strength is the sine's share out of 256: 0 keeps the pure pulse, 128 mixes both
            // equally.
            int raw = (rectangular * (256 - strength) + sine * strength) >> 8;
            if (mode == 3)
            {
                int harmonic = PwmSineTable[(phase * 3) & 255] * 127 >> 7;
                // Mode 3 mixes seven eighths of the blend with one eighth of a third-harmonic
                // sine.
                raw = (raw * 7 + harmonic) >> 3;
            }

            output[phase] = ToByte(raw);
        }

        return output;
    }

    /// <summary>
    /// Waveform 0 is a drawbar mix; any other waveform uses one of seven fixed recipes chosen by
    /// Preset % 7.
    /// </summary>
    private static byte[] BuildOrgan(AuraTonePatch patch)
    {
        byte[] output = new byte[PhaseSamples];
        int[] multiples = [1, 2, 3, 4, 6, 8, 10, 12, 16];
        for (int phase = 0; phase < output.Length; phase++)
        {
            int raw = 0;
            int scale = 0;
            if (patch.Waveform == 0)
            {
                for (int index = 0; index < multiples.Length; index++)
                {
                    // Reads OrganDrawbars at indexes 0..8, one weight per harmonic multiple.
                    raw += Sine((phase * multiples[index]) & 255) * patch.OrganDrawbars[index];
                    scale += patch.OrganDrawbars[index];
                }

                // A quarter of OrganLeakage is added as a fundamental shifted by 64 steps, a
                // quarter cycle.
                int leakage = patch.OrganLeakage >> 2;
                raw += Sine((phase + 64) & 255) * leakage;
                scale += leakage;
            }
            else
            {
                int sine = Sine(phase);
                int square = phase < 128 ? 127 : -127;
                int saw = phase - 128;
                int saw2 = (phase * 2) & 255;
                // Triangle at twice the fundamental, built from the doubled saw.
                int saw2Triangle = saw2 < 128 ? saw2 * 2 - 127 : 383 - saw2 * 2;
                (raw, scale) = (patch.Preset % 7) switch
                {
                    0 => (sine, 1),
                    1 => (square * 160 + Sine(saw2) * 64, 224),
                    2 => (saw, 1),
                    3 => (sine * 128 + Sine((phase * 3) & 255) * 96 + saw2Triangle * 48, 272),
                    4 => (sine * 128 + Sine(saw2) * 96 + Sine((phase * 4) & 255) * 64 + (((phase * 3) & 255) - 128) * 32, 320),
                    5 => (sine * 224 + Sine(saw2) * 32 + Sine((phase * 4) & 255) * 16, 272),
                    _ => (square * 128 + saw * 64 + Sine(saw2) * 48, 240)
                };
            }

            // Dividing by the total weight keeps the mix inside the sine's range. All-zero
            // drawbars and leakage give scale 0 and a flat 128. The clamp then limits bytes to
            // 1..255.
            output[phase] = (byte)(128 + Math.Clamp(scale == 0 ? 0 : raw / scale, -127, 127));
        }

        return output;
    }


    /// <summary>
    /// Counts the selected SID waveform bits: none gives silence, noise alone runs a shift
    /// register, noise with another shape gives a flat line, and other shapes are bitwise ANDed.
    /// </summary>
    private static byte[] BuildSid(AuraTonePatch patch)
    {
        byte[] output = new byte[PhaseSamples];
        byte waveform = patch.Waveform;
        int selected = ((waveform & AURA_REG_SID16_WAVEFORM_TRIANGLE) != 0 ? 1 : 0) +
                       ((waveform & AURA_REG_SID16_WAVEFORM_SAW) != 0 ? 1 : 0) +
                       ((waveform & AURA_REG_SID16_WAVEFORM_PULSE) != 0 ? 1 : 0) +
                       ((waveform & AURA_REG_SID16_WAVEFORM_NOISE) != 0 ? 1 : 0);
        int duty = EffectiveDuty(patch.Duty);
        // A fixed seed makes the noise preview the same on every call; the state is kept to 23
        // bits.
        uint noise = 0x7FFFF8;
        for (int phase = 0; phase < output.Length; phase++)
        {
            if (selected == 0)
            {
                output[phase] = 128;
            }
            else if ((waveform & AURA_REG_SID16_WAVEFORM_NOISE) != 0)
            {
                if (selected > 1)
                {
                    output[phase] = 128;
                }
                else
                {
                    // Shifts left one bit and feeds in the XOR of bits 22 and 17.
                    noise = ((noise << 1) | (((noise >> 22) ^ (noise >> 17)) & 1u)) & 0x7FFFFFu;
                    // The output byte packs eight fixed register bits, with bit 22 as the top bit.
                    output[phase] = (byte)(
                        (((noise >> 22) & 1u) << 7) |
                        (((noise >> 20) & 1u) << 6) |
                        (((noise >> 16) & 1u) << 5) |
                        (((noise >> 13) & 1u) << 4) |
                        (((noise >> 11) & 1u) << 3) |
                        (((noise >> 7) & 1u) << 2) |
                        (((noise >> 4) & 1u) << 1) |
                        ((noise >> 2) & 1u));
                }
            }
            else
            {
                // Starting from all ones means each selected shape can only clear bits. Example:
                // saw plus pulse at duty 128 gives the ramp 0..127, then zeros.
                int product = 0xFF;
                if ((waveform & AURA_REG_SID16_WAVEFORM_TRIANGLE) != 0) product &= TriangleByte(phase);
                if ((waveform & AURA_REG_SID16_WAVEFORM_SAW) != 0) product &= phase;
                if ((waveform & AURA_REG_SID16_WAVEFORM_PULSE) != 0) product &= phase < duty ? 0xFF : 0;
                output[phase] = (byte)product;
            }
        }

        return output;
    }
    /// <summary>
    /// APG waveforms come from stored samples, a Wave32 catalog preset, a captured preview, or a
    /// computed shape, checked in that order.
    /// </summary>
    private static byte[] BuildApg(AuraTonePatch patch)
    {
        byte[] output = new byte[PhaseSamples];
        byte waveform = patch.Waveform;
        int duty = EffectiveDuty(patch.Duty);
        if (waveform == AURA_REG_WAVEFORM_APG_CUSTOM32)
        {
            return patch.Samples.Take(32).ToArray();
        }

        if (waveform == AURA_REG_WAVEFORM_WAVE32)
        {
            // Duty picks the catalog preset modulo the preset count. Each of its samples 0..31 is
            // repeated for eight phase steps.
            byte[] sampled = Wave32PresetCatalog.BuildSamples(
                (byte)(duty % Wave32PresetCatalog.Presets.Count),
                255);
            for (int phase = 0; phase < output.Length; phase++)
            {
                output[phase] = sampled[phase >> 3];
            }

            return output;
        }

        // A captured preview, when present, is returned as is instead of the computed shape.
        byte[]? captured = ApgWavePreview.Get(waveform);
        if (captured is not null)
        {
            return captured;
        }

        for (int phase = 0; phase < output.Length; phase++)
        {
            output[phase] = ToByte(ApgRaw(waveform, phase, duty));
        }

        return output;
    }

    /// <summary>
    /// Maps an APG waveform number to a signed sample at one phase. Numbers not matched by any arm
    /// get the same duty pulse as 39.
    /// </summary>
    private static int ApgRaw(byte waveform, int phase, int duty)
    {
        int sine = Sine(phase);
        return waveform switch
        {
            0 or 14 => phase < duty ? 127 : -127,
            1 => sine,
            2 => SawUp(phase),
            3 or 12 => SawDown(phase),
            4 => Triangle(phase),
            5 => Quantize(SawUp(phase), 8),
            6 => Quantize(SawDown(phase), 8),
            7 => Quantize(Triangle(phase), 8),
            8 => Math.Abs(sine),
            9 => -Math.Abs(sine),
            10 => Math.Max(0, sine),
            11 => Math.Min(0, sine),
            13 => Trapezoid(phase),
            15 => phase < duty ? Math.Max(0, sine) : 0,
            16 => phase < duty ? Triangle((phase * 2) & 255) : 0,
            18 => ExpUp(phase),
            19 => ExpUp(255 - phase),
            20 => -ExpUp(255 - phase),
            21 => -ExpUp(phase),
            22 => Quantize(SawUp(phase), 4),
            23 => Quantize(SawUp(phase), 16),
            24 => Quantize(SawUp(phase), 8),
            25 => (phase >> 5 & 1) != 0 ? 127 : -127,
            26 => Quantize(sine, 8),
            27 => Quantize(Triangle(phase), 8),
            28 => Fold(SawUp(phase)),
            29 => Fold(sine),
            30 => Clamp((SawUp(phase) + SawUp((phase * 2) & 255) / 2) / 2),
            31 => phase < duty || (phase >= 128 && phase < 128 + (duty / 2)) ? 127 : -127,
            32 => phase < 12 ? 127 : -24,
            33 => Shark(phase),
            34 => Math.Abs(Sine((phase * 2) & 255)) - 64,
            >= 35 and <= 38 => Organ(phase, waveform - 35),
            39 => phase < duty ? 127 : -127,
            40 => Quantize((sine + SawUp(phase)) / 2, 16),
            41 => Clamp(sine + Sine((phase * 2) & 255) / 3),
            42 => Quantize(sine, 32),
            43 => Clamp((SawUp(phase) * duty + (phase < 128 ? 127 : -127) * (255 - duty)) / 255),
            44 => Clamp((Triangle(phase) * duty + SawUp(phase) * (255 - duty)) / 255),
            >= 45 and <= 47 => PhaseDistortion(phase, waveform - 44),
            >= 48 and <= 52 => Formant(phase, waveform - 48),
            >= 53 and <= 57 => Noise(phase, waveform),
            58 => Window(sine, phase),
            59 => Window(SawUp(phase), phase),
            60 => Triangle((phase * 3) & 255),
            61 => Bend(SawUp(phase)),
            62 => Bend(Triangle(phase)),
            63 => (SawUp(phase) * duty + (phase < 128 ? 127 : -127) * (255 - duty)) / 255,
            64 => (Triangle(phase) * duty + SawUp(phase) * (255 - duty)) / 255,
            65 => phase < 96 ? 127 : Clamp(-96 + Triangle((phase * 2) & 255) / 4),
            66 => Harmonic(phase, [96, 18, 8], [1, 2, 3], 122),
            67 => Harmonic(phase, [72, 18, 42], [1, 3, 5], 132),
            68 => Clamp(sine * (224 - Math.Abs(sine) / 2) / 192),
            69 => Clamp((SawUp(phase) * 42 + sine * 74 + Triangle(phase) * 28) / 144),
            70 => Clamp((sine * 86 + Sine((phase * 2 + 32) & 255) * 16 + Sine((phase * 3 + 96) & 255) * 12) / 128),
            71 => sine > 64 ? 127 : sine < -64 ? -127 : sine * 2,
            72 => Harmonic(phase, [100, 45, 22, 12, 5], [1, 3, 5, 7, 9], 109),
            73 => Harmonic(phase, [75, 18, 22, 10, 4], [1, 3, 5, 7, 9], 77),
            74 => Harmonic(phase, [70, 10, 25, 15, 8, 3], [1, 3, 5, 7, 9, 11], 79),
            76 => Harmonic(phase, [70, 12, 20, 8, 3], [1, 3, 5, 7, 15], 75),
            77 => Harmonic(phase, [100, 30, 10, 5], [1, 5, 7, 9], 132),
            >= 79 and <= 81 => Noise(phase, waveform),
            _ => phase < duty ? 127 : -127
        };
    }

    private static int Sine(int phase) => SineTable[phase & 255];
    private static int SawUp(int phase) => phase - 128;
    private static int SawDown(int phase) => 127 - phase;

    /// <summary>
    /// Rises from -127 at phase 0 to 127 at 127 and 128, then falls back to -127 at 255.
    /// </summary>
    private static int Triangle(int phase)
        => phase < 128 ? phase * 2 - 127 : 383 - phase * 2;

    private static int TriangleByte(int phase)
        => Triangle(phase) + 128;

    /// <summary>
    /// A duty of 0 is read as 128, a half-cycle pulse.
    /// </summary>
    private static int EffectiveDuty(byte duty)
        => duty == 0 ? 128 : duty;

    private static int Clamp(int value)
        => Math.Clamp(value, -127, 127);


    /// <summary>
    /// The inner clamp gives -127..127, so results are 1..255 and the outer clamp never changes
    /// them.
    /// </summary>
    private static byte ToByte(int raw)
        => (byte)Math.Clamp(Clamp(raw) + 128, 0, 255);

    /// <summary>
    /// A cubic curve from -127 at phase 0 to 127 at 255; 16,581,375 is 255 cubed, and long
    /// arithmetic keeps 254 * 255^3 from overflowing int.
    /// </summary>
    private static int ExpUp(int phase)
        => (int)((254L * phase * phase * phase) / 16_581_375L) - 127;

    private static int Quantize(int raw, int levels)
    {
        // Rounds to evenly spaced levels. Example: 8 levels give step 36, and raw 0 becomes (145 /
        // 36) * 36 - 127 = 17.
        int step = 254 / (levels - 1);
        return Clamp(((Clamp(raw) + 127 + (step / 2)) / step) * step - 127);
    }

    private static int Fold(int raw)
    {
        // Doubles the input and reflects it at ±127. Example: 100 becomes 200, folded to 54.
        int value = raw * 2;
        if (value > 127) value = 254 - value;
        if (value < -127) value = -254 - value;
        return Clamp(value);
    }

    /// <summary>
    /// Squares the magnitude and keeps the sign, pulling small values toward zero. Example: 64
    /// becomes 32.
    /// </summary>
    private static int Bend(int raw)
        => raw >= 0 ? raw * raw / 127 : -(raw * raw / 127);

    private static int Trapezoid(int phase)
        => phase < 32 ? -127 + phase * 254 / 32 :
           phase < 112 ? 127 :
           phase < 160 ? 127 - (phase - 112) * 254 / 48 : -127;

    /// <summary>
    /// Holds high for 24 steps, falls to -127 at 136, climbs to 53 at 176, then falls back to -124
    /// at 255.
    /// </summary>
    private static int Shark(int phase)
        => phase < 24 ? 127 :
           phase < 136 ? 127 - (phase - 24) * 254 / 112 :
           phase < 176 ? -127 + (phase - 136) * 180 / 40 :
           53 - (phase - 176) * 180 / 80;

    /// <summary>
    /// Scales by a triangular envelope that is 0 at the ends and 127 at phase 128.
    /// </summary>
    private static int Window(int raw, int phase)
        => Clamp((raw * Math.Max(0, 127 - Math.Abs(phase - 128))) / 127);

    /// <summary>
    /// Weights and harmonics are paired by index, so harmonics needs at least as many entries as
    /// weights. The divisor scales the summed sines back toward ±127 before clamping.
    /// </summary>
    private static int Harmonic(int phase, int[] weights, int[] harmonics, int divisor)
    {
        int value = 0;
        for (int index = 0; index < weights.Length; index++)
        {
            value += Sine((phase * harmonics[index]) & 255) * weights[index];
        }

        return Clamp(value / divisor);
    }

    private static int Organ(int phase, int preset)
    {
        int[][] registrations =
        [
            [100, 64, 28, 0],
            [96, 40, 72, 24],
            [64, 96, 48, 32],
            [80, 52, 40, 88]
        ];
        // preset & 3 keeps the row index in 0..3.
        return Harmonic(phase, registrations[preset & 3], [1, 2, 3, 4], 160);
    }

    private static int Formant(int phase, int vowel)
    {
        int[][] formants =
        [
            [96, 40, 18, 8],
            [60, 90, 28, 10],
            [42, 52, 105, 24],
            [82, 24, 52, 72],
            [48, 88, 32, 64]
        ];
        return Harmonic(phase, formants[Math.Clamp(vowel, 0, 4)], [1, 2, 3, 4], 176);
    }

    private static int PhaseDistortion(int phase, int mode)
    {
        // Warps the phase before the sine lookup. Mode 1 runs the first half 1.5 times fast to
        // reach 192 at phase 128, then half speed. Mode 2 doubles speed to 192 at phase 96, then
        // runs at a third. Other modes bend the phase by a third of the sine.
        int warped = mode switch
        {
            1 => phase < 128 ? phase * 3 / 2 : 192 + (phase - 128) / 2,
            2 => phase < 96 ? phase * 2 : 192 + (phase - 96) / 3,
            _ => phase + Sine(phase) / 3
        };
        return Sine(warped & 255);
    }

    private static int Noise(int phase, byte waveform)
    {
        // Hashes phase and waveform number with wrapping integer arithmetic and unsigned shifts.
        // The same inputs always give the same sample, and the top 8 bits minus 128 give
        // -128..127.
        int seed = phase * 16843009 ^ waveform * 20903;
        int mixed = (seed ^ (seed >>> 16)) * 2146121005;
        int hashed = (mixed ^ (mixed >>> 15)) * -2073254261;
        return ((hashed ^ (hashed >>> 16)) >>> 24) - 128;
    }
}
