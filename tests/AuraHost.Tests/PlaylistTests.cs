/*
 * Drives the main window's playlist through reflection. Entries go straight into its private list
 * or come from a zip archive, and the play method is pumped until it finishes. The tone A low
 * bytes the board received then show which files played and in what order. WriteVgm and the
 * inherited WriteFrames build tiny files in which each frame writes a distinct tone A value, so
 * the received sequence identifies each file and frame.
 */
using System.IO.Compression;

namespace AuraHost.Tests;

/// <summary>The playlist through the main window, on the board stand-in (J7).</summary>
public sealed class PlaylistTests : ConnectedFormTests
{
    /// <summary>A VGM 1.01 that sets the AY tone A low byte to each value in turn, a frame apart.</summary>
    private string WriteVgm(string name, params byte[] values)
    {
        // 0x40 bytes is the whole 1.01 header: offset 8 holds the version and 0x18 the total
        // samples, 882 per value, so two values give 1764.
        var header = new byte[0x40];
        "Vgm "u8.ToArray().CopyTo(header, 0);
        BitConverter.GetBytes(0x101).CopyTo(header, 8);
        BitConverter.GetBytes(values.Length * 882).CopyTo(header, 0x18);
        // Each value becomes an AY write (0xA0, register 0, value) followed by 0x63, the one-frame
        // wait of 882 samples, and 0x66 ends the data.
        var body = values.SelectMany(value => new byte[] { 0xA0, 0, value, 0x63 }).Append((byte)0x66);
        var path = Path.Combine(_board.Dir, name);
        File.WriteAllBytes(path, [.. header, .. body]);
        return path;
    }

    private List<object> Playlist => FormAccess.Field<System.Collections.IList>(_form, "_playlist").Cast<object>().ToList();

    private void Add(params string[] paths)
    {
        var list = FormAccess.Field<System.Collections.IList>(_form, "_playlist");
        // The entry type is private, so it is read from the list's generic argument and built
        // through its non-public constructor, with only Path set.
        var entryType = list.GetType().GetGenericArguments()[0];
        foreach (var path in paths)
        {
            var entry = Activator.CreateInstance(entryType, nonPublic: true)!;
            entryType.GetProperty("Path")!.SetValue(entry, path);
            list.Add(entry);
        }
    }

    [Fact]
    public void ThePlaylistPlaysItsFilesAndSkipsAnUnsupportedOne()
    {
        Add(WriteFrames("one.yrg", 1, 3), Path.Combine(_board.Dir, "game.nsf"), WriteVgm("two.vgm", 0x20, 0x21));
        File.WriteAllBytes(Path.Combine(_board.Dir, "game.nsf"), new byte[128]);

        Pump(FormAccess.Call<Task>(_form, "PlayPlaylistAsync", (int?)0));

        Assert.Equal([1, 2, 3, 0x20, 0x21], ToneALowBytes());
        Assert.Equal("Playlist complete", Status);
        // The pause gives the skip line time to reach the serial log before the log is searched.
        Pump(Task.Delay(300));
        Assert.Contains(FormAccess.Field<List<string>>(_form, "_serialLogLines"), line => line.Contains("skipped: game.nsf"));
    }

    [Fact]
    public void AZipsMusicEntriesJoinThePlaylistAndPlay()
    {
        var zip = Path.Combine(_board.Dir, "songs.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            archive.CreateEntryFromFile(WriteVgm("a.vgm", 0x30), "a.vgm");
            archive.CreateEntryFromFile(WriteVgm("b.vgm", 0x31), "b.vgm");
            // A text entry that is not music; the count of 2 below requires it to be left out of
            // the playlist.
            archive.CreateEntry("readme.txt");
        }

        Pump(FormAccess.Call<Task>(_form, "AddPlaylistArchiveAsync", zip));
        Pump(FormAccess.Call<Task>(_form, "PlayPlaylistAsync", (int?)0));

        Assert.Equal(2, Playlist.Count);
        Assert.Equal([0x30, 0x31], ToneALowBytes());
    }

    [Fact]
    public void ARestartWhilePlayingStartsAgainFromTheChosenEntry()
    {
        Add(WriteFrames("long.yrg", 1, 100), WriteFrames("short.yrg", 0x40, 2));

        var first = FormAccess.Call<Task>(_form, "PlayPlaylistAsync", (int?)0);
        Pump(Task.Delay(400));
        Pump(FormAccess.Call<Task>(_form, "PlayPlaylistAsync", (int?)1));
        Pump(first);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (Status != "Playlist complete" && clock.ElapsedMilliseconds < 10000) Pump(Task.Delay(50));

        var played = ToneALowBytes();
        // Long's values count up from 1 and reach 0x40 at its 64th frame, so this assertion needs
        // the restart to land before then; everything from the first 0x40 on must be short's two
        // frames.
        Assert.Equal([0x40, 0x41], played.SkipWhile(value => value < 0x40));
        Assert.DoesNotContain(100, played);
        Assert.Equal("Playlist complete", Status);
    }
}
