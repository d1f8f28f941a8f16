namespace AuraHost.Services;

/// <summary>The PCM drum flash image: 128 slots of 16 kHz unsigned 8-bit mono samples.</summary>
internal sealed class PcmDrumPack
{
    public static PcmDrumPack Empty() => new();
}
