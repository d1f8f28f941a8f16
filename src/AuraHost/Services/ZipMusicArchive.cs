/*
 * Copies .vgm and .vgz entries out of a ZIP into a per-user cache folder and returns the paths of
 * the extracted files. ImportAsync reads the whole archive, keeps the music entries in sorted
 * order, checks every declared size against the limits, and only then extracts them one by one
 * with progress reports. ResolveAsync finds a single entry again by its stored name and index and
 * extracts it the same way. Both run on the thread pool and share Extract, which builds the folder
 * from a hash of the archive's path, size and write time. Each file is written to a temporary name
 * and moved into place only after its size has been checked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AuraHost.Services;

internal static class ZipMusicArchive
{
    /// <summary>
    /// Per-entry ceiling of 512 MiB. It is checked against the declared size before extraction and
    /// against the bytes actually read during extraction.
    /// </summary>
    private const long MaxEntryBytes = 512L * 1024L * 1024L;
    /// <summary>
    /// Ceiling of 2 GiB on the combined declared size of all music entries in one import.
    /// </summary>
    private const long MaxArchiveMusicBytes = 2L * 1024L * 1024L * 1024L;
    internal static string CacheRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AuraHost", "ZipMusicCache");

    public static bool IsZip(string path) => string.Equals(Path.GetExtension(path), ".zip", StringComparison.OrdinalIgnoreCase);

    public static Task<IReadOnlyList<ZipMusicTrack>> ImportAsync(string path, CancellationToken token, IProgress<string>? progress = null) => Task.Run(() =>
    {
        // The path is made absolute first because the cache key hashes this string, so relative
        // and absolute spellings of one archive lead to the same folder.
        path = Path.GetFullPath(path);
        using var archive = ZipFile.OpenRead(path);
        // Each entry keeps its original position. That position breaks ties between names that
        // differ only in case, and it later becomes part of the cache folder and file name.
        var entries = archive.Entries.Select((entry, index) => (entry, index)).Where(item => IsMusicEntry(item.entry))
            .OrderBy(item => item.entry.FullName, StringComparer.OrdinalIgnoreCase).ThenBy(item => item.index).ToArray();
        if (entries.Length == 0) throw new InvalidDataException("The ZIP contains no VGM/VGZ files.");
        long total = 0;
        foreach (var item in entries)
        {
            token.ThrowIfCancellationRequested();
            // The test is written as Length > limit - total so that the sum cannot overflow. For
            // example, with 1.9 GiB already counted, a 200 MiB entry fails. All sizes are checked
            // before anything is extracted.
            if (item.entry.Length > MaxEntryBytes || item.entry.Length > MaxArchiveMusicBytes - total)
                throw new InvalidDataException("The music data in the ZIP exceeds the extraction limit.");
            total += item.entry.Length;
        }
        var tracks = new List<ZipMusicTrack>(entries.Length);
        for (int i = 0; i < entries.Length; i++)
        {
            token.ThrowIfCancellationRequested();
            var (entry, index) = entries[i];
            progress?.Report($"ZIP {i + 1}/{entries.Length}: {entry.FullName}");
            tracks.Add(new(Extract(path, entry, index, token), path, entry.FullName, index));
        }
        return (IReadOnlyList<ZipMusicTrack>)tracks;
    }, token);

    public static Task<string> ResolveAsync(string archivePath, string entryName, int entryIndex, CancellationToken token) => Task.Run(() =>
    {
        token.ThrowIfCancellationRequested();
        using var archive = ZipFile.OpenRead(archivePath);
        // The stored index is used only if that slot still holds the same name; otherwise the
        // lookup falls back to the name. The index is then recomputed so the cache path follows
        // the entry's current position.
        var entry = entryIndex >= 0 && entryIndex < archive.Entries.Count && archive.Entries[entryIndex].FullName == entryName ? archive.Entries[entryIndex] : archive.GetEntry(entryName);
        if (entry == null || !IsMusicEntry(entry)) throw new InvalidDataException("Song not found in ZIP: " + entryName);
        int index = archive.Entries.IndexOf(entry);
        return Extract(Path.GetFullPath(archivePath), entry, index, token);
    }, token);

    private static bool IsMusicEntry(ZipArchiveEntry entry)
    {
        string name = entry.FullName.Replace('\\', '/');
        // Backslashes are normalised first. Then directories, rooted names and any name with a
        // '..' segment are refused, so 'a/../b.vgm' is skipped.
        if (name.EndsWith('/') || name.StartsWith('/') || name.Split('/').Any(part => part == ".."))
            return false;
        string ext = Path.GetExtension(name);
        return ext.Equals(".vgm", StringComparison.OrdinalIgnoreCase) || ext.Equals(".vgz", StringComparison.OrdinalIgnoreCase);
    }

    private static string Extract(string archivePath, ZipArchiveEntry entry, int index, CancellationToken token)
    {
        // Empty entries are refused as well as oversized ones.
        if (entry.Length <= 0 || entry.Length > MaxEntryBytes) throw new InvalidDataException("Invalid song size in ZIP: " + entry.FullName);
        var archiveInfo = new FileInfo(archivePath);
        // Newline separators keep the path, size and write time from running together. Replacing
        // or touching the archive changes the hash and therefore the folder.
        string key = archivePath + "\n" + archiveInfo.Length + "\n" + archiveInfo.LastWriteTimeUtc.Ticks;
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)));
        // The six-digit index, for example 7 written as 000007, keeps entries that share a leaf
        // name in separate folders.
        string directory = Path.Combine(CacheRoot, hash, index.ToString("D6"));
        Directory.CreateDirectory(directory);
        string leaf = entry.FullName.Replace('\\', '/').Split('/').Last();
        leaf = new string(leaf.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
        string final = Path.Combine(directory, $"{index:D6}_{leaf}");
        // A random suffix together with FileMode.CreateNew gives each extraction its own temporary
        // file, so two extractions of one entry never write into the same file.
        string part = final + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using var input = entry.Open();
            using (var output = new FileStream(part, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                byte[] buffer = new byte[64 * 1024];
                long total = 0;
                int got;
                while ((got = input.Read(buffer, 0, buffer.Length)) != 0)
                {
                    token.ThrowIfCancellationRequested();
                    // The loop stops as soon as the data runs past the declared length, so at most
                    // Length bytes are written.
                    if (got > entry.Length - total) throw new InvalidDataException("Song size mismatch in ZIP: " + entry.FullName);
                    output.Write(buffer, 0, got);
                    total += got;
                }
                if (total != entry.Length) throw new InvalidDataException("Truncated song in ZIP: " + entry.FullName);
            }
            token.ThrowIfCancellationRequested();
            // The move overwrites any earlier copy and happens only after the size checks pass. If
            // anything throws, the finally block deletes the partial file.
            File.Move(part, final, true);
            return final;
        }
        finally { if (File.Exists(part)) File.Delete(part); }
    }
}
