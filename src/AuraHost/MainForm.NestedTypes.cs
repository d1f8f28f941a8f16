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

    /// <summary>
    /// What the routed engine of a row has been told so far, so a single source change can be
    /// replayed as the full voice state on another engine.
    /// </summary>
    private sealed class RoutedPlaybackVoiceState
    {
        public MidiMelodicEngineKind SourceEngine { get; set; } = MidiMelodicEngineKind.Apg32;
        public bool Gate { get; set; }
        public byte Note { get; set; }
        public byte Velocity { get; set; }
        public byte Volume { get; set; } = 200;
        public byte Pan { get; set; } = 128;
        public byte Waveform { get; set; }
        public byte Detune { get; set; } = 128;
        public byte Duty { get; set; } = 128;
        public byte Pwm32Waveform { get; set; }
        public byte Pwm32Flags { get; set; }
        public byte Pwm32DutyLfoDepth { get; set; }
        public byte Pwm32DutyLfoRate { get; set; }
        public byte Sid16Waveform { get; set; } = (byte)AuraFirmwareConstants.AURA_REG_SID16_WAVEFORM_PULSE;
        public byte Sid16Flags { get; set; }
        public byte Organ16Mode { get; set; } = 1;
        public byte Organ16Preset { get; set; }
        public byte Organ16RotarySend { get; set; }
        public byte Organ16Flags { get; set; }
    }

    private sealed class PhraseMarker
    {
        public int Slot { get; init; }
        public string Name { get; set; } = string.Empty;
        public long StartSample { get; set; } = -1;
        public long EndSample { get; set; } = -1;
        public int StartEventIndex { get; set; } = -1;
        public int EndEventIndex { get; set; } = -1;
        public bool LoopEnabled { get; set; }
        public byte[]? RegisterSnapshotAtStart { get; set; }
    }

    private sealed class LiveChannelState
    {
    }

    private sealed class FmPitchChannelDisplayState
    {
    }

    /// <summary>A class, not a record: the playlist finds an entry again by reference, so duplicates stay apart.</summary>
    private sealed class PlaylistEntry
    {
        public string Path { get; init; } = string.Empty;
        public bool IsArchive { get; init; }
        public string? ArchivePath { get; init; }
        public string? ArchiveEntry { get; init; }
        public int ArchiveEntryIndex { get; init; }
        public int Loops { get; set; } = 1;
    }

    private sealed class ToneLibrary
    {
    }

    /// <summary>The load that owns the status animation, so an older load cannot stop a newer one's.</summary>
    private readonly record struct MusicLoadProgress(IProgress<string>? Owner, string Path);

    private enum SourceVolumeScale
    {
        Percent,
        BusPercent,
    }
}
