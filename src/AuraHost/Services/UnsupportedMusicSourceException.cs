namespace AuraHost.Services;

/// <summary>
/// A music file that no loader here can play, by its extension or because none of its sound chips
/// can be converted; the playlist logs and skips it.
/// </summary>
internal sealed class UnsupportedMusicSourceException(string extension, string? detail = null)
    : NotSupportedException("unsupported sound source: " + (extension.Length == 0 ? "(no extension)" : extension) +
        (string.IsNullOrEmpty(detail) ? "" : " (" + detail + ")"));
