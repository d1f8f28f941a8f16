/*
 * Eight chip types, implicitly numbered zero to seven, including two S98-prefixed members.
 */
namespace AuraHost.Services;

internal enum YmFmHostPcmChipType
{
    Ym2151,
    Ym2203,
    Ym2612,
    Ym2608,
    Ym2610,
    Ym2610B,
    S98Ym2203,
    S98Ym2608
}
