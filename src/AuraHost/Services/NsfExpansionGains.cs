/*
 * Holds fixed gain constants and turns velocities and Sunsoft 5B volume levels into 8-bit values.
 */
using System;

namespace AuraHost.Services;

/// <summary>
/// Fixed native NES/NSF DAC and direct-PCM gains.
/// </summary>
internal static class NsfExpansionGains
{
    public const string ProfileName = "AURA NES native DAC reference R50";

    public const byte ChannelVolume = 200;

    public const byte NsfMasterVolume = 200;

    public const byte Namco163WaveRamPcmApuChannelVolume = 200;

    public const double Namco163WaveRamPcmGain = 40d;

    public const double Sunsoft5bVelocityGain = 1d;

    public static byte ScaleVelocity(int velocity, double gain)
    {
        // Zero or negative inputs give silence.
        if (velocity <= 0 || gain <= 0d) return 0;
        // Saturate over the runtime's full eight-bit domain, not MIDI's seven-bit domain.
        return (byte)Math.Clamp((int)Math.Round(velocity * gain), 1, 255);
    }

    public static byte Sunsoft5bLevelToVelocity(byte level)
    {
        // Only the low four bits carry the volume step.
        if ((level & 0x0f) == 0) return 0;
        // +3 dB per volume step.
        var amplitude = Math.Floor(
            Math.Pow(10d, (level & 0x0f) * 3d / 20d));
        return NativeNesLevels.Velocity(amplitude * NativeNesLevels.SunsoftDacStep / 2d, 100);
    }

    public static string DescribeProfile(byte expansion,
        bool namco163WaveRamPcmRoute = false)
    {
        return ProfileName + ": common reference scale 2; nonlinear APU DAC curves; " +
            "cartridge route coefficients; N163 / configured channel count; no per-track " +
            "loudness boost";
    }
}
