/*
 * Declares two plain enums whose first members, Other and Unsupported, are also their zero default
 * values.
 */
namespace AuraHost
{
    internal enum RoutedPlaybackUpdateKind
    {
        Other,
        Note,
        Velocity,
        Gate,
        Volume,
        Pan,
        Tone
    }
}

namespace AuraHost.Services
{
    internal enum AuraEngineKind
    {
        Unsupported,
        Poly32,
        Pwm32,
        Sid16,
        Organ16,
        Pcm5,
        PcmOsc
    }
}
