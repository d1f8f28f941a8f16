/*
 * Describes one step of VGM playback: a wait, a batch of register writes, or one of several PCM
 * actions. Instances come only from the static factories. Each factory fills the fields for its
 * kind and passes fixed defaults for the rest: channel 0xFF, pan 0x80, drum volume 200, note 60
 * and slot gain on. Most properties are fixed at construction. The PSG PCM hold length and sample
 * can be set internally after creation. Register batches build their transfer commands on first
 * request and keep them.
 */
namespace AuraHost.Services;

internal sealed class VgmEvent
{
    /// <summary>
    /// Stays null until TransferCommands is first read on a RegisterBatch event, and is never
    /// filled for other kinds.
    /// </summary>
    private IReadOnlyList<RegisterCommand>? _transferCommands;

    private VgmEvent(VgmEventKind kind, int waitSamples, IReadOnlyList<RegisterWrite> writes, ushort psgPcmLevels = 0, int psgPcmStartSamples = 0, byte psgPcmChannel = 0xFF, uint pcmBankOffset = 0, uint pcmBankLength = 0, uint pcmBankFrequencyHz = 0, byte pcmOscPan = 0x80, int pcmDrumFlashSlot = 0, byte pcmDrumFlashVolume = 200, byte pcmDrumFlashPan = 0x80, bool pcmDrumFlashWaveMode = false, byte pcmDrumFlashNote = 60, bool pcmDrumFlashApplySlotGain = true)
    {
        Kind = kind;
        WaitSamples = waitSamples;
        Writes = writes;
        PsgPcmLevels = psgPcmLevels;
        PsgPcmStartSamples = psgPcmStartSamples;
        PsgPcmChannel = psgPcmChannel;
        PcmBankOffset = pcmBankOffset;
        PcmBankLength = pcmBankLength;
        PcmBankFrequencyHz = pcmBankFrequencyHz;
        PcmOscPan = pcmOscPan;
        PcmDrumFlashSlot = pcmDrumFlashSlot;
        PcmDrumFlashVolume = pcmDrumFlashVolume;
        PcmDrumFlashPan = pcmDrumFlashPan;
        PcmDrumFlashWaveMode = pcmDrumFlashWaveMode;
        PcmDrumFlashNote = pcmDrumFlashNote;
        PcmDrumFlashApplySlotGain = pcmDrumFlashApplySlotGain;
    }

    public VgmEventKind Kind { get; }

    public int WaitSamples { get; }

    public IReadOnlyList<RegisterWrite> Writes { get; }

    public ushort PsgPcmLevels { get; }
    public int PsgPcmStartSamples { get; }
    public byte PsgPcmChannel { get; }
    /// <summary>
    /// These two are the only properties with setters, so code in the assembly can fill them after
    /// the event is created.
    /// </summary>
    public int PsgPcmHoldSamples { get; internal set; }
    public short PsgPcmSample { get; internal set; }
    public uint PcmBankOffset { get; }
    public uint PcmBankLength { get; }
    public uint PcmBankFrequencyHz { get; }
    public byte PcmOscPan { get; }
    public int PcmDrumFlashSlot { get; }
    public byte PcmDrumFlashVolume { get; }
    public byte PcmDrumFlashPan { get; }
    public bool PcmDrumFlashWaveMode { get; }
    public byte PcmDrumFlashNote { get; }
    public bool PcmDrumFlashApplySlotGain { get; }

    /// <summary>
    /// Other kinds get an empty array and leave the cache untouched. A batch builds its commands
    /// from Writes with a false flag once, and later reads return the same list.
    /// </summary>
    public IReadOnlyList<RegisterCommand> TransferCommands =>
        Kind != VgmEventKind.RegisterBatch
            ? Array.Empty<RegisterCommand>()
            : _transferCommands ??= AuraRegisters.BuildTransferCommands(Writes, false);

    /// <summary>
    /// Only the sample count is meaningful; the write list is empty.
    /// </summary>
    public static VgmEvent Wait(int samples) =>
        new(VgmEventKind.Wait, samples, Array.Empty<RegisterWrite>(), 0, 0, 0xFF, 0, 0, 0, 0x80, 0, 200, 0x80, false, 60, true);

    public static VgmEvent RegisterBatch(
        IReadOnlyList<RegisterWrite> writes) =>
        new(VgmEventKind.RegisterBatch, 0, writes, 0, 0, 0xFF, 0, 0, 0, 0x80, 0, 200, 0x80, false, 60, true);

    /// <summary>
    /// The changed channel is stored in PsgPcmChannel, which every other factory sets to 0xFF.
    /// </summary>
    public static VgmEvent PsgPcm(ushort levels, int startSamples, byte changedChannel) =>
        new(VgmEventKind.PsgPcm, 0, Array.Empty<RegisterWrite>(), levels, startSamples, changedChannel, 0, 0, 0, 0x80, 0, 200, 0x80, false, 60, true);

    /// <summary>
    /// Keeps the bank offset, length and frequency unchanged; the PSG level and start fields stay
    /// zero.
    /// </summary>
    public static VgmEvent PsgPcmBankStart(uint offset, uint length, uint frequencyHz) =>
        new(VgmEventKind.PsgPcmBankStart, 0, Array.Empty<RegisterWrite>(), 0, 0, 0xFF, offset, length, frequencyHz, 0x80, 0, 200, 0x80, false, 60, true);

    public static VgmEvent PsgPcmBankStop() =>
        new(VgmEventKind.PsgPcmBankStop, 0, Array.Empty<RegisterWrite>(), 0, 0, 0xFF, 0, 0, 0, 0x80, 0, 200, 0x80, false, 60, true);

    public static VgmEvent PcmOscPanChange(byte pan) =>
        new(VgmEventKind.PcmOscPan, 0, Array.Empty<RegisterWrite>(), 0, 0, 0xFF, 0, 0, 0, pan, 0, 200, 0x80, false, 60, true);

    /// <summary>
    /// Only this factory clamps its input: the slot is limited to 0 to 127, so 200 is stored as 127
    /// and -3 as 0. Volume, pan and note are stored as given.
    /// </summary>
    public static VgmEvent PcmDrumFlashPlay(int slot, byte volume, byte pan, bool waveMode, byte note, bool applySlotGain = true) =>
        new(VgmEventKind.PcmDrumFlashPlay, 0, Array.Empty<RegisterWrite>(), 0, 0, 0xFF, 0, 0, 0, 0x80, Math.Clamp(slot, 0, 127), volume, pan, waveMode, note, applySlotGain);
}
