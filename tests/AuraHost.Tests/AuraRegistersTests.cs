using static AuraHost.Services.AuraFirmwareConstants;

namespace AuraHost.Tests;

public class AuraRegistersTests
{
    [Fact]
    public void TransferCommandsAreWLinesOfAtMost64Writes()
    {
        var writes = Enumerable.Range(0, 130).Select(index => new RegisterWrite((ushort)(AURA_REG_AY_BASE + (index % 14)), (byte)index)).ToList();

        var commands = AuraRegisters.BuildTransferCommands(writes, gateControlSupported: false);

        Assert.Equal([64, 64, 2], commands.Select(command => command.Writes.Count));
        Assert.StartsWith("W 009C00 009D01 ", commands[0].Text);
        Assert.Equal("W 009E80 009F81", commands[2].Text);
    }

    [Fact]
    public void GateControlPutsTheGateWritesLastInOneALine()
    {
        RegisterWrite[] writes = [new((ushort)AURA_REG_GATE_APG_SET_BASE, 0x01), new(172, 60), new((ushort)AURA_REG_GATE_PWM32_CLEAR_BASE, 0x02), new(173, 200)];

        var commands = AuraRegisters.BuildTransferCommands(writes, gateControlSupported: true);

        Assert.Equal(["W 00AC3C 00ADC8", "A 018C01 072802"], commands.Select(command => command.Text));
        Assert.Equal(["W 018C01 00AC3C 072802 00ADC8"], AuraRegisters.BuildTransferCommands(writes, false).Select(command => command.Text));
    }

    [Fact]
    public void OnlyRegisterBatchEventsCarryTransferCommands()
    {
        var batch = VgmEvent.RegisterBatch([new RegisterWrite(2902, 0xC8)]);

        Assert.Equal("W 0B56C8", Assert.Single(batch.TransferCommands).Text);
        Assert.Same(batch.TransferCommands, batch.TransferCommands);
        Assert.Empty(VgmEvent.Wait(882).TransferCommands);
    }
}
