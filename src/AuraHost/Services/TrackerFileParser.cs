/*
 * Decodes tracker module files (MOD, XM, IT, S3M) by running an external native decoder process
 * and loading its output into the host's song model. LoadCore and Probe each create a uniquely
 * named temporary PCM path and call Convert to run the decoder. Each deletes the PCM file and its
 * JSON sidecar in a finally block, whether decoding succeeds or not. Convert checks the input
 * size, reads the decoder's JSON metadata into a TrackerDecodeInfo and throws on any reported
 * error. Only LoadCore then calls ReadDecoded, which checks the PCM file against that metadata and
 * builds a VgmFile holding a stereo PCM plan.
 */
using System.Text.Json;
using System.Buffers.Binary;
using System.Text;

namespace AuraHost.Services;

/// <summary>
/// Metadata the decoder writes as JSON, bound to these properties case-insensitively by name. A
/// non-empty Error makes Convert throw. ReadDecoded cross-checks Frames, SampleRate, Subsong and
/// Subsongs against the PCM file before using it.
/// </summary>
internal sealed record TrackerDecodeInfo(
    string Format,
    string FormatLong,
    string Title,
    string Artist,
    string Tracker,
    string Library,
    int Channels,
    int Orders,
    int Patterns,
    int Samples,
    int Instruments,
    int Subsongs,
    int Subsong,
    double DurationSeconds,
    int Frames,
    int SampleRate,
    int Peak,
    long ClippedSamples,
    bool AmigaResampler,
    string Warnings,
    string Error);

internal static class TrackerFileParser
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Expects the extension with its leading dot; lowercasing with the invariant culture lets
    /// ".MOD" or ".Xm" match.
    /// </summary>
    internal static bool IsSupportedExtension(string extension)
    {
        string value = extension.ToLowerInvariant();
        return value is ".mod" or ".xm" or ".it" or ".s3m";
    }

    /// <summary>
    /// Renders the selected subsong with a preview length of 0 and discards the decode info.
    /// </summary>
    internal static VgmFile Load(string path, int? trackNumber = null, IProgress<string>? progress = null)
    {
        return LoadCore(path, progress, 0, out _, trackNumber);
    }

    internal static VgmFile LoadCore(
        string path,
        IProgress<string>? progress,
        int previewSeconds,
        out TrackerDecodeInfo info,
        int? trackNumber = null,
        TimeSpan? timeout = null)
    {
        // A GUID in N format gives each call its own name, so concurrent loads don't share output
        // files; the decoder also writes a sidecar at this path plus ".json".
        string decoded = Path.Combine(Path.GetTempPath(), "AURA-TRACKER-" + Guid.NewGuid().ToString("N") + ".pcm");
        try
        {
            info = Convert(path, decoded, false, previewSeconds, trackNumber, progress, timeout);
            return ReadDecoded(path, decoded, info);
        }
        finally
        {
            // Runs even when Convert or ReadDecoded throws, so no temporary files are left behind;
            // by this point the samples have already been copied into arrays.
            DeleteOutput(decoded);
        }
    }

    internal static TrackerDecodeInfo Probe(string path, int? trackNumber = null)
    {
        string output = Path.Combine(Path.GetTempPath(), "AURA-TRACKER-" + Guid.NewGuid().ToString("N") + ".pcm");
        try
        {
            // Probe mode asks only for metadata, uses the shorter 20-second default timeout and
            // reports no progress.
            return Convert(path, output, true, 0, trackNumber, null, null);
        }
        finally { DeleteOutput(output); }
    }
    private static void DeleteOutput(string output)
    {
        foreach (string temporary in new[] { output, output + ".json" })
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    private static TrackerDecodeInfo Convert(
        string path,
        string output,
        bool probe,
        int previewSeconds,
        int? trackNumber,
        IProgress<string>? progress,
        TimeSpan? timeout)
    {
        long length = new FileInfo(path).Length;
        // Rejects inputs smaller than 48 bytes or larger than 64 MiB before launching the decoder.
        if (length < 48 || length > 64L * 1024 * 1024) throw new InvalidDataException("Tracker input must be between 48 bytes and 64 MiB.");
        // Argument order is mode, absolute input path, output path, preview seconds and 1-based
        // subsong number, which defaults to 1; the invariant culture keeps the numbers as plain
        // digits.
        string[] arguments = [probe ? "--probe" : "--render", Path.GetFullPath(path), output, previewSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture), (trackNumber ?? 1).ToString(System.Globalization.CultureInfo.InvariantCulture)];
        NativeDecoderProcess.Run(
            "Tracker", arguments, progress,
            timeout ?? TimeSpan.FromSeconds(probe ? 20 : 180));
        // Caps the sidecar at 64 KiB before reading it into memory.
        if (!File.Exists(output + ".json") || new FileInfo(output + ".json").Length > 65536)
        {
            throw new InvalidDataException("Invalid tracker decoder metadata.");
        }
        TrackerDecodeInfo info = JsonSerializer.Deserialize<TrackerDecodeInfo>(File.ReadAllText(output + ".json"), JsonOptions)
            ?? throw new InvalidDataException("Tracker decoder metadata is missing.");
        if (!string.IsNullOrEmpty(info.Error)) throw new InvalidDataException(info.Error);
        return info;
    }

    private static VgmFile ReadDecoded(string path, string output, TrackerDecodeInfo info)
    {
        using FileStream stream = File.OpenRead(output);
        using var reader = new BinaryReader(stream, Encoding.ASCII);
        // The output layout is an 8-byte ASCII signature, then eight little-endian Int32 header
        // fields, then interleaved 16-bit stereo frames; only the first two fields, sample rate
        // and frame count, are used.
        if (Encoding.ASCII.GetString(reader.ReadBytes(8)) != "AURAMOD1") throw new InvalidDataException("Invalid tracker output signature.");
        int[] header = new int[8];
        for (int index = 0; index < header.Length; index++) header[index] = reader.ReadInt32();
        int frames = header[1];
        // The file must be exactly 40 header bytes plus 4 bytes per frame, so 44,100 frames give
        // 176,440 bytes. The cap of 52,920,000 frames is 1,200 seconds at 44,100 Hz, and the frame
        // count must match the JSON.
        if (header[0] != 44100 || frames <= 0 || frames > 52_920_000 ||
            frames != info.Frames || info.SampleRate != 44100 || info.Subsong < 1 ||
            info.Subsongs < info.Subsong || stream.Length != 40 + frames * 4L)
        {
            throw new InvalidDataException("Invalid tracker output length or metadata.");
        }
        var left = new short[frames];
        var right = new short[frames];
        var mono = new short[frames];
        var buffer = new byte[16384];
        int peak = 0;
        int active = 0;
        for (int frame = 0; frame < frames;)
        {
            // Reads at most 4,096 frames per pass; 10,000 frames are read as 4,096, then 4,096,
            // then 1,808.
            int count = Math.Min(buffer.Length / 4, frames - frame);
            stream.ReadExactly(buffer.AsSpan(0, count * 4));
            for (int pair = 0; pair < count; pair++, frame++)
            {
                left[frame] = BinaryPrimitives.ReadInt16LittleEndian(buffer.AsSpan(pair * 4));
                right[frame] = BinaryPrimitives.ReadInt16LittleEndian(buffer.AsSpan(pair * 4 + 2));
                // Adding in int avoids short overflow, so 32,767 and 32,767 give 32,767; integer
                // division truncates toward zero.
                mono[frame] = (short)((left[frame] + right[frame]) / 2);
                // Casting to int first keeps Math.Abs from throwing on -32,768.
                peak = Math.Max(peak, Math.Max(Math.Abs((int)left[frame]), Math.Abs((int)right[frame])));
                // Counts the frames where either channel is nonzero.
                if (left[frame] != 0 || right[frame] != 0) active++;
            }
        }
        var plan = new PwmPcmPlan(
            [], frames, active, peak, 1, 44100, null, 44100,
            PcmOscCompatibilityKind.TrackerModule,
            128, null, 0, 100,
            mono,
            new IReadOnlyList<short>[] { left, right },
            new byte[] { 0, 255 })
        {
            HasSourceGainApplied = true
        };
        var warnings = new List<string>
        {
            $"{info.FormatLong}: {info.Channels} channels, {info.Patterns} patterns, {info.Samples} samples -> stereo HOST-PCM",
            "PCM CH1=Left, CH2=Right of the complete tracker mix; per-source Engine/EX replacement is unavailable."
        };
        if (!string.IsNullOrWhiteSpace(info.Warnings)) warnings.Add(info.Warnings);
        // The whole song is one wait event spanning every frame, so playback comes entirely from
        // the PCM plan; the title falls back to the file name when the decoder gives none.
        return new VgmFile(
            path, 0, frames, [VgmEvent.Wait(frames)], 0, 0,
            [info.AmigaResampler ? "Amiga Paula (A500) / MOD" : info.FormatLong],
            warnings, info.Subsong, info.Subsongs,
            null, null, null, null,
            plan,
            null,
            new VgmMetadata(
                string.IsNullOrWhiteSpace(info.Title) ? Path.GetFileNameWithoutExtension(path) : info.Title,
                "", info.AmigaResampler ? "Amiga" : "Tracker module", info.Artist, "", info.Tracker,
                info.FormatLong),
            null, null);
    }
}
