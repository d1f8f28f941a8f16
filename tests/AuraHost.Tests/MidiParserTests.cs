/*
 * Runs hand-built Standard MIDI Files through MusicFileLoader.Load and checks the events, voice
 * rows and metadata it returns. Each test builds its bytes with Smf, Track and Event, writes them
 * to a per-instance temp folder through Load, and asserts on the result. At 480 ticks per quarter
 * and 44100 samples a second, 500000 microseconds per quarter makes 480 ticks worth 22050 samples.
 * Together the tests cover tempo changes, pitch bend, routing of rows to engines, two-voice
 * stealing, channel 10 drums, the channel filter and rejection of broken files.
 */
using System.Text;
using static AuraHost.Services.AuraFirmwareConstants;

namespace AuraHost.Tests;

/// <summary>MIDI files through MusicFileLoader: the reader, the tempo map, engine routing, voices, drums and the filter (J14).</summary>
public sealed class MidiParserTests : IDisposable
{
    /// <summary>
    /// Routes all 32 rows to the APG engine, so the gate registers in those tests only ever belong
    /// to APG.
    /// </summary>
    private static readonly MidiEngineSelection AllApg = new(Enumerable.Repeat(MidiMelodicEngineKind.Apg32, 32).ToArray());

    /// <summary>
    /// Each test instance gets its own uniquely named folder, so parallel tests never overwrite
    /// each other's tune.mid.
    /// </summary>
    private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "AuraMidiTests-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Deletes the folder and everything in it, which is the tune.mid written by Load.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void Format1NotesPlayOnTheRoutedEnginesAtTheTempoMapsTimes()
    {
        // The first track holds only the tempo map; the second plays channel 2 (0xC1/0x91) and the
        // channel written as 0x90/0x80.
        byte[] smf = Smf(1,
            Track(
                Event(0, 0xFF, 0x51, 3, 0x07, 0xA1, 0x20),          // 500000 us per quarter
                Event(0, 0xFF, 0x58, 4, 4, 2, 24, 8),               // time signature: skipped
                Event(480, 0xFF, 0x51, 3, 0x03, 0xD0, 0x90)),       // 250000 from tick 480
            Track(
                Event(0, 0xC1, 36),                                 // channel 2: program 36, a bass
                Event(0, 0xB1, 101, 0), Event(0, 0xB1, 100, 0), Event(0, 0xB1, 6, 12), // bend range 12
                Event(0, 0xE1, 0x00, 0x60),                         // bend +4096: half the range up
                Event(960, 0x90, 60, 100), Event(0, 0x91, 60, 80),
                Event(480, 0x80, 60, 0), Event(0, 0x81, 60, 0)));
        // Rows 0 and 16 go to PWM32 and every other row to APG32, so the 0x90 channel lands on PWM
        // row 0 and the 0xC1/0x91 channel on APG row 1.
        var selection = new MidiEngineSelection(Enumerable.Range(0, 32).Select(row => row % 16 == 0 ? MidiMelodicEngineKind.Pwm32 : MidiMelodicEngineKind.Apg32).ToArray());

        var file = Load(smf, selection);

        Assert.Equal([new RegisterWrite((ushort)AURA_REG_MASTER_VOLUME, 50)], file.Events[0].Writes);
        // The notes start at tick 960: 480 ticks at 500000 us give 22050 samples, then 480 at
        // 250000 us give 11025.
        Assert.Equal(22050 + 11025, file.Events[1].WaitSamples);
        // Both note-ons share tick 960, so they arrive in one write batch.
        var noteOn = file.Events[2].Writes;
        Assert.Contains(new RegisterWrite(AuraRegisters.Pwm32StateAddress(0, AURA_REG_PWM32_NOTE_OFFSET), 60), noteOn);
        // The note-on with velocity 100 is expected as 200 here.
        Assert.Contains(new RegisterWrite(AuraRegisters.Pwm32StateAddress(0, AURA_REG_PWM32_VELOCITY_OFFSET), 200), noteOn);
        Assert.Contains(new RegisterWrite((ushort)AURA_REG_GATE_PWM32_SET_BASE, 1), noteOn);
        Assert.DoesNotContain(noteOn, write => write.Address == AuraRegisters.ApgStateAddress(0, 0));
        // The bend bytes 0x00 0x60 form 0x60 << 7 = 12288, which is 4096 above the 8192 centre,
        // i.e. half of the 12-semitone range: 60 + 6 = 66. Velocity 80 is expected as 160.
        Assert.Equal(new byte[] { 66, 160, (byte)AURA_REG_WAVEFORM_SAW01, 128 },
            new[] { 0u, 1u, 2u, 3u }.Select(offset => noteOn.Single(write => write.Address == AuraRegisters.ApgStateAddress(1, offset)).Value));
        // Value 0x02 is bit 1, the gate of APG row 1.
        Assert.Contains(new RegisterWrite((ushort)AURA_REG_GATE_APG_SET_BASE, 0x02), noteOn);
        // The note-offs come 480 ticks later at the 250000 us tempo.
        Assert.Equal(11025, file.Events[3].WaitSamples);
        Assert.Equal([new RegisterWrite((ushort)AURA_REG_GATE_PWM32_CLEAR_BASE, 1), new RegisterWrite((ushort)AURA_REG_GATE_APG_CLEAR_BASE, 0x02)], file.Events[4].Writes);
        // The file has no track-name event, so the name is the file name that Load writes.
        Assert.Equal((44100, 1, "tune.mid"), (file.TotalWaitSamples, file.UnsupportedCommands, file.Metadata.TrackName));
        Assert.Equal(["MIDI"], file.DetectedChips);
        Assert.Equal(["PWM", "APG"], file.ConvertedChips);
        Assert.Equal([(0, MidiMelodicEngineKind.Pwm32), (1, MidiMelodicEngineKind.Apg32)], file.AuraChannelMap.Select(map => (map.Row, map.Engine)));
    }

    [Fact]
    public void Format0ChordOverTwoVoicesStealsTheOldest()
    {
        // Three simultaneous notes on one channel that owns only two rows, 0 and 16.
        byte[] smf = Smf(0, Track(
            Event(0, 0xFF, 0x03, 5, (byte)'C', (byte)'h', (byte)'o', (byte)'r', (byte)'d'),
            Event(0, 0x90, 60, 100), Event(0, 64, 100), Event(0, 67, 100),   // running status
            Event(480, 60, 0), Event(0, 64, 0), Event(0, 67, 0)));

        var file = Load(smf, AllApg);

        var chord = file.Events[0].Writes;
        // Rows 16 and up use the gate register two above the base. The chord expects row 0 set
        // (60), row 16 set (64), row 0 cleared as the oldest note is stolen, then row 0 set again
        // (67).
        Assert.Equal(
            [(AURA_REG_GATE_APG_SET_BASE, 0x01), (AURA_REG_GATE_APG_SET_BASE + 2, 0x01), (AURA_REG_GATE_APG_CLEAR_BASE, 0x01), (AURA_REG_GATE_APG_SET_BASE, 0x01)],
            chord.Where(write => AuraRegisters.IsGateRegister(write.Address)).Select(write => ((uint)write.Address, (int)write.Value)));
        Assert.Equal([60, 67], chord.Where(write => write.Address == AuraRegisters.ApgStateAddress(0, 0)).Select(write => (int)write.Value));
        Assert.Contains(new RegisterWrite(AuraRegisters.ApgStateAddress(16, 0), 64), chord);
        // The note-off for 60 finds no voice after the steal, so only 64 and 67 are cleared.
        Assert.Equal([(AURA_REG_GATE_APG_CLEAR_BASE + 2, 0x01), (AURA_REG_GATE_APG_CLEAR_BASE, 0x01)], file.Events[2].Writes.Select(write => ((uint)write.Address, (int)write.Value)));
        Assert.Equal("Chord", file.Metadata.TrackName);
        Assert.Contains("1 voice steals", file.Metadata.Notes);
        // The two rows of one channel are n and n + 16.
        Assert.Equal([0, 16], file.AuraChannelMap.Select(map => map.Row));
    }

    [Fact]
    public void Channel10PlaysPcmDrumsWhereTheirToneHasASlotAndNoiseDrumsOtherwise()
    {
        // All the notes are on channel 10 (0x99) and rely on running status: kick 36, snare 38 and
        // hat 42, with the kick released after 480 ticks.
        byte[] smf = Smf(0, Track(Event(0, 0x99, 36, 100), Event(0, 38, 100), Event(0, 42, 100), Event(480, 36, 0)));
        // The slot list gives two PCM slots, 5 and 6, and marks the rest -1. The asserts expect
        // the kick on slot 5 and the snare on slot 6, while the hat falls back to noise.
        var slots = new MidiPcmDrumSlotSource([5, 6, -1, -1, -1, -1, -1, -1, -1, -1]);

        // tonePitch [false, true] expects the snare's slot in wave mode at the played note 38,
        // while the kick plays at note 60.
        var pcm = Load(smf, AllApg, true, slots, tonePitch: [false, true]);
        var noise = Load(smf, AllApg, false, slots);

        var drums = pcm.Events.Where(item => item.Kind == VgmEventKind.PcmDrumFlashPlay).ToList();
        Assert.Equal([(5, false, 60, 156), (6, true, 38, 156)], drums.Select(item => (item.PcmDrumFlashSlot, item.PcmDrumFlashWaveMode, (int)item.PcmDrumFlashNote, (int)item.PcmDrumFlashVolume)));
        Assert.True(pcm.MidiPcmDrumsRequested);
        Assert.Same(slots, pcm.MidiRhythmSource);
        // Even with PCM drums on, the hat with no slot still sets its direct gate bit 0x80.
        Assert.Contains(pcm.Events.SelectMany(item => item.Writes), write => write == new RegisterWrite((ushort)AURA_REG_GATE_DIRECT_SET_BASE + 1, 0x80));

        Assert.DoesNotContain(noise.Events, item => item.Kind == VgmEventKind.PcmDrumFlashPlay);
        Assert.False(noise.MidiPcmDrumsRequested);
        var writes = noise.Events.SelectMany(item => item.Writes).ToList();
        // Without PCM drums, the kick, snare and hat set direct gate bits 0x20, 0x40 and 0x80.
        Assert.Equal([0x20, 0x40, 0x80], writes.Where(write => write.Address == AURA_REG_GATE_DIRECT_SET_BASE + 1).Select(write => (int)write.Value));
        // The setup batch leaves the three gates clear; each hit is cut off after its length: hat, kick, snare.
        Assert.Equal([0x80, 0x20, 0x40], noise.Events.Skip(1).SelectMany(item => item.Writes).Where(write => write.Address == AURA_REG_GATE_DIRECT_CLEAR_BASE + 1).Select(write => (int)write.Value));
        // The noise generator for the drums is expected on channel 13.
        Assert.Contains(new RegisterWrite((ushort)(AURA_REG_CH_NOISE_BASE + 13 * 2), (byte)AURA_REG_CH_NOISE_ENABLE), writes);
        Assert.Equal(["Noise drums"], noise.ConvertedChips);
        // With only drum notes, no melodic row is mapped.
        Assert.Empty(noise.AuraChannelMap);
    }

    [Fact]
    public void AFilteredChannelIsLeftOut()
    {
        // Two channels, one note each: the 0x90 channel plays 60 and the 0x91 channel plays 62.
        byte[] smf = Smf(0, Track(Event(0, 0x90, 60, 100), Event(0, 0x91, 62, 100), Event(480, 0x80, 60, 0), Event(0, 0x81, 62, 0)));
        var filter = new MidiFilterSettings();
        // Index 1 is the 0x91 channel, which would otherwise use rows 1 and 17.
        filter.ChannelEnabled[1] = false;

        var file = Load(smf, AllApg, filter: filter);

        var writes = file.Events.SelectMany(item => item.Writes).ToList();
        Assert.Contains(new RegisterWrite(AuraRegisters.ApgStateAddress(0, 0), 60), writes);
        Assert.DoesNotContain(writes, write => write.Address == AuraRegisters.ApgStateAddress(1, 0) || write.Address == AuraRegisters.ApgStateAddress(17, 0));
        Assert.Equal([0], file.AuraChannelMap.Select(map => map.Row));
    }

    [Fact]
    public void MalformedFilesThrowInvalidData()
    {
        // A one-note track; the two checks below use it cut short, and other tracks start with a
        // data byte or carry an overlong delta.
        byte[] cut = Smf(0, Track(Event(0, 0x90, 60, 100)));
        // Dropping 3 bytes leaves the MTrk length longer than the data that is present.
        Assert.Throws<InvalidDataException>(() => Load(cut.Take(cut.Length - 3).ToArray(), AllApg));
        // A data byte with no earlier status byte cannot use running status.
        Assert.Contains("running status", Assert.Throws<InvalidDataException>(() => Load(Smf(0, Track(Event(0, 60, 100))), AllApg)).Message);
        // Four continuation bytes before the 0x7F make the delta longer than a MIDI
        // variable-length number may be.
        Assert.Contains("variable-length", Assert.Throws<InvalidDataException>(() => Load(Smf(0, Track([0xFF, 0xFF, 0xFF, 0xFF, 0x7F])), AllApg)).Message);
    }

    private VgmFile Load(byte[] smf, MidiEngineSelection selection, bool pcmDrums = false, MidiPcmDrumSlotSource? slots = null, MidiFilterSettings? filter = null, bool[]? tonePitch = null)
    {
        // The name is fixed, so it is also the TrackName for files that have no name event.
        string path = Path.Combine(_folder, "tune.mid");
        File.WriteAllBytes(path, smf);
        return MusicFileLoader.Load(
            path, null, pcmDrums, slots ?? new MidiPcmDrumSlotSource([]), false, false, [], [], tonePitch ?? [],
            filter ?? new MidiFilterSettings(), null, selection, false, null);
    }

    /// <summary>MThd (480 ticks per quarter) and the tracks.</summary>
    private static byte[] Smf(int format, params byte[][] tracks) =>
        [.. Encoding.ASCII.GetBytes("MThd"), 0, 0, 0, 6, 0, (byte)format, 0, (byte)tracks.Length, 0x01, 0xE0, .. tracks.SelectMany(track => track)];

    /// <summary>An MTrk chunk of the events, closed by end of track.</summary>
    private static byte[] Track(params byte[][] events)
    {
        // Every track ends with a zero delta and the end-of-track meta event.
        byte[] body = [.. events.SelectMany(item => item), 0, 0xFF, 0x2F, 0];
        // Only the low two length bytes are written, so a body must stay under 65536 bytes.
        return [.. Encoding.ASCII.GetBytes("MTrk"), 0, 0, (byte)(body.Length >> 8), (byte)body.Length, .. body];
    }

    /// <summary>A delta time as a variable-length number, then the event's bytes.</summary>
    private static byte[] Event(int delta, params byte[] bytes) =>
        [.. delta >= 128 ? new[] { (byte)(0x80 | (delta >> 7)), (byte)(delta & 0x7F) } : [(byte)delta], .. bytes];
}
