using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using static AuraHost.Services.AuraFirmwareConstants;

namespace AuraHost.Services;

/// <summary>
/// Opens a music file by its extension and turns it into a VgmFile: tracker modules through the
/// decoder worker, AY/PSG frame files through the File* readers, VGM/VGZ by its command stream.
/// Every other extension is an unsupported sound source.
/// </summary>
internal static class MusicFileLoader
{
    private const int SampleRate = 44_100;

    private delegate bool FrameReader(ref BinaryReader reader, ref byte[] output, ref MusicInfo info);

    /// <summary>A new reader per load, since some readers keep per-song state.</summary>
    private static readonly Dictionary<string, Func<FrameReader>> FrameReaders = new(StringComparer.OrdinalIgnoreCase)
    {
        [".pt1"] = () => new FilePT1().read,
        [".pt2"] = () => new FilePT2().read,
        [".stc"] = () => new FileSTC().read,
        [".stp"] = () => new FileSTP().read,
        [".sqt"] = () => new FileSQT().read,
        [".psc"] = () => new FilePSC().read,
        [".gtr"] = () => new FileGTR().read,
        [".psg"] = () => new FilePSG().read,
        [".rsf"] = () => new FileRSF().read,
        [".vtx"] = () => new FileVTX().read,
        [".ym"] = () => new FileYM().read,
        [".yrg"] = () => new FileYRG().read,
    };

    /// <summary>Header clock fields of the VGM chips, in header order; a non-zero clock means the chip is used.</summary>
    private static readonly (int Offset, string Name)[] VgmChipClocks =
    [
        (0x0C, "SN76489"), (0x10, "YM2413"), (0x2C, "YM2612"), (0x30, "YM2151"), (0x38, "SegaPCM"),
        (0x40, "RF5C68"), (0x44, "YM2203"), (0x48, "YM2608"), (0x4C, "YM2610"), (0x50, "YM3812"),
        (0x54, "YM3526"), (0x58, "Y8950"), (0x5C, "YMF262"), (0x60, "YMF278B"), (0x64, "YMF271"),
        (0x68, "YMZ280B"), (0x6C, "RF5C164"), (0x70, "PWM"), (0x74, "AY8910"), (0x80, "GB DMG"),
        (0x84, "NES APU"), (0x88, "MultiPCM"), (0x8C, "uPD7759"), (0x90, "OKIM6258"), (0x98, "OKIM6295"),
        (0x9C, "K051649"), (0xA0, "K054539"), (0xA4, "HuC6280"), (0xA8, "C140"), (0xAC, "K053260"),
        (0xB0, "Pokey"), (0xB4, "QSound"), (0xB8, "SCSP"), (0xC0, "WonderSwan"), (0xC4, "VSU"),
        (0xC8, "SAA1099"), (0xCC, "ES5503"), (0xD0, "ES5506"), (0xD8, "X1-010"), (0xDC, "C352"),
        (0xE0, "GA20"), (0xE4, "Mikey"),
    ];

    public static VgmFile Load(
        string path,
        int? trackNumber,
        bool midiPcmDrumsEnabled,
        MidiPcmDrumSlotSource drumSlotSource,
        bool fromPlaylist,
        bool vgmFmPitchAdsrEnabled,
        bool[] fmNoisePercussionChannels,
        bool[] midiPcmDrumToneEnabled,
        bool[] midiPcmDrumTonePitchEnabled,
        MidiFilterSettings filter,
        MidiPcmWaveSlotSource? waveSlotSource,
        MidiEngineSelection engineSelection,
        bool keepMidiToneSelection,
        IProgress<string>? progress)
    {
        string extension = Path.GetExtension(path).ToLowerInvariant();
        if (TrackerFileParser.IsSupportedExtension(extension))
        {
            return TrackerFileParser.Load(path, trackNumber, progress);
        }
        if (FrameReaders.TryGetValue(extension, out var reader))
        {
            return LoadFrames(path, extension, reader());
        }
        if (extension is ".vgm" or ".vgz")
        {
            return LoadVgm(path, extension, File.ReadAllBytes(path));
        }
        if (extension is ".mid" or ".midi")
        {
            return MidiParser.Load(
                path, midiPcmDrumsEnabled, drumSlotSource, midiPcmDrumToneEnabled, midiPcmDrumTonePitchEnabled,
                filter, waveSlotSource, engineSelection, keepMidiToneSelection);
        }
        throw new UnsupportedMusicSourceException(extension);
    }

    /// <summary>
    /// AY/PSG frame files: 16 bytes per frame, R0..R13 onto the AURA AY block, then one frame's wait.
    /// Bytes 14/15 (pattern/row or IO ports) are never sent, and R13 = 0xFF means "no write".
    /// </summary>
    private static VgmFile LoadFrames(string path, string extension, FrameReader read)
    {
        var info = new MusicInfo();
        byte[] frames = [];
        bool ok;
        using (var stream = File.OpenRead(path))
        {
            var binary = new BinaryReader(stream);
            try
            {
                ok = read(ref binary, ref frames, ref info);
            }
            catch (Exception ex) when (ex is EndOfStreamException or IndexOutOfRangeException or ArgumentException or OverflowException)
            {
                throw new InvalidDataException(Path.GetFileName(path) + ": not a valid " + extension + " file (" + ex.Message + ")", ex);
            }
        }
        if (!ok)
        {
            throw new InvalidDataException(Path.GetFileName(path) + ": " + string.Join(" ", info.error_string.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)));
        }
        // Tracker readers pad the output to 4 KiB, so frameCount, not the length, gives the frames.
        int frameCount = Math.Min(info.frameCount, (frames?.Length ?? 0) / 16);
        if (frameCount <= 0)
        {
            throw new InvalidDataException(Path.GetFileName(path) + ": no AY frames in this " + extension + " file.");
        }

        int wait = SampleRate / (info.frate == 0 ? 50 : info.frate);
        var events = new EventBuilder();
        // The first frame writes all 14 registers; later frames only those that changed, which
        // keeps the serial traffic small. R13 is the exception: any value but 0xFF is written
        // every time, since the write itself restarts the envelope.
        var last = new int[14];
        Array.Fill(last, -1);
        for (int frame = 0; frame < frameCount; frame++)
        {
            for (int register = 0; register < 14; register++)
            {
                byte value = frames[frame * 16 + register];
                if (register == 13 ? value == 0xFF : value == last[register]) continue;
                events.Write(AURA_REG_AY_BASE + (uint)register, value);
                last[register] = value;
            }
            events.Wait(wait);
        }

        // minfo.chiptype is "AY"/"YM" as two ASCII bytes (VTX); YM files are YM2149 dumps.
        bool ym = info.chiptype is 0x4D59 or 0x6D79 || extension == ".ym";
        string chip = ym ? "YM2149" : "AY-3-8910";
        var metadata = new VgmMetadata(
            Clean(info.Title), "", (extension == ".ym" ? "Atari ST " : "ZX Spectrum ") + (ym ? "YM" : "AY"), Clean(info.Artist),
            info.year > 0 ? info.year.ToString(System.Globalization.CultureInfo.InvariantCulture) : "",
            Clean(info.Editor), Clean(info.Comments));
        // minfo.loopFrame is not kept: VgmFile has no loop point, and playback loops the whole file.
        return new VgmFile(path, 0, events.TotalWait, events.Finish(), events.Writes, 0, [chip], [chip], metadata: metadata);
    }

    private static VgmFile LoadVgm(string path, string extension, byte[] data)
    {
        // .vgz is gzip; a gzipped .vgm (or a plain .vgz) is accepted too, by its magic bytes.
        if (data.Length >= 2 && data[0] == 0x1F && data[1] == 0x8B)
        {
            using var gzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress);
            using var plain = new MemoryStream();
            gzip.CopyTo(plain);
            data = plain.ToArray();
        }
        if (data.Length < 0x40 || Encoding.ASCII.GetString(data, 0, 4) != "Vgm ")
        {
            throw new InvalidDataException(Path.GetFileName(path) + ": not a VGM file (no \"Vgm \" signature).");
        }
        uint version = U32(data, 0x08);
        // From v1.50 the data offset at 0x34 is relative to 0x34; older files start at 0x40.
        long start = version >= 0x150 && U32(data, 0x34) != 0 ? 0x34L + U32(data, 0x34) : 0x40;
        if (start >= data.Length)
        {
            throw new InvalidDataException(Path.GetFileName(path) + ": VGM data offset lies past the end of the file.");
        }
        // Only fields inside the header (before the data) are clocks; bits 30/31 are chip flags.
        uint Clock(int offset) => offset + 4 <= start ? U32(data, offset) & 0x3FFF_FFFF : 0;
        var detected = VgmChipClocks.Where(chip => Clock(chip.Offset) != 0).Select(chip => chip.Name).ToList();

        var events = new EventBuilder();
        OplHostPcmState? opl = null;
        string? oplChip = null;
        bool ayWritten = false;
        int unsupported = 0;
        int position = (int)start;
        while (position < data.Length)
        {
            byte command = data[position];
            int length = CommandLength(command, data, position);
            if (length == 0)
            {
                throw new InvalidDataException(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"{Path.GetFileName(path)}: unknown VGM command 0x{command:X2} at 0x{position:X}."));
            }
            if ((long)position + length > data.Length) break;
            byte a = length > 1 ? data[position + 1] : (byte)0;
            byte d = length > 2 ? data[position + 2] : (byte)0;
            switch (command)
            {
                case 0x66:
                    position = data.Length;
                    continue;
                case 0x61 or 0x62 or 0x63 or (>= 0x70 and <= 0x8F):
                    if (command >= 0x80) unsupported++; // YM2612 DAC write from the data bank, then a wait
                    int wait = command switch
                    {
                        0x61 => a | d << 8,
                        0x62 => 735,
                        0x63 => 882,
                        <= 0x7F => (command & 0x0F) + 1,
                        _ => command & 0x0F,
                    };
                    events.Wait(wait);
                    opl?.AppendWait(wait);
                    break;
                case 0xA0 when a <= 13:
                    events.Write(AURA_REG_AY_BASE + a, d);
                    ayWritten = true;
                    break;
                case 0x5A or 0x5B or 0x5C or 0x5E or 0x5F:
                    var (type, clockOffset, name) = command switch
                    {
                        0x5A => (OplHostPcmChipType.Ym3812, 0x50, "YM3812"),
                        0x5B => (OplHostPcmChipType.Ym3526, 0x54, "YM3526"),
                        0x5C => (OplHostPcmChipType.Y8950, 0x58, "Y8950"),
                        _ => (OplHostPcmChipType.Ymf262, 0x5C, "YMF262"),
                    };
                    if (opl is null)
                    {
                        // Created at the first write; the time before it is rendered as silence.
                        opl = new OplHostPcmState(type, Clock(clockOffset));
                        opl.AppendWait(events.TotalWait);
                        oplChip = name;
                    }
                    if (oplChip != name)
                    {
                        unsupported++; // a second OPL chip type has no lane of its own
                        break;
                    }
                    opl.Write((byte)(command == 0x5F ? 1 : 0), a, d);
                    events.CountWrite();
                    break;
                default:
                    // Other chips, the second AY (bit 7 of aa), AY IO ports, data blocks, PCM RAM
                    // writes and stream control.
                    unsupported++;
                    break;
            }
            position += length;
        }

        var converted = new List<string>();
        if (ayWritten) converted.Add("AY8910");
        if (oplChip is not null) converted.Add(oplChip);
        if (converted.Count == 0)
        {
            throw new UnsupportedMusicSourceException(extension, detected.Count == 0 ? "no AY8910 or OPL writes" : "chips: " + string.Join(", ", detected));
        }
        foreach (string chip in converted.Where(chip => !detected.Contains(chip))) detected.Add(chip);
        return new VgmFile(
            path, version, events.TotalWait, events.Finish(), events.Writes, unsupported, detected, converted,
            pwmPcmPlan: opl?.BuildPlan(events.TotalWait), metadata: ReadGd3(data));
    }

    /// <summary>
    /// Bytes taken by a VGM command with its operands, by the VGM specification; 0 for an unknown
    /// command. Data blocks (0x67) carry their own size.
    /// </summary>
    private static int CommandLength(byte command, byte[] data, int position) => command switch
    {
        0x61 => 3,
        0x62 or 0x63 or 0x66 or (>= 0x70 and <= 0x8F) => 1,
        0x67 => position + 7 <= data.Length ? 7 + (int)Math.Min(U32(data, position + 3) & 0x7FFF_FFFF, int.MaxValue - 8) : 7,
        0x68 => 12,
        >= 0x30 and <= 0x3F or 0x4F or 0x50 or 0x94 => 2,
        >= 0x40 and <= 0x4E or >= 0x51 and <= 0x5F or >= 0xA0 and <= 0xBF => 3,
        >= 0xC0 and <= 0xDF => 4,
        0x90 or 0x91 or 0x95 or >= 0xE0 => 5,
        0x92 => 6,
        0x93 => 11,
        _ => 0,
    };

    /// <summary>
    /// GD3 tag: "Gd3 ", version, length, then UTF-16LE strings each ending in a zero word: track,
    /// game, system and author (English, then Japanese), release date, creator, notes.
    /// </summary>
    private static VgmMetadata ReadGd3(byte[] data)
    {
        long at = 0x14L + U32(data, 0x14);
        if (at == 0x14 || at + 12 > data.Length || Encoding.ASCII.GetString(data, (int)at, 4) != "Gd3 ")
        {
            return VgmMetadata.Empty;
        }
        int position = (int)at + 12;
        int end = (int)Math.Min(data.Length, position + (long)U32(data, (int)at + 8));
        var tags = new string[11];
        for (int index = 0; index < tags.Length; index++)
        {
            int first = Math.Min(position, end);
            int stop = first;
            while (stop + 1 < end && (data[stop] | data[stop + 1]) != 0) stop += 2;
            tags[index] = Encoding.Unicode.GetString(data, first, stop - first);
            position = stop + 2;
        }
        // English fields, with the Japanese one where the English is blank.
        string Pick(int index) => tags[index].Length > 0 ? tags[index] : tags[index + 1];
        return new VgmMetadata(Pick(0), Pick(2), Pick(4), Pick(6), tags[8], tags[9], tags[10]);
    }

    private static uint U32(byte[] data, int offset) =>
        offset + 4 <= data.Length ? BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset)) : 0;

    private static string Clean(string? text) => (text ?? "").Trim('\0', ' ', '\t', '\r', '\n');

    /// <summary>
    /// Collects register writes into one batch until the next wait; consecutive waits merge.
    /// </summary>
    private sealed class EventBuilder
    {
        private readonly List<VgmEvent> _events = [];
        private readonly List<RegisterWrite> _batch = [];

        public int TotalWait { get; private set; }
        public int Writes { get; private set; }

        public void Write(uint address, byte value)
        {
            _batch.Add(new RegisterWrite((ushort)address, value));
            Writes++;
        }

        /// <summary>Counts a write that goes elsewhere (the OPL PCM lane) rather than into a batch.</summary>
        public void CountWrite() => Writes++;

        public void Wait(int samples)
        {
            if (samples <= 0) return;
            Flush();
            TotalWait += samples;
            if (_events.Count > 0 && _events[^1].Kind == VgmEventKind.Wait)
            {
                _events[^1] = VgmEvent.Wait(_events[^1].WaitSamples + samples);
            }
            else
            {
                _events.Add(VgmEvent.Wait(samples));
            }
        }

        public IReadOnlyList<VgmEvent> Finish()
        {
            Flush();
            return _events;
        }

        private void Flush()
        {
            if (_batch.Count == 0) return;
            _events.Add(VgmEvent.RegisterBatch(_batch.ToArray()));
            _batch.Clear();
        }
    }
}
