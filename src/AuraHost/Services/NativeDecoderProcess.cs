/*
 * Runs a native decoder DLL inside a child copy of AuraHost.exe instead of the calling process. On
 * the parent side, Run validates the request and starts the child with the worker switch, its own
 * process ID and a random session token in an environment variable. It writes one JSON request
 * line to the child's stdin, relays stdout lines as progress and keeps a capped stderr buffer, and
 * kills the child when done or past the timeout. On the child side, TryRunWorker checks the
 * launch, watches the parent, reads and checks the request, and hands it to Invoke, which calls
 * the DLL's aura_decoder_run export. Running holds live children so a process-exit handler can
 * kill them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace AuraHost.Services;

// Keeps third-party codecs outside the host process.
internal static class NativeDecoderProcess
{
    /// <summary>
    /// TryRunWorker compares args[0] with this switch, so only launches that start with it take the
    /// worker path.
    /// </summary>
    private const string WorkerSwitch = "--aura-decoder-worker";
    /// <summary>
    /// The session token travels in the environment rather than the argument list, and the worker
    /// clears it right after reading it.
    /// </summary>
    private const string SessionVariable = "AURA_DECODER_SESSION";
    /// <summary>
    /// Maps child PID to Process; an entry is added right after Start and removed in Run's finally
    /// block.
    /// </summary>
    private static readonly ConcurrentDictionary<int, Process> Running = new();

    static NativeDecoderProcess()
    {
        // Kills any children still running when the host process exits.
        AppDomain.CurrentDomain.ProcessExit += static (_, _) =>
        {
            foreach (var process in Running.Values) Stop(process);
        };
    }

    /// <summary>
    /// Both sides serialize this shape; the worker accepts only Version 1 with exactly five
    /// arguments and a Session equal to its environment token.
    /// </summary>
    private sealed record Request(int Version, string Session, string Kind, string[] Arguments);

    /// <summary>
    /// Unknown kinds throw here, and Run calls this first, so they are rejected before any file
    /// check or process start.
    /// </summary>
    private static string DllName(string kind) => kind switch
    {
        "Mdx" => "Aura.MdxDecoder.dll",
        "Pc98" => "Aura.Pc98Decoder.dll",
        "Tracker" => "Aura.TrackerDecoder.dll",
        _ => throw new InvalidDataException("Unknown native decoder.")
    };

    private static string Label(string kind) => kind == "Mdx" ? "MDX" : kind == "Pc98" ? "PC-98" : "Tracker";

    /// <summary>
    /// Kills the whole process tree and waits up to 5 s; errors from a process that has already
    /// exited or was never started are swallowed.
    /// </summary>
    private static void Stop(Process process)
    {
        try { if (!process.HasExited) { process.Kill(entireProcessTree: true); process.WaitForExit(5000); } }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
    }

    internal static void Run(string kind, string[] arguments, IProgress<string>? progress, TimeSpan timeout)
    {
        string decoder = Path.Combine(AppContext.BaseDirectory, DllName(kind));
        if (!File.Exists(decoder))
            throw new FileNotFoundException(Path.GetFileName(decoder) + " is missing. Use the complete HOST distribution.", decoder);
        string host = Path.Combine(AppContext.BaseDirectory, "AuraHost.exe");
        if (!File.Exists(host)) throw new FileNotFoundException("AuraHost.exe is required to run the isolated native decoder worker.", host);
        // The worker repeats this check, so both sides agree on five non-null arguments of at most
        // 32,768 characters each.
        if (arguments.Length != 5 || arguments.Any(a => a is null || a.Length > 32_768)) throw new InvalidDataException("Invalid decoder arguments.");
        // 24 random bytes give a 48-character hex token.
        string session = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        string request = JsonSerializer.Serialize(new Request(1, session, kind, arguments));
        // JSON escaping can make the line longer than the raw arguments, so the serialized length
        // is checked against the worker's 65,536-character read limit.
        if (request.Length > 65_536) throw new InvalidDataException("Decoder request is too long.");
        var startInfo = new ProcessStartInfo(host)
        {
            UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false), StandardOutputEncoding = System.Text.Encoding.UTF8, StandardErrorEncoding = System.Text.Encoding.UTF8
        };
        startInfo.ArgumentList.Add(WorkerSwitch);
        // The worker polls this PID and exits with code 125 once the parent is gone.
        startInfo.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
        startInfo.Environment[SessionVariable] = session;
        using var process = new Process { StartInfo = startInfo, };
        var errors = new System.Text.StringBuilder();
        process.OutputDataReceived += (_, e) => { if (e.Data is { } line) progress?.Report(line); };
        // Handlers run on pool threads, hence the lock; the length check comes before appending,
        // so the buffer can pass 4096 characters by one line.
        process.ErrorDataReceived += (_, e) => { if (e.Data is { } line) lock (errors) if (errors.Length < 4096) errors.AppendLine(line); };
        // For example, a 10-minute timeout becomes 180,000 ms and a zero or negative one becomes 1
        // ms.
        int timeoutMs = (int)Math.Clamp(timeout.TotalMilliseconds, 1, 180_000);
        using var cts = new CancellationTokenSource(timeoutMs);
        var stopwatch = Stopwatch.StartNew();
        progress?.Report("Starting " + Label(kind) + " DLL conversion");
        process.Start();
        // Registered straight after Start so the exit handler can reach the child even if the
        // write below fails.
        Running[process.Id] = process;
        try
        {
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            try
            {
                // The token cancels only this write; closing stdin afterwards gives the worker
                // end-of-stream after its single line.
                process.StandardInput.WriteLineAsync(request.AsMemory(), cts.Token).GetAwaiter().GetResult();
                process.StandardInput.Close();
            }
            catch (OperationCanceledException)
            {
                throw new InvalidDataException(Label(kind) + " conversion timed out; the HOST remains available.");
            }
            // Waits for what is left of the budget: with 10,000 ms and 300 ms spent writing, it
            // waits 9,700 ms, never less than 1 ms.
            if (!process.WaitForExit(Math.Max(1, timeoutMs - (int)stopwatch.ElapsedMilliseconds)))
                throw new InvalidDataException(Label(kind) + " conversion timed out; the HOST remains available.");
            // After the timed wait succeeds, the untimed overload also waits for the redirected
            // output handlers to drain, so errors is complete below.
            process.WaitForExit();
            if (process.ExitCode != 0) throw new InvalidDataException($"{Label(kind)} decoder failed ({process.ExitCode}): {errors.ToString().Trim()}");
        }
        finally
        {
            // Runs on success and failure alike; Stop does nothing to an exited process.
            Running.TryRemove(process.Id, out _);
            Stop(process);
        }
    }

    /// <summary>
    /// Returns false with exitCode 0 for ordinary launches; for worker launches it always returns
    /// true, with 64 for a rejected launch or request, 65 for an exception, or the native result.
    /// </summary>
    internal static bool TryRunWorker(string[] args, out int exitCode)
    {
        exitCode = 0;
        if (args.Length == 0 || args[0] != WorkerSwitch) return false;
        exitCode = 64;
        try
        {
            string? session = Environment.GetEnvironmentVariable(SessionVariable);
            // Cleared so the loaded DLL and anything it starts do not inherit the token.
            Environment.SetEnvironmentVariable(SessionVariable, null);
            if (args.Length != 2 || !int.TryParse(args[1], out int parentId) || parentId == Environment.ProcessId || string.IsNullOrEmpty(session) || !Console.IsInputRedirected)
                return true;
            var parent = Process.GetProcessById(parentId);
            if (parent.HasExited) { parent.Dispose(); return true; }
            var monitor = new Thread(() =>
            {
                // Polled: Mono's WaitForExit returns at once for a process this one did not start.
                try { while (!parent.HasExited) Thread.Sleep(250); Environment.Exit(125); }
                catch (InvalidOperationException) { }
                finally { parent.Dispose(); }
            }) { IsBackground = true, Name = "AURA decoder parent monitor" };
            monitor.Start();
            // Strict UTF-8 makes invalid bytes throw, which ends in exit code 65.
            using var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false, throwOnInvalidBytes: true));
            var readTask = input.ReadLineAsync();
            // If no line arrives within 5 s the worker gives up with code 64.
            if (!readTask.Wait(5000)) return true;
            string? line = readTask.GetAwaiter().GetResult();
            if (line is null || line.Length > 65_536) return true;
            var request = JsonSerializer.Deserialize<Request>(line);
            if (request is null || request.Version != 1 || request.Session != session || request.Arguments.Length != 5
                || request.Arguments.Any(a => a is null || a.Length > 32_768)) return true;
            exitCode = Invoke(request);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Native decoder worker: " + ex.Message);
            exitCode = 65;
        }
        return true;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int DecoderEntry(int argc, nint argv);

    private static int Invoke(Request request)
    {
        // DllName throws for an unknown kind, so no library is loaded for it.
        nint lib = NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, DllName(request.Kind)));
        var pointers = new List<nint>();
        nint block = nint.Zero;
        try
        {
            nint export = NativeLibrary.GetExport(lib, "aura_decoder_run");
            var entry = Marshal.GetDelegateForFunctionPointer<DecoderEntry>(export);
            // argv[0] is the DLL name, followed by the five arguments, as UTF-16 strings; argc is
            // 6.
            foreach (string text in new[] { DllName(request.Kind) }.Concat(request.Arguments))
                pointers.Add(Marshal.StringToHGlobalUni(text));
            // A trailing null pointer ends the array: (6 + 1) × 8 = 56 bytes on a 64-bit process.
            block = Marshal.AllocHGlobal((pointers.Count + 1) * nint.Size);
            Marshal.Copy(pointers.Concat(new[] { nint.Zero }).ToArray(), 0, block, pointers.Count + 1);
            return entry(pointers.Count, block);
        }
        finally
        {
            // The strings and the array are freed once entry returns, so the native code may use
            // them only during the call.
            if (block != nint.Zero) Marshal.FreeHGlobal(block);
            foreach (nint pointer in pointers) Marshal.FreeHGlobal(pointer);
            NativeLibrary.Free(lib);
        }
    }
}
