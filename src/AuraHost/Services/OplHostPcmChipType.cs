/*
 * Five chip types, implicitly numbered zero to four, with Y8950 first.
 */
namespace AuraHost.Services;

internal enum OplHostPcmChipType
{
    Y8950,
    Ym2413,
    Ym3526,
    Ym3812,
    Ymf262
}
