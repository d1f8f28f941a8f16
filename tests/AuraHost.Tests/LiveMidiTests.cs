/*
 * Runs the main window against the board and a MIDI input read from a FIFO in the board's folder,
 * sending raw MIDI bytes or loading a tiny MIDI file, then checks the command lines the board
 * logged or the form's own fields. Playback is started without waiting, then stopped and its task
 * pumped before the test ends.
 */
namespace AuraHost.Tests;

/// <summary>Live MIDI input, the MIDI file filter and the overload limiter through the main window, on the board and MIDI stand-ins (J14-J16).</summary>
public sealed class LiveMidiTests : ConnectedFormTests
{
    private readonly string _fifo;

    public LiveMidiTests()
    {
        _fifo = Path.Combine(_board.Dir, "midi-in");
        // The MIDI input reads this variable when it starts, so it is set before input is enabled.
        Environment.SetEnvironmentVariable("AURA_MIDI_IN_FIFO", _fifo);
        Pump(FormAccess.Call<Task>(_form, "SetMidiInputEnabledAsync", true));
    }

    public override void Dispose()
    {
        Pump(FormAccess.Call<Task>(_form, "SetMidiInputEnabledAsync", false));
        base.Dispose();
    }

    private void Send(params byte[] bytes)
    {
        using (var fifo = new FileStream(_fifo, FileMode.Open, FileAccess.Write)) fifo.Write(bytes, 0, bytes.Length);
        // The 400 ms pump lets the form handle the message and the board log what it is sent.
        Pump(Task.Delay(400));
    }

    private IReadOnlyList<string> Lines => _board.ReceivedLines();

    private VgmFile LoadMidi(params byte[] track)
    {
        var path = Path.Combine(_board.Dir, "song.mid");
        // A format-0 file with one track and division 0x01E0 = 480 ticks per quarter; the one-byte
        // track length limits the track to 255 bytes.
        File.WriteAllBytes(path, [.. "MThd"u8.ToArray(), 0, 0, 0, 6, 0, 0, 0, 1, 1, 0xE0, .. "MTrk"u8.ToArray(), 0, 0, 0, (byte)track.Length, .. track]);
        Assert.True(Pump(FormAccess.Call<Task<bool>>(_form, "LoadVgmPathAsync", path, "Loaded", null)));
        return FormAccess.Field<VgmFile>(_form, "_loadedVgm");
    }

    [Fact]
    public void ANoteFromTheDeviceSoundsOnItsRowsEngine()
    {
        FormAccess.Field<MidiMelodicEngineKind[]>(_form, "_midiEngineSelections")[0] = MidiMelodicEngineKind.Pwm32;

        Send(0x90, 60, 100);
        Send(0x80, 60, 0);

        Assert.Contains(Lines, line => line.StartsWith("W ", StringComparison.Ordinal) && line.Contains($"{AuraRegisters.Pwm32StateAddress(0, 1):X4}3C"));
        // A note on then off gives exactly two gate A lines for bit 0, the second at 0728, the
        // PWM32 clear address seen in the register tests.
        Assert.Equal(["A 072401", "A 072801"], Lines.Where(line => line.StartsWith("A 072", StringComparison.Ordinal)));
    }

    [Fact]
    public void InputIsHeldOffWhileAFilePlays()
    {
        var path = WriteFrames("long.yrg", 1, 50);
        Assert.True(Pump(FormAccess.Call<Task<bool>>(_form, "LoadVgmPathAsync", path, "Loaded", null)));
        var play = FormAccess.Call<Task>(_form, "PlayFromSliderAsync");
        Pump(Task.Delay(200));

        Send(0x90, 60, 100);

        // While the file plays, the live note on must not reach APG row 0.
        Assert.DoesNotContain(Lines, line => line.Contains($"{AuraRegisters.ApgStateAddress(0, 0):X4}3C"));
        Pump(FormAccess.Call<Task>(_form, "StopPlaybackAndWaitAsync"));
        Pump(play);
    }

    [Fact]
    public void TurningPcmDrumsOffSendsTheNoiseDrumSetup()
    {
        var drums = FormAccess.Field<CheckBox>(_form, "_midiPcmDrumsCheckBox");
        drums.Checked = true;
        Pump(Task.Delay(300));
        // Only lines sent after turning drums on are searched, so the setup found must come from
        // switching them off.
        int before = Lines.Count;

        drums.Checked = false;
        Pump(Task.Delay(500));

        var setup = AuraRegisters.BuildCommand("W", MidiParser.BuildLiveDrumSetup().Take(2).ToArray()).Text;
        Assert.Contains(Lines.Skip(before), line => line.StartsWith(setup, StringComparison.Ordinal));
    }

    [Fact]
    public void AFileLoadedWithVelocityFilteredOffPlaysEveryNoteAtOneVelocity()
    {
        FormAccess.Field<CheckBox>(_form, "_midiSourceFilterEnabledCheckBox").Checked = true;
        FormAccess.Field<CheckBox>(_form, "_midiFilterVelocityCheckBox").Checked = false;

        // Notes 60 at velocity 20 and 62 at 120, each held 0x60 = 96 ticks; with velocity filtered
        // off both come out at 200.
        var file = LoadMidi(0, 0x90, 60, 20, 0x60, 0x80, 60, 0, 0, 0x90, 62, 120, 0x60, 0x80, 62, 0, 0, 0xFF, 0x2F, 0);

        var velocity = AuraRegisters.ApgStateAddress(0, 1);
        Assert.Equal([200, 200], file.Events.SelectMany(item => item.Writes).Where(write => write.Address == velocity).Select(write => (int)write.Value));
    }

    [Fact]
    public void TheLimiterGatesOffTheVoicesOverTheLimitWhenTheLoadPassesTheThreshold()
    {
        FormAccess.Field<NumericUpDown>(_form, "_overloadThresholdNumeric").Value = 50;
        FormAccess.Field<NumericUpDown>(_form, "_overloadPolyphonyNumeric").Value = 2;
        var chord = Enumerable.Range(0, 4).SelectMany(channel => new byte[] { 0, (byte)(0x90 | channel), (byte)(60 + channel), 100 });
        // Four note ons at delta 0 on channels 0 to 3, then a delta of 0x8F 0x00 = 15 * 128 = 1920
        // ticks, four quarters, before one note off.
        LoadMidi([.. chord, 0x8F, 0x00, 0x80, 60, 0, 0, 0xFF, 0x2F, 0]);
        var play = FormAccess.Call<Task>(_form, "PlayFromSliderAsync");
        Pump(Task.Delay(200));
        var breakdown = new AuraDeviceLoadBreakdown(4, 4, 0, 0, 0, 0, 0, 4, 0, 0, 0, 0, 0, 0, 0);

        // A 60 percent load passes the threshold of 50 with 4 voices active, so 4 - 2 = 2 are
        // gated off to meet the polyphony of 2.
        FormAccess.Call<object?>(_form, "FeedPlaybackOverloadLimiter", new AuraDeviceLoadInfo(60, 60, 60, 0, 0, breakdown));
        Pump(Task.Delay(300));

        Assert.Equal(2, FormAccess.Field<int>(_form, "_playbackOverloadDroppedVoices"));
        Assert.Equal(2, FormAccess.Field<bool[]>(_form, "_overloadLimiterActiveRows").Count(active => active));
        Assert.Contains(Lines, line => line.StartsWith("A 0190", StringComparison.Ordinal));
        Pump(FormAccess.Call<Task>(_form, "StopPlaybackAndWaitAsync"));
        Pump(play);

        // Stopped while limiting, the next Play sounds every voice of the chord again.
        play = FormAccess.Call<Task>(_form, "PlayFromSliderAsync");
        Pump(Task.Delay(300));
        // Read back from the board, all 4 voices sound again and the dropped count is back to 0.
        var load = Pump(FormAccess.Field<AuraRunClient>(_form, "_client").QueryLoadAsync(CancellationToken.None));
        Assert.Equal((4, 0), (load!.Breakdown.TotalActive, FormAccess.Field<int>(_form, "_playbackOverloadDroppedVoices")));
        Pump(FormAccess.Call<Task>(_form, "StopPlaybackAndWaitAsync"));
        Pump(play);
    }
}
