/*
 * Immutable records only: one bundles three percentages, two counters and a breakdown, and four
 * pair sample or level values with a frame count.
 */
namespace AuraHost.Services;

internal sealed record AuraDeviceLoadInfo(
    int InstantPercent,
    int AveragePercent,
    int PeakPercent,
    uint UnderrunCount,
    uint DmaIrqCount,
    AuraDeviceLoadBreakdown Breakdown);

/// <summary>
/// Frames is a ushort, so each segment record covers at most 65535 frames.
/// </summary>
internal readonly record struct PsgPcmSegment(
    byte LevelA,
    byte LevelB,
    byte LevelC,
    ushort Frames);

internal readonly record struct PcmNativeSegment(
    short Sample,
    ushort Frames);

internal readonly record struct DdaSegment(
    byte Sample,
    ushort Frames);

internal readonly record struct PwmPcmSegment(
    byte Sample,
    ushort Frames);
