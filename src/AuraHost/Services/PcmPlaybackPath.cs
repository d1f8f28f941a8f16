/*
 * Four PCM playback paths, implicitly numbered from Dda at zero.
 */
namespace AuraHost.Services;

internal enum PcmPlaybackPath
{
    Dda,
    Dpcm,
    SsgPcm,
    PwmPcm
}
