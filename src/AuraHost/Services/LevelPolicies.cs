namespace AuraHost.Services;

internal static class VolumeLevelPolicy
{
    public static byte ApplyGain(byte value, int gainPercent) =>
        (byte)Math.Clamp((int)Math.Round(value * Math.Max(0, gainPercent) / 100d), 0, 255);
}

internal static class NativePsgLevels
{
    /// <summary>SN76489 attenuation 0..15 in 2 dB steps; 15 is off.</summary>
    public static double SnRatio(int attenuation) =>
        attenuation >= 15 ? 0 : Math.Pow(10, -2.0 * Math.Max(0, attenuation) / 20);
}

internal static class Huc6280OutputGain
{
    /// <summary>Left and right volume nibbles to an AURA pan byte; equal sides give the centre 0x80.</summary>
    public static byte Pan(int left, int right)
    {
        left = Math.Clamp(left, 0, 15);
        right = Math.Clamp(right, 0, 15);
        if (left == right) return 0x80;
        return (byte)Math.Clamp((int)Math.Round(0x80 + (127.5 * (right - left) / Math.Max(left, right))), 0, 255);
    }
}
