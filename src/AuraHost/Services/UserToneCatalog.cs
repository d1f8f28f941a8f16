/*
 * Keeps user-made tone patches in a JSON file, read once when the catalog is built and rewritten
 * whole on each registration. The shared instance is created lazily on first use and points at a
 * file under the local application data folder. Readers get copies taken under a lock. Register
 * builds a new list from copies, writes it to a temporary file, moves that over the real file and
 * only then swaps the in-memory list, so a failed write leaves the old list in place.
 */
using System.IO;
using System.Text.Json;

namespace AuraHost.Services;

/// <summary>Persisted custom tones.</summary>
internal sealed class UserToneCatalog
{
    private static readonly Lazy<UserToneCatalog> Default = new(() => new UserToneCatalog(DefaultPath));
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    private readonly string _path;
    private List<AuraTonePatch> _patches = new();
    private readonly object _sync = new();

    internal static UserToneCatalog Shared => Default.Value;
    internal static string DefaultPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AURA", "tone-library.json");
    internal string? LoadError { get; }

    internal UserToneCatalog(string path)
    {
        _path = path;
        if (!File.Exists(path)) return;
        try {
            // JSON null becomes an empty list; null entries are dropped and every stored patch is
            // normalized. A missing file skips this and leaves the list empty with no LoadError.
            _patches = (JsonSerializer.Deserialize<List<AuraTonePatch>>(File.ReadAllText(path), JsonOptions) ?? new())
                .Where(p => p is not null).Select(p => p.Normalize()).ToList();
        } catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { LoadError = ex.Message; }
    }

    internal IReadOnlyList<AuraTonePatch> Snapshot()
    {
        lock (_sync) return _patches.Select(p => p.Copy()).ToArray();
    }

    internal void Register(AuraTonePatch patch)
    {
        // A catalog whose file could not be read refuses every write, so it never replaces that
        // file with only the newly registered patch.
        if (LoadError is not null) throw new IOException("The user tone library could not be read: " + LoadError);
        var clean = patch.Copy().Normalize();
        if (!Enum.IsDefined(clean.Engine) || clean.Engine == MidiMelodicEngineKind.PcmWavetable) throw new InvalidOperationException("Select an APG, WAVE32, PWM, SID or ORG tone.");
        lock (_sync) {
            var next = _patches.Select(p => p.Copy()).ToList();
            // A patch is the same one when its engine matches and its name matches ignoring case,
            // so "Bass" replaces "BASS" on the same engine but not on another engine.
            var existing = next.FindIndex(p => p.Engine == clean.Engine && string.Equals(p.Name, clean.Name, StringComparison.OrdinalIgnoreCase));
            if (existing < 0) next.Add(clean); else next[existing] = clean;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            var temporary = _path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(next, JsonOptions));
            File.Move(temporary, _path, true);
            // The list is replaced only after the move succeeds.
            _patches = next;
        }
    }
}
