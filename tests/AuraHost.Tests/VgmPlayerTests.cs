/*
 * Plays VgmFile objects built in code through VgmPlayer to a connected board object. Each test
 * checks one or more of four outcomes: the W lines received, the board's register and PCM state
 * files, the player's progress and batch events, and the gate load the board reports. The
 * PlayAsync helper fixes the flags and both volume arguments, and it exposes the start, seek, end,
 * loop and continue parameters that the segment tests vary. Times are in samples at 44100 Hz, so
 * 2205 is 50 ms.
 */
using System.Diagnostics;
using System.IO;
using static AuraHost.Services.AuraFirmwareConstants;

namespace AuraHost.Tests;

/// <summary>VgmPlayer against the board stand-in, with files made in code.</summary>
public sealed class VgmPlayerTests : IDisposable
{
    private const int Ms50 = 2205;
    /// <summary>
    /// Each play opens with this line; C8 is 200, the volume value the helper passes.
    /// </summary>
    private static readonly string MasterVolumeLine = $"W {AURA_REG_MASTER_VOLUME:X4}C8";

    private readonly BoardStandIn _board = new("aura-player-");
    private readonly VgmPlayer _player;

    public VgmPlayerTests()
    {
        _player = new VgmPlayer(_board.Client);
    }

    public void Dispose() => _board.Dispose();

    private static RegisterWrite Ay(int register, byte value) => new((ushort)(AURA_REG_AY_BASE + register), value);

    /// <summary>The `W` line that carries these writes.</summary>
    private static string Line(params RegisterWrite[] writes) => AuraRegisters.BuildCommand("W", writes).Text;

    /// <summary>
    /// The total samples is the sum of the waits, so the file's length matches its events; the
    /// remaining arguments stay zero or empty.
    /// </summary>
    private static VgmFile MakeFile(params VgmEvent[] events) =>
        new("made.vgm", 0x171, events.Sum(e => e.WaitSamples), events, 0, 0, [], []);

    /// <summary>B0, 50 ms, B1, 50 ms, B2: each batch one AY write.</summary>
    private static VgmFile ThreeBatches() => MakeFile(
        VgmEvent.RegisterBatch([Ay(0, 1)]), VgmEvent.Wait(Ms50),
        VgmEvent.RegisterBatch([Ay(1, 2)]), VgmEvent.Wait(Ms50),
        VgmEvent.RegisterBatch([Ay(2, 3)]));

    private Task PlayAsync(VgmFile file, int speedPercent = 100, CancellationToken ct = default, int startEvent = 0, int startSample = 0, IReadOnlyList<RegisterWrite>? seek = null, int endEvent = -1, int endSample = -1, bool loop = false, Func<bool>? continueRequested = null, Action? onContinued = null) =>
        _player.PlayAsync(file, speedPercent, ct, false, false, false, 200, 200, startEvent, startSample, seek, endEvent, endSample, loop, continueRequested, onContinued);

    [Fact]
    public async Task AShortFileReachesTheRegisterFileInOrder()
    {
        await _board.ConnectAndRunAsync();
        var progress = new List<VgmPlaybackProgress>();
        var applied = new List<VgmRegisterBatchApplied>();
        _player.ProgressChanged += progress.Add;
        _player.RegisterBatchApplied += applied.Add;

        await PlayAsync(MakeFile(
            VgmEvent.RegisterBatch([Ay(0, 1)]), VgmEvent.Wait(Ms50),
            VgmEvent.RegisterBatch([Ay(1, 2), Ay(0, 3)]), VgmEvent.Wait(Ms50),
            VgmEvent.RegisterBatch([Ay(2, 4)])));

        // The master volume line comes first, then one line per batch with its writes kept in
        // batch order.
        Assert.Equal([MasterVolumeLine, Line(Ay(0, 1)), Line(Ay(1, 2), Ay(0, 3)), Line(Ay(2, 4))], _board.ReceivedLines().Where(line => line.StartsWith("W ")));
        var registers = File.ReadAllBytes(_board.StatePath("registers.bin"));
        // Register 0 ends at 3, not 1, because the second batch writes it again.
        Assert.Equal([3, 2, 4], registers.Skip((int)AURA_REG_AY_BASE).Take(3));
        Assert.Equal([0, 50, 100], applied.Select(batch => (int)batch.Position.TotalMilliseconds));
        // The last progress carries the event count, 5, and the end time of two 50 ms waits.
        Assert.Equal(new VgmPlaybackProgress(5, TimeSpan.FromMilliseconds(100)), progress.Last());
    }

    [Fact]
    public async Task TwoHundredPercentTakesAboutHalfTheTime()
    {
        await _board.ConnectAndRunAsync();
        // Two waits of 13230 samples, 300 ms each, make 600 ms at normal speed.
        var file = MakeFile(VgmEvent.RegisterBatch([Ay(0, 1)]), VgmEvent.Wait(13230), VgmEvent.RegisterBatch([Ay(0, 2)]), VgmEvent.Wait(13230), VgmEvent.RegisterBatch([Ay(0, 3)]));

        var clock = Stopwatch.StartNew();
        await PlayAsync(file, 100);
        var normal = clock.Elapsed.TotalSeconds;
        clock.Restart();
        await PlayAsync(file, 200);
        var fast = clock.Elapsed.TotalSeconds;

        Assert.InRange(normal, 0.6, 0.9);
        // At 200 percent the 600 ms should shrink to about 300 ms; the ranges leave room for timer
        // jitter and send time.
        Assert.InRange(fast / normal, 0.35, 0.7);
    }

    [Fact]
    public async Task AStartMidFileSendsTheSeekWritesFirst()
    {
        await _board.ConnectAndRunAsync();

        // Starting at event 2 with 50 ms already past skips B0, and the seek write must go out
        // before B1.
        await PlayAsync(ThreeBatches(), startEvent: 2, startSample: Ms50, seek: [Ay(5, 9)]);

        Assert.Equal([MasterVolumeLine, Line(Ay(5, 9)), Line(Ay(1, 2)), Line(Ay(2, 3))], _board.ReceivedLines().Where(line => line.StartsWith("W ")));
    }

    [Fact]
    public async Task ASegmentStopsAtItsEndAndLoopsUntilAskedToContinue()
    {
        await _board.ConnectAndRunAsync();
        var file = ThreeBatches();
        var b1Plays = 0;
        var continued = 0;
        _player.RegisterBatchApplied += batch => b1Plays += batch.Writes.Contains(Ay(1, 2)) ? 1 : 0;

        // The end falls at event 4, B2's batch, at 100 ms, which leaves only B1 to play.
        await PlayAsync(file, startEvent: 2, startSample: Ms50, endEvent: 4, endSample: 2 * Ms50);
        Assert.Equal([MasterVolumeLine, Line(Ay(1, 2))], _board.ReceivedLines().Where(line => line.StartsWith("W ")));

        b1Plays = 0;
        await PlayAsync(file, startEvent: 2, startSample: Ms50, endEvent: 4, endSample: 2 * Ms50, loop: true, continueRequested: () => b1Plays >= 3, onContinued: () => continued++);

        // The first call's two lines stay in the log; the looping call sends the volume once and
        // B1 three times, until continueRequested turns true, then runs on to B2.
        Assert.Equal(
            [MasterVolumeLine, Line(Ay(1, 2)), MasterVolumeLine, Line(Ay(1, 2)), Line(Ay(1, 2)), Line(Ay(1, 2)), Line(Ay(2, 3))],
            _board.ReceivedLines().Where(line => line.StartsWith("W ")));
        // onContinued must fire exactly once, when the loop gives way to the rest of the file.
        Assert.Equal(1, continued);
    }

    [Fact]
    public async Task APhraseInsideWaitsKeepsTheFilesTimesOnEveryPass()
    {
        await _board.ConnectAndRunAsync();
        var file = MakeFile(VgmEvent.RegisterBatch([Ay(0, 1)]), VgmEvent.Wait(4410), VgmEvent.RegisterBatch([Ay(1, 2)]), VgmEvent.Wait(4410), VgmEvent.RegisterBatch([Ay(2, 3)]));
        var applied = new List<double>();
        var progress = new List<VgmPlaybackProgress>();
        _player.RegisterBatchApplied += batch => applied.Add(batch.Position.TotalMilliseconds);
        _player.ProgressChanged += progress.Add;

        // From 50 ms (in the first wait) to 180 ms (in the second), as Set Start and Set End keep them.
        await PlayAsync(file, startEvent: 1, startSample: 2205, endEvent: 3, endSample: 7938);
        // The phrase starts 50 ms into the first 100 ms wait and ends at 7938 samples, 180 ms,
        // inside the second wait, and the last progress must stop there.
        Assert.Equal(new VgmPlaybackProgress(3, TimeSpan.FromMilliseconds(180)), progress.Last());

        await PlayAsync(file, startEvent: 1, startSample: 2205, endEvent: 3, endSample: 7938, loop: true, continueRequested: () => applied.Count >= 3);
        // The first 100 comes from the call above. Each loop pass applies B1 again at its file
        // time of 100 ms, and once three entries exist the player continues and B2 lands at 200
        // ms.
        Assert.Equal([100, 100, 100, 200], applied);
    }

    [Fact]
    public async Task ReverseReachesTheBoardInReverseOrder()
    {
        await _board.ConnectAndRunAsync();
        var file = ThreeBatches();

        // Starting from the event count plays from the end, so after the volume line the batches
        // go out as B2, B1, B0.
        await _player.PlayReverseAsync(file, 100, CancellationToken.None, logBoardTrafficToText: true, applyFadeOut: false, 200, 200, file.Events.Count);

        Assert.Equal([MasterVolumeLine, Line(Ay(2, 3)), Line(Ay(1, 2)), Line(Ay(0, 1))], _board.ReceivedLines().Where(line => line.StartsWith("W ")));
    }

    [Fact]
    public async Task CancellingThrowsAndReleasesEveryGate()
    {
        await _board.ConnectAndRunAsync();
        var gated = new TaskCompletionSource<bool>();
        _player.RegisterBatchApplied += _ => gated.TrySetResult(true);
        // The two gate masks have four and two bits set, six in all, and the ten-second wait keeps
        // playback running until it is cancelled.
        var file = MakeFile(
            VgmEvent.RegisterBatch([new((ushort)AURA_REG_GATE_PWM32_SET_BASE, 0x0F), new((ushort)AURA_REG_GATE_APG_SET_BASE, 0x03)]),
            VgmEvent.Wait(10 * 44100));
        using var cancellation = new CancellationTokenSource();

        var playing = PlayAsync(file, ct: cancellation.Token);
        // Waiting for the first batch ensures the gates are open before the load is queried.
        await gated.Task;
        var during = await _board.Client.QueryLoadAsync(CancellationToken.None);
        cancellation.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => playing);
        var after = await _board.Client.QueryLoadAsync(CancellationToken.None);
        Assert.Equal(6, during!.Breakdown.TotalActive);
        Assert.Equal(0, after!.Breakdown.TotalActive);
    }

    [Fact]
    public async Task FadeEndTurnsTheMasterVolumeDownToZero()
    {
        await _board.ConnectAndRunAsync();

        await _player.PlayAsync(MakeFile(VgmEvent.RegisterBatch([Ay(0, 1)]), VgmEvent.Wait(8820), VgmEvent.RegisterBatch([Ay(0, 2)])), 100, CancellationToken.None, false, false, fadeEnd: true, 200, 200);

        // Substring(6) skips "W " and the four-digit address, leaving the hex value.
        var volumes = _board.ReceivedLines().Where(line => line.StartsWith($"W {AURA_REG_MASTER_VOLUME:X4}")).Select(line => Convert.ToByte(line.Substring(6), 16)).ToList();
        // The count is loose to allow for timing, but the fade must start at 200, end at 0 and
        // never rise.
        Assert.InRange(volumes.Count, 8, 34);
        Assert.Equal((200, 0), (volumes[0], volumes[^1]));
        Assert.Equal(volumes.OrderByDescending(volume => volume), volumes);
    }

    [Fact]
    public async Task PauseHoldsTheClockAndReleasesTheGates()
    {
        await _board.ConnectAndRunAsync();
        // The 8820-sample wait, 200 ms long, is still under way when the pause arrives 50 ms in.
        var file = MakeFile(VgmEvent.RegisterBatch([new((ushort)AURA_REG_GATE_APG_SET_BASE, 0x03)]), VgmEvent.Wait(8820), VgmEvent.RegisterBatch([Ay(0, 2)]));

        var playing = PlayAsync(file);
        await Task.Delay(50);
        _player.Paused = true;
        await Task.Delay(400);
        var whilePaused = (playing.IsCompleted, (await _board.Client.QueryLoadAsync(CancellationToken.None))!.Breakdown.TotalActive);
        _player.Paused = false;
        await playing;

        // During the 400 ms pause the play task stays unfinished with no gate active, and after
        // resuming the final batch still arrives.
        Assert.Equal((false, 0), whilePaused);
        Assert.Equal(Line(Ay(0, 2)), _board.ReceivedLines().Last(line => line.StartsWith("W ")));
    }

    [Fact]
    public async Task ATrackerModulesPcmReachesTheBoardsCapture()
    {
        var path = Path.Combine(_board.Dir, "two.s3m");
        File.WriteAllBytes(path, TestModules.S3m());
        var file = TrackerFileParser.Load(path);
        await _board.ConnectAndRunAsync();
        var levels = new Dictionary<int, byte>();
        // Keeps the highest level seen for each lane.
        _player.PcmActivity += activity => levels[activity.Lane] = Math.Max(activity.Level, levels.TryGetValue(activity.Lane, out var level) ? level : (byte)0);

        await PlayAsync(file, endSample: 22050);

        var pcm = File.ReadAllBytes(_board.StatePath("pcm.raw"));
        // Each captured frame is 4 bytes, a left and a right 16-bit sample; 22050 frames is 0.5 s,
        // and the count may fall up to 2048 short of that.
        Assert.InRange(pcm.Length / 4, 22050 - 2048, 22050);
        var frames = Enumerable.Range(0, pcm.Length / 4).Select(frame => (Left: BitConverter.ToInt16(pcm, frame * 4), Right: BitConverter.ToInt16(pcm, (frame * 4) + 2))).ToList();
        Assert.Contains(frames, frame => frame.Left != 0);
        // A left sample that differs from its right one requires the left and right channel layout
        // to reach the capture.
        Assert.Contains(frames, frame => frame.Left != frame.Right);
        Assert.True(levels[0] > 0 && levels.ContainsKey(1));
    }
}
