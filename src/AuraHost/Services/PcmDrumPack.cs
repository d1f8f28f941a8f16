using System.Text;
using static AuraHost.Services.AuraFirmwareConstants;

namespace AuraHost.Services;

/// <summary>The PCM drum flash image: 128 slots of 16 kHz unsigned 8-bit mono samples.</summary>
internal sealed class PcmDrumPack
{
    private readonly PcmDrumSlot[] _slots;

    private PcmDrumPack(PcmDrumSlot[] slots)
    {
        _slots = slots;
    }

    public static PcmDrumPack Empty() => new(Enumerable.Range(0, (int)AURA_PCM_DRUM_SLOT_COUNT).Select(_ => new PcmDrumSlot()).ToArray());

    public PcmDrumSlot GetSlot(int slotIndex) => _slots[slotIndex];

    /// <summary>
    /// A WAV file of the slot as the board would play it: the drum once, or the wave with its loop
    /// repeated to a second.
    /// </summary>
    public byte[] BuildAuditionWave(int slotIndex, bool waveMode)
    {
        var slot = _slots[slotIndex];
        var samples = new List<byte>(slot.Samples);
        int loopStart = Math.Clamp(slot.LoopStart, 0, slot.Samples.Length);
        int loopEnd = Math.Clamp(slot.LoopEnd, loopStart, slot.Samples.Length);
        if (waveMode && slot.LoopEnabled && loopEnd > loopStart)
        {
            while (samples.Count < AURA_PCM_DRUM_SAMPLE_RATE) samples.AddRange(slot.Samples.Skip(loopStart).Take(loopEnd - loopStart));
        }

        if (samples.Count == 0) return [];
        using var memory = new MemoryStream();
        using (var writer = new BinaryWriter(memory, Encoding.ASCII, leaveOpen: true))
        {
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            writer.Write(36 + samples.Count);
            writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)AURA_PCM_DRUM_CHANNEL_COUNT);
            writer.Write((int)AURA_PCM_DRUM_SAMPLE_RATE);
            writer.Write((int)AURA_PCM_DRUM_SAMPLE_RATE);
            writer.Write((short)1);
            writer.Write((short)AURA_PCM_DRUM_BITS_PER_SAMPLE);
            writer.Write(Encoding.ASCII.GetBytes("data"));
            writer.Write(samples.Count);
            writer.Write(samples.ToArray());
        }

        return memory.ToArray();
    }
}

/// <summary>One slot of the pack and what the editor shows of it.</summary>
internal sealed class PcmDrumSlot
{
    public string Name { get; set; } = string.Empty;
    public byte[] Samples { get; set; } = [];
    public bool DrumEnabled { get; set; } = true;
    public bool WaveEnabled { get; set; }
    public bool LoopEnabled { get; set; }
    public byte RootNote { get; set; } = 60;
    public byte Volume { get; set; } = 200;
    public byte Pan { get; set; } = 128;
    public int LoopStart { get; set; }
    public int LoopEnd { get; set; }
    public byte Attack { get; set; }
    public byte Decay { get; set; }
    public byte Sustain { get; set; } = 255;
    public byte Release { get; set; }
    public bool IsUsed => Samples.Length > 0;
}
