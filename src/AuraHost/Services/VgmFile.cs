/*
 * Holds the result of reading one VGM track as an immutable snapshot. It keeps sample-based
 * timing, the event list, write counts and chip lists, plus optional playback plans and data that
 * the constructor replaces with shared empty values when they are missing. VgmMetadata carries the
 * descriptive tag text and builds a display title from it.
 */
using System.IO.Compression;
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;

namespace AuraHost.Services;

/// <summary>
/// One FM register write, tagged with its sample position, chip name and channel, and flagged when
/// it is a key write.
/// </summary>
internal readonly record struct FmPitchRegisterWrite(
    int Sample,
    string Chip,
    int Channel,
    byte Port,
    byte Address,
    byte Value,
    bool IsKeyWrite);

internal sealed class VgmFile
{
    /// <summary>
    /// Any optional argument passed as null becomes its type's Empty instance or an empty array, so
    /// callers of these properties never need to check for null.
    /// </summary>
    public VgmFile(
        string path,
        uint version,
        int totalWaitSamples,
        IReadOnlyList<VgmEvent> events,
        int supportedWrites,
        int unsupportedCommands,
        IReadOnlyList<string> detectedChips,
        IReadOnlyList<string> convertedChips,
        int trackNumber = 1,
        int trackCount = 1,
        PpsDrvPcmPlan? ppsDrvPcmPlan = null,
        byte[]? ppsDrvPcmBank = null,
        Huc6280DdaPlan? huc6280DdaPlan = null,
        NesDpcmPlan? nesDpcmPlan = null,
        PwmPcmPlan? pwmPcmPlan = null,
        IReadOnlyList<AuraChannelMapping>? auraChannelMap = null,
        VgmMetadata? metadata = null,
        byte[]? generatedMmlVgmData = null,
        IReadOnlyList<FmPitchRegisterWrite>? fmPitchRegisterWrites = null)
    {
        Path = path;
        Version = version;
        TotalWaitSamples = totalWaitSamples;
        Events = events;
        SupportedWrites = supportedWrites;
        UnsupportedCommands = unsupportedCommands;
        DetectedChips = detectedChips;
        ConvertedChips = convertedChips;
        // A track count of 0 or less becomes 1. The track number is then clamped into
        // 1..TrackCount, so trackNumber 5 with trackCount 3 yields 3.
        TrackCount = Math.Max(1, trackCount);
        TrackNumber = Math.Clamp(trackNumber, 1, TrackCount);
        PpsDrvPcmPlan = ppsDrvPcmPlan ?? PpsDrvPcmPlan.Empty;
        PpsDrvPcmBank = ppsDrvPcmBank ?? Array.Empty<byte>();
        Huc6280DdaPlan = huc6280DdaPlan ?? Huc6280DdaPlan.Empty;
        NesDpcmPlan = nesDpcmPlan ?? NesDpcmPlan.Empty;
        PwmPcmPlan = pwmPcmPlan ?? PwmPcmPlan.Empty;
        AuraChannelMap = auraChannelMap ?? Array.Empty<AuraChannelMapping>();
        Metadata = metadata ?? VgmMetadata.Empty;
        GeneratedMmlVgmData = generatedMmlVgmData ?? Array.Empty<byte>();
        FmPitchRegisterWrites = fmPitchRegisterWrites ?? Array.Empty<FmPitchRegisterWrite>();
    }

    public string Path { get; }
    public uint Version { get; }
    public int TotalWaitSamples { get; }
    public IReadOnlyList<VgmEvent> Events { get; }
    public int SupportedWrites { get; }
    public int UnsupportedCommands { get; }
    public IReadOnlyList<string> DetectedChips { get; }
    public IReadOnlyList<string> ConvertedChips { get; }
    public int TrackNumber { get; }
    public int TrackCount { get; }
    public PpsDrvPcmPlan PpsDrvPcmPlan { get; }
    public byte[] PpsDrvPcmBank { get; }
    public Huc6280DdaPlan Huc6280DdaPlan { get; }
    public NesDpcmPlan NesDpcmPlan { get; }
    public PwmPcmPlan PwmPcmPlan { get; }
    /// <summary>
    /// Set only through an object initializer and not defaulted, so this one can stay null.
    /// </summary>
    public MidiPcmDrumSlotSource? MidiRhythmSource { get; init; }
    public IReadOnlyList<AuraChannelMapping> AuraChannelMap { get; }
    public VgmMetadata Metadata { get; }
    public byte[] GeneratedMmlVgmData { get; }
    public IReadOnlyList<FmPitchRegisterWrite> FmPitchRegisterWrites { get; }
    public bool MidiPcmDrumsRequested { get; init; }
    public bool HasMultipleTracks => TrackCount > 1;
    /// <summary>
    /// Converts at 44100 samples per second, so 88200 wait samples gives 2 seconds.
    /// </summary>
    public TimeSpan Duration => TimeSpan.FromSeconds(TotalWaitSamples / 44100d);
}

internal sealed record VgmMetadata(
    string TrackName,
    string GameName,
    string SystemName,
    string Composer,
    string ReleaseDate,
    string Creator,
    string Notes)
{
    /// <summary>
    /// A single shared instance whose fields are all empty strings, used when no metadata is
    /// supplied.
    /// </summary>
    public static VgmMetadata Empty { get; } = new(
        TrackName: string.Empty,
        GameName: string.Empty,
        SystemName: string.Empty,
        Composer: string.Empty,
        ReleaseDate: string.Empty,
        Creator: string.Empty,
        Notes: string.Empty);

    /// <summary>
    /// Only the track, game and composer fields count here; system, date, creator and notes are
    /// ignored.
    /// </summary>
    public bool HasDisplayText =>
        !string.IsNullOrWhiteSpace(TrackName) ||
        !string.IsNullOrWhiteSpace(GameName) ||
        !string.IsNullOrWhiteSpace(Composer);

    /// <summary>
    /// Uses the track name, then the game name, then the fallback, skipping any that are blank. A
    /// trimmed composer is appended after " - " when it is not blank. For example, a blank track
    /// name, game name "Stage 1" and composer " C " give "Stage 1 - C".
    /// </summary>
    public string PlaybackTitle(string fallbackName)
    {
        var title = !string.IsNullOrWhiteSpace(TrackName)
            ? TrackName
            : !string.IsNullOrWhiteSpace(GameName)
                ? GameName
                : fallbackName;
        var composer = Composer.Trim();
        return string.IsNullOrWhiteSpace(composer)
            ? title.Trim()
            : string.Create(CultureInfo.InvariantCulture, $"{title.Trim()} - {composer}");
    }
}
