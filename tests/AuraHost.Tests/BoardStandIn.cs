using System.Diagnostics;
using System.IO;

namespace AuraHost.Tests;

/// <summary>
/// One board stand-in (stubs/board/aura-board) with its own pty link, log and state folder, and a
/// client for it; the test process needs LD_PRELOAD of stubs/board/libptyshim.so (see README).
/// </summary>
internal sealed class BoardStandIn : IDisposable
{
    private readonly Process _board;

    public BoardStandIn(string prefix)
    {
        Dir = Path.Combine(Path.GetTempPath(), prefix + Guid.NewGuid().ToString("N"));
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root.TrimEnd('/'))!;
        Directory.CreateDirectory(Path.Combine(Dir, "state"));
        Link = Path.Combine(Dir, "ttyAURA");
        var start = new ProcessStartInfo(Path.Combine(root, "stubs/board/aura-board"), $"--link {Link} --log {Dir}/board.log --state {Dir}/state")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        };
        _board = Process.Start(start)!;
        Assert.StartsWith("ready ", _board.StandardOutput.ReadLine());
    }

    public string Dir { get; }
    public string Link { get; }
    public AuraRunClient Client { get; } = new();

    public string StatePath(string name) => Path.Combine(Dir, "state", name);

    /// <summary>The lines the board received, in order, without the timestamp and the "&lt; ".</summary>
    public IReadOnlyList<string> ReceivedLines() =>
        File.ReadAllLines(Path.Combine(Dir, "board.log"))
            .Select(line => line.Split([' '], 3))
            .Where(parts => parts.Length == 3 && parts[1] == "<")
            .Select(parts => parts[2])
            .ToList();

    public async Task ConnectAndRunAsync()
    {
        await Client.ConnectAsync(Link, 2000, CancellationToken.None);
        Assert.True(await Client.EnterRunAsync(true, false, 2000, CancellationToken.None));
    }

    public void Dispose()
    {
        Client.Dispose();
        if (!_board.HasExited) _board.Kill();
        _board.WaitForExit(2000);
        _board.Dispose();
        Directory.Delete(Dir, recursive: true);
    }
}
