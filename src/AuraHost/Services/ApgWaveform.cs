namespace AuraHost.Services;

/// <summary>APG waveform codes (AURA_REG_WAVEFORM_*) that routed voices are mapped onto.</summary>
internal enum ApgWaveform : byte
{
    Square = (byte)AuraFirmwareConstants.AURA_REG_WAVEFORM_SQUARE,
    Saw = (byte)AuraFirmwareConstants.AURA_REG_WAVEFORM_SAW01,
    Triangle = (byte)AuraFirmwareConstants.AURA_REG_WAVEFORM_TRIANGLE,
    Noise = (byte)AuraFirmwareConstants.AURA_REG_WAVEFORM_NOISE_WHITE,
}

/// <summary>Waveform codes of a direct channel playing a Wave32 cycle.</summary>
internal enum Wave32Waveform : byte
{
    Apg = (byte)AuraFirmwareConstants.AURA_REG_WAVEFORM_WAVE32,
}
