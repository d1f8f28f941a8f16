using System.IO.Compression;
using System.Text;

namespace AuraHost.Tests;

/// <summary>MusicFileLoader on small files written here: AY frames, VGM/VGZ, a MOD, and unsupported sources (J3).</summary>
public sealed class MusicFileLoaderTests : IDisposable
{
    private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "AuraLoaderTests-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void YrgFramesBecomeChangedRegisterBatchesWithFrameWaits()
    {
        var frames = new byte[64];
        for (int frame = 0; frame < 4; frame++)
        {
            // R0, R1, mixer, amplitude A, R13 "no write", and bytes 14/15 that must never be sent.
            new byte[] { 0x10, 0x01, 0, 0, 0, 0, 0, 0x38, 0x0F, 0, 0, 0, 0, 0xFF, 0xAA, 0x55 }.CopyTo(frames, frame * 16);
        }
        frames[16] = frames[32] = frames[48] = 0x20;
        frames[32 + 13] = 0x08;

        var file = Load(Write("tune.yrg", frames));

        Assert.Equal(Enumerable.Range(156, 13).Select(address => (ushort)address), file.Events[0].Writes.Select(write => write.Address));
        Assert.Equal(new byte[] { 0x10, 0x01, 0x38, 0x0F }, file.Events[0].Writes.Where(write => write.Value != 0).Select(write => write.Value));
        Assert.Equal(["W882", "156=20", "W882", "169=08", "W1764"], Describe(file.Events.Skip(1)));
        Assert.Equal((4 * 882, 15, 0), (file.TotalWaitSamples, file.SupportedWrites, file.UnsupportedCommands));
        Assert.Equal(["AY-3-8910"], file.DetectedChips);
        Assert.Equal(["AY-3-8910"], file.ConvertedChips);
        Assert.Equal("ZX Spectrum AY", file.Metadata.SystemName);
    }

    [Fact]
    public void PsgFramesUseTheHeaderFrameRateAndItsSkips()
    {
        // "PSG" 0x1A, revision 10, 60 frames a second; then register/value pairs, 0xFF ends a frame,
        // 0xFE n repeats the frame 4n times.
        byte[] header = [.. Encoding.ASCII.GetBytes("PSG\x1A"), 10, 60, .. new byte[10]];
        byte[] data = [0, 0x55, 7, 0x3E, 8, 0x0C, 13, 0x0E, 0xFF, 0, 0x66, 0xFF, 0xFE, 1];

        var file = Load(Write("tune.psg", [.. header, .. data]));

        Assert.Equal(14, file.Events[0].Writes.Count);
        Assert.Contains(new RegisterWrite(169, 0x0E), file.Events[0].Writes);
        Assert.Equal(["W735", "156=66", "W3675"], Describe(file.Events.Skip(1)));
        Assert.Equal(6 * 735, file.TotalWaitSamples);
    }

    [Fact]
    public void EpsgEmitsOneFrameForEveryEndOfFrameMarker()
    {
        // "EPSG" 0x1A, version, a 4-byte tact count; records are register, value and 3 skipped bytes.
        byte[] header = [.. Encoding.ASCII.GetBytes("EPSG\x1A"), 1, .. new byte[10]];
        byte[] data = [7, 0x3E, 0, 0, 0, 8, 0x0F, 0, 0, 0, 0xFF, 0xFF, 0, 0x55, 0, 0, 0, 0xFF];

        var file = Load(Write("extended.psg", [.. header, .. data]));

        Assert.Equal(["W1764", "156=55", "W882"], Describe(file.Events.Skip(1)));
        Assert.Equal(3 * 882, file.TotalWaitSamples);
    }

    [Fact]
    public void StpSampleRowWithNoiseOffAndBit6IsSilent()
    {
        // Delay 1; positions at 10, patterns at 14, 16 ornament pointers at 20, samples at 52;
        // ornament 0 at 82, sample 0 at 85 (one row: 0xCF = noise off, bit 6, volume 15), channel A at 91.
        byte[] stp = [1, 10, 0, 14, 0, 20, 0, 52, 0, 0, 1, 0, 0, 0, 91, 0, 93, 0, 93, 0,
            82, 0, .. new byte[30], 85, 0, .. new byte[28], 0, 1, 0, 0, 1, 0xCF, 0, 0, 0, 0x61, 0x19, 0];

        var file = Load(Write("tune.stp", stp));

        Assert.Equal(0, file.Events[0].Writes.Single(write => write.Address == 164).Value);
    }

    [Fact]
    public void Pt2WithASamplePastTheEndOfTheFileIsRefused()
    {
        // Delay 3, one position; sample 1 at 0x100 lies past this 143-byte file; patterns at 133,
        // the position list (pattern 0, 0xFF) at 131; channel A plays sample 1, B and C are off.
        var pt2 = new byte[143];
        pt2[0] = 3;
        pt2[1] = 1;
        pt2[6] = 1;
        pt2[99] = 133;
        Encoding.ASCII.GetBytes("short tune".PadRight(30)).CopyTo(pt2, 101);
        new byte[] { 0, 0xFF, 139, 0, 142, 0, 142, 0, 0xE1, 0x98, 0, 0xE0 }.CopyTo(pt2, 131);

        Assert.Contains("Wrong PT2 file", Assert.Throws<InvalidDataException>(() => Load(Write("short.pt2", pt2))).Message);
    }

    [Theory]
    [InlineData("tune.vgm")]
    [InlineData("tune.vgz")]
    public void VgmConvertsAyAndOplWritesAndReadsItsGd3Tag(string name)
    {
        byte[] vgm = BuildVgm(
            // AY mixer, amplitude A, tone A; YM3812 channel 0 (level, F-number, key on); SN76489.
            0xA0, 7, 0x38, 0xA0, 8, 0x0F, 0xA0, 0, 0xFE,
            0x5A, 0x20, 0x01, 0x5A, 0x43, 0x00, 0x5A, 0xA0, 0x98, 0x5A, 0xB0, 0x31,
            0x50, 0x9F,
            0x61, 0x44, 0xAC,
            // AY amplitude off; 735 + 882; AY IO port and a data block (both unsupported); wait 1.
            0xA0, 8, 0, 0x62, 0x63, 0xA0, 0x0E, 0x12, 0x67, 0x66, 0x00, 4, 0, 0, 0, 1, 2, 3, 4, 0x70,
            0x66);
        if (name.EndsWith(".vgz"))
        {
            using var packed = new MemoryStream();
            using (var gzip = new GZipStream(packed, CompressionMode.Compress)) gzip.Write(vgm, 0, vgm.Length);
            vgm = packed.ToArray();
        }

        var file = Load(Write(name, vgm));

        Assert.Equal(["163=38 164=0F 156=FE", "W44100", "164=00", "W1618"], Describe(file.Events));
        Assert.Equal((0x171u, 45718, 8, 3), (file.Version, file.TotalWaitSamples, file.SupportedWrites, file.UnsupportedCommands));
        Assert.Equal(["SN76489", "YM3812", "AY8910"], file.DetectedChips);
        Assert.Equal(["AY8910", "YM3812"], file.ConvertedChips);
        Assert.Equal(("Test Tune", "Aura Game", "MSX", "Tester", "2024"), (file.Metadata.TrackName, file.Metadata.GameName, file.Metadata.SystemName, file.Metadata.Composer, file.Metadata.ReleaseDate));
        Assert.True(file.PwmPcmPlan.HasPayload);
        Assert.Equal((PcmOscCompatibilityKind.OplHostPcm, 45718L), (file.PwmPcmPlan.CompatibilityKind, file.PwmPcmPlan.SourceFrames));
    }

    [Fact]
    public void ModIsRenderedByTheDecoderWorkerIntoAStereoPcmPlan()
    {
        var module = new List<byte>(Encoding.ASCII.GetBytes("aura square".PadRight(20, '\0')));
        module.AddRange([.. Encoding.ASCII.GetBytes("square".PadRight(22, '\0')), 0, 128, 0, 64, 0, 0, 0, 128]);
        for (int sample = 2; sample <= 31; sample++) module.AddRange([.. new byte[28], 0, 1]);
        module.AddRange([1, 127, .. new byte[128], .. Encoding.ASCII.GetBytes("M.K.")]);
        var pattern = new byte[64 * 4 * 4];
        pattern[0] = (428 >> 8) & 0x0F;
        pattern[1] = 428 & 0xFF;
        pattern[2] = 0x10;
        module.AddRange(pattern);
        for (int cycle = 0; cycle < 32; cycle++) module.AddRange([0x40, 0x40, 0x40, 0x40, 0xC0, 0xC0, 0xC0, 0xC0]);

        var file = Load(Write("square.mod", [.. module]));

        var wait = Assert.Single(file.Events);
        Assert.Equal((VgmEventKind.Wait, file.TotalWaitSamples), (wait.Kind, wait.WaitSamples));
        Assert.True(file.TotalWaitSamples > 44100);
        Assert.True(file.PwmPcmPlan.HasPayload);
        Assert.Equal(2, file.PwmPcmPlan.PcmLaneRawSample16Words.Count);
        Assert.Equal((1, 1, "aura square"), (file.TrackNumber, file.TrackCount, file.Metadata.TrackName));
    }

    [Fact]
    public void GtrPatternTableWordsAreMemoryAddressesLikeTheSampleAndOrnamentWords()
    {
        // Delay 3, "GTR", version 16, loaded at 0x8000, title; 15 sample words, 16 ornament words, 32 patterns of
        // three channel words (pattern 0: A plays note 24, B and C pause), one position (pattern 0); then the data.
        // Every table word is 0x8000 + the file offset of what it points at.
        static byte[] Word(int offset) => [(byte)offset, (byte)(0x80 + (offset >> 8))];
        byte[] gtr = [3, .. Encoding.ASCII.GetBytes("GTR"), 16, .. Word(0), .. Encoding.ASCII.GetBytes("aura gtr".PadRight(32)),
            .. Enumerable.Repeat(Word(296), 15).SelectMany(word => word), .. Enumerable.Repeat(Word(302), 16).SelectMany(word => word),
            .. Word(305), .. Word(307), .. Word(307), .. new byte[31 * 6], 1, 0, 0,
            0, 4, 0x0F, 0x40, 0, 0, 0, 1, 0, 0x18, 0xFF, 0xD0];

        var file = Load(Write("tune.gtr", gtr));

        // Tone A = 958 (0x3BE), mixer: tone A only, amplitude A 15; three frames.
        Assert.Equal(["156=BE 157=03 158=00 159=00 160=00 161=00 162=00 163=3E 164=0F 165=00 166=00 167=00 168=00", "W2646"], Describe(file.Events));
    }

    [Fact]
    public void PscPatternByte9FSelectsSample31()
    {
        // "PSC V1.03" (absolute pointers), title, author; positions at 204, delay 3, ornament table at 140; 32 sample
        // words (sample 31 differs from the rest), 32 ornament words; one position of one line, the 0xFF end; then
        // samples 0 and 31, ornament 0, pattern 0 (A: volume 15, sample 31, note 24, next line), B/C (next line).
        static byte[] Word(int offset) => [(byte)offset, (byte)(offset >> 8)];
        byte[] psc = [.. Encoding.ASCII.GetBytes("PSC V1.03".PadRight(0x19) + "aura psc".PadRight(24) + "tester".PadRight(20)),
            0, 0, .. Word(204), 3, .. Word(140), .. Enumerable.Repeat(Word(214), 31).SelectMany(word => word), .. Word(220),
            .. Enumerable.Repeat(Word(226), 32).SelectMany(word => word), 0, 1, .. Word(229), .. Word(233), .. Word(233), 0, 0xFF,
            0, 0, 0, 0x0F, 0x08, 0, 5, 0, 0, 0x08, 0x08, 0, 0, 0, 0, 0x66, 0x9F, 0x18, 0xC0, 0xC0];

        var file = Load(Write("tune.psc", psc));

        // Sample 31 adds 5 to tone A each frame (951 + 5 = 0x3BC, then 0x3C1, 0x3C6) at its volume 8; sample 0 would
        // give a steady 951 at volume 15.
        Assert.Equal(["156=BC 157=03 158=00 159=00 160=00 161=00 162=00 163=08 164=08 165=00 166=00 167=00 168=00",
            "W882", "156=C1", "W882", "156=C6", "W882"], Describe(file.Events));
    }

    [Fact]
    public void UnsupportedSourcesAndWrongContentAreRefused()
    {
        var nsf = Assert.Throws<UnsupportedMusicSourceException>(() => Load(Write("game.nsf", new byte[128])));
        Assert.IsAssignableFrom<NotSupportedException>(nsf);
        Assert.Equal("unsupported sound source: .nsf", nsf.Message);
        Assert.Contains(".mid", Assert.Throws<UnsupportedMusicSourceException>(() => Load(Write("song.mid", new byte[32]))).Message);
        // A VGM with only SN76489 writes has nothing the board can play.
        Assert.Contains("SN76489", Assert.Throws<UnsupportedMusicSourceException>(() => Load(Write("sn.vgm", BuildVgm(0x50, 0x9F, 0x62, 0x66)))).Message);
        Assert.Throws<InvalidDataException>(() => Load(Write("bad.vgm", new byte[128])));
        Assert.Contains("PSG", Assert.Throws<InvalidDataException>(() => Load(Write("bad.psg", new byte[32]))).Message);
    }

    [Fact]
    public void SqtSignExtendsNegativeTranspositionAndRefusesAShortHeader()
    {
        // Compiled at 0x6E00: header (length, sample/ornament/pattern/position tables, loop), sample 1,
        // pattern 1, one position playing pattern 1 on C, B and A with transpositions 0, -3 (0xD) and
        // -1 (0xF), delay 1; pattern 1: one line, note 24 with sample 1; sample 1: full amplitude, tone on.
        byte[] sqt = [32, 0, 10, 0x6E, 12, 0x6E, 12, 0x6E, 16, 0x6E, 16, 0x6E, 27, 0x6E, 24, 0x6E,
            1, 0x00, 1, 0xD0, 1, 0xF0, 1, 0, 1, 24, 0x82, 32, 1, 0x0F, 0x40, 0x00];

        var file = Load(Write("transposed.sqt", sqt));

        // Tone periods of notes 23 (906), 21 (1017) and 24 (855) for A, B and C.
        Assert.Equal([0x8A, 0x03, 0xF9, 0x03, 0x57, 0x03], file.Events[0].Writes.Take(6).Select(write => write.Value));
        // A 10-byte file whose first word is its length still lacks the loop word at offset 10.
        Assert.Contains("Wrong SQT file!", Assert.Throws<InvalidDataException>(() => Load(Write("short.sqt", [10, 0, 10, 0x6E, 12, 0x6E, 12, 0x6E, 16, 0x6E]))).Message);
    }

    [Fact]
    public async Task StcPositionNamingAPatternMissingFromTheTableIsRefused()
    {
        // Padded to 8 TR-DOS sectors: delay 6, positions at 126, ornaments at 129, patterns at 162; sample 1
        // at 27; one position naming pattern 2, while the table holds only pattern 1 (then 0xFF).
        var stc = new byte[2048];
        byte[] header = [6, 126, 0, 129, 0, 162, 0, .. Encoding.ASCII.GetBytes("aura test tune    ")];
        header.CopyTo(stc, 0);
        stc[27] = 1;
        new byte[] { 0, 2, 0 }.CopyTo(stc, 126);
        new byte[] { 1, 170, 0, 173, 0, 175, 0, 0xFF, 0x61, 24, 0xFF, 0x80, 0xFF, 0x80, 0xFF }.CopyTo(stc, 162);

        var load = Task.Run(() => Load(Write("missing.stc", stc)));

        Assert.Same(load, await Task.WhenAny(load, Task.Delay(TimeSpan.FromSeconds(10))));
        Assert.Contains("Wrong STC file structure", (await Assert.ThrowsAsync<InvalidDataException>(() => load)).Message);
    }

    private static VgmFile Load(string path) => MusicFileLoader.Load(
        path, null, false, new MidiPcmDrumSlotSource([]), false, false, [], [], [],
        new MidiFilterSettings(), null, new MidiEngineSelection([]), false, null);

    private string Write(string name, byte[] content)
    {
        string path = Path.Combine(_folder, name);
        File.WriteAllBytes(path, content);
        return path;
    }

    /// <summary>"Wn" for a wait of n samples, "address=value" pairs for a register batch.</summary>
    private static IEnumerable<string> Describe(IEnumerable<VgmEvent> events) => events.Select(item => item.Kind == VgmEventKind.Wait
        ? "W" + item.WaitSamples
        : string.Join(" ", item.Writes.Select(write => write.Address + "=" + write.Value.ToString("X2"))));

    /// <summary>A v1.71 VGM: 256-byte header (SN76489, YM3812 and AY8910 clocks), the commands, then a GD3 tag.</summary>
    private static byte[] BuildVgm(params byte[] commands)
    {
        var header = new byte[0x100];
        void Put(int offset, int value) => BitConverter.GetBytes(value).CopyTo(header, offset);
        Encoding.ASCII.GetBytes("Vgm ").CopyTo(header, 0);
        Put(0x08, 0x171);
        Put(0x0C, 3_579_545);
        Put(0x34, 0x100 - 0x34);
        Put(0x50, 3_579_545);
        Put(0x74, 1_789_773);
        byte[] strings = Encoding.Unicode.GetBytes(string.Join("\0", "Test Tune", "", "Aura Game", "", "MSX", "", "Tester", "", "2024", "me", "") + "\0");
        byte[] gd3 = [.. Encoding.ASCII.GetBytes("Gd3 "), 0, 1, 0, 0, .. BitConverter.GetBytes(strings.Length), .. strings];
        Put(0x14, 0x100 + commands.Length - 0x14);
        Put(0x04, 0x100 + commands.Length + gd3.Length - 4);
        return [.. header, .. commands, .. gd3];
    }
}
