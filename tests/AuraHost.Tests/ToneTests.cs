/*
 * Exercises tone choice through the main window's private members: applying a tone to a row,
 * registering and previewing a user cycle, normalizing and previewing pulse tones, and
 * transforming playback writes for a row routed to Wave32. Results are read from the form's
 * fields, from the tone option list, or from the W lines the board received. Each write in those
 * lines is a four-digit hex address followed by a two-digit hex value.
 */
using static AuraHost.Services.AuraFirmwareConstants;

namespace AuraHost.Tests;

/// <summary>Tone choice and the tone cycle editor through the main window, on the board stand-in (J11, J12).</summary>
public sealed class ToneTests : ConnectedFormTests
{
    /// <summary>
    /// A 32-sample rising cycle, 0, 8, up to 248, that several tests share as a recognisable table.
    /// </summary>
    private static readonly byte[] Ramp = Enumerable.Range(0, 32).Select(index => (byte)(index * 8)).ToArray();

    [Fact]
    public void AToneChosenForARowGoesToItsChannelAndToTheEngine()
    {
        var saw = ToneComboOption.OptionsFor(MidiMelodicEngineKind.Sid16).First(option => option.Text == "Saw");

        Pump(FormAccess.Call<Task>(_form, "ApplyToneToRowAsync", 2, MidiMelodicEngineKind.Sid16, saw, (byte)100, (byte)0));

        Assert.Equal(2, FormAccess.Field<byte[]>(_form, "_midiChannelSid16Waveforms")[2]);
        Assert.True(FormAccess.Field<bool[]>(_form, "_midiChannelSid16ToneUserLocked")[2]);
        var sent = _board.ReceivedLines().Last(line => line.StartsWith("W ", StringComparison.Ordinal));
        // The Saw option puts waveform value 2 into row 2's state, and the byte 100 passed above
        // arrives as 64 hex at state offset 7.
        Assert.Contains($"{AuraRegisters.Sid16StateAddress(2, AURA_REG_SID16_WAVEFORM_OFFSET):X4}02", sent);
        Assert.Contains($"{AuraRegisters.Sid16StateAddress(2, 7):X4}64", sent);
    }

    [Fact]
    public void ARegisteredCycleBecomesAUserTone()
    {
        // A random suffix keeps the name distinct, so Assert.Single below matches only this
        // registration.
        var name = "Test cycle " + Guid.NewGuid().ToString("N").Substring(0, 8);
        var patch = new AuraTonePatch { Name = name, Engine = MidiMelodicEngineKind.Wave32, Samples = Enumerable.Range(0, 32).Select(index => (byte)(index * 8)).ToArray() }.Normalize();

        Pump(FormAccess.Call<Task>(_form, "RegisterToneCycleAsync", patch));

        var option = Assert.Single(ToneComboOption.OptionsFor(MidiMelodicEngineKind.Wave32), option => option.UserPatch?.Name == name);
        Assert.Equal(patch.Samples, option.UserPatch!.Samples);
    }

    [Fact]
    public void EveryPreviewOfACycleSoundsItsNote()
    {
        var patch = new AuraTonePatch { Engine = MidiMelodicEngineKind.Wave32, Samples = Ramp };

        Pump(FormAccess.Call<Task>(_form, "PreviewToneCycleAsync", patch));
        Pump(FormAccess.Call<Task>(_form, "PreviewToneCycleAsync", patch));

        // Each preview must send the velocity write DC once, so two previews give exactly two
        // matching writes across all received lines.
        Assert.Equal(2, _board.ReceivedLines().SelectMany(line => line.Split(' ')).Count(write => write == $"{AURA_REG_CH_STATE_BASE + AURA_REG_CH_STATE_VELOCITY_OFFSET:X4}DC"));
    }

    [Fact]
    public void APulseToneKeepsItsTableAndItsInvertedHalfCycleStaysHalf()
    {
        // A 256-sample Apg32 table at waveform 0 must keep its full length through Normalize.
        Assert.Equal(256, new AuraTonePatch { Engine = MidiMelodicEngineKind.Apg32, Waveform = 0, Samples = new byte[256] }.Normalize().Samples.Length);

        var preview = ToneWaveformPreview.Build(new AuraTonePatch { Engine = MidiMelodicEngineKind.Pwm32, Duty = 0, Inverted = true });

        Assert.Equal(127, preview.Count(value => value == 255));
    }

    [Fact]
    public void AnApgUserToneChosenForARowSendsItsCycleToTheUserWaveBank()
    {
        var patch = new AuraTonePatch { Name = "Apg Sq", Engine = MidiMelodicEngineKind.Apg32, Waveform = (byte)AURA_REG_WAVEFORM_APG_CUSTOM32, Samples = Ramp };

        Pump(FormAccess.Call<Task>(_form, "ApplyToneToRowAsync", 1, MidiMelodicEngineKind.Apg32, new ToneComboOption(patch.Name, "User", patch.Waveform, userPatch: patch), (byte)128, (byte)128));

        // The user-bank writes must appear in this order within one line, so changing their order
        // or how they are batched fails the match.
        Assert.Contains(_board.ReceivedLines(), line => line.Contains($"{AURA_REG_WAVE32_USER_BANK:X4}01 {AURA_REG_WAVE32_USER_INDEX:X4}01 {AURA_REG_WAVE32_USER_DATA_LO:X4}08 {AURA_REG_WAVE32_USER_DATA_HI:X4}08 {AURA_REG_WAVE32_COMMAND:X4}03"));
    }

    [Fact]
    public void ARowRoutedToWave32PlaysItsUserTonesCycle()
    {
        var patch = new AuraTonePatch { Name = "Ramp Up", Engine = MidiMelodicEngineKind.Wave32, Samples = Ramp };
        // Row 0 is routed to Wave32 first, so that the transform below treats the APG note on row
        // 0 as a Wave32 row.
        FormAccess.Field<MidiMelodicEngineKind[]>(_form, "_midiEngineSelections")[0] = MidiMelodicEngineKind.Wave32;
        Pump(FormAccess.Call<Task>(_form, "ApplyToneToRowAsync", 0, MidiMelodicEngineKind.Wave32, new ToneComboOption(patch.Name, "User", patch.Waveform, userPatch: patch), (byte)3, (byte)128));
        RegisterWrite[] apgNote = [new(AuraRegisters.ApgStateAddress(0, 0), 60), new(AuraRegisters.ApgStateAddress(0, 1), 100), new((ushort)AURA_REG_GATE_APG_SET_BASE, 1)];

        var writes = FormAccess.Call<IReadOnlyList<RegisterWrite>>(_form, "TransformPlaybackWrites", apgNote, true);

        // Only writes to the 32 addresses from the Wave32 data-low base count, and their values,
        // in order, must be the ramp.
        Assert.Equal(Ramp, writes.Where(write => write.Address >= AURA_REG_CH_WAVE32_DATA_LO_BASE && write.Address < AURA_REG_CH_WAVE32_DATA_LO_BASE + 32).Select(write => write.Value));
    }
}
