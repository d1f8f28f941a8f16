/*
 * Converts sound-chip register values for Game Boy, Mega Drive and NES channels into 0–255
 * velocities, mixer volumes, pans and signed DAC samples. Velocities are peak amplitudes scaled so
 * that 8390.625 maps to 255. The classes keep no state.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace AuraHost.Services;

// Mirrors the level intent of the native Game Boy mixer.
internal static class NativeGameBoyLevels
{
    public const double DacStep = 40;
    private const int DirectBusGainQ8 = 179;

    private const double AuraPeak = 8390.625;

    /// <summary>
    /// Multiplies by 179/256 with rounding: volume 15 gives 2813 / 256 = 10, and 255 gives 178.
    /// </summary>
    public static byte PulseMixerVolume(byte volume) => (byte)((volume * DirectBusGainQ8 + 128) / 256);
    /// <summary>
    /// Level 15 at side gain 8 gives 15 × 8 × 40 / 2 = 2400, which Velocity maps to 73.
    /// </summary>
    public static byte PulseVelocity(int level, int sideGain) => Velocity(Math.Clamp(level, 0, 15) * Math.Clamp(sideGain, 0, 8) * DacStep / 2.0);
    /// <summary>
    /// Side gain 8 gives 5120, which maps to 156.
    /// </summary>
    public static byte WaveVelocity(int sideGain) => Velocity(Math.Clamp(sideGain, 0, 8) * DacStep * 16.0);
    public static byte Pan(int left, int right) => Huc6280OutputGain.Pan(left, right);

    /// <summary>
    /// Any positive peak maps to at least 1, so a quiet channel is never muted by rounding.
    /// </summary>
    private static byte Velocity(double peak) =>
        peak <= 0 ? (byte)0 : (byte)Math.Clamp((int)Math.Round(peak * 255 / AuraPeak), 1, 255);
}

internal static class NativeLevelGain
{
    public const int StandardPeak = 200;
    public static byte ScaleRegisterLevel(byte value, int gainPercent)
    {
        // Zero level or a non-positive gain returns 0 before the shared gain policy is applied.
        if (value == 0 || gainPercent <= 0) return 0;
        return VolumeLevelPolicy.ApplyGain(value, gainPercent);
    }
}

internal static class NativeMegaDriveLevels
{
    // One YM2612 register step is -0.75 dB. The board's shared mixer output
    // is taken at half scale.
    public const double BoardGain = 0.5;

    private const double Opn2Scale = 21.005128205128205;
    private const double AuraPolyPeak = 8390.625;

    /// <summary>
    /// Case-insensitive substring match, so a name such as "Sega Genesis" also qualifies.
    /// </summary>
    public static bool IsMegaDrive(string system) =>
        system.Contains("Mega Drive", StringComparison.OrdinalIgnoreCase)
        || system.Contains("MegaDrive", StringComparison.OrdinalIgnoreCase)
        || system.Contains("Genesis", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Level 0 gives 83; level 8 is 6 dB down and gives about 41; levels above 127 behave as 127.
    /// </summary>
    public static byte FmVelocity(int totalLevel)
    {
        double attenuationDb = Math.Clamp(totalLevel, 0, 127) * 0.75;
        return (byte)Math.Clamp((int)Math.Round(
            2720.1641025641024 * Math.Pow(10, -attenuationDb / 20) * 255 / AuraPolyPeak), 0, 255);
    }

    /// <summary>
    /// User gain is a percentage clamped to 0–400; unlike the NES Velocity, the result may round to
    /// 0.
    /// </summary>
    public static byte PsgVelocity(int attenuation, int userGain) =>
        (byte)Math.Clamp((int)Math.Round(
            1023.875 * NativePsgLevels.SnRatio(attenuation) * 255 / AuraPolyPeak * Math.Clamp(userGain, 0, 400) / 100d), 0, 255);

    public static short DacSample(byte value)
    {
        // Doubles the offset from 128 and rounds away from the centre unevenly: 128 gives 42, 255
        // gives 2710, 0 gives −2720.
        int centred = (value - 128) * 2;
        int rounded = centred < 0 ? centred - 3 : centred + 4;
        return (short)Math.Round(rounded * Opn2Scale * BoardGain);
    }
}

internal static class NativeNesLevels
{
    public const double ReferenceScale = 2, Vrc6DacStep = 150, N163DacStep = 40;
    public const double FdsDacStep = 40, Mmc5DacStep = 86, SunsoftDacStep = 30;
    public const double Vrc7PcmGain = 0.5;
    private const double AuraPeak = 8390.625;

    /// <summary>
    /// Pulse(15) = 958800 / (8128/15 + 100) ≈ 1494; PulseVelocity halves this to about 747, giving
    /// 23.
    /// </summary>
    public static double Pulse(int sum) =>
        sum <= 0 ? 0 : 958800.0 / (8128.0 / sum + 100);

    public static double Tnd(double triangle, double noise, double dmc)
    {
        // An all-zero input gives a zero denominator, so the result is 0 rather than a division by
        // zero.
        double denominator = dmc + 2.7516713261 * triangle + 1.8493587125 * noise;
        return denominator <= 0 ? 0 : 1597900.0 / (22638.0 / denominator + 100);
    }

    public static byte Velocity(double bipolarPeak, int gainPercent = 100) =>
        bipolarPeak <= 0 || gainPercent <= 0 ? (byte)0 :
        (byte)Math.Clamp((int)Math.Round(bipolarPeak * 255 / AuraPeak * Math.Clamp(gainPercent, 0, 400) / 100d), 1, 255);
    public static byte PulseVelocity(int level, int gainPercent = 100) => Velocity(Pulse(level) / 2, gainPercent);
    public static byte NoiseVelocity(int level, int gainPercent = 100) => Velocity(Tnd(0, level, 0) / 2, gainPercent);
    public static byte TriangleVelocity(int gainPercent = 100) => Velocity(Tnd(15, 0, 0) / 2, gainPercent);

    /// <summary>
    /// Relative to the midpoint, so 64 gives 0 and inputs are clamped to 0–127.
    /// </summary>
    public static double DmcSample(double dac) =>
        Tnd(0, 0, Math.Clamp(dac, 0, 127)) - Tnd(0, 0, 64);

    public static PwmPcmPlan ScalePcm(PwmPcmPlan plan, double gain)
    {
        // Gain exactly 1 or an empty payload returns the same instance.
        if (!plan.HasPayload || gain == 1) return plan;
        // Saturates instead of wrapping: 30000 × 1.5 becomes 32767.
        short[] whole = plan.RawSample16Words.Select(v => (short)Math.Clamp((int)Math.Round(v * gain), short.MinValue, short.MaxValue)).ToArray();
        // Recomputes the non-zero count and the peak, taking the absolute value as int so −32768
        // does not overflow; it scales the lane words the same way and copies every other field.
        return new PwmPcmPlan(plan.Segments, plan.SourceFrames, whole.LongCount(v => v != 0), whole.Length == 0 ? 0 : whole.Max(v => Math.Abs((int)v)), plan.StreamStartCount, plan.SegmentFrameRate, plan.RawSamples, plan.RawSampleRate, plan.CompatibilityKind, plan.Pan, plan.PcmLaneRawSamples, plan.PcmLaneOverflowHits, plan.RecommendedGainPercent, whole, plan.PcmLaneRawSample16Words.Select(l => (IReadOnlyList<short>)l.Select(v => (short)Math.Clamp((int)Math.Round(v * gain), short.MinValue, short.MaxValue)).ToArray()).ToArray(), plan.PcmLanePans) { HasSourceGainApplied = plan.HasSourceGainApplied };
    }
}
