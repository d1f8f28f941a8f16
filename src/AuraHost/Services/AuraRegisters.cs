using System.Text;
using static AuraHost.Services.AuraFirmwareConstants;

namespace AuraHost.Services;

/// <summary>
/// Register addresses and the serial lines that carry register writes to the board.
/// </summary>
internal static class AuraRegisters
{
    /// <summary>
    /// This caps W lines only; the A line built by BuildTransferCommands has no cap.
    /// </summary>
    public const int MaxWritesPerCommand = 64;

    /// <summary>The gate SET and CLEAR bytes of each engine: one bit a voice, the CLEAR block right after SET.</summary>
    internal static IReadOnlyList<(GateMaskTarget Target, uint SetBase, uint ClearBase, uint ByteCount)> GateBlocks { get; } =
    [
        (GateMaskTarget.Direct, AURA_REG_GATE_DIRECT_SET_BASE, AURA_REG_GATE_DIRECT_CLEAR_BASE, AURA_REG_GATE_DIRECT_BYTE_COUNT),
        (GateMaskTarget.Apg, AURA_REG_GATE_APG_SET_BASE, AURA_REG_GATE_APG_CLEAR_BASE, AURA_REG_GATE_APG_BYTE_COUNT),
        (GateMaskTarget.Pwm32, AURA_REG_GATE_PWM32_SET_BASE, AURA_REG_GATE_PWM32_CLEAR_BASE, AURA_REG_GATE_PWM32_BYTE_COUNT),
        (GateMaskTarget.Sid16, AURA_REG_GATE_SID16_SET_BASE, AURA_REG_GATE_SID16_CLEAR_BASE, AURA_REG_GATE_SID16_BYTE_COUNT),
        (GateMaskTarget.Organ16, AURA_REG_GATE_ORGAN16_SET_BASE, AURA_REG_GATE_ORGAN16_CLEAR_BASE, AURA_REG_GATE_ORGAN16_BYTE_COUNT),
        (GateMaskTarget.Pcm5, AURA_REG_GATE_PCM5_SET_BASE, AURA_REG_GATE_PCM5_CLEAR_BASE, AURA_REG_GATE_PCM5_BYTE_COUNT),
    ];

    /// <summary>0xFF to every gate CLEAR byte of every engine: no voice stays gated.</summary>
    public static IReadOnlyList<RegisterWrite> AllGatesOff { get; } = GateBlocks
        .SelectMany(block => Enumerable.Range(0, (int)block.ByteCount).Select(index => new RegisterWrite((ushort)(block.ClearBase + index), 0xFF)))
        .ToArray();

    /// <summary>
    /// This is one range from the SET base to the end of the CLEAR block, which relies on CLEAR
    /// following SET. Any address between the two blocks also counts as a gate register.
    /// </summary>
    public static bool IsGateRegister(ushort address) =>
        GateBlocks.Any(block => address >= block.SetBase && address < block.ClearBase + block.ByteCount);

    /// <summary>
    /// Splits a batch into `W` lines of at most 64 writes, in order. With gate control the gate
    /// SET/CLEAR writes go last, together in one `A` line, so every voice's state lands before its gate.
    /// </summary>
    public static IReadOnlyList<RegisterCommand> BuildTransferCommands(IReadOnlyList<RegisterWrite> writes, bool gateControlSupported)
    {
        // Without gate control, gate writes stay among the plain writes in their original
        // position.
        var plain = gateControlSupported ? writes.Where(write => !IsGateRegister(write.Address)).ToList() : writes.ToList();
        var commands = new List<RegisterCommand>();
        // Writes go out in order, in chunks of up to 64: 150 plain writes give W lines of 64, 64
        // and 22.
        for (var start = 0; start < plain.Count; start += MaxWritesPerCommand)
        {
            commands.Add(BuildCommand("W", plain.GetRange(start, Math.Min(MaxWritesPerCommand, plain.Count - start))));
        }

        if (gateControlSupported)
        {
            // Gate writes are never split. The A line holds all of them, whatever their count,
            // after every W line.
            var gates = writes.Where(write => IsGateRegister(write.Address)).ToList();
            // No A line is sent when the batch has no gate writes.
            if (gates.Count > 0) commands.Add(BuildCommand("A", gates));
        }

        return commands;
    }

    public static RegisterCommand BuildCommand(string verb, IReadOnlyList<RegisterWrite> writes)
    {
        // Each write adds seven characters: a space, four hex address digits and two value digits.
        // Address 0x012A with value 0x05 appends " 012A05".
        var text = new StringBuilder(verb, 2 + (writes.Count * 7));
        foreach (var write in writes)
        {
            text.Append(' ').Append(write.Address.ToString("X4")).Append(write.Value.ToString("X2"));
        }

        return new RegisterCommand(text.ToString(), writes);
    }

    /// <summary>
    /// Every state address helper throws ArgumentOutOfRangeException for a channel at or above the
    /// engine's voice count, or for an offset at or above its stride.
    /// </summary>
    public static ushort ApgStateAddress(byte channel, uint offset) =>
        Strided(AURA_REG_APG_STATE_BASE, AURA_REG_APG_STATE_STRIDE, AURA_APG_VOICE_COUNT, channel, offset);

    public static ushort Pwm32StateAddress(byte channel, uint offset) =>
        Strided(AURA_REG_PWM32_STATE_BASE, AURA_REG_PWM32_STATE_STRIDE, AURA_PWM_VOICE_COUNT, channel, offset);

    public static ushort Sid16StateAddress(byte channel, uint offset) =>
        Strided(AURA_REG_SID16_STATE_BASE, AURA_REG_SID16_STATE_STRIDE, AURA_SID_VOICE_COUNT, channel, offset);

    public static ushort Organ16StateAddress(byte channel, uint offset) =>
        Strided(AURA_REG_ORGAN16_STATE_BASE, AURA_REG_ORGAN16_STATE_STRIDE, AURA_ORGAN_VOICE_COUNT, channel, offset);

    public static ushort SidFilterBusAddress(byte bus, uint offset) =>
        Strided(AURA_REG_SID_FILTER_BUS_BASE, AURA_REG_SID_FILTER_BUS_STRIDE, AURA_SID_FILTER_BUS_COUNT, bus, offset);

    /// <summary>
    /// With stride 1 there is one volume byte per direct channel, so the offset is always 0.
    /// </summary>
    public static RegisterWrite BuildChannelVolume(byte channel, byte volume) =>
        new(Strided(AURA_REG_CH_VOLUME_BASE, 1, AURA_WAVE_VOICE_COUNT, channel, 0), volume);

    /// <summary>
    /// Channels 0..15 write their extended block; channels 16..31 have only the six envelope
    /// bytes (offsets 0..5), which live in the APG envelope extension.
    /// </summary>
    public static RegisterWrite BuildChannelEx(byte channel, uint offset, byte value) =>
        new(channel < AURA_WAVE_VOICE_COUNT
                ? Strided(AURA_REG_CH_EX_BASE, AURA_REG_CH_EX_STRIDE, AURA_WAVE_VOICE_COUNT, channel, offset)
                : Strided(AURA_REG_APG_ENV_EXT_BASE, AURA_REG_APG_ENV_EXT_STRIDE,
                    AURA_APG_VOICE_COUNT - AURA_WAVE_VOICE_COUNT, (uint)channel - AURA_WAVE_VOICE_COUNT, offset),
            value);

    public static RegisterWrite BuildPwmEnvelope(byte channel, uint offset, byte value) =>
        new(Strided(AURA_REG_PWM32_ENV_BASE, AURA_REG_PWM32_ENV_STRIDE, AURA_PWM_VOICE_COUNT, channel, offset), value);

    public static RegisterWrite BuildPwm32Gate(byte channel, bool gate) =>
        Gate(AURA_REG_GATE_PWM32_SET_BASE, AURA_REG_GATE_PWM32_CLEAR_BASE, AURA_PWM_VOICE_COUNT, channel, gate);

    /// <summary>
    /// The PCM flash play block: slot, volume, pan, mode and note, then the play command; an owner
    /// makes the voice one that BuildPcmWtNoteOff(owner) releases, keyed by its note.
    /// </summary>
    public static IReadOnlyList<RegisterWrite> BuildPcmFlashPlay(int slot, byte volume, byte pan, bool waveMode, byte note, byte? owner = null)
    {
        // The slot is sent as two bytes, high first, and only its low 16 bits reach the board.
        // Example: slot 300 gives high 1 and low 44.
        var writes = new List<RegisterWrite>
        {
            new((ushort)AURA_REG_PCM_FLASH_SLOT_HIGH, (byte)(slot >> 8)),
            new((ushort)AURA_REG_PCM_FLASH_SLOT, (byte)slot),
            new((ushort)AURA_REG_PCM_FLASH_VOLUME, volume),
            new((ushort)AURA_REG_PCM_FLASH_PAN, pan),
            new((ushort)AURA_REG_PCM_FLASH_MODE, (byte)(waveMode ? AURA_REG_PCM_FLASH_MODE_WAVE : AURA_REG_PCM_FLASH_MODE_DRUM)),
            new((ushort)AURA_REG_PCM_FLASH_NOTE, note),
        };
        // Owner and key are written before the play command, so the command starts an owned voice.
        if (owner is { } voice)
        {
            writes.Add(new((ushort)AURA_REG_PCM_WT_OWNER, voice));
            writes.Add(new((ushort)AURA_REG_PCM_WT_KEY, note));
        }

        // The play command always goes last, after every parameter it uses.
        writes.Add(new((ushort)AURA_REG_PCM_FLASH_COMMAND, (byte)AURA_REG_PCM_FLASH_COMMAND_PLAY));
        return writes;
    }

    /// <summary>
    /// Release is by owner alone; no note key is written.
    /// </summary>
    public static IReadOnlyList<RegisterWrite> BuildPcmWtNoteOff(byte owner) =>
    [
        new((ushort)AURA_REG_PCM_WT_OWNER, owner),
        new((ushort)AURA_REG_PCM_FLASH_COMMAND, (byte)AURA_REG_PCM_FLASH_COMMAND_WAVE_RELEASE_OWNER),
    ];

    /// <summary>
    /// Writes no gate, so the voice's gate is left as it was.
    /// </summary>
    public static IReadOnlyList<RegisterWrite> BuildDirectChannelPwm(byte channel, bool enable, byte duty) =>
    [
        new(DirectStateAddress(channel, AURA_REG_CH_STATE_PWM_ENABLE_OFFSET), enable ? (byte)1 : (byte)0),
        new(DirectStateAddress(channel, AURA_REG_CH_STATE_PWM_DUTY_OFFSET), duty),
    ];

    /// <summary>
    /// State bytes come first and the gate write last, so the gate lands after the new note and
    /// waveform.
    /// </summary>
    public static IReadOnlyList<RegisterWrite> BuildDirectChannelState(byte channel, byte note, byte velocity, bool gate, byte waveform, byte detune) =>
    [
        new(DirectStateAddress(channel, AURA_REG_CH_STATE_NOTE_OFFSET), note),
        new(DirectStateAddress(channel, AURA_REG_CH_STATE_VELOCITY_OFFSET), velocity),
        new(DirectStateAddress(channel, AURA_REG_CH_STATE_WAVEFORM_OFFSET), waveform),
        new(DirectStateAddress(channel, AURA_REG_CH_STATE_DETUNE_OFFSET), detune),
        Gate(AURA_REG_GATE_DIRECT_SET_BASE, AURA_REG_GATE_DIRECT_CLEAR_BASE, AURA_WAVE_VOICE_COUNT, channel, gate),
    ];

    /// <summary>
    /// With waveform AURA_REG_WAVEFORM_WAVE32 the duty byte selects the Wave32 preset.
    /// </summary>
    public static IReadOnlyList<RegisterWrite> BuildApgChannelState(
        byte channel, byte note, byte velocity, bool gate, byte waveform, byte detune, byte volume, byte pan, byte duty) =>
    [
        new(ApgStateAddress(channel, AURA_REG_APG_NOTE_OFFSET), note),
        new(ApgStateAddress(channel, AURA_REG_APG_VELOCITY_OFFSET), velocity),
        new(ApgStateAddress(channel, AURA_REG_APG_WAVEFORM_OFFSET), waveform),
        new(ApgStateAddress(channel, AURA_REG_APG_DETUNE_OFFSET), detune),
        new(ApgStateAddress(channel, AURA_REG_APG_VOLUME_OFFSET), volume),
        new(ApgStateAddress(channel, AURA_REG_APG_PAN_OFFSET), pan),
        new(ApgStateAddress(channel, AURA_REG_APG_DUTY_OFFSET), duty),
        Gate(AURA_REG_GATE_APG_SET_BASE, AURA_REG_GATE_APG_CLEAR_BASE, AURA_APG_VOICE_COUNT, channel, gate),
    ];

    /// <summary>
    /// Enable comes first and the gate last. The enable byte is always 1, so this builder never
    /// switches a voice off.
    /// </summary>
    public static IReadOnlyList<RegisterWrite> BuildPwm32VoiceState(
        byte channel, byte note, byte velocity, bool gate, byte duty, byte volume, byte pan,
        byte detune, byte flags, byte dutyLfoDepth, byte dutyLfoRate, byte waveform, byte presetId) =>
    [
        new(Pwm32StateAddress(channel, AURA_REG_PWM32_ENABLE_OFFSET), 1),
        new(Pwm32StateAddress(channel, AURA_REG_PWM32_NOTE_OFFSET), note),
        new(Pwm32StateAddress(channel, AURA_REG_PWM32_VELOCITY_OFFSET), velocity),
        new(Pwm32StateAddress(channel, AURA_REG_PWM32_VOLUME_OFFSET), volume),
        new(Pwm32StateAddress(channel, AURA_REG_PWM32_PAN_OFFSET), pan),
        new(Pwm32StateAddress(channel, AURA_REG_PWM32_DETUNE_OFFSET), detune),
        new(Pwm32StateAddress(channel, AURA_REG_PWM32_FLAGS_OFFSET), flags),
        new(Pwm32StateAddress(channel, AURA_REG_PWM32_DUTY_OFFSET), duty),
        new(Pwm32StateAddress(channel, AURA_REG_PWM32_DUTY_LFO_DEPTH_OFFSET), dutyLfoDepth),
        new(Pwm32StateAddress(channel, AURA_REG_PWM32_DUTY_LFO_RATE_OFFSET), dutyLfoRate),
        new(Pwm32StateAddress(channel, AURA_REG_PWM32_WAVEFORM_OFFSET), waveform),
        new(Pwm32StateAddress(channel, AURA_REG_PWM32_PRESET_OFFSET), presetId),
        BuildPwm32Gate(channel, gate),
    ];

    /// <summary>
    /// Parameters first, the bus enable last, so the bus never runs with half-written settings.
    /// </summary>
    public static IReadOnlyList<RegisterWrite> BuildSid16FilterBusState(
        byte bus, bool enable, byte mode, byte cutoff, byte resonance, byte mix, byte drive, byte pan) =>
    [
        new(SidFilterBusAddress(bus, AURA_REG_SID_FILTER_MODE_OFFSET), mode),
        new(SidFilterBusAddress(bus, AURA_REG_SID_FILTER_CUTOFF_OFFSET), cutoff),
        new(SidFilterBusAddress(bus, AURA_REG_SID_FILTER_RESONANCE_OFFSET), resonance),
        new(SidFilterBusAddress(bus, AURA_REG_SID_FILTER_MIX_OFFSET), mix),
        new(SidFilterBusAddress(bus, AURA_REG_SID_FILTER_DRIVE_OFFSET), drive),
        new(SidFilterBusAddress(bus, AURA_REG_SID_FILTER_PAN_OFFSET), pan),
        new(SidFilterBusAddress(bus, AURA_REG_SID_FILTER_ENABLE_OFFSET), enable ? (byte)1 : (byte)0),
    ];

    /// <summary>
    /// fx holds the voice's first four SID16 FX bytes (enable, pitch start, pitch time, pulse
    /// depth), little-endian. They are written only when fx is nonzero or flags carries
    /// AURA_REG_SID16_FLAG_EDITOR_FX, so plain voices never touch the FX block.
    /// </summary>
    public static IReadOnlyList<RegisterWrite> BuildSid16VoiceState(
        byte channel, byte note, byte velocity, bool gate, byte waveform, byte volume, byte pan, byte flags,
        byte duty, byte detune, byte attack, byte decay, byte sustain, byte release, byte filterSend, byte filterBus, uint fx)
    {
        // Capacity 20 covers fifteen state writes, up to four FX bytes and the gate.
        var writes = new List<RegisterWrite>(20)
        {
            new(Sid16StateAddress(channel, AURA_REG_SID16_ENABLE_OFFSET), 1),
            new(Sid16StateAddress(channel, AURA_REG_SID16_NOTE_OFFSET), note),
            new(Sid16StateAddress(channel, AURA_REG_SID16_VELOCITY_OFFSET), velocity),
            new(Sid16StateAddress(channel, AURA_REG_SID16_WAVEFORM_OFFSET), waveform),
            new(Sid16StateAddress(channel, AURA_REG_SID16_VOLUME_OFFSET), volume),
            new(Sid16StateAddress(channel, AURA_REG_SID16_PAN_OFFSET), pan),
            new(Sid16StateAddress(channel, AURA_REG_SID16_FLAGS_OFFSET), flags),
            new(Sid16StateAddress(channel, AURA_REG_SID16_DUTY_OFFSET), duty),
            new(Sid16StateAddress(channel, AURA_REG_SID16_ATTACK_OFFSET), attack),
            new(Sid16StateAddress(channel, AURA_REG_SID16_DECAY_OFFSET), decay),
            new(Sid16StateAddress(channel, AURA_REG_SID16_SUSTAIN_OFFSET), sustain),
            new(Sid16StateAddress(channel, AURA_REG_SID16_RELEASE_OFFSET), release),
            new(Sid16StateAddress(channel, AURA_REG_SID16_FILTER_SEND_OFFSET), filterSend),
            new(Sid16StateAddress(channel, AURA_REG_SID16_FILTER_BUS_OFFSET), filterBus),
            new(Sid16StateAddress(channel, AURA_REG_SID16_DETUNE_OFFSET), detune),
        };
        // With the editor FX flag set, all four bytes are written even when fx is 0, which
        // overwrites FX left from an earlier voice state.
        if (fx != 0 || (flags & AURA_REG_SID16_FLAG_EDITOR_FX) != 0)
        {
            for (var index = 0; index < 4; index++)
            {
                var address = Strided(AURA_REG_SID16_FX_BASE, AURA_REG_SID16_FX_STRIDE, AURA_SID_VOICE_COUNT, channel, AURA_REG_SID16_FX_ENABLE_OFFSET + (uint)index);
                // Byte i of fx goes to offset i: fx 0x0A0B0C01 writes 0x01, 0x0C, 0x0B, 0x0A.
                writes.Add(new(address, (byte)(fx >> (8 * index))));
            }
        }

        // The gate goes after the state and FX bytes.
        writes.Add(Gate(AURA_REG_GATE_SID16_SET_BASE, AURA_REG_GATE_SID16_CLEAR_BASE, AURA_SID_VOICE_COUNT, channel, gate));
        return writes;
    }

    /// <summary>
    /// Writes all 16 bytes of one organ registration. Missing drawbars are written as 0.
    /// </summary>
    public static IReadOnlyList<RegisterWrite> BuildOrgan16Registration(
        byte registration, IReadOnlyList<byte> drawbars, byte percussion, byte keyClick, byte leakage,
        byte chorusOrHybridTone, byte metal, byte piano, byte noise)
    {
        // One write per byte of the registration stride.
        var writes = new List<RegisterWrite>((int)AURA_REG_ORGAN_REGISTRATION_STRIDE);
        // Drawbar offsets run inclusive from DRAWBAR0 to DRAWBAR8; list entries beyond that range
        // are ignored.
        for (var index = 0u; index <= AURA_REG_ORGAN_REG_DRAWBAR8_OFFSET - AURA_REG_ORGAN_REG_DRAWBAR0_OFFSET; index++)
        {
            writes.Add(new(RegistrationAddress(registration, AURA_REG_ORGAN_REG_DRAWBAR0_OFFSET + index), index < drawbars.Count ? drawbars[(int)index] : (byte)0));
        }

        writes.Add(new(RegistrationAddress(registration, AURA_REG_ORGAN_REG_PERCUSSION_OFFSET), percussion));
        writes.Add(new(RegistrationAddress(registration, AURA_REG_ORGAN_REG_KEY_CLICK_OFFSET), keyClick));
        writes.Add(new(RegistrationAddress(registration, AURA_REG_ORGAN_REG_LEAKAGE_OFFSET), leakage));
        writes.Add(new(RegistrationAddress(registration, AURA_REG_ORGAN_REG_HYBRID_TONE_OFFSET), chorusOrHybridTone));
        writes.Add(new(RegistrationAddress(registration, AURA_REG_ORGAN_REG_HYBRID_METAL_LEVEL_OFFSET), metal));
        writes.Add(new(RegistrationAddress(registration, AURA_REG_ORGAN_REG_HYBRID_PIANO_LEVEL_OFFSET), piano));
        writes.Add(new(RegistrationAddress(registration, AURA_REG_ORGAN_REG_HYBRID_NOISE_LEVEL_OFFSET), noise));
        return writes;
    }

    /// <summary>
    /// Registration number preset, set up for a voice with AURA_REG_ORGAN16_FLAG_KEYBOARD_HYBRID:
    /// no drawbars, the preset as hybrid tone, and host default layer levels (piano-led, a little
    /// metal and noise). The register map defines no hybrid preset table.
    /// </summary>
    public static IReadOnlyList<RegisterWrite> BuildOrgan16KeyboardHybridRegistration(byte preset) =>
        BuildOrgan16Registration(preset, [], 0, 32, 0, preset, 64, 224, 16);

    /// <summary>
    /// Registrations are written separately. This writes the voice state, with enable first and
    /// gate last.
    /// </summary>
    public static IReadOnlyList<RegisterWrite> BuildOrgan16VoiceState(
        byte channel, byte note, byte velocity, bool gate, byte mode, byte preset, byte volume, byte pan,
        byte attack, byte release, byte percussion, byte rotarySend, byte flags) =>
    [
        new(Organ16StateAddress(channel, AURA_REG_ORGAN16_ENABLE_OFFSET), 1),
        new(Organ16StateAddress(channel, AURA_REG_ORGAN16_NOTE_OFFSET), note),
        new(Organ16StateAddress(channel, AURA_REG_ORGAN16_VELOCITY_OFFSET), velocity),
        new(Organ16StateAddress(channel, AURA_REG_ORGAN16_MODE_OFFSET), mode),
        new(Organ16StateAddress(channel, AURA_REG_ORGAN16_PRESET_OFFSET), preset),
        new(Organ16StateAddress(channel, AURA_REG_ORGAN16_VOLUME_OFFSET), volume),
        new(Organ16StateAddress(channel, AURA_REG_ORGAN16_PAN_OFFSET), pan),
        new(Organ16StateAddress(channel, AURA_REG_ORGAN16_ATTACK_OFFSET), attack),
        new(Organ16StateAddress(channel, AURA_REG_ORGAN16_RELEASE_OFFSET), release),
        new(Organ16StateAddress(channel, AURA_REG_ORGAN16_PERCUSSION_OFFSET), percussion),
        new(Organ16StateAddress(channel, AURA_REG_ORGAN16_ROTARY_SEND_OFFSET), rotarySend),
        new(Organ16StateAddress(channel, AURA_REG_ORGAN16_FLAGS_OFFSET), flags),
        Gate(AURA_REG_GATE_ORGAN16_SET_BASE, AURA_REG_GATE_ORGAN16_CLEAR_BASE, AURA_ORGAN_VOICE_COUNT, channel, gate),
    ];

    private static ushort DirectStateAddress(byte channel, uint offset) =>
        Strided(AURA_REG_CH_STATE_BASE, AURA_REG_CH_STATE_STRIDE, AURA_WAVE_VOICE_COUNT, channel, offset);

    private static ushort RegistrationAddress(byte registration, uint offset) =>
        Strided(AURA_REG_ORGAN_REGISTRATION_BASE, AURA_REG_ORGAN_REGISTRATION_STRIDE, AURA_ORGAN_REGISTRATION_COUNT, registration, offset);

    /// <summary>
    /// base + index * stride + offset, refusing an index or offset outside the block so that no
    /// write spills into the next block of the map.
    /// </summary>
    private static ushort Strided(uint baseAddress, uint stride, uint count, uint index, uint offset)
    {
        // Example: base 0x100, stride 16, count 4, index 2 and offset 3 give 0x123; index 4 or
        // offset 16 throws.
        if (index >= count) throw new ArgumentOutOfRangeException(nameof(index), index, $"Index must be below {count}.");
        if (offset >= stride) throw new ArgumentOutOfRangeException(nameof(offset), offset, $"Offset must be below {stride}.");
        // The sum is cast to ushort, so the whole block must lie below 0x10000.
        return (ushort)(baseAddress + (index * stride) + offset);
    }

    /// <summary>
    /// A voice's gate bit, 1 &lt;&lt; (channel % 8), in byte channel / 8 of the engine's SET or
    /// CLEAR bytes.
    /// </summary>
    private static RegisterWrite Gate(uint setBase, uint clearBase, uint voiceCount, byte channel, bool gate)
    {
        if (channel >= voiceCount) throw new ArgumentOutOfRangeException(nameof(channel), channel, $"Channel must be below {voiceCount}.");
        // Example: channel 11 writes 0x08 to byte 1 of SET when gated, of CLEAR otherwise; the
        // value carries only this voice's bit.
        return new((ushort)((gate ? setBase : clearBase) + (channel / 8u)), (byte)(1 << (channel % 8)));
    }
}
