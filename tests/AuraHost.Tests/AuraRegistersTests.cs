/*
 * Checks how register writes become text transfer lines and where each voice register lives: lines
 * split at 64 writes, gate writes move to a trailing A line when gate control is on, and the
 * state, Ex and gate addresses follow fixed per-channel strides.
 */
using static AuraHost.Services.AuraFirmwareConstants;

namespace AuraHost.Tests;

public class AuraRegistersTests
{
    [Fact]
    public void TransferCommandsAreWLinesOfAtMost64Writes()
    {
        // 130 writes cycle over 14 registers from AURA_REG_AY_BASE, each carrying its own index as
        // the value.
        var writes = Enumerable.Range(0, 130).Select(index => new RegisterWrite((ushort)(AURA_REG_AY_BASE + (index % 14)), (byte)index)).ToList();

        var commands = AuraRegisters.BuildTransferCommands(writes, gateControlSupported: false);

        Assert.Equal([64, 64, 2], commands.Select(command => command.Writes.Count));
        Assert.StartsWith("W 009C00 009D01 ", commands[0].Text);
        // The last line holds writes 128 and 129: 128 % 14 = 2 and 129 % 14 = 3 put them on base+2
        // and base+3 with values 0x80 and 0x81, each written as four hex address digits then two
        // value digits.
        Assert.Equal("W 009E80 009F81", commands[2].Text);
    }

    [Fact]
    public void GateControlPutsTheGateWritesLastInOneALine()
    {
        RegisterWrite[] writes = [new((ushort)AURA_REG_GATE_APG_SET_BASE, 0x01), new(172, 60), new((ushort)AURA_REG_GATE_PWM32_CLEAR_BASE, 0x02), new(173, 200)];

        var commands = AuraRegisters.BuildTransferCommands(writes, gateControlSupported: true);

        // With gate control the non-gate writes keep their order in a W line and both gate writes
        // follow in one A line; without it all four stay in one W line in their given order.
        Assert.Equal(["W 00AC3C 00ADC8", "A 018C01 072802"], commands.Select(command => command.Text));
        Assert.Equal(["W 018C01 00AC3C 072802 00ADC8"], AuraRegisters.BuildTransferCommands(writes, false).Select(command => command.Text));
    }

    [Fact]
    public void OnlyRegisterBatchEventsCarryTransferCommands()
    {
        var batch = VgmEvent.RegisterBatch([new RegisterWrite(2902, 0xC8)]);

        Assert.Equal("W 0B56C8", Assert.Single(batch.TransferCommands).Text);
        // Repeated reads hand back the same list instance.
        Assert.Same(batch.TransferCommands, batch.TransferCommands);
        Assert.Empty(VgmEvent.Wait(882).TransferCommands);
    }

    [Fact]
    public void ChannelExUsesTheExBlockBelow16AndTheApgEnvelopeExtensionAbove()
    {
        // Below channel 16 the Ex block holds 49 bytes per channel from 7206; channel 20 lands 4
        // channels into a 6-byte-per-channel block at 8478, where index 16 is already out of
        // range.
        Assert.Equal(new RegisterWrite(7206 + 49 * 3 + 16, 9), AuraRegisters.BuildChannelEx(3, 16, 9));
        Assert.Equal(new RegisterWrite(8478 + 6 * 4 + 2, 9), AuraRegisters.BuildChannelEx(20, 2, 9));
        Assert.Equal((ushort)(8574 + 6 * 31 + 5), AuraRegisters.BuildPwmEnvelope(31, 5, 0).Address);
        Assert.Throws<ArgumentOutOfRangeException>(() => AuraRegisters.BuildChannelEx(20, 16, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => AuraRegisters.BuildChannelEx(15, 49, 0));
    }

    [Fact]
    public void StateAddressesFollowTheRegisterMap()
    {
        Assert.Equal(172 + 7 * 31 + 6, AuraRegisters.ApgStateAddress(31, 6));
        Assert.Equal(1444 + 12 * 2 + 3, AuraRegisters.Pwm32StateAddress(2, 3));
        Assert.Equal(1836 + 15 * 15 + 14, AuraRegisters.Sid16StateAddress(15, 14));
        Assert.Equal(2194 + 12 * 1 + 10, AuraRegisters.Organ16StateAddress(1, 10));
        Assert.Equal(2124 + 7 * 3 + 6, AuraRegisters.SidFilterBusAddress(3, 6));
        Assert.Equal(new RegisterWrite(5, 200), AuraRegisters.BuildChannelVolume(5, 200));
    }

    [Fact]
    public void VoiceStatesEndWithTheirGateBit()
    {
        // APG channel 19 sits in gate byte 19 / 8 = 2 at bit 19 % 8 = 3; PWM32 channel 9 goes to
        // clear byte 1, bit 1.
        Assert.Equal(new RegisterWrite((ushort)(AURA_REG_GATE_APG_SET_BASE + 2), 1 << 3), AuraRegisters.BuildApgChannelState(19, 60, 100, true, 0, 128, 200, 128, 128)[^1]);
        Assert.Equal(new RegisterWrite((ushort)(AURA_REG_GATE_PWM32_CLEAR_BASE + 1), 1 << 1), AuraRegisters.BuildPwm32Gate(9, false));
        var sid = AuraRegisters.BuildSid16VoiceState(1, 60, 100, false, 4, 200, 128, 0, 128, 128, 0, 0, 255, 0, 0, 0, 0x04030201);
        // The 32-bit last argument 0x04030201 reaches the four FX bytes at offsets 16 to 19 lowest
        // byte first.
        Assert.Equal([1, 2, 3, 4], sid.Where(write => write.Address >= AURA_REG_SID16_FX_BASE + 16 && write.Address < AURA_REG_SID16_FX_BASE + 20).Select(write => (int)write.Value));
        Assert.Equal(new RegisterWrite((ushort)AURA_REG_GATE_SID16_CLEAR_BASE, 1 << 1), sid[^1]);
        Assert.DoesNotContain(AuraRegisters.BuildSid16VoiceState(1, 60, 100, true, 4, 200, 128, 0, 128, 128, 0, 0, 255, 0, 0, 0, 0), write => write.Address >= AURA_REG_SID16_FX_BASE);
    }

    [Fact]
    public void PcmWtNoteOffReleasesTheOwner()
    {
        Assert.Equal([new RegisterWrite(8476, 7), new RegisterWrite(7205, (byte)AURA_REG_PCM_FLASH_COMMAND_WAVE_RELEASE_OWNER)], AuraRegisters.BuildPcmWtNoteOff(7));
    }
}
