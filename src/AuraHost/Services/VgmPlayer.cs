namespace AuraHost.Services;

/// <summary>
/// Plays a loaded VgmFile on the board in real time. Every hook into the main window is a delegate
/// read on each use, so a change of setting takes effect at the next batch.
/// </summary>
internal sealed class VgmPlayer
{
    private readonly AuraRunClient _client;

    public VgmPlayer(AuraRunClient client)
    {
        _client = client;
    }

    public Func<VgmFile, IReadOnlyList<RegisterWrite>> PlaybackSetupWritesProvider { get; set; } = _ => [];
    public Func<VgmFile, IReadOnlyList<RegisterWrite>> LoopBoundaryWritesProvider { get; set; } = _ => [];
    public Func<IReadOnlyList<RegisterWrite>, bool, IReadOnlyList<RegisterWrite>> PlaybackWriteTransform { get; set; } = (writes, _) => writes;
    public Func<PcmPlaybackPath, bool> PcmPathMutedProvider { get; set; } = _ => false;
    public Func<PcmPlaybackPath, int, bool> PcmPathLaneMutedProvider { get; set; } = (_, _) => false;
    public Func<PcmPlaybackPath, int, byte> PcmPathLaneVolumeProvider { get; set; } = (_, _) => 255;
    public Func<PcmPlaybackPath, int, byte> PcmPathLanePanProvider { get; set; } = (_, _) => 128;
    public Func<int> PcmGainPercentProvider { get; set; } = () => 100;
    public Func<int> DpcmGainPercentProvider { get; set; } = () => 100;
    public Func<int> DdaGainPercentProvider { get; set; } = () => 100;
    public Func<int> PiecePcmGainPercentProvider { get; set; } = () => 100;
    public Func<int> PcmPlaybackAlignmentMsProvider { get; set; } = () => 0;
    public Func<int, int> PcmDrumSlotGainPercentProvider { get; set; } = _ => 100;
}
