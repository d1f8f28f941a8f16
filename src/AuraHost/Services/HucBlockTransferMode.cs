/*
 * Five transfer modes, numbered implicitly from zero in declaration order, from Tai to Tin.
 */
using System.Buffers.Binary;

namespace AuraHost.Services;

internal enum HucBlockTransferMode
{
    Tai,
    Tdd,
    Tia,
    Tii,
    Tin
}
