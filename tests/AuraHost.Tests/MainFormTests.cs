/*
 * FormAccess reaches the main window's private fields and methods by name through reflection and
 * builds a window whose settings file sits in a test folder; MainFormTests uses it to check
 * startup and saved bounds, settings load and save, and how TransformPlaybackWrites and
 * BuildPlaybackSetupWrites reroute, mute, solo and hold voice writes.
 */
using System.Reflection;
using static AuraHost.Services.AuraFirmwareConstants;

namespace AuraHost.Tests;

/// <summary>Reaches the form's own members as the program joins them.</summary>
internal static class FormAccess
{
    private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

    public static T Field<T>(object target, string name) => (T)target.GetType().GetField(name, Flags)!.GetValue(target)!;

    public static void SetField(object target, string name, object? value) => target.GetType().GetField(name, Flags)!.SetValue(target, value);

    public static T Call<T>(object target, string name, params object?[] arguments)
    {
        // The method is chosen by name among those whose parameters beyond the given arguments are
        // all optional; Single throws if none or several match.
        var method = target.GetType().GetMethods(Flags).Single(method => method.Name == name && method.GetParameters().Length >= arguments.Length && method.GetParameters().Skip(arguments.Length).All(parameter => parameter.IsOptional));
        try
        {
            // Type.Missing fills each left-out optional parameter, so Invoke uses its default
            // value.
            return (T)method.Invoke(target, arguments.Concat(method.GetParameters().Skip(arguments.Length).Select(_ => Type.Missing)).ToArray())!;
        }
        catch (TargetInvocationException ex) when (ex.InnerException is not null)
        {
            // Unwrapping the reflection wrapper lets tests assert on the exception the method
            // itself threw.
            throw ex.InnerException;
        }
    }

    /// <summary>A main window whose settings live in folder and that connects to no board by itself.</summary>
    public static MainForm NewForm(string folder)
    {
        // FilePath is static, so the form built next reads this file; AutoConnect is saved off
        // before construction.
        AuraHostSettings.FilePath = Path.Combine(folder, "settings.json");
        var settings = AuraHostSettings.LoadOrCreate();
        settings.AutoConnect = false;
        settings.Save();
        return new MainForm();
    }
}

public sealed class MainFormTests : IDisposable
{
    /// <summary>
    /// A fresh folder per test instance, removed with everything in it on Dispose.
    /// </summary>
    private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "aurahost-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private IReadOnlyList<RegisterWrite> Transform(MainForm form, params RegisterWrite[] writes) =>
        FormAccess.Call<IReadOnlyList<RegisterWrite>>(form, "TransformPlaybackWrites", writes, true);

    [Fact]
    public void StartBuildsTheMainWindowAndKeepsItsBoundsInTheSettingsFile()
    {
        using (var form = FormAccess.NewForm(_folder))
        {
            Assert.Equal("AURA HOST", form.Text);
            Assert.Equal(["Player", "Mixer", "Tones", "PCM Flash", "MIDI", "Log"], FormAccess.Field<TabControl>(form, "_mainTabs").TabPages.Cast<TabPage>().Select(page => page.Text));
            form.Show();
            form.Bounds = new Rectangle(40, 30, 900, 650);
            form.Close();
        }

        // Closing wrote the bounds into settings.json, and the second form built on the same file
        // must come up with exactly those bounds.
        Assert.True(File.Exists(Path.Combine(_folder, "settings.json")));
        using var again = FormAccess.NewForm(_folder);
        Assert.Equal(new Rectangle(40, 30, 900, 650), again.Bounds);
    }

    [Fact]
    public void SettingsAreSavedAndReadBack()
    {
        AuraHostSettings.FilePath = Path.Combine(_folder, "saved.json");
        var settings = AuraHostSettings.LoadOrCreate();
        settings.PortName = "/tmp/ttyAURA";
        settings.SidGainPercent = 150;
        settings.MidiPcmDrumToneEnabled = [false];
        Assert.True(settings.Save());

        var read = AuraHostSettings.LoadOrCreate();

        Assert.Equal("/tmp/ttyAURA", read.PortName);
        Assert.Equal(150, read.SidGainPercent);
        // The one saved flag is padded to ten entries, the rest true.
        Assert.Equal([false, true, true, true, true, true, true, true, true, true], AuraHostSettings.NormalizeMidiPcmDrumToneEnabled(read.MidiPcmDrumToneEnabled));
        File.WriteAllText(AuraHostSettings.FilePath, "{ not json");
        // Unreadable JSON falls back to defaults, where SidGainPercent is 100.
        Assert.Equal(100, AuraHostSettings.LoadOrCreate().SidGainPercent);
    }

    [Fact]
    public void ARowRoutedToAnotherEngineReplaysItsVoiceThere()
    {
        using var form = FormAccess.NewForm(_folder);
        FormAccess.Field<MidiMelodicEngineKind[]>(form, "_midiEngineSelections")[2] = MidiMelodicEngineKind.Apg32;
        var sidTriangle = new RegisterWrite(AuraRegisters.Sid16StateAddress(2, AURA_REG_SID16_WAVEFORM_OFFSET), (byte)AURA_REG_SID16_WAVEFORM_TRIANGLE);
        var note = new RegisterWrite(AuraRegisters.Sid16StateAddress(2, 1), 69);
        var velocity = new RegisterWrite(AuraRegisters.Sid16StateAddress(2, 2), 100);
        var gate = new RegisterWrite((ushort)AURA_REG_GATE_SID16_SET_BASE, 1 << 2);

        var writes = Transform(form, sidTriangle, note, velocity, gate);

        // 1836 + 15 * 16 = 2076 bounds the SID16 state block, so no SID state write of any voice
        // and no SID gate set may remain.
        Assert.DoesNotContain(writes, write => write.Address >= 1836 && write.Address < 2076 || write.Address == AURA_REG_GATE_SID16_SET_BASE);
        Assert.Contains(new RegisterWrite(AuraRegisters.ApgStateAddress(2, 2), (byte)ApgWaveform.Triangle), writes);
        Assert.Contains(new RegisterWrite(AuraRegisters.ApgStateAddress(2, 0), 69), writes);
        // The APG gate-on comes last, after the voice state, at bit 2 for row 2.
        Assert.Equal(new RegisterWrite((ushort)AURA_REG_GATE_APG_SET_BASE, 1 << 2), writes[^1]);
    }

    [Fact]
    public void MuteAndSoloSilenceTheirRows()
    {
        using var form = FormAccess.NewForm(_folder);
        var muted = FormAccess.Field<bool[]>(form, "_channelMuteEnabled");
        var solo = FormAccess.Field<bool[]>(form, "_channelSoloEnabled");
        var apgVelocity = new RegisterWrite(AuraRegisters.ApgStateAddress(3, 1), 90);
        var apgGates = new RegisterWrite((ushort)AURA_REG_GATE_APG_SET_BASE, 0b1010);
        var ayLevelB = new RegisterWrite((ushort)(AURA_REG_AY_BASE + 9), 15);

        muted[3] = true;
        // Muting row 3 zeroes its velocity and clears bit 3 of the gate byte, 0b1010 to 0b0010.
        Assert.Equal([new RegisterWrite(apgVelocity.Address, 0), apgGates with { Value = 0b0010 }], Transform(form, apgVelocity, apgGates));
        muted[3] = false;
        solo[5] = true;
        // Soloing row 5 zeroes AY level register base+9 and turns the mixer value 0b1011_1000 into
        // 0b0011_1110.
        Assert.Equal(0, Transform(form, ayLevelB).Single().Value);
        Assert.Equal(0b0011_1110, Transform(form, new RegisterWrite((ushort)(AURA_REG_AY_BASE + 7), 0b1011_1000)).Single().Value);
        // With row 5 soloed neither gate bit 1 nor bit 3 survives, and the write is dropped rather
        // than sent as zero.
        Assert.Empty(Transform(form, apgGates));
    }

    [Fact]
    public void AHeldVolumeAndAnEnabledEnvelopeGoToTheSetupAndThePlayback()
    {
        using var form = FormAccess.NewForm(_folder);
        FormAccess.Field<bool[]>(form, "_channelVolumeUserLocked")[3] = true;
        FormAccess.Field<byte[]>(form, "_channelVolumes")[3] = 90;
        FormAccess.Field<byte[][]>(form, "_channelExValues")[3][0] = 40;
        FormAccess.Field<CheckBox[]>(form, "_channelAdsrCheckBoxes")[3].Checked = true;
        var apgVolume = AuraRegisters.ApgStateAddress(3, 4);
        var file = new VgmFile("made.vgm", 0, 0, [], 0, 0, [], []);

        var setup = FormAccess.Call<IReadOnlyList<RegisterWrite>>(form, "BuildPlaybackSetupWrites", file);

        // The setup opens with master volume 200, carries row 3's held volume 90 and its Ex value
        // 40, and sets no volume for row 4.
        Assert.Equal(new RegisterWrite((ushort)AURA_REG_MASTER_VOLUME, 200), setup[0]);
        Assert.Contains(new RegisterWrite(apgVolume, 90), setup);
        Assert.Contains(AuraRegisters.BuildChannelEx(3, 0, 40), setup);
        Assert.DoesNotContain(setup, write => write.Address == AuraRegisters.ApgStateAddress(4, 4));
        // During playback the held row 3 volume replaces the file's 250 with 90, while row 4's 200
        // passes unchanged.
        Assert.Equal([new RegisterWrite(apgVolume, 90), new RegisterWrite(AuraRegisters.ApgStateAddress(4, 4), 200)], Transform(form, new RegisterWrite(apgVolume, 250), new RegisterWrite(AuraRegisters.ApgStateAddress(4, 4), 200)));
    }
}
