namespace AuraHost.Services;

/// <summary>Where playback stands: the event about to play and the time it plays at.</summary>
internal readonly record struct VgmPlaybackProgress(int EventIndex, TimeSpan Position);
