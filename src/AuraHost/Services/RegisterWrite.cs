/*
 * Immutable value records that pair register addresses with byte values, group such writes under
 * text, and carry pitch and gate settings.
 */
using System.Collections.Generic;

namespace AuraHost.Services;

internal readonly record struct RegisterWrite(ushort Address, byte Value);

/// <summary>
/// Generated equality compares Writes with the list's own Equals, which for arrays and
/// List&lt;T&gt; is reference identity.
/// </summary>
internal readonly record struct RegisterCommand(
    string Text,
    IReadOnlyList<RegisterWrite> Writes);

internal readonly record struct DirectPitch(byte Note, byte Detune);

internal readonly record struct GateMaskChannelWrite(
    GateMaskTarget Target,
    int Channel,
    bool Gate);
