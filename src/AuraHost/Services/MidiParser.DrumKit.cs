namespace AuraHost.Services;

internal static partial class MidiParser
{
    /// <summary>The PCM drum slots that MIDI channel 10 plays.</summary>
    internal sealed class MidiPcmDrumKit
    {
    }
}
