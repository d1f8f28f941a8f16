/*
 * Drives AuraRunClient against a board process made fresh for each test, then checks the client's
 * replies, its traffic log and the files the board writes into its state folder. Tests that send
 * writes enter run mode first through ConnectAndRunAsync, while the ERR test only connects.
 * Dispose kills the board and deletes its folder.
 */
using System.IO;
using System.Security.Cryptography;
using static AuraHost.Services.AuraFirmwareConstants;

namespace AuraHost.Tests;

/// <summary>
/// AuraRunClient against the board stand-in (stubs/board/aura-board, one per test) over a pty.
/// </summary>
public sealed class AuraRunClientTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance per test, so every test gets its own board, link and
    /// folder.
    /// </summary>
    private readonly BoardStandIn _boardStandIn = new("aura-client-");
    private readonly string _dir;
    private readonly string _link;
    private readonly AuraRunClient _client;

    public AuraRunClientTests()
    {
        (_dir, _link, _client) = (_boardStandIn.Dir, _boardStandIn.Link, _boardStandIn.Client);
    }

    public void Dispose() => _boardStandIn.Dispose();

    private Task ConnectAndRunAsync() => _boardStandIn.ConnectAndRunAsync();

    [Fact]
    public async Task HandshakeFillsFirmwareInfoAndGateCapability()
    {
        var traffic = new List<string>();
        _client.TrafficLogged += traffic.Add;

        var info = await _client.ConnectAsync(_link, 2000, CancellationToken.None);

        Assert.Equal(new FirmwareVersionInfo("AURA Synth Board (stand-in)", "1.020", "2026-12-01", "AURA stand-in", 2026), info);
        Assert.Same(info, _client.FirmwareVersionInfo);
        Assert.True(_client.GateControlSupported);
        Assert.True(_client.IsOpen);
        // Outgoing lines are logged with "> " and replies with "< "; the five reply fields fill
        // the FirmwareVersionInfo and the trailing gate field goes with GateControlSupported being
        // true.
        Assert.Equal(["> HELLO", "< OK HELLO|AURA Synth Board (stand-in)|1.020|2026-12-01|AURA stand-in|2026|gate"], traffic);
    }

    [Fact]
    public async Task AfterRunBatchesAndPcmReachTheBoard()
    {
        await ConnectAndRunAsync();
        var writes = Enumerable.Range(0, 100).Select(index => new RegisterWrite((ushort)(AURA_REG_AY_BASE + index), (byte)(index + 1))).ToList();

        Assert.True(await _client.SendBatchAsync(writes.Take(50).ToList(), CancellationToken.None));
        Assert.True(await _client.SendBatchFastAsync(writes.Skip(50).ToList(), CancellationToken.None));
        Assert.True(await _client.SendHostPcmStereo44kSamplesFastAsync(Enumerable.Range(0, 1500).Select(i => new PcmStereo16Sample((short)i, (short)-i)).ToList(), CancellationToken.None));

        var registers = File.ReadAllBytes(Path.Combine(_dir, "state/registers.bin"));
        // registers.bin is indexed by address, so the 100 bytes from AURA_REG_AY_BASE hold values
        // 1 to 100 from both the normal and the fast send.
        Assert.Equal(writes.Select(write => write.Value), registers.Skip((int)AURA_REG_AY_BASE).Take(100));
        var pcm = File.ReadAllBytes(Path.Combine(_dir, "state/pcm.raw"));
        // Each stereo sample takes 4 bytes, so 1500 samples make 6000; the last starts at 1499 * 4
        // = 5996 with left 1499 then right -1499.
        Assert.Equal(1500 * 4, pcm.Length);
        Assert.Equal((1499, -1499), (BitConverter.ToInt16(pcm, 1499 * 4), BitConverter.ToInt16(pcm, (1499 * 4) + 2)));
    }

    [Fact]
    public async Task AnErrReplyMakesTheSendReturnFalse()
    {
        await _client.ConnectAsync(_link, 2000, CancellationToken.None);

        // Connected but not in run mode, this write gets an ERR reply, which the client turns into
        // false while the port stays open; an empty batch still reports true.
        Assert.False(await _client.SendBatchAsync([new RegisterWrite(172, 60)], CancellationToken.None));
        Assert.True(await _client.SendBatchAsync([], CancellationToken.None));
        Assert.True(_client.IsOpen);
    }

    [Fact]
    public async Task AMissingPortFailsCleanly()
    {
        var missing = Path.Combine(_dir, "no-such-tty");

        var error = await Assert.ThrowsAsync<IOException>(() => _client.ConnectAsync(missing, 2000, CancellationToken.None));

        Assert.Contains(missing, error.Message);
        Assert.False(_client.IsOpen);
        // After the failed open, sends return false instead of throwing.
        Assert.False(await _client.SendBatchAsync([new RegisterWrite(172, 60)], CancellationToken.None));
    }

    [Fact]
    public async Task LoadCountsTheGatedVoices()
    {
        await ConnectAndRunAsync();
        Assert.True(await _client.SendBatchAsync([new((ushort)AURA_REG_GATE_PWM32_SET_BASE, 0x0F), new((ushort)AURA_REG_GATE_APG_SET_BASE, 0x03)], CancellationToken.None));

        var load = await _client.QueryLoadAsync(CancellationToken.None);

        Assert.NotNull(load);
        // Four PWM32 gate bits (0x0F) plus two APG bits (0x03) make 6 active voices; the percent
        // fields are 6 * 100 / 64 = 9 in integer division and PcmQueued reads -1.
        Assert.Equal((6 * 100 / 64, 6 * 100 / 64, 6 * 100 / 64, 0u, 1u), (load.InstantPercent, load.AveragePercent, load.PeakPercent, load.UnderrunCount, load.DmaIrqCount));
        Assert.Equal((6, 6, 4, 2, -1), (load.Breakdown.TotalActive, load.Breakdown.CostScore, load.Breakdown.Pwm32Active, load.Breakdown.ApgOtherActive, load.Breakdown.PcmQueued));
    }

    [Fact]
    public async Task FlashWriteReadsBackAndMatchesItsHash()
    {
        await ConnectAndRunAsync();
        // The expected image is the whole drum-pack area erased to 0xFF with the 1300 seeded bytes
        // at offset 100, which is what erase then write should leave.
        var image = Enumerable.Repeat((byte)0xFF, (int)AURA_PCM_DRUM_PACK_BYTES).ToArray();
        var data = new byte[1300];
        new Random(7).NextBytes(data);
        data.CopyTo(image, 100);
        var written = new List<int>();

        Assert.True(await _client.EraseFlashAsync(CancellationToken.None));
        Assert.True(await _client.WriteFlashAsync(100, data, new SyncProgress(written.Add), CancellationToken.None));
        var read = await _client.ReadFlashAsync(100, data.Length, null, CancellationToken.None);
        var flash = await _client.QueryFlashAsync(CancellationToken.None);

        // Progress reports the running byte count per 512-byte chunk: 512, 1024, then 1300 for the
        // short last one.
        Assert.Equal([512, 1024, 1300], written);
        Assert.Equal(data, read);
        using var sha = SHA256.Create();
        Assert.Equal(((int)AURA_PCM_DRUM_PACK_BYTES, string.Concat(sha.ComputeHash(image).Select(b => b.ToString("x2")))), flash);
    }

    /// <summary>
    /// Calls report on the reporting thread, unlike Progress&lt;T&gt;, which may post to a
    /// synchronization context, so the list is filled before the asserts run.
    /// </summary>
    private sealed class SyncProgress(Action<int> report) : IProgress<int>
    {
        public void Report(int value) => report(value);
    }
}
