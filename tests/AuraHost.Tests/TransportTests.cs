/*
 * A shared base class opens the main window against the board object and connects it. It installs
 * a synchronization context so the form's awaited continuations queue up and run on whichever
 * thread calls Pump. It also provides helpers to write AY frame files and read back what the board
 * received. TransportTests calls the form's private transport methods through reflection, pumps
 * their tasks, and checks the tone A byte sequence and the status label.
 */
using System.Diagnostics;
using static AuraHost.Services.AuraFirmwareConstants;

namespace AuraHost.Tests;

/// <summary>The main window connected to a board stand-in, driven through its own members.</summary>
public abstract class ConnectedFormTests : IDisposable
{
    private protected readonly BoardStandIn _board = new("aura-form-");
    protected readonly MainForm _form;

    /// <summary>
    /// Static, so every test instance posts to the same queue, which Pump drains from the calling
    /// thread.
    /// </summary>
    private static readonly PumpContext Context = new();

    protected ConnectedFormTests()
    {
        // With auto-install on, creating the form would put the WinForms context in place of the
        // one set next, and continuations would no longer reach the queue.
        WindowsFormsSynchronizationContext.AutoInstall = false;
        SynchronizationContext.SetSynchronizationContext(Context);
        _form = FormAccess.NewForm(_board.Dir);
        _form.Show();
        FormAccess.Field<ComboBox>(_form, "_portComboBox").Text = _board.Link;
        // Connect goes through Pump because its awaits resume only when the queue is drained; a
        // false result fails the constructor.
        Assert.True(Pump(FormAccess.Call<Task<bool>>(_form, "ConnectAsync", 3000, false)));
    }

    public virtual void Dispose()
    {
        _form.Dispose();
        _board.Dispose();
    }

    /// <summary>Runs the form's message loop until its task ends, as the program's own loop would.</summary>
    protected static T Pump<T>(Task<T> task, int timeoutMs = 20000)
    {
        Pump((Task)task, timeoutMs);
        return task.Result;
    }

    protected static void Pump(Task task, int timeoutMs = 20000)
    {
        var clock = Stopwatch.StartNew();
        while (!task.IsCompleted)
        {
            // A task still running after the timeout fails the test instead of hanging it.
            Assert.True(clock.ElapsedMilliseconds < timeoutMs, "the form's task did not end");
            Application.DoEvents();
            Context.RunPosted();
            Thread.Sleep(2);
        }

        // Rethrows the task's own exception, not wrapped in an AggregateException.
        task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// The form's awaits come back here, to the test's own thread, whichever thread xunit runs the
    /// class on; Pump runs them, as the program's message loop would.
    /// </summary>
    private sealed class PumpContext : SynchronizationContext
    {
        /// <summary>
        /// Concurrent, since Post can be called from other threads while the test thread drains the
        /// queue.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback Callback, object? State)> _posted = new();

        public override void Post(SendOrPostCallback d, object? state) => _posted.Enqueue((d, state));

        /// <summary>
        /// Work that a callback posts is run in the same drain, because the loop dequeues until the
        /// queue is empty.
        /// </summary>
        public void RunPosted()
        {
            while (_posted.TryDequeue(out var work)) work.Callback(work.State);
        }
    }

    /// <summary>Ten AY frames, each setting tone A's low byte to its frame number.</summary>
    private protected VgmFile LoadFrames(int frames = 10)
    {
        var path = WriteFrames("frames.yrg", 0, frames);
        Assert.True(Pump(FormAccess.Call<Task<bool>>(_form, "LoadVgmPathAsync", path, "Loaded", null)));
        return FormAccess.Field<VgmFile>(_form, "_loadedVgm");
    }

    /// <summary>AY frames, each setting tone A's low byte to the next number from first.</summary>
    protected string WriteFrames(string name, int first, int frames)
    {
        var path = Path.Combine(_board.Dir, name);
        // Each 16-byte frame is one AY register set: byte 0 is the frame number, and bytes 7 and 8
        // carry 0x3E and 0x0F, the level the mute test reads back.
        File.WriteAllBytes(path, Enumerable.Range(first, frames).SelectMany(frame => new byte[] { (byte)frame, 0, 0, 0, 0, 0, 0, 0x3E, 0x0F, 0, 0, 0, 0, 0xFF, 0, 0 }).ToArray());
        return path;
    }

    /// <summary>The tone A low byte of each register line the board got, in order.</summary>
    protected IReadOnlyList<int> ToneALowBytes() => _board.ReceivedLines()
        .Where(line => line.StartsWith("W ", StringComparison.Ordinal))
        .SelectMany(line => line.Split(' ').Skip(1))
        .Where(write => write.StartsWith("009C", StringComparison.Ordinal))
        .Select(write => Convert.ToInt32(write.Substring(4), 16))
        .ToList();

    protected string Status => FormAccess.Field<Label>(_form, "_vgmStatusLabel").Text;
}

/// <summary>Play, seek, phrase, reverse, sub-songs and mute through the main window, on the board stand-in (J4-J6, J8, J9).</summary>
public sealed class TransportTests : ConnectedFormTests
{
    [Fact]
    public void PlayRunsTheFileToItsEnd()
    {
        LoadFrames();

        Pump(FormAccess.Call<Task>(_form, "PlayFromSliderAsync"));

        Assert.Equal(Enumerable.Range(0, 10), ToneALowBytes());
        Assert.Equal("Playback complete", Status);
    }

    [Fact]
    public void PlayFromTheSliderPreloadsTheStateBeforeIt()
    {
        LoadFrames();
        // Only tone bytes 4 to 9 may reach the board, so the frames before the slider are not
        // replayed one by one.
        FormAccess.Field<TrackBar>(_form, "_playProgressBar").Value = 500;

        Pump(FormAccess.Call<Task>(_form, "PlayFromSliderAsync"));

        Assert.Equal([4, 5, 6, 7, 8, 9], ToneALowBytes());
    }

    [Fact]
    public void APhraseLoopsUntilPlayContinuesItToTheEnd()
    {
        var file = LoadFrames();
        // Each position pairs an event index with a time: 2 and 5 frames of 882 samples at 44100
        // Hz are 40 ms and 100 ms.
        FormAccess.Call<object?>(_form, "SetPlaybackPosition", file, 4, TimeSpan.FromSeconds(2 * 882 / 44100.0));
        FormAccess.Call<object?>(_form, "SetPhraseStart");
        FormAccess.Call<object?>(_form, "SetPlaybackPosition", file, 10, TimeSpan.FromSeconds(5 * 882 / 44100.0));
        FormAccess.Call<object?>(_form, "SetPhraseEnd");
        FormAccess.Field<CheckBox>(_form, "_phraseLoopCheckBox").Checked = true;

        var phrase = FormAccess.Call<Task>(_form, "PlaySelectedPhraseAsync");
        // The phrase loops for 400 ms, then Play asks it to carry on to the end, and the phrase
        // task itself is pumped last.
        Pump(Task.Delay(400));
        Pump(FormAccess.Call<Task>(_form, "PlayFromSliderAsync"));
        Pump(phrase);

        var played = ToneALowBytes();
        // Frame 2 must appear at least twice to show a loop happened, and from the first 5 on,
        // repeats aside, the frames must run 5 to 9.
        Assert.True(played.Count(value => value == 2) >= 2, string.Join(",", played));
        Assert.Equal([5, 6, 7, 8, 9], played.SkipWhile(value => value != 5).Distinct());
        Assert.Equal("Playback complete", Status);
    }

    [Fact]
    public void ReversePlaysTheFramesBackwards()
    {
        LoadFrames();

        Pump(FormAccess.Call<Task>(_form, "PlayLoadedVgmReverseAsync"));

        Assert.Equal(Enumerable.Range(0, 10).Reverse(), ToneALowBytes());
        Assert.Equal("Reverse playback complete", Status);
    }

    [Fact]
    public void MutingAnAyRowSilencesItsHeldNoteAtOnce()
    {
        // 150 frames keep playback running while the mute is toggled.
        LoadFrames(150);
        var muteA = FormAccess.Field<CheckBox[]>(_form, "_channelMuteCheckBoxes")[5];
        byte LevelA() => File.ReadAllBytes(_board.StatePath("registers.bin"))[AURA_REG_AY_BASE + 8];
        var play = FormAccess.Call<Task>(_form, "PlayFromSliderAsync");
        // Polls the register file on a pool thread, while Pump keeps the form playing, until
        // channel A's level has reached 0x0F.
        Assert.True(Pump(Task.Run(() => SpinWait.SpinUntil(() => File.Exists(_board.StatePath("registers.bin")) && LevelA() == 0x0F, 10000))));

        muteA.Checked = true;
        // The mixer change is pushed right away while the note is held, and it must drop the level
        // to 0; unmuting must restore 0x0F.
        Pump(FormAccess.Call<Task>(_form, "SendPendingMixerChangesAsync"));
        Assert.Equal(0, LevelA());
        muteA.Checked = false;
        Pump(FormAccess.Call<Task>(_form, "SendPendingMixerChangesAsync"));
        Assert.Equal(0x0F, LevelA());
        Pump(FormAccess.Call<Task>(_form, "StopPlaybackAndWaitAsync"));
        Pump(play);
    }

    [Fact]
    public void NextTrackLoadsTheModulesSecondSubSong()
    {
        var path = Path.Combine(_board.Dir, "two.s3m");
        File.WriteAllBytes(path, TestModules.S3m());
        Assert.True(Pump(FormAccess.Call<Task<bool>>(_form, "LoadVgmPathAsync", path, "Loaded", null)));

        Pump(FormAccess.Call<Task>(_form, "PlayAdjacentSubSongAsync", 1));

        var file = FormAccess.Field<VgmFile>(_form, "_loadedVgm");
        // The order list of TestModules splits into two sub-songs, so stepping by 1 from the first
        // must give track 2 of 2.
        Assert.Equal((2, 2), (file.TrackNumber, file.TrackCount));
        Assert.Equal("Track 2/2", FormAccess.Field<Label>(_form, "_trackNumberLabel").Text);
    }
}
