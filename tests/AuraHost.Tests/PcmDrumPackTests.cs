/*
 * Checks PcmDrumPack: the flash image and pack file round-trip, reading an erased or invalid
 * image, the size limit, and WAV import into slots at 16 kHz, using WAV files written here to a
 * temp folder. It then checks that ToneCycleEditorControl hands a separate, normalized copy of the
 * patch to RegisterRequested. Describe turns a whole pack into text, so two packs compare equal
 * only when every slot field and sample matches.
 */
using System.Text;
using static AuraHost.Services.AuraFirmwareConstants;

namespace AuraHost.Tests;

/// <summary>The PCM drum pack: flash image, pack file and WAV import (J13).</summary>
public sealed class PcmDrumPackTests : IDisposable
{
    /// <summary>
    /// Each instance has its own folder, and Dispose removes it with all the WAV and pack files.
    /// </summary>
    private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "aura-pcmpack-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Samples are Base64-encoded so that a single string comparison covers every byte of every
    /// slot.
    /// </summary>
    private static string Describe(PcmDrumPack pack) => string.Join("\n", Enumerable.Range(0, (int)AURA_PCM_DRUM_SLOT_COUNT).Select(index => pack.GetSlot(index)).Select(slot =>
        $"{slot.Name}|{slot.DrumEnabled}{slot.WaveEnabled}{slot.LoopEnabled}|{slot.RootNote} {slot.Volume} {slot.Pan}|{slot.LoopStart}-{slot.LoopEnd}|" +
        $"{slot.Attack} {slot.Decay} {slot.Sustain} {slot.Release}|{Convert.ToBase64String(slot.Samples)}"));

    /// <summary>A RIFF WAVE PCM file; extensible writes WAVE_FORMAT_EXTENSIBLE with the PCM subtype.</summary>
    private string WriteWave(string name, int rate, int bits, int channels, byte[] data, bool extensible = false)
    {
        var path = Path.Combine(_folder, name);
        using var writer = new BinaryWriter(File.Create(path));
        int fmtBytes = extensible ? 40 : 16;
        writer.Write(Encoding.ASCII.GetBytes("RIFF"));
        // The RIFF size counts "WAVE" (4), the fmt header and body (8 + fmtBytes) and the data
        // header and body (8 + data).
        writer.Write(4 + 8 + fmtBytes + 8 + data.Length);
        writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        writer.Write(fmtBytes);
        writer.Write((short)(extensible ? 0xFFFE : 1));
        writer.Write((short)channels);
        writer.Write(rate);
        // The byte rate and block align come from the rate, the channels and the bits; for example
        // 44100 × 2 × 16 / 8 = 176400.
        writer.Write(rate * channels * bits / 8);
        writer.Write((short)(channels * bits / 8));
        writer.Write((short)bits);
        if (extensible)
        {
            // The extension size is 22, then the valid bits, channel mask 3 and the PCM subformat
            // GUID.
            writer.Write((short)22);
            writer.Write((short)bits);
            writer.Write(3);
            writer.Write(new Guid("00000001-0000-0010-8000-00aa00389b71").ToByteArray());
        }

        writer.Write(Encoding.ASCII.GetBytes("data"));
        writer.Write(data.Length);
        writer.Write(data);
        return path;
    }

    /// <summary>A 440 Hz sine at half scale, 16-bit stereo.</summary>
    private string WriteSineBurst(double seconds) => WriteWave("sine burst.wav", 44100, 16, 2, Enumerable.Range(0, (int)(44100 * seconds))
        .SelectMany(frame => BitConverter.GetBytes((short)(16384 * Math.Sin(2 * Math.PI * 440 * frame / 44100))).Concat(BitConverter.GetBytes((short)(16384 * Math.Sin(2 * Math.PI * 440 * frame / 44100)))))
        .ToArray(), extensible: true);

    private string WriteNoiseBurst(double seconds)
    {
        var random = new Random(7);
        return WriteWave("noise.wav", 8000, 8, 1, Enumerable.Range(0, (int)(8000 * seconds)).Select(_ => (byte)random.Next(64, 193)).ToArray());
    }

    [Fact]
    public void PackImageAndPackFileRoundTripEveryFieldAndSample()
    {
        var pack = PcmDrumPack.Empty();
        // Half a second at 44100 Hz imports as 8000 samples at 16 kHz.
        pack.ImportWave(0, WriteSineBurst(0.5));
        var slot = pack.GetSlot(5);
        slot.Name = "Snäre 2";
        slot.Samples = Enumerable.Range(0, 1234).Select(index => (byte)(index * 7)).ToArray();
        (slot.DrumEnabled, slot.WaveEnabled, slot.LoopEnabled) = (false, true, true);
        (slot.RootNote, slot.Volume, slot.Pan, slot.LoopStart, slot.LoopEnd) = (48, 99, 17, 100, 1200);
        (slot.Attack, slot.Decay, slot.Sustain, slot.Release) = (1, 2, 3, 4);
        // Slot 127 gets a small sample and a name so that the round trip also covers that slot.
        pack.GetSlot(127).Samples = [1, 2, 3];
        pack.GetSlot(127).Name = "last";

        var image = pack.ToImage();
        var path = Path.Combine(_folder, "kit.aurapcm");
        pack.Save(path);

        Assert.Equal((int)AURA_PCM_DRUM_PACK_BYTES, image.Length);
        // 8000 imported sine samples, plus slot 5's 1234 and slot 127's 3.
        Assert.Equal(8000 + 1234 + 3, pack.UsedBytes);
        Assert.Equal(Describe(pack), Describe(PcmDrumPack.FromImage(image)));
        Assert.Equal(image, File.ReadAllBytes(path));
        Assert.Equal(Describe(pack), Describe(PcmDrumPack.Load(path)));
        // Saving leaves exactly one matching file in the folder.
        Assert.Equal(new[] { Path.GetFileName(path) }, Directory.GetFiles(_folder, "*.aurapcm*").Select(Path.GetFileName));
    }

    [Fact]
    public void ErasedFlashReadsAsAnEmptyPackAndBadImagesAndOverfullPacksThrow()
    {
        // An image of all 0xFF bytes reads the same as Empty and uses no bytes.
        var erased = PcmDrumPack.FromImage(Enumerable.Repeat((byte)0xFF, (int)AURA_PCM_DRUM_PACK_BYTES).ToArray());
        Assert.Equal(Describe(PcmDrumPack.Empty()), Describe(erased));
        Assert.Equal(0, erased.UsedBytes);

        // An image of the wrong length is rejected.
        Assert.Throws<InvalidDataException>(() => PcmDrumPack.FromImage(new byte[1000]));
        // The right length filled with zeros is still rejected.
        Assert.Throws<InvalidDataException>(() => PcmDrumPack.FromImage(new byte[AURA_PCM_DRUM_PACK_BYTES]));

        var full = PcmDrumPack.Empty();
        // Thirty full slots are more than the image can hold, so ToImage throws instead of
        // truncating.
        for (int index = 0; index < 30; index++) full.GetSlot(index).Samples = new byte[AURA_PCM_DRUM_SLOT_SAMPLES];
        Assert.Throws<InvalidOperationException>(() => full.ToImage());
    }

    [Fact]
    public void WaveFilesLandInSlotsAt16KHzCentredAndCut()
    {
        var pack = PcmDrumPack.Empty();
        // DrumEnabled is cleared before the import and asserted true after it.
        pack.GetSlot(3).DrumEnabled = false;
        pack.ImportWave(3, WriteSineBurst(0.5));
        pack.ImportWave(4, WriteNoiseBurst(0.25));
        pack.ImportWave(5, WriteNoiseBurst(5));

        var sine = pack.GetSlot(3);
        // 0.5 s at 16 kHz gives 8000 samples, and the loop spans all of them.
        Assert.Equal(("sine burst", 8000, 0, 8000, true), (sine.Name, sine.Samples.Length, sine.LoopStart, sine.LoopEnd, sine.DrumEnabled));
        // 440 Hz at 16 kHz: a peak of about 128 + 64 every 36.4 samples, around a mean of 128.
        Assert.InRange(sine.Samples.Max(), 188, 196);
        // A half-scale 16-bit sine becomes ±64 around 128 in 8-bit.
        Assert.InRange(sine.Samples.Min(), 60, 68);
        Assert.InRange(sine.Samples.Average(value => (double)value), 127, 129);
        // 16000 / 440 / 4 ≈ 9.09, so sample 9 is a quarter cycle in, near the positive peak.
        Assert.InRange(sine.Samples[(int)(16000 / 440.0 / 4)], 188, 196);
        // 0.25 s at 8 kHz is 2000 samples, doubled to 4000 at 16 kHz.
        Assert.Equal(4000, pack.GetSlot(4).Samples.Length);
        Assert.All(pack.GetSlot(4).Samples, value => Assert.InRange(value, 64, 192));
        // Five seconds of noise is cut to the slot's sample limit.
        Assert.Equal((int)AURA_PCM_DRUM_SLOT_SAMPLES, pack.GetSlot(5).Samples.Length);

        var broken = Path.Combine(_folder, "broken.wav");
        // A RIFF WAVE with no fmt chunk names fmt in the error.
        File.WriteAllBytes(broken, Encoding.ASCII.GetBytes("RIFF\x04\0\0\0WAVEjunk"));
        Assert.Contains("fmt", Assert.Throws<InvalidDataException>(() => pack.ImportWave(6, broken)).Message);
        File.WriteAllBytes(broken, new byte[100]);
        Assert.Throws<InvalidDataException>(() => pack.ImportWave(6, broken));
        // Both failed imports leave slot 6 unused.
        Assert.False(pack.GetSlot(6).IsUsed);
    }
}

/// <summary>The tone cycle editor's drawing and register hand-off (J12).</summary>
public sealed class ToneCycleEditorTests
{
    [Fact]
    public async Task DrawingChangesTheCycleAndRegisterHandsOverANormalizedCopy()
    {
        // The name has padding that the registered copy is expected to have trimmed.
        using var editor = new ToneCycleEditorControl { Patch = new AuraTonePatch { Engine = MidiMelodicEngineKind.Wave32, Name = " Saw " } };
        var registered = new List<AuraTonePatch>();
        editor.RegisterRequested = patch =>
        {
            registered.Add(patch);
            return Task.CompletedTask;
        };

        // Drawing at the top sets sample 0 to 255, as the registered copy shows.
        editor.DrawAt(new Point(0, 0));
        await editor.RegisterAsync();
        // Drawing far below the control after registering lowers sample 0 to 0 in the editor's
        // patch only.
        editor.DrawAt(new Point(0, 10_000));

        Assert.Equal(0, editor.Patch.Samples[0]);
        var copy = Assert.Single(registered);
        // The copy keeps 255 from before the second stroke, so it does not share samples with the
        // editor. Sample 1 stays at its starting 128, and the cycle is 256 samples long.
        Assert.Equal(("Saw", 255, 128, 256), (copy.Name, (int)copy.Samples[0], (int)copy.Samples[1], copy.Samples.Length));
    }
}
