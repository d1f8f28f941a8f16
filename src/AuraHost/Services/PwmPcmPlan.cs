namespace AuraHost.Services;

/// <summary>
/// Host-PCM payload of a file: the mixed 16-bit words, and per lane the words and a pan byte.
/// </summary>
internal sealed record PwmPcmPlan(
    IReadOnlyList<PwmPcmSegment> Segments,
    long SourceFrames,
    long NonZeroSamples,
    int Peak,
    int StreamStartCount,
    int SegmentFrameRate,
    IReadOnlyList<byte>? RawSamples,
    int RawSampleRate,
    PcmOscCompatibilityKind CompatibilityKind,
    byte Pan,
    IReadOnlyList<IReadOnlyList<byte>>? PcmLaneRawSamples,
    int PcmLaneOverflowHits,
    int RecommendedGainPercent,
    IReadOnlyList<short> RawSample16Words,
    IReadOnlyList<IReadOnlyList<short>> PcmLaneRawSample16Words,
    IReadOnlyList<byte> PcmLanePans)
{
    public static PwmPcmPlan Empty { get; } = new(
        [], 0, 0, 0, 0, 0, null, 0, default, 128, null, 0, 100, [], [], []);

    public bool HasSourceGainApplied { get; init; }

    public bool HasPayload => RawSample16Words.Count > 0 || PcmLaneRawSample16Words.Any(lane => lane.Count > 0);
}

internal readonly record struct PcmStereo16Sample(short Left, short Right);

/// <summary>PCM plan of a PPS driver source; no loader here builds one, so files carry Empty.</summary>
internal sealed class PpsDrvPcmPlan
{
    public static PpsDrvPcmPlan Empty { get; } = new();
}

/// <summary>HuC6280 DDA plan; no loader here builds one, so files carry Empty.</summary>
internal sealed class Huc6280DdaPlan
{
    public static Huc6280DdaPlan Empty { get; } = new();
}

/// <summary>NES DPCM plan; no loader here builds one, so files carry Empty.</summary>
internal sealed class NesDpcmPlan
{
    public static NesDpcmPlan Empty { get; } = new();
}
