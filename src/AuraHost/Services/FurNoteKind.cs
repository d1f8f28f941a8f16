/*
 * Two enums with explicit integer values: one sorts note events by kind, the other names the
 * reasons input is rejected as unsupported.
 */
namespace AuraHost.Services;

internal enum FurNoteKind
{
    /// <summary>
    /// None is zero, so a default-initialized value reads as None.
    /// </summary>
    None = 0,
    Note = 1,
    Off = 2,
    Release = 3,
    MacroRelease = 4,
    RawFrequency = 5
}

internal enum FurUnsupportedReason
{
    None = 0,
    InvalidHeader = 1,
    UnsupportedCompression = 2,
    UnsupportedFormatVersion = 3,
    UnsupportedChip = 4,
    TooManyChannels = 5,
    UnsupportedChipCombination = 6,
    UnsupportedInstrument = 7,
    UnsupportedWavetable = 8,
    UnsupportedEffect = 9,
    PatternReadError = 10,
    UnknownError = 11
}
