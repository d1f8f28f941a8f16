/*
 * Two chip types: Ym2413 is zero and Vrc7 is one.
 */
namespace AuraHost.Services;

internal enum Ym2413HostPcmChipType
{
    Ym2413,
    Vrc7
}
