/*
 * Gate mask targets, each pinned to an explicit integer, with Direct as zero.
 */
namespace AuraHost.Services;

internal enum GateMaskTarget
{
    Direct = 0,
    Apg = 1,
    Pwm32 = 2,
    Pcm5 = 3,
    Organ16 = 4,
    Sid16 = 5
}
