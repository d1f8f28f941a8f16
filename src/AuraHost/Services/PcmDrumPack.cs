using System.Buffers.Binary;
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

    /// <summary>Payload bytes the samples take, for the capacity display.</summary>
    public int UsedBytes => _slots.Sum(slot => slot.Samples.Length);

    public void ClearSlot(int slotIndex) => _slots[slotIndex] = new PcmDrumSlot();

    /// <summary>
    /// Puts a RIFF WAVE file into the slot as 16 kHz unsigned 8-bit mono, cut at
    /// AURA_PCM_DRUM_SLOT_SAMPLES; the slot is named after the file and its loop spans the sample.
    /// </summary>
    public void ImportWave(int slotIndex, string path)
    {
        var samples = DecodeWave(File.ReadAllBytes(path));
        var slot = _slots[slotIndex];
        slot.Samples = samples;
        slot.Name = FitName(Path.GetFileNameWithoutExtension(path));
        slot.LoopStart = 0;
        slot.LoopEnd = samples.Length;
        slot.DrumEnabled = true;
    }

    /// <summary>The pack file is the flash image itself, written to a side file and moved over the target.</summary>
    public void Save(string path)
    {
        var image = ToImage();
        var temporary = path + ".tmp";
        File.WriteAllBytes(temporary, image);
        File.Move(temporary, path, true);
    }

    public static PcmDrumPack Load(string path) => FromImage(File.ReadAllBytes(path));

    // Image layout (AURA_PCM_DRUM_PACK_BYTES, little-endian, unused bytes 0xFF as erased flash):
    //   header, AURA_PCM_DRUM_PACK_HEADER_BYTES:
    //     0 "AURAPCM1", 8 u16 version (1), 10 u16 slot count (128), 12 u16 entry size (64),
    //     14 u8 sample format (AURA_PCM_DRUM_FORMAT_U8), 15 0xFF, 16 one entry per slot:
    //       0 u32 image offset of the first sample, 4 u32 sample count (0 = empty slot),
    //       8 i32 loop start, 12 i32 loop end, 16 root note, 17 volume, 18 pan,
    //       19 flags (1 drum, 2 wave, 4 loop), 20 attack, 21 decay, 22 sustain, 23 release,
    //       24 name, NameBytes of UTF-8 padded with 0x00, 40..63 0xFF.
    //   payload, AURA_PCM_DRUM_PAYLOAD_BYTES: the slots' samples back to back in slot order.
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("AURAPCM1");
    private const int Version = 1;
    private const int EntryBytes = 64;
    private const int EntriesOffset = 16;
    public const int NameBytes = 16;

    public byte[] ToImage()
    {
        if (UsedBytes > AURA_PCM_DRUM_PAYLOAD_BYTES)
            throw new InvalidOperationException($"The samples take {UsedBytes} bytes, more than the {AURA_PCM_DRUM_PAYLOAD_BYTES} the PCM flash holds.");
        var image = Enumerable.Repeat((byte)0xFF, (int)AURA_PCM_DRUM_PACK_BYTES).ToArray();
        Magic.CopyTo(image, 0);
        BinaryPrimitives.WriteUInt16LittleEndian(image.AsSpan(8), Version);
        BinaryPrimitives.WriteUInt16LittleEndian(image.AsSpan(10), (ushort)_slots.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(image.AsSpan(12), EntryBytes);
        image[14] = (byte)AURA_PCM_DRUM_FORMAT_U8;
        int offset = (int)AURA_PCM_DRUM_PACK_HEADER_BYTES;
        for (int index = 0; index < _slots.Length; index++)
        {
            var slot = _slots[index];
            if (slot.Samples.Length > AURA_PCM_DRUM_SLOT_SAMPLES)
                throw new InvalidOperationException($"Slot {index + 1} holds {slot.Samples.Length} samples, more than {AURA_PCM_DRUM_SLOT_SAMPLES}.");
            var entry = image.AsSpan(EntriesOffset + index * EntryBytes, EntryBytes);
            BinaryPrimitives.WriteUInt32LittleEndian(entry, (uint)offset);
            BinaryPrimitives.WriteUInt32LittleEndian(entry.Slice(4), (uint)slot.Samples.Length);
            BinaryPrimitives.WriteInt32LittleEndian(entry.Slice(8), slot.LoopStart);
            BinaryPrimitives.WriteInt32LittleEndian(entry.Slice(12), slot.LoopEnd);
            entry[16] = slot.RootNote;
            entry[17] = slot.Volume;
            entry[18] = slot.Pan;
            entry[19] = (byte)((slot.DrumEnabled ? 1 : 0) | (slot.WaveEnabled ? 2 : 0) | (slot.LoopEnabled ? 4 : 0));
            entry[20] = slot.Attack;
            entry[21] = slot.Decay;
            entry[22] = slot.Sustain;
            entry[23] = slot.Release;
            entry.Slice(24, NameBytes).Clear();
            Encoding.UTF8.GetBytes(FitName(slot.Name)).CopyTo(entry.Slice(24));
            slot.Samples.CopyTo(image, offset);
            offset += slot.Samples.Length;
        }

        return image;
    }

    /// <summary>Reads a flash image; an erased (all 0xFF) header reads as an empty pack.</summary>
    public static PcmDrumPack FromImage(byte[] image)
    {
        if (image.Length != AURA_PCM_DRUM_PACK_BYTES)
            throw new InvalidDataException($"A PCM drum pack image is {AURA_PCM_DRUM_PACK_BYTES} bytes, not {image.Length}.");
        if (image.Take((int)AURA_PCM_DRUM_PACK_HEADER_BYTES).All(value => value == 0xFF)) return Empty();
        if (!image.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            throw new InvalidDataException("The image is not a PCM drum pack (no AURAPCM1 header).");
        if (BinaryPrimitives.ReadUInt16LittleEndian(image.AsSpan(8)) != Version
            || BinaryPrimitives.ReadUInt16LittleEndian(image.AsSpan(10)) != AURA_PCM_DRUM_SLOT_COUNT
            || BinaryPrimitives.ReadUInt16LittleEndian(image.AsSpan(12)) != EntryBytes
            || image[14] != AURA_PCM_DRUM_FORMAT_U8)
            throw new InvalidDataException("The PCM drum pack header has an unknown version, slot count, entry size or sample format.");
        var slots = new PcmDrumSlot[AURA_PCM_DRUM_SLOT_COUNT];
        for (int index = 0; index < slots.Length; index++)
        {
            var entry = image.AsSpan(EntriesOffset + index * EntryBytes, EntryBytes);
            uint offset = BinaryPrimitives.ReadUInt32LittleEndian(entry);
            uint length = BinaryPrimitives.ReadUInt32LittleEndian(entry.Slice(4));
            if (length > AURA_PCM_DRUM_SLOT_SAMPLES || (length > 0 && (offset < AURA_PCM_DRUM_PACK_HEADER_BYTES || offset + length > image.Length)))
                throw new InvalidDataException($"Slot {index + 1} of the PCM drum pack points outside the payload.");
            var name = entry.Slice(24, NameBytes).ToArray().TakeWhile(value => value is not 0 and not 0xFF).ToArray();
            slots[index] = new PcmDrumSlot
            {
                Name = Encoding.UTF8.GetString(name),
                Samples = image.AsSpan((int)offset, (int)length).ToArray(),
                LoopStart = BinaryPrimitives.ReadInt32LittleEndian(entry.Slice(8)),
                LoopEnd = BinaryPrimitives.ReadInt32LittleEndian(entry.Slice(12)),
                RootNote = entry[16],
                Volume = entry[17],
                Pan = entry[18],
                DrumEnabled = (entry[19] & 1) != 0,
                WaveEnabled = (entry[19] & 2) != 0,
                LoopEnabled = (entry[19] & 4) != 0,
                Attack = entry[20],
                Decay = entry[21],
                Sustain = entry[22],
                Release = entry[23],
            };
        }

        return new PcmDrumPack(slots);
    }

    /// <summary>The longest prefix of the name whose UTF-8 fits the header's NameBytes.</summary>
    private static string FitName(string name)
    {
        int length = name.Length;
        while (Encoding.UTF8.GetByteCount(name.Substring(0, length)) > NameBytes) length--;
        if (length > 0 && char.IsHighSurrogate(name[length - 1])) length--;
        return name.Substring(0, length);
    }

    /// <summary>
    /// Decodes RIFF WAVE PCM (format 1 or WAVE_FORMAT_EXTENSIBLE with the PCM subtype; 8-bit
    /// unsigned, 16- or 24-bit signed; any channel count, mixed to mono; any rate) to
    /// AURA_PCM_DRUM_SAMPLE_RATE unsigned 8-bit centred on 128, by linear interpolation, cut at
    /// AURA_PCM_DRUM_SLOT_SAMPLES.
    /// </summary>
    private static byte[] DecodeWave(byte[] file)
    {
        if (file.Length < 12 || Encoding.ASCII.GetString(file, 0, 4) != "RIFF" || Encoding.ASCII.GetString(file, 8, 4) != "WAVE")
            throw new InvalidDataException("Not a WAV file: the RIFF WAVE header is missing.");
        int format = -1, channels = 0, rate = 0, bits = 0, dataOffset = -1, dataLength = 0;
        for (int chunk = 12; chunk + 8 <= file.Length;)
        {
            string id = Encoding.ASCII.GetString(file, chunk, 4);
            int size = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(chunk + 4)), (uint)(file.Length - chunk - 8));
            var body = file.AsSpan(chunk + 8, size);
            if (id == "fmt " && size >= 16)
            {
                format = BinaryPrimitives.ReadUInt16LittleEndian(body);
                channels = BinaryPrimitives.ReadUInt16LittleEndian(body.Slice(2));
                rate = BinaryPrimitives.ReadInt32LittleEndian(body.Slice(4));
                bits = BinaryPrimitives.ReadUInt16LittleEndian(body.Slice(14));
                // WAVE_FORMAT_EXTENSIBLE names the real format in the first bytes of its subtype GUID.
                if (format == 0xFFFE && size >= 40) format = BinaryPrimitives.ReadUInt16LittleEndian(body.Slice(24));
            }
            else if (id == "data")
            {
                dataOffset = chunk + 8;
                dataLength = size;
            }

            chunk += 8 + size + (size & 1);
        }

        if (format == -1) throw new InvalidDataException("The WAV file has no fmt chunk.");
        if (format != 1) throw new InvalidDataException($"The WAV file is not PCM (format {format}); only PCM WAV files can be imported.");
        if (bits is not (8 or 16 or 24)) throw new InvalidDataException($"The WAV file has {bits}-bit samples; 8, 16 and 24 bit are supported.");
        if (channels < 1 || rate < 1) throw new InvalidDataException("The WAV file names no channels or no sample rate.");
        if (dataOffset < 0) throw new InvalidDataException("The WAV file has no data chunk.");
        int frameBytes = channels * bits / 8;
        // Only the source frames the cut output reaches are decoded.
        long needed = (long)AURA_PCM_DRUM_SLOT_SAMPLES * rate / AURA_PCM_DRUM_SAMPLE_RATE + 2;
        int frames = (int)Math.Min(dataLength / frameBytes, needed);
        var mono = new double[frames];
        for (int frame = 0; frame < frames; frame++)
        {
            double sum = 0;
            for (int channel = 0; channel < channels; channel++)
            {
                int at = dataOffset + frame * frameBytes + channel * bits / 8;
                sum += bits switch
                {
                    8 => (file[at] - 128) / 128.0,
                    16 => BinaryPrimitives.ReadInt16LittleEndian(file.AsSpan(at)) / 32768.0,
                    _ => ((file[at] | file[at + 1] << 8 | file[at + 2] << 16) << 8 >> 8) / 8388608.0,
                };
            }

            mono[frame] = sum / channels;
        }

        long count = Math.Min((long)frames * AURA_PCM_DRUM_SAMPLE_RATE / rate, AURA_PCM_DRUM_SLOT_SAMPLES);
        if (count == 0) throw new InvalidDataException("The WAV file holds no samples.");
        var output = new byte[count];
        for (int index = 0; index < output.Length; index++)
        {
            double position = (double)index * rate / AURA_PCM_DRUM_SAMPLE_RATE;
            int left = (int)position;
            int right = Math.Min(left + 1, frames - 1);
            double value = mono[left] + (mono[right] - mono[left]) * (position - left);
            output[index] = (byte)Math.Clamp((int)Math.Round(value * 128) + 128, 0, 255);
        }

        return output;
    }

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
