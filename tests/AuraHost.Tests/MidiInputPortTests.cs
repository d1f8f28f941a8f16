/*
 * Opens MidiInputPort on a FIFO named through AURA_MIDI_IN_FIFO, writes raw MIDI bytes into it and
 * checks the messages the port raises. Play opens a port, writes, collects up to the expected
 * count with a 5 second wait per message, then requires 200 ms with no extra message; Dispose
 * deletes the FIFO.
 */
using System.Collections.Concurrent;
using System.IO;

namespace AuraHost.Tests;

/// <summary>
/// MidiInputPort against the MIDI input stand-in (stubs/midi/libwinmm_stub.so, which
/// AuraHost.exe.config maps winmm.dll to): the .so must sit beside AuraHost.exe in the test output.
/// </summary>
public class MidiInputPortTests : IDisposable
{
    private const string DeviceName = "AURA MIDI In (stand-in FIFO)";
    private readonly string _fifo = Path.Combine(Path.GetTempPath(), "aura-midi-in-" + Guid.NewGuid().ToString("N"));

    public MidiInputPortTests()
    {
        var beside = Path.Combine(Path.GetDirectoryName(typeof(MidiInputPort).Assembly.Location)!, "libwinmm_stub.so");
        // Fails early with a readable message when libwinmm_stub.so is not next to the assembly.
        Assert.True(File.Exists(beside), $"{beside} is missing: build stubs/midi and copy it beside AuraHost.exe");
        // The stand-in reads the FIFO path when midiInStart runs, and makes the FIFO if needed.
        Environment.SetEnvironmentVariable("AURA_MIDI_IN_FIFO", _fifo);
    }

    [Fact]
    public void ListsTheStandInDevice()
    {
        var device = Assert.Single(MidiInputPort.GetDevices());

        Assert.Equal(new MidiInputDeviceInfo(0, DeviceName), device);
    }

    [Fact]
    public void DeliversChannelMessagesFromTheFifoInOrder()
    {
        var received = Play([0x90, 0x3C, 0x64, 0x3E, 0x50, 0x80, 0x3C, 0x00, 0xE0, 0x00, 0x40], 4);

        // 0x3E 0x50 has no status byte and reuses 0x90 by running status; pitch bend 0xE0 carries
        // two data bytes.
        Assert.Equal([(0x90, 0x3C, 0x64), (0x90, 0x3E, 0x50), (0x80, 0x3C, 0x00), (0xE0, 0x00, 0x40)], received.Select(Bytes));
        Assert.All(received, message => Assert.InRange(message.Timestamp, 0, 10_000));
        // Timestamps stay within 0 to 10000 and never go down from one message to the next.
        Assert.Equal(received.Select(message => message.Timestamp).OrderBy(time => time), received.Select(message => message.Timestamp));
    }

    [Fact]
    public void DropsSysExAndRealTimeAndKeepsRunningStatusAcrossRealTime()
    {
        byte[] bytes = [0xF0, 0x7E, 0x7F, 0x09, 0x01, 0xF7, 0xB1, 0x07, 0xF8, 0x64, 0x0B, 0x50, 0xC2, 0x05, 0xD3, 0x40, 0xA4, 0x3C, 0x20, 0xFE];

        var received = Play(bytes, 5);

        // The SysEx from F0 to F7, the F8 clock inside the B1 message and the final FE are
        // dropped; B1 keeps running status across F8, and the one-data-byte C2 and D3 messages
        // report Data2 as 0.
        Assert.Equal([(0xB1, 0x07, 0x64), (0xB1, 0x0B, 0x50), (0xC2, 0x05, 0x00), (0xD3, 0x40, 0x00), (0xA4, 0x3C, 0x20)], received.Select(Bytes));
    }

    [Fact]
    public void NothingArrivesAfterCloseAndThePortOpensAgain()
    {
        using var port = new MidiInputPort();
        var received = new BlockingCollection<MidiInputMessage>();
        port.MessageReceived += received.Add;

        port.Open(0);
        port.Close();
        Assert.False(port.IsOpen);
        port.Open(0);
        Assert.True(port.IsOpen);
        // After close and reopen, a program change still arrives.
        Write([0xC0, 0x01]);

        Assert.True(received.TryTake(out var message, 5000));
        Assert.Equal((0xC0, 0x01, 0x00), Bytes(message));
        port.Close();
        // With no reader left, only a read-write open of the FIFO does not block.
        Write([0x90, 0x40, 0x40], FileAccess.ReadWrite);
        // Nothing written after Close reaches the handler within 300 ms.
        Assert.False(received.TryTake(out _, 300));
    }

    public void Dispose() => File.Delete(_fifo);

    private List<MidiInputMessage> Play(byte[] bytes, int count)
    {
        using var port = new MidiInputPort();
        var received = new BlockingCollection<MidiInputMessage>();
        port.MessageReceived += received.Add;
        port.Open(0);
        Assert.True(port.IsOpen);

        Write(bytes);

        var messages = new List<MidiInputMessage>();
        // Stops at the expected count or after 5 seconds with nothing new.
        while (messages.Count < count && received.TryTake(out var message, 5000))
        {
            messages.Add(message);
        }

        Assert.False(received.TryTake(out _, 200), "more messages than expected");
        return messages;
    }

    /// <summary>The FIFO is open for reading in the stand-in after Open, so this open does not block.</summary>
    private void Write(byte[] bytes, FileAccess access = FileAccess.Write)
    {
        using var writer = new FileStream(_fifo, FileMode.Open, access);
        writer.Write(bytes, 0, bytes.Length);
    }

    private static (int Status, int Data1, int Data2) Bytes(MidiInputMessage message) =>
        (message.Status, message.Data1, message.Data2);
}
