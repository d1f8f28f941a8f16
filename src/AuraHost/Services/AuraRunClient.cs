using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Text;

namespace AuraHost.Services;

/// <summary>
/// The serial link to the board: one ASCII command line, one `OK ...` or `ERR ...` reply line.
/// All I/O is serialised and runs on a worker thread; sends return false on ERR, timeout or a
/// closed or broken port (a broken port is closed).
/// </summary>
internal sealed class AuraRunClient : IHostPcmSender, IDisposable
{
    private const int ReplyTimeoutMs = 2000;
    private const int EraseTimeoutMs = 30000;
    private const int ReadSliceMs = 50;
    private const int MaxPcmFrames = 1024;
    private const int MaxFlashChunk = 512;
    private const int MaxLoggedChars = 160;
    private const string HexDigits = "0123456789ABCDEF";

    /// <summary>
    /// Held for a whole connect or exchange, so replies never interleave and only one thread at a
    /// time uses _pending and _readBuffer.
    /// </summary>
    private readonly SemaphoreSlim _io = new(1, 1);
    /// <summary>
    /// Bytes read past the end of the last reply line; they wait for the next ReadReply and are
    /// dropped at the start of every exchange or connect.
    /// </summary>
    private readonly List<byte> _pending = [];
    private readonly byte[] _readBuffer = new byte[4096];
    private SerialPort? _port;

    /// <summary>"> line" for each line sent and "< line" for each reply, from the thread doing the I/O.</summary>
    public event Action<string>? TrafficLogged;

    public bool IsOpen => _port?.IsOpen == true;
    public string? PortName { get; private set; }
    public FirmwareVersionInfo? FirmwareVersionInfo { get; private set; }
    public bool GateControlSupported { get; private set; }

    public static string[] GetPortNames() => SerialPort.GetPortNames();

    /// <summary>Opens the port and sends HELLO; on any failure the port is closed and the exception says why.</summary>
    public async Task<FirmwareVersionInfo> ConnectAsync(string portName, int syncTimeoutMs, CancellationToken ct)
    {
        await _io.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // SerialPort reads block, so the work runs on a pool thread while the semaphore stays
            // held until it ends.
            return await Task.Run(() => Connect(portName, syncTimeoutMs, ct), ct).ConfigureAwait(false);
        }
        catch
        {
            // Any failure, including a malformed or missing HELLO reply or cancellation, leaves
            // the port closed and the version info cleared.
            Close();
            throw;
        }
        finally
        {
            _io.Release();
        }
    }

    private FirmwareVersionInfo Connect(string portName, int syncTimeoutMs, CancellationToken ct)
    {
        Close();
        PortName = portName;
        // The 50 ms read timeout makes each read return quickly, so ReadReply can check the token
        // and its own deadline between slices.
        var port = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One) { NewLine = "\n", ReadTimeout = ReadSliceMs, WriteTimeout = ReplyTimeoutMs };
        try
        {
            port.Open();
            port.DiscardInBuffer();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            port.Dispose();
            throw new IOException($"Cannot open {portName}: {ex.Message}", ex);
        }

        // Stored before HELLO so that the Close in ConnectAsync disposes it if the handshake
        // fails.
        _port = port;
        _pending.Clear();
        string? reply;
        try
        {
            Send(port, "HELLO");
            reply = ReadReply(port, syncTimeoutMs, ct);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or TimeoutException)
        {
            throw new IOException($"{portName}: HELLO failed: {ex.Message}", ex);
        }

        if (reply is null) throw new TimeoutException($"{portName}: no reply to HELLO within {syncTimeoutMs} ms");
        var parts = reply.Split('|');
        // Expected form is 'OK HELLO|product|version|build|vendor|year' with an optional
        // '|capabilities'; NumberStyles.None accepts only plain digits for the year.
        if (parts.Length is < 6 or > 7 || parts[0] != "OK HELLO" ||
            !int.TryParse(parts[5], NumberStyles.None, CultureInfo.InvariantCulture, out var year))
        {
            throw new InvalidDataException($"{portName}: unexpected HELLO reply '{Shorten(reply)}'");
        }

        FirmwareVersionInfo = new FirmwareVersionInfo(parts[1], parts[2], parts[3], parts[4], year);
        // Capabilities are comma-separated and trimmed, so 'x, gate' enables gate control; a
        // six-field reply leaves it off.
        GateControlSupported = parts.Length == 7 && parts[6].Split(',').Any(cap => cap.Trim() == "gate");
        return FirmwareVersionInfo;
    }

    /// <summary>
    /// Only a single reply that is exactly 'OK RUN' counts; a null result fails the list pattern
    /// and gives false.
    /// </summary>
    public async Task<bool> EnterRunAsync(bool resetMdc8, bool keepMdc8Halted, int timeoutMs, CancellationToken ct) =>
        await ExchangeAsync([$"RUN {(resetMdc8 ? 1 : 0)} {(keepMdc8Halted ? 1 : 0)}"], false, timeoutMs, ct).ConfigureAwait(false) is ["OK RUN"];

    public void Close()
    {
        // Interlocked.Exchange hands the port to one caller only, so concurrent Close calls
        // dispose it once.
        Interlocked.Exchange(ref _port, null)?.Dispose();
        FirmwareVersionInfo = null;
        GateControlSupported = false;
    }

    public void Dispose() => Close();

    public Task<bool> SendBatchAsync(IReadOnlyList<RegisterWrite> writes, CancellationToken ct) =>
        SendTransferCommandsAsync(AuraRegisters.BuildTransferCommands(writes, GateControlSupported), ct);

    public Task<bool> SendBatchFastAsync(IReadOnlyList<RegisterWrite> writes, CancellationToken ct) =>
        SendTransferCommandsFastAsync(AuraRegisters.BuildTransferCommands(writes, GateControlSupported), ct);

    public Task<bool> SendTransferCommandsAsync(IReadOnlyList<RegisterCommand> commands, CancellationToken ct) =>
        SendLinesAsync(commands.Select(command => command.Text).ToList(), false, ct);

    public Task<bool> SendTransferCommandsFastAsync(IReadOnlyList<RegisterCommand> commands, CancellationToken ct) =>
        SendLinesAsync(commands.Select(command => command.Text).ToList(), true, ct);

    /// <summary>Sends all the commands' writes as `A` lines, each applied at once by the board.</summary>
    public Task<bool> SendAtomicRegisterBatchFastAsync(IReadOnlyList<RegisterCommand> commands, CancellationToken ct)
    {
        // Command boundaries are dropped: all writes are regrouped into A lines of at most
        // MaxWritesPerCommand, so twice that limit plus one write gives three lines.
        var writes = commands.SelectMany(command => command.Writes).ToList();
        var lines = new List<string>();
        for (var start = 0; start < writes.Count; start += AuraRegisters.MaxWritesPerCommand)
        {
            var count = Math.Min(AuraRegisters.MaxWritesPerCommand, writes.Count - start);
            lines.Add(AuraRegisters.BuildCommand("A", writes.GetRange(start, count)).Text);
        }

        return SendLinesAsync(lines, true, ct);
    }

    public Task<bool> SendHostPcm44kSamplesAsync(IReadOnlyList<short> samples, CancellationToken cancellationToken) =>
        SendLinesAsync(PcmLines(samples, false), false, cancellationToken);

    public Task<bool> SendHostPcm44kSamplesFastAsync(IReadOnlyList<short> samples, CancellationToken cancellationToken) =>
        SendLinesAsync(PcmLines(samples, false), true, cancellationToken);

    public Task<bool> SendHostPcmStereo44kSamplesAsync(IReadOnlyList<PcmStereo16Sample> samples, CancellationToken cancellationToken) =>
        SendLinesAsync(PcmLines(Interleave(samples), true), false, cancellationToken);

    public Task<bool> SendHostPcmStereo44kSamplesFastAsync(IReadOnlyList<PcmStereo16Sample> samples, CancellationToken cancellationToken) =>
        SendLinesAsync(PcmLines(Interleave(samples), true), true, cancellationToken);

    /// <summary>`LOAD`; null on ERR, a malformed reply or no link.</summary>
    public async Task<AuraDeviceLoadInfo?> QueryLoadAsync(CancellationToken ct)
    {
        var replies = await ExchangeAsync(["LOAD"], false, ReplyTimeoutMs, ct).ConfigureAwait(false);
        if (replies is not [var reply]) return null;
        var parts = reply.Split(' ');
        var values = new long[23];
        // A valid reply is 'OK LOAD' and exactly 23 signed integers; one token that fails to parse
        // makes the whole result null.
        if (parts.Length != 25 || parts[0] != "OK" || parts[1] != "LOAD" ||
            !parts.Skip(2).Select((text, i) => long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out values[i])).All(ok => ok))
        {
            return null;
        }

        // The first five values go to the load info and the other 18 to the breakdown; the
        // unchecked casts wrap out-of-range values.
        var b = values.Skip(5).Select(value => (int)value).ToArray();
        return new AuraDeviceLoadInfo((int)values[0], (int)values[1], (int)values[2], (uint)values[3], (uint)values[4],
            new AuraDeviceLoadBreakdown(b[0], b[1], b[2], b[3], b[4], b[5], b[6], b[7], b[8], b[9], b[10], b[11], b[12], b[13], b[14], b[15], b[16], b[17]));
    }

    /// <summary>`FLASH?`: the flash size and the SHA-256 (lower-case hex) of its whole content.</summary>
    public async Task<(int Size, string Sha256)?> QueryFlashAsync(CancellationToken ct)
    {
        var replies = await ExchangeAsync(["FLASH?"], false, ReplyTimeoutMs, ct).ConfigureAwait(false);
        var parts = replies is [var reply] ? reply.Split(' ') : [];
        return parts is ["OK", "FLASH", var size, var sha] && int.TryParse(size, NumberStyles.None, CultureInfo.InvariantCulture, out var bytes) && sha.Length == 64
            ? (bytes, sha.ToLowerInvariant())
            : null;
    }

    public Task<bool> EraseFlashAsync(CancellationToken ct) => SendLinesAsync(["FLASHE"], false, ct, EraseTimeoutMs);

    public Task<bool> ResetAsync(CancellationToken ct) => SendLinesAsync(["RESET"], false, ct);

    /// <summary>Writes in chunks of at most 512 bytes; progress gets the bytes written so far.</summary>
    public async Task<bool> WriteFlashAsync(int offset, byte[] data, IProgress<int>? progress, CancellationToken ct)
    {
        // Each line is 'FLASHW <address> <hex>'. 1300 bytes go as 512, 512 and 276 at offset,
        // offset+512 and offset+1024, reporting 512, 1024 and 1300; empty data sends nothing and
        // returns true.
        for (var done = 0; done < data.Length; done += MaxFlashChunk)
        {
            var count = Math.Min(MaxFlashChunk, data.Length - done);
            var line = new StringBuilder("FLASHW ").Append((offset + done).ToString(CultureInfo.InvariantCulture)).Append(' ');
            for (var i = 0; i < count; i++) AppendHex(line, data[done + i]);
            if (!await SendLinesAsync([line.ToString()], false, ct).ConfigureAwait(false)) return false;
            progress?.Report(done + count);
        }

        return true;
    }

    /// <summary>Reads in chunks of at most 512 bytes; progress gets the bytes read so far; null on failure.</summary>
    public async Task<byte[]?> ReadFlashAsync(int offset, int length, IProgress<int>? progress, CancellationToken ct)
    {
        var data = new byte[length];
        for (var done = 0; done < length; done += MaxFlashChunk)
        {
            var count = Math.Min(MaxFlashChunk, length - done);
            var line = string.Create(CultureInfo.InvariantCulture, $"FLASHR {offset + done} {count}");
            var replies = await ExchangeAsync([line], false, ReplyTimeoutMs, ct).ConfigureAwait(false);
            // The reply must be 'OK ' plus two hex digits per byte, so 512 bytes need exactly 1027
            // characters.
            if (replies is not [var reply] || reply.Length != 3 + (count * 2) || !reply.StartsWith("OK ", StringComparison.Ordinal)) return null;
            for (var i = 0; i < count; i++)
            {
                if (!byte.TryParse(reply.Substring(3 + (i * 2), 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out data[done + i])) return null;
            }

            progress?.Report(done + count);
        }

        return data;
    }

    private static List<string> PcmLines(IReadOnlyList<short> samples, bool stereo)
    {
        var perFrame = stereo ? 2 : 1;
        var lines = new List<string>();
        // At most 1024 frames per line, which is 2048 samples in stereo; 2500 mono samples become
        // lines of 1024, 1024 and 452.
        for (var start = 0; start < samples.Count; start += MaxPcmFrames * perFrame)
        {
            var count = Math.Min(MaxPcmFrames * perFrame, samples.Count - start);
            var line = new StringBuilder(12 + (count * 4)).Append(stereo ? "PCMS " : "PCM ")
                .Append((count / perFrame).ToString(CultureInfo.InvariantCulture)).Append(' ');
            for (var i = start; i < start + count; i++)
            {
                // Four hex digits per sample, low byte first, so -2 (0xFFFE) goes out as FEFF.
                AppendHex(line, (byte)samples[i]);
                AppendHex(line, (byte)(samples[i] >> 8));
            }

            lines.Add(line.ToString());
        }

        return lines;
    }

    private static short[] Interleave(IReadOnlyList<PcmStereo16Sample> frames)
    {
        var samples = new short[frames.Count * 2];
        for (var i = 0; i < frames.Count; i++) (samples[2 * i], samples[(2 * i) + 1]) = (frames[i].Left, frames[i].Right);
        return samples;
    }

    private static void AppendHex(StringBuilder text, byte value) => text.Append(HexDigits[value >> 4]).Append(HexDigits[value & 15]);

    private static bool IsOk(string reply) => reply == "OK" || reply.StartsWith("OK ", StringComparison.Ordinal);

    private async Task<bool> SendLinesAsync(IReadOnlyList<string> lines, bool fast, CancellationToken ct, int timeoutMs = ReplyTimeoutMs)
    {
        if (lines.Count == 0) return true;
        var replies = await ExchangeAsync(lines, fast, timeoutMs, ct).ConfigureAwait(false);
        // The count check fails a non-fast exchange that stopped early at an ERR.
        return replies is not null && replies.Count == lines.Count && replies.All(IsOk);
    }

    /// <summary>
    /// Sends the lines (fast: all first, then reads the replies; otherwise each waits for its reply and
    /// an ERR stops the rest). Null when the port is closed, breaks or a reply does not come in time.
    /// </summary>
    private async Task<List<string>?> ExchangeAsync(IReadOnlyList<string> lines, bool fast, int timeoutMs, CancellationToken ct)
    {
        await _io.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Cancellation surfaces as OperationCanceledException rather than null, since Exchange
            // does not catch it.
            return await Task.Run(() => Exchange(lines, fast, timeoutMs, ct), ct).ConfigureAwait(false);
        }
        finally
        {
            _io.Release();
        }
    }

    private List<string>? Exchange(IReadOnlyList<string> lines, bool fast, int timeoutMs, CancellationToken ct)
    {
        var port = _port;
        if (port is not { IsOpen: true }) return null;
        try
        {
            // Every line gets one reply, so bytes waiting now are left over from a timed-out or cancelled exchange.
            _pending.Clear();
            port.DiscardInBuffer();
            var replies = new List<string>(lines.Count);
            // Fast mode writes every line before reading; an ERR then stops nothing, and replies
            // match lines by order only.
            if (fast) foreach (var line in lines) Send(port, line);
            foreach (var line in lines)
            {
                if (!fast) Send(port, line);
                var reply = ReadReply(port, timeoutMs, ct);
                if (reply is null) return null;
                replies.Add(reply);
                if (!fast && !IsOk(reply)) break;
            }

            return replies;
        }
        catch (TimeoutException)
        {
            return null;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            // Only the port this exchange used is closed, so a port set meanwhile stays open.
            if (ReferenceEquals(_port, port)) Close();
            return null;
        }
    }

    private void Send(SerialPort port, string line)
    {
        Log("> " + line);
        var bytes = Encoding.ASCII.GetBytes(line + "\n");
        port.BaseStream.Write(bytes, 0, bytes.Length);
    }

    /// <summary>Polls in short read slices until a whole line is in; null when timeoutMs passes first.</summary>
    private string? ReadReply(SerialPort port, int timeoutMs, CancellationToken ct)
    {
        var clock = Stopwatch.StartNew();
        while (true)
        {
            var newline = _pending.IndexOf((byte)'\n');
            if (newline >= 0)
            {
                var reply = Encoding.ASCII.GetString(_pending.ToArray(), 0, newline).TrimEnd('\r');
                _pending.RemoveRange(0, newline + 1);
                Log("< " + reply);
                return reply;
            }

            ct.ThrowIfCancellationRequested();
            // Checked only between slices, so a reply may take about one 50 ms slice longer than
            // timeoutMs; a line already buffered is returned regardless.
            if (clock.ElapsedMilliseconds >= timeoutMs) return null;
            try
            {
                var count = port.BaseStream.Read(_readBuffer, 0, _readBuffer.Length);
                // A read of no bytes means the port is gone; the IOException makes Exchange close
                // it.
                if (count <= 0) throw new IOException("the port closed");
                _pending.AddRange(new ArraySegment<byte>(_readBuffer, 0, count));
            }
            catch (TimeoutException)
            {
                // No byte in this slice; check the token and the deadline again.
            }
        }
    }

    private void Log(string line) => TrafficLogged?.Invoke(Shorten(line));

    private static string Shorten(string line) =>
        line.Length <= MaxLoggedChars ? line : string.Create(CultureInfo.InvariantCulture, $"{line.Substring(0, MaxLoggedChars)}…({line.Length} chars)");
}
