using System.Text;
using static AuraHost.Services.AuraFirmwareConstants;

namespace AuraHost.Services;

/// <summary>
/// Register addresses and the serial lines that carry register writes to the board.
/// </summary>
internal static class AuraRegisters
{
    public const int MaxWritesPerCommand = 64;

    private static readonly (uint First, uint Last)[] GateRanges =
    [
        (AURA_REG_GATE_DIRECT_SET_BASE, AURA_REG_GATE_DIRECT_CLEAR_END),
        (AURA_REG_GATE_APG_SET_BASE, AURA_REG_GATE_APG_CLEAR_END),
        (AURA_REG_GATE_PWM32_SET_BASE, AURA_REG_GATE_PWM32_CLEAR_END),
        (AURA_REG_GATE_SID16_SET_BASE, AURA_REG_GATE_SID16_CLEAR_END),
        (AURA_REG_GATE_ORGAN16_SET_BASE, AURA_REG_GATE_ORGAN16_CLEAR_END),
        (AURA_REG_GATE_PCM5_SET_BASE, AURA_REG_GATE_PCM5_CLEAR_END),
    ];

    public static bool IsGateRegister(ushort address) =>
        GateRanges.Any(range => address >= range.First && address <= range.Last);

    /// <summary>
    /// Splits a batch into `W` lines of at most 64 writes, in order. With gate control the gate
    /// SET/CLEAR writes go last, together in one `A` line, so every voice's state lands before its gate.
    /// </summary>
    public static IReadOnlyList<RegisterCommand> BuildTransferCommands(IReadOnlyList<RegisterWrite> writes, bool gateControlSupported)
    {
        var plain = gateControlSupported ? writes.Where(write => !IsGateRegister(write.Address)).ToList() : writes.ToList();
        var commands = new List<RegisterCommand>();
        for (var start = 0; start < plain.Count; start += MaxWritesPerCommand)
        {
            commands.Add(BuildCommand("W", plain.GetRange(start, Math.Min(MaxWritesPerCommand, plain.Count - start))));
        }

        if (gateControlSupported)
        {
            var gates = writes.Where(write => IsGateRegister(write.Address)).ToList();
            if (gates.Count > 0) commands.Add(BuildCommand("A", gates));
        }

        return commands;
    }

    public static RegisterCommand BuildCommand(string verb, IReadOnlyList<RegisterWrite> writes)
    {
        var text = new StringBuilder(verb, 2 + (writes.Count * 7));
        foreach (var write in writes)
        {
            text.Append(' ').Append(write.Address.ToString("X4")).Append(write.Value.ToString("X2"));
        }

        return new RegisterCommand(text.ToString(), writes);
    }
}
