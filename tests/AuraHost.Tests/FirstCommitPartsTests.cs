/*
 * Calls the LR35902 CPU core, the DPCM resampler, the PCM headroom pass, the expansion gain
 * helpers and the level tables directly and checks fixed results against them.
 */
namespace AuraHost.Tests;

/// <summary>The first commit's parts that no loader here reaches, called through their own APIs (J17).</summary>
public class FirstCommitPartsTests
{
    [Fact]
    public void Lr35902CpuRunsAnAddAndAConditionalJump()
    {
        // A 64 KB array backs every address the CPU reads or writes.
        var memory = new byte[0x10000];
        // LD A,5; ADD A,3; CP 8; JR Z,+2; LD A,0xFF; RET
        byte[] routine = [0x3E, 0x05, 0xC6, 0x03, 0xFE, 0x08, 0x28, 0x02, 0x3E, 0xFF, 0xC9];
        routine.CopyTo(memory, 0x100);
        var cpu = new Lr35902Cpu(address => memory[address], (address, value) => memory[address] = value) { SP = 0xFFFE };

        cpu.Call(0x100, null, 100);

        // Traced: A = 5, ADD makes 8, CP 8 sets Z, JR Z jumps over the two-byte LD A,0xFF, and RET
        // ends the call with A still 8.
        Assert.True(cpu.LastCallReturned);
        Assert.Equal(8, cpu.A);
        Assert.Equal(0xFFFE, cpu.SP);
    }

    [Fact]
    public void NesDpcmResamplerSettlesOnTheNewLevelAfterItsDelay()
    {
        var resampler = new NesDpcmResampler();
        resampler.Advance(10);
        resampler.SetLevel(10.5, 1.0);
        resampler.Advance(190);

        // 10 plus 190 advanced samples give 200 built samples; the first, before the level change,
        // stays near 0 and sample 150 has settled near 1.
        var samples = resampler.BuildSamples();

        Assert.Equal(200, samples.Count);
        Assert.InRange(samples[0], -0.01f, 0.01f);
        Assert.InRange(samples[150], 0.99f, 1.01f);
        Assert.Throws<ArgumentOutOfRangeException>(() => resampler.SetLevel(5, 0));
    }

    [Fact]
    public void NsfPcmHeadroomScalesLanesWhoseSumWouldClip()
    {
        short[] lane = [30000, -30000, 100];
        var plan = PwmPcmPlan.Empty with { RawSample16Words = [0, 0, 0], PcmLaneRawSample16Words = [lane, lane], PcmLanePans = [0, 255] };

        // Both lanes start with 30000, summing to 60000, past short.MaxValue, so the gain drops
        // below 1 and the mixed sample stays the sum of the scaled lane samples.
        var scaled = NsfPcmHeadroom.Apply(plan, out var gain);

        Assert.True(gain < 1);
        Assert.InRange(scaled.Peak, 29000, short.MaxValue);
        Assert.Equal(scaled.PcmLaneRawSample16Words[0][0] + scaled.PcmLaneRawSample16Words[1][0], scaled.RawSample16Words[0]);
        var single = plan with { PcmLaneRawSample16Words = [lane] };
        // With a single lane the same plan instance comes back unchanged with gain 1.
        Assert.Same(single, NsfPcmHeadroom.Apply(single, out gain));
        Assert.Equal(1, gain);
    }

    [Fact]
    public void NsfExpansionGainsMapLevelsToVelocities()
    {
        Assert.Equal(0, NsfExpansionGains.Sunsoft5bLevelToVelocity(0x10));
        Assert.True(NsfExpansionGains.Sunsoft5bLevelToVelocity(15) > NsfExpansionGains.Sunsoft5bLevelToVelocity(14));
        // ScaleVelocity(200, 2) clamps at 255, and a zero factor gives 0.
        Assert.Equal(255, NsfExpansionGains.ScaleVelocity(200, 2));
        Assert.Equal(0, NsfExpansionGains.ScaleVelocity(100, 0));
    }

    [Fact]
    public void LevelTablesGiveTheValuesTheirCommentsState()
    {
        Assert.Equal(178, NativeGameBoyLevels.PulseMixerVolume(255));
        Assert.Equal(73, NativeGameBoyLevels.PulseVelocity(15, 8));
        Assert.Equal(156, NativeGameBoyLevels.WaveVelocity(8));
        Assert.Equal(83, NativeMegaDriveLevels.FmVelocity(0));
        Assert.Equal(41, NativeMegaDriveLevels.FmVelocity(8));
        Assert.InRange(NativeMegaDriveLevels.DacSample(255), 2700, 2720);
        Assert.InRange(NativeNesLevels.Pulse(15), 1493, 1495);
        Assert.Equal(37, NativeNesLevels.TriangleVelocity());
        Assert.Equal(0, NativeNesLevels.DmcSample(64));
        Assert.Equal(0, NativeLevelGain.ScaleRegisterLevel(0, 100));
    }
}
