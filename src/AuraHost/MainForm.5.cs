using System.IO.Compression;
using System.Media;
using System.Text.Json;
using System.Windows.Forms;
using AuraHost.Services;

namespace AuraHost;

public sealed partial class MainForm : Form
{
    private sealed partial record VgmPcmSourceGainOption;
    private sealed record ApgSourceGainOption(string Key, string Label);
    private sealed record Wave32SourceGainOption(string Key, string Label);
    private sealed record LiveMidiVoiceState(int MidiChannel, byte Note, byte RouteVoice, long Serial);
    /// <summary>
    /// Readonly record struct, so copies carry value equality and compare both Note and Detune.
    /// </summary>
    private readonly record struct LiveMidiPitchState(byte Note, byte Detune);
    /// <summary>
    /// Two positions are equal only when Sample and EventIndex both match.
    /// </summary>
    private readonly record struct PhrasePosition(long Sample, int EventIndex);
}
