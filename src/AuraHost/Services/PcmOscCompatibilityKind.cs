/*
 * Two enums: compatibility kinds with explicit values from None at zero through TrackerModule at
 * 27, and event kinds numbered implicitly from Wait at zero.
 */
namespace AuraHost.Services;

internal enum PcmOscCompatibilityKind
{
    /// <summary>
    /// Explicit values keep each member's integer fixed even if members are inserted or reordered.
    /// </summary>
    None = 0,
    WonderSwanVoicePwmPcm = 1,
    MidiCh10Raw16Drums = 2,
    PcePmdRaw16Percussion = 3,
    Huc6280DdaDacPwmPcm = 4,
    GameBoyCh3WavePcm = 5,
    Namco163WaveRamPcm = 6,
    Ym2612DacPcm = 7,
    Ym2610AdpcmPcm = 8,
    Ym2608DeltaTPcm = 9,
    OkiM6295AdpcmPcm = 10,
    OkiM6258AdpcmPcm = 11,
    SegaPcmPcm = 12,
    K054539Pcm = 13,
    C140Pcm = 14,
    C352Pcm = 15,
    WavFilePcm = 16,
    Ym2413Vrc7HostPcm = 17,
    OplHostPcm = 18,
    YmFmHostPcm = 19,
    MixedVgmPcm = 20,
    MultiPcm = 21,
    Msm5205AdpcmPcm = 22,
    K007232Pcm = 23,
    Upd7759AdpcmPcm = 24,
    Mdx = 25,
    Pc98Driver = 26,
    TrackerModule = 27
}

internal enum VgmEventKind
{
    Wait,
    RegisterBatch,
    PsgPcm,
    PsgPcmBankStart,
    PsgPcmBankStop,
    PcmOscPan,
    PcmDrumFlashPlay
}
