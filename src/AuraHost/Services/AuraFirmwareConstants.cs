/*
 * Defines the device register map and the value encodings used with it. It gives voice and slot
 * counts, sizes, register base addresses with per-voice strides and field offsets, and the
 * enumerations, flags and masks written into those registers. A field's address is base + voice *
 * stride + offset. Many bases are derived from the end of the block before them, so the blocks sit
 * end to end from register 0 up to AURA_REG_COUNT (8766), and changing a count or stride shifts
 * every derived block after it. Several names are aliases that share one address or value.
 */
namespace AuraHost.Services;

/// <summary>
/// The class holds only const fields, so each value is copied into every use at compile time.
/// Callers pick up a change here only when they are rebuilt.
/// </summary>
internal static class AuraFirmwareConstants
{
    public const uint AURA_REG_PCM_FLASH_SLOT_HIGH = 8198;
    public const uint AURA_SAMPLE_RATE = 44100;
    public const uint AURA_WAVE_VOICE_COUNT = 16;
    public const uint AURA_APG_VOICE_COUNT = 32;
    public const uint AURA_POLY_VOICE_COUNT = 32;
    public const uint AURA_PWM_VOICE_COUNT = 32;
    public const uint AURA_PWM32_PRESET_COUNT = 181;
    public const uint AURA_SID_VOICE_COUNT = 16;
    public const uint AURA_SID_FILTER_BUS_COUNT = 4;
    public const uint AURA_ORGAN_VOICE_COUNT = 16;
    public const uint AURA_ORGAN_REGISTRATION_COUNT = 32;
    public const uint AURA_PCM5_VOICE_COUNT = 10;
    /// <summary>
    /// 4 * 1024 = 4096 bytes. This size is also the length of the PCM5 sample-bank register block,
    /// so changing it moves the PCM5 gate registers that follow that block.
    /// </summary>
    public const uint AURA_PCM5_SAMPLE_BANK_BYTES = 4 * 1024;
    public const uint AURA_PCM_DRUM_SLOT_COUNT = 128;
    public const uint AURA_PCM_DRUM_RAM_SLOT_COUNT = 3;
    public const uint AURA_PCM_DRUM_SAMPLE_RATE = 16000;
    public const uint AURA_PCM_DRUM_CHANNEL_COUNT = 1;
    public const uint AURA_PCM_DRUM_BITS_PER_SAMPLE = 8;
    public const uint AURA_PCM_DRUM_FORMAT_U8 = 0;
    public const uint AURA_PCM_DRUM_SLOT_SECONDS = 2;
    /// <summary>
    /// 16000 * 2 = 32000 samples per drum slot.
    /// </summary>
    public const uint AURA_PCM_DRUM_SLOT_SAMPLES = AURA_PCM_DRUM_SAMPLE_RATE * AURA_PCM_DRUM_SLOT_SECONDS;
    /// <summary>
    /// 32000 * (8 / 8) = 32000 bytes. The bits-per-sample division is integer division and is done
    /// first, so a bit depth below 8 would make the slot size 0.
    /// </summary>
    public const uint AURA_PCM_DRUM_SLOT_BYTES = AURA_PCM_DRUM_SLOT_SAMPLES * (AURA_PCM_DRUM_BITS_PER_SAMPLE / 8);
    public const uint AURA_PCM_DRUM_PAYLOAD_BYTES = 951808;
    public const uint AURA_PCM_DRUM_PACK_HEADER_BYTES = 12288;
    /// <summary>
    /// 951808 + 12288 = 964096 bytes for the whole pack, payload plus header.
    /// </summary>
    public const uint AURA_PCM_DRUM_PACK_BYTES = AURA_PCM_DRUM_PAYLOAD_BYTES + AURA_PCM_DRUM_PACK_HEADER_BYTES;
    public const uint AURA_EFX_SLOT_COUNT = 16;
    public const uint AURA_PWM_DUTY_CENTER = 128;
    public const uint AURA_DETUNE_CENTER = 128;
    public const uint AURA_REG_MASTER_VOLUME = 2902;
    public const uint AURA_REG_CH_SYNTH_MODE = 2903;
    public const uint AURA_REG_CH_SYNTH_LEVEL = 2904;
    public const uint AURA_REG_WAVE32_CTRL = 404;
    public const uint AURA_REG_WAVE32_STATUS = 405;
    public const uint AURA_REG_WAVE32_LENGTH = 406;
    public const uint AURA_REG_WAVE32_BANK = 407;
    public const uint AURA_REG_WAVE32_SOURCE = 408;
    public const uint AURA_REG_WAVE32_USER_BANK = 409;
    public const uint AURA_REG_WAVE32_USER_INDEX = 410;
    public const uint AURA_REG_WAVE32_USER_DATA_LO = 411;
    public const uint AURA_REG_WAVE32_8BIT_TABLE0 = 412;
    public const uint AURA_REG_WAVE32_8BIT_TABLE5 = 417;
    public const uint AURA_REG_WAVE32_USER_DATA_HI = 418;
    public const uint AURA_REG_WAVE32_COMMAND = 419;
    /// <summary>
    /// Four noise entries of two registers each, 148..155, fill the gap between the direct gate
    /// clear registers (ending at 147) and the AY block at 156. The APG_NOISE names below hold the
    /// same base and stride.
    /// </summary>
    public const uint AURA_REG_NOISE_BASE = 148;
    public const uint AURA_REG_NOISE_STRIDE = 2;
    public const uint AURA_REG_APG_NOISE_BASE = 148;
    public const uint AURA_REG_APG_NOISE_STRIDE = 2;
    /// <summary>
    /// The AY block is 156..171, which is 16 registers; END is inclusive, so END = BASE + COUNT -
    /// 1. The APG_AY names are aliases of the same range.
    /// </summary>
    public const uint AURA_REG_AY_BASE = 156;
    public const uint AURA_REG_AY_END = 171;
    public const uint AURA_REG_AY_COUNT = 16;
    public const uint AURA_REG_APG_AY_BASE = 156;
    public const uint AURA_REG_APG_AY_END = 171;
    public const uint AURA_REG_APG_AY_COUNT = 16;
    /// <summary>
    /// These offsets are relative to AURA_REG_AY_BASE. For example, the mixer is at 156 + 7 = 163
    /// and the envelope shape is at 156 + 13 = 169.
    /// </summary>
    public const uint AURA_REG_AY_TONE_A_FINE = 0;
    public const uint AURA_REG_AY_TONE_A_COARSE = 1;
    public const uint AURA_REG_AY_TONE_B_FINE = 2;
    public const uint AURA_REG_AY_TONE_B_COARSE = 3;
    public const uint AURA_REG_AY_TONE_C_FINE = 4;
    public const uint AURA_REG_AY_TONE_C_COARSE = 5;
    public const uint AURA_REG_AY_NOISE_PERIOD = 6;
    public const uint AURA_REG_AY_MIXER = 7;
    public const uint AURA_REG_AY_AMP_A = 8;
    public const uint AURA_REG_AY_AMP_B = 9;
    public const uint AURA_REG_AY_AMP_C = 10;
    public const uint AURA_REG_AY_ENV_FINE = 11;
    public const uint AURA_REG_AY_ENV_COARSE = 12;
    public const uint AURA_REG_AY_ENV_SHAPE = 13;
    public const uint AURA_REG_AY_IO_A = 14;
    public const uint AURA_REG_AY_IO_B = 15;
    /// <summary>
    /// Per-channel volumes occupy 0..15, one register for each of the 16 wave voices. Per-channel
    /// noise occupies 16..47, which is 16 channels at a stride of 2, ending just before the channel
    /// state block at 48.
    /// </summary>
    public const uint AURA_REG_CH_VOLUME_BASE = 0;
    public const uint AURA_REG_CH_NOISE_BASE = 16;
    public const uint AURA_REG_CH_NOISE_STRIDE = 2;
    /// <summary>
    /// The channel state block is 48..143 (16 channels * 6 registers) and ends just before the
    /// direct gate set base at 144. For example, the waveform of channel 3 is at 48 + 3 * 6 + 2 =
    /// 68.
    /// </summary>
    public const uint AURA_REG_CH_STATE_BASE = 48;
    public const uint AURA_REG_CH_STATE_STRIDE = 6;
    public const uint AURA_REG_CH_STATE_NOTE_OFFSET = 0;
    public const uint AURA_REG_CH_STATE_VELOCITY_OFFSET = 1;
    public const uint AURA_REG_CH_STATE_WAVEFORM_OFFSET = 2;
    public const uint AURA_REG_CH_STATE_DETUNE_OFFSET = 3;
    public const uint AURA_REG_CH_STATE_PWM_ENABLE_OFFSET = 4;
    public const uint AURA_REG_CH_STATE_PWM_DUTY_OFFSET = 5;
    /// <summary>
    /// The extended channel block takes 49 registers per channel (offsets 0..48). For 16 channels
    /// it ends at 7206 + 784 - 1 = 7989, so AURA_REG_EFX16_STATE_BASE (7990) follows it directly.
    /// For example, the pan of channel 2 is at 7206 + 2 * 49 + 16 = 7320.
    /// </summary>
    public const uint AURA_REG_CH_EX_BASE = 7206;
    public const uint AURA_REG_CH_EX_STRIDE = 49;
    public const uint AURA_REG_CH_EX_ATTACK_OFFSET = 0;
    public const uint AURA_REG_CH_EX_HOLD_OFFSET = 1;
    public const uint AURA_REG_CH_EX_DECAY_OFFSET = 2;
    public const uint AURA_REG_CH_EX_SUSTAIN_OFFSET = 3;
    public const uint AURA_REG_CH_EX_RELEASE_OFFSET = 4;
    public const uint AURA_REG_CH_EX_ENV_MODE_OFFSET = 5;
    public const uint AURA_REG_CH_EX_LFO_ENABLE_OFFSET = 6;
    public const uint AURA_REG_CH_EX_LFO_RATE_OFFSET = 7;
    public const uint AURA_REG_CH_EX_LFO_DEPTH_OFFSET = 8;
    public const uint AURA_REG_CH_EX_PHASE_OFFSET = 9;
    public const uint AURA_REG_CH_EX_PITCH_ENV_ENABLE_OFFSET = 10;
    public const uint AURA_REG_CH_EX_PITCH_ENV_AMOUNT_OFFSET = 11;
    public const uint AURA_REG_CH_EX_PITCH_ENV_TIME_OFFSET = 12;
    public const uint AURA_REG_CH_EX_PITCH_ENV_TARGET_OFFSET = 13;
    public const uint AURA_REG_CH_EX_PORTA_ENABLE_OFFSET = 14;
    public const uint AURA_REG_CH_EX_PORTA_TIME_OFFSET = 15;
    public const uint AURA_REG_CH_EX_PAN_OFFSET = 16;
    public const uint AURA_REG_CH_EX_FILTER_MODE_OFFSET = 17;
    public const uint AURA_REG_CH_EX_FILTER_CUTOFF_OFFSET = 18;
    public const uint AURA_REG_CH_EX_WAH_ENABLE_OFFSET = 19;
    public const uint AURA_REG_CH_EX_WAH_RATE_OFFSET = 20;
    public const uint AURA_REG_CH_EX_WAH_DEPTH_OFFSET = 21;
    public const uint AURA_REG_CH_EX_MOD_MODE_OFFSET = 22;
    public const uint AURA_REG_CH_EX_MOD_RATE_OFFSET = 23;
    public const uint AURA_REG_CH_EX_MOD_DEPTH_OFFSET = 24;
    public const uint AURA_REG_CH_EX_SYNC_ENABLE_OFFSET = 25;
    public const uint AURA_REG_CH_EX_SYNC_RATE_OFFSET = 26;
    public const uint AURA_REG_CH_EX_SYNC_DEPTH_OFFSET = 27;
    public const uint AURA_REG_CH_EX_UNISON_ENABLE_OFFSET = 28;
    public const uint AURA_REG_CH_EX_UNISON_DETUNE_OFFSET = 29;
    public const uint AURA_REG_CH_EX_UNISON_MIX_OFFSET = 30;
    public const uint AURA_REG_CH_EX_SID_ENABLE_OFFSET = 31;
    public const uint AURA_REG_CH_EX_SID_DRIVE_OFFSET = 32;
    public const uint AURA_REG_CH_EX_SID_MIX_OFFSET = 33;
    public const uint AURA_REG_CH_EX_ARP_ENABLE_OFFSET = 34;
    public const uint AURA_REG_CH_EX_ARP_RATE_OFFSET = 35;
    public const uint AURA_REG_CH_EX_ARP_STEP1_OFFSET = 36;
    public const uint AURA_REG_CH_EX_ARP_STEP2_OFFSET = 37;
    public const uint AURA_REG_CH_EX_DRIVE_OFFSET = 38;
    public const uint AURA_REG_CH_EX_SOFT_CLIP_OFFSET = 39;
    public const uint AURA_REG_CH_EX_FORMANT_ENABLE_OFFSET = 40;
    public const uint AURA_REG_CH_EX_FORMANT_PRESET_OFFSET = 41;
    public const uint AURA_REG_CH_EX_FORMANT_DEPTH_OFFSET = 42;
    public const uint AURA_REG_CH_EX_MORPH_ENABLE_OFFSET = 43;
    public const uint AURA_REG_CH_EX_MORPH_SHAPE_OFFSET = 44;
    public const uint AURA_REG_CH_EX_MORPH_DEPTH_OFFSET = 45;
    public const uint AURA_REG_CH_EX_AUTOPAN_ENABLE_OFFSET = 46;
    public const uint AURA_REG_CH_EX_AUTOPAN_AMOUNT_OFFSET = 47;
    public const uint AURA_REG_CH_EX_AUTOPAN_TIME_OFFSET = 48;
    /// <summary>
    /// The dirt modes run 0..4 from OFF. MAX equals SPIKE rather than one past it, so a range check
    /// against MAX must be inclusive.
    /// </summary>
    public const uint AURA_REG_SID_DIRT_MODE_OFF = 0;
    public const uint AURA_REG_SID_DIRT_MODE_SATURATE = AURA_REG_SID_DIRT_MODE_OFF + 1;
    public const uint AURA_REG_SID_DIRT_MODE_ROUND = AURA_REG_SID_DIRT_MODE_OFF + 2;
    public const uint AURA_REG_SID_DIRT_MODE_HISS = AURA_REG_SID_DIRT_MODE_OFF + 3;
    public const uint AURA_REG_SID_DIRT_MODE_SPIKE = AURA_REG_SID_DIRT_MODE_OFF + 4;
    public const uint AURA_REG_SID_DIRT_MODE_MAX = AURA_REG_SID_DIRT_MODE_OFF + 4;
    /// <summary>
    /// Each channel has 32 low-data registers starting at 420 + channel * 32. The 16 channels fill
    /// 420..931, so DATA_HI_BASE is 420 + 512 = 932. The high block is 932..1443, ending just
    /// before the PWM32 state block at 1444.
    /// </summary>
    public const uint AURA_REG_CH_WAVE32_DATA_LO_BASE = 420;
    public const uint AURA_REG_CH_WAVE32_STRIDE = 32;
    public const uint AURA_REG_CH_WAVE32_DATA_HI_BASE = 932;
    /// <summary>
    /// APG state takes 7 registers for each of 32 voices: 172..395, which ends just before the APG
    /// gate set base at 396. For example, the duty of voice 5 is at 172 + 5 * 7 + 6 = 213.
    /// </summary>
    public const uint AURA_REG_APG_STATE_BASE = 172;
    public const uint AURA_REG_APG_STATE_STRIDE = 7;
    public const uint AURA_REG_APG_NOTE_OFFSET = 0;
    public const uint AURA_REG_APG_VELOCITY_OFFSET = 1;
    public const uint AURA_REG_APG_WAVEFORM_OFFSET = 2;
    public const uint AURA_REG_APG_DETUNE_OFFSET = 3;
    public const uint AURA_REG_APG_VOLUME_OFFSET = 4;
    public const uint AURA_REG_APG_PAN_OFFSET = 5;
    public const uint AURA_REG_APG_DUTY_OFFSET = 6;
    /// <summary>
    /// The three EQ bands take 2905..2907, right after the synth level at 2904. The PCM5 state
    /// block starts at 2908, immediately after them.
    /// </summary>
    public const uint AURA_REG_DAC_EQ_LOW = AURA_REG_CH_SYNTH_LEVEL + 1;
    public const uint AURA_REG_DAC_EQ_MID = AURA_REG_CH_SYNTH_LEVEL + 2;
    public const uint AURA_REG_DAC_EQ_HIGH = AURA_REG_CH_SYNTH_LEVEL + 3;
    public const uint AURA_REG_DAC_EQ_DEFAULT = 127;

    // Named gate-register byte footprints. "SET" and "CLEAR" have the same size,
    // but they are separate offsets in the firmware map. Keep them in one table here.
    public const uint AURA_REG_GATE_DIRECT_BYTE_COUNT = AURA_WAVE_VOICE_COUNT / 8;
    public const uint AURA_REG_GATE_APG_BYTE_COUNT = AURA_APG_VOICE_COUNT / 8;
    public const uint AURA_REG_GATE_PWM32_BYTE_COUNT = AURA_PWM_VOICE_COUNT / 8;
    public const uint AURA_REG_GATE_SID16_BYTE_COUNT = AURA_SID_VOICE_COUNT / 8;
    public const uint AURA_REG_GATE_ORGAN16_BYTE_COUNT = AURA_ORGAN_VOICE_COUNT / 8;
    /// <summary>
    /// This is a literal because PCM5 has 10 voices, and 10 / 8 in integer division gives 1 byte,
    /// which holds only 8 voice bits. Two bytes give 16 bits, enough for all 10 voices.
    /// </summary>
    public const uint AURA_REG_GATE_PCM5_BYTE_COUNT = 2;

    public const uint AURA_REG_GATE_PACKED_STROBE_BYTE_COUNT = 32;

    // Direct gate profile.
    public const uint AURA_REG_GATE_DIRECT_SET_BASE = 144;
    /// <summary>
    /// Every profile places SET then CLEAR back to back, with inclusive ENDs. For the direct
    /// profile, SET is 144..145 and CLEAR is 146..147, and the noise block starts at 148.
    /// </summary>
    public const uint AURA_REG_GATE_DIRECT_SET_END = AURA_REG_GATE_DIRECT_SET_BASE + AURA_REG_GATE_DIRECT_BYTE_COUNT - 1;
    public const uint AURA_REG_GATE_DIRECT_CLEAR_BASE = AURA_REG_GATE_DIRECT_SET_END + 1;
    public const uint AURA_REG_GATE_DIRECT_CLEAR_END = AURA_REG_GATE_DIRECT_CLEAR_BASE + AURA_REG_GATE_DIRECT_BYTE_COUNT - 1;

    // APG waveform profile.
    public const uint AURA_REG_GATE_APG_SET_BASE = 396;
    public const uint AURA_REG_GATE_APG_SET_END = AURA_REG_GATE_APG_SET_BASE + AURA_REG_GATE_APG_BYTE_COUNT - 1;
    public const uint AURA_REG_GATE_APG_CLEAR_BASE = AURA_REG_GATE_APG_SET_END + 1;
    public const uint AURA_REG_GATE_APG_CLEAR_END = AURA_REG_GATE_APG_CLEAR_BASE + AURA_REG_GATE_APG_BYTE_COUNT - 1;

    // PWM Square 32 profile.
    public const uint AURA_REG_GATE_PWM32_SET_BASE = 1828;
    public const uint AURA_REG_GATE_PWM32_SET_END = AURA_REG_GATE_PWM32_SET_BASE + AURA_REG_GATE_PWM32_BYTE_COUNT - 1;
    public const uint AURA_REG_GATE_PWM32_CLEAR_BASE = AURA_REG_GATE_PWM32_SET_END + 1;
    public const uint AURA_REG_GATE_PWM32_CLEAR_END = AURA_REG_GATE_PWM32_CLEAR_BASE + AURA_REG_GATE_PWM32_BYTE_COUNT - 1;

    // SID 16 profile.
    public const uint AURA_REG_GATE_SID16_SET_BASE = 2152;
    public const uint AURA_REG_GATE_SID16_SET_END = AURA_REG_GATE_SID16_SET_BASE + AURA_REG_GATE_SID16_BYTE_COUNT - 1;
    public const uint AURA_REG_GATE_SID16_CLEAR_BASE = AURA_REG_GATE_SID16_SET_END + 1;
    public const uint AURA_REG_GATE_SID16_CLEAR_END = AURA_REG_GATE_SID16_CLEAR_BASE + AURA_REG_GATE_SID16_BYTE_COUNT - 1;

    // Organ 16 profile.
    public const uint AURA_REG_GATE_ORGAN16_SET_BASE = AURA_REG_MASTER_VOLUME - AURA_REG_GATE_ORGAN16_BYTE_COUNT * 2;
    public const uint AURA_REG_GATE_ORGAN16_SET_END = AURA_REG_GATE_ORGAN16_SET_BASE + AURA_REG_GATE_ORGAN16_BYTE_COUNT - 1;
    public const uint AURA_REG_GATE_ORGAN16_CLEAR_BASE = AURA_REG_GATE_ORGAN16_SET_END + 1;
    public const uint AURA_REG_GATE_ORGAN16_CLEAR_END = AURA_REG_GATE_ORGAN16_CLEAR_BASE + AURA_REG_GATE_ORGAN16_BYTE_COUNT - 1;

    // PCM 5 profile.
    public const uint AURA_REG_GATE_PCM5_SET_BASE = 7194;
    public const uint AURA_REG_GATE_PCM5_SET_END = AURA_REG_GATE_PCM5_SET_BASE + AURA_REG_GATE_PCM5_BYTE_COUNT - 1;
    public const uint AURA_REG_GATE_PCM5_CLEAR_BASE = AURA_REG_GATE_PCM5_SET_END + 1;
    public const uint AURA_REG_GATE_PCM5_CLEAR_END = AURA_REG_GATE_PCM5_CLEAR_BASE + AURA_REG_GATE_PCM5_BYTE_COUNT - 1;
    /// <summary>
    /// BASE and STATUS name the same register, and COMMAND and END name the same register. The
    /// flash block is therefore 7198..7205, and the extended channel block starts right after it at
    /// 7206.
    /// </summary>
    public const uint AURA_REG_PCM_FLASH_BASE = 7198;
    public const uint AURA_REG_PCM_FLASH_STATUS = 7198;
    public const uint AURA_REG_PCM_FLASH_ACTIVE_COUNT = 7199;
    public const uint AURA_REG_PCM_FLASH_SLOT = 7200;
    public const uint AURA_REG_PCM_FLASH_VOLUME = 7201;
    public const uint AURA_REG_PCM_FLASH_PAN = 7202;
    public const uint AURA_REG_PCM_FLASH_MODE = 7203;
    public const uint AURA_REG_PCM_FLASH_NOTE = 7204;
    public const uint AURA_REG_PCM_FLASH_COMMAND = 7205;
    public const uint AURA_REG_PCM_FLASH_END = 7205;
    /// <summary>
    /// SID16 state takes 15 registers for each of 16 voices: 1836..2075. For example, the detune of
    /// voice 15 is at 1836 + 15 * 15 + 14 = 2075, the last register before the envelope block.
    /// </summary>
    public const uint AURA_REG_SID16_STATE_BASE = 1836;
    public const uint AURA_REG_SID16_STATE_STRIDE = 15;
    public const uint AURA_REG_SID16_ENABLE_OFFSET = 0;
    public const uint AURA_REG_SID16_NOTE_OFFSET = 1;
    public const uint AURA_REG_SID16_VELOCITY_OFFSET = 2;
    public const uint AURA_REG_SID16_WAVEFORM_OFFSET = 3;
    public const uint AURA_REG_SID16_VOLUME_OFFSET = 4;
    public const uint AURA_REG_SID16_PAN_OFFSET = 5;
    public const uint AURA_REG_SID16_FLAGS_OFFSET = 6;
    public const uint AURA_REG_SID16_DUTY_OFFSET = 7;
    public const uint AURA_REG_SID16_ATTACK_OFFSET = 8;
    public const uint AURA_REG_SID16_DECAY_OFFSET = 9;
    public const uint AURA_REG_SID16_SUSTAIN_OFFSET = 10;
    public const uint AURA_REG_SID16_RELEASE_OFFSET = 11;
    public const uint AURA_REG_SID16_FILTER_SEND_OFFSET = 12;
    public const uint AURA_REG_SID16_FILTER_BUS_OFFSET = 13;
    public const uint AURA_REG_SID16_DETUNE_OFFSET = 14;
    /// <summary>
    /// 1836 + 16 * 15 = 2076. The envelope block takes 3 registers per voice, 2076..2123.
    /// </summary>
    public const uint AURA_REG_SID16_ENV_BASE = AURA_REG_SID16_STATE_BASE + AURA_SID_VOICE_COUNT * AURA_REG_SID16_STATE_STRIDE;
    public const uint AURA_REG_SID16_ENV_STRIDE = 3;
    public const uint AURA_REG_SID16_ENV_LEVEL_LO_OFFSET = 0;
    public const uint AURA_REG_SID16_ENV_LEVEL_HI_OFFSET = 1;
    public const uint AURA_REG_SID16_ENV_STAGE_OFFSET = 2;
    /// <summary>
    /// 2076 + 16 * 3 = 2124. At 7 registers per bus and AURA_SID_FILTER_BUS_COUNT = 4 buses, the
    /// filter buses take 2124..2151. The bus count itself does not enter this formula.
    /// </summary>
    public const uint AURA_REG_SID_FILTER_BUS_BASE = AURA_REG_SID16_ENV_BASE + AURA_SID_VOICE_COUNT * AURA_REG_SID16_ENV_STRIDE;
    public const uint AURA_REG_SID_FILTER_BUS_STRIDE = 7;
    public const uint AURA_REG_SID_FILTER_ENABLE_OFFSET = 0;
    public const uint AURA_REG_SID_FILTER_MODE_OFFSET = 1;
    public const uint AURA_REG_SID_FILTER_CUTOFF_OFFSET = 2;
    public const uint AURA_REG_SID_FILTER_RESONANCE_OFFSET = 3;
    public const uint AURA_REG_SID_FILTER_MIX_OFFSET = 4;
    public const uint AURA_REG_SID_FILTER_DRIVE_OFFSET = 5;
    public const uint AURA_REG_SID_FILTER_PAN_OFFSET = 6;
    /// <summary>
    /// PWM32 state takes 12 registers for each of 32 voices: 1444..1827. The PWM32 gate registers
    /// follow at 1828.
    /// </summary>
    public const uint AURA_REG_PWM32_STATE_BASE = 1444;
    public const uint AURA_REG_PWM32_STATE_STRIDE = 12;
    public const uint AURA_REG_PWM32_ENABLE_OFFSET = 0;
    public const uint AURA_REG_PWM32_NOTE_OFFSET = 1;
    public const uint AURA_REG_PWM32_VELOCITY_OFFSET = 2;
    public const uint AURA_REG_PWM32_VOLUME_OFFSET = 3;
    public const uint AURA_REG_PWM32_PAN_OFFSET = 4;
    public const uint AURA_REG_PWM32_DETUNE_OFFSET = 5;
    public const uint AURA_REG_PWM32_FLAGS_OFFSET = 6;
    public const uint AURA_REG_PWM32_DUTY_OFFSET = 7;
    public const uint AURA_REG_PWM32_DUTY_LFO_DEPTH_OFFSET = 8;
    public const uint AURA_REG_PWM32_DUTY_LFO_RATE_OFFSET = 9;
    public const uint AURA_REG_PWM32_WAVEFORM_OFFSET = 10;
    public const uint AURA_REG_PWM32_PRESET_OFFSET = 11;
    /// <summary>
    /// PCM5 state takes 19 registers for each of 10 voices: 2908..3097. For example, the release of
    /// voice 9 is at 2908 + 9 * 19 + 18 = 3097.
    /// </summary>
    public const uint AURA_REG_PCM5_STATE_BASE = 2908;
    public const uint AURA_REG_PCM5_STATE_STRIDE = 19;
    public const uint AURA_REG_PCM5_ENABLE_OFFSET = 0;
    public const uint AURA_REG_PCM5_VOLUME_OFFSET = 1;
    public const uint AURA_REG_PCM5_PAN_OFFSET = 2;
    public const uint AURA_REG_PCM5_FORMAT_OFFSET = 3;
    public const uint AURA_REG_PCM5_LOOP_ENABLE_OFFSET = 4;
    public const uint AURA_REG_PCM5_STEP_LO_OFFSET = 5;
    public const uint AURA_REG_PCM5_STEP_HI_OFFSET = 6;
    public const uint AURA_REG_PCM5_START_LO_OFFSET = 7;
    public const uint AURA_REG_PCM5_START_HI_OFFSET = 8;
    public const uint AURA_REG_PCM5_END_LO_OFFSET = 9;
    public const uint AURA_REG_PCM5_END_HI_OFFSET = 10;
    public const uint AURA_REG_PCM5_LOOP_START_LO_OFFSET = 11;
    public const uint AURA_REG_PCM5_LOOP_START_HI_OFFSET = 12;
    public const uint AURA_REG_PCM5_LOOP_END_LO_OFFSET = 13;
    public const uint AURA_REG_PCM5_LOOP_END_HI_OFFSET = 14;
    public const uint AURA_REG_PCM5_ATTACK_OFFSET = 15;
    public const uint AURA_REG_PCM5_DECAY_OFFSET = 16;
    public const uint AURA_REG_PCM5_SUSTAIN_OFFSET = 17;
    public const uint AURA_REG_PCM5_RELEASE_OFFSET = 18;
    /// <summary>
    /// 2908 + 10 * 19 = 3098. With AURA_PCM5_SAMPLE_BANK_BYTES registers, the bank spans 3098..7193
    /// and ends exactly below the PCM5 gate base.
    /// </summary>
    public const uint AURA_REG_PCM5_SAMPLE_BANK_BASE = AURA_REG_PCM5_STATE_BASE + AURA_PCM5_VOICE_COUNT * AURA_REG_PCM5_STATE_STRIDE;
    /// <summary>
    /// 2030 + 126 = 2156, the first register after the SID16 gate clear range. ORIGINAL_BASE and
    /// PITCH_BASE are aliases of this value.
    /// </summary>
    public const uint AURA_REG_MSM5232_BASE = 2030 + 126;
    public const uint AURA_REG_MSM5232_ORIGINAL_BASE = AURA_REG_MSM5232_BASE;
    /// <summary>
    /// The original block is 2156..2169, 14 registers. Pitch takes the first 8 (2156..2163). The
    /// group offsets 8..13 below are relative to the same base and fill the rest; for example,
    /// group 1 control is at 2156 + 13 = 2169.
    /// </summary>
    public const uint AURA_REG_MSM5232_ORIGINAL_END = AURA_REG_MSM5232_ORIGINAL_BASE + 13;
    public const uint AURA_REG_MSM5232_PITCH_BASE = AURA_REG_MSM5232_ORIGINAL_BASE;
    public const uint AURA_REG_MSM5232_PITCH_END = AURA_REG_MSM5232_PITCH_BASE + 7;
    public const uint AURA_REG_MSM5232_GROUP0_ATTACK_OFFSET = 8;
    public const uint AURA_REG_MSM5232_GROUP1_ATTACK_OFFSET = 9;
    public const uint AURA_REG_MSM5232_GROUP0_DECAY_OFFSET = 10;
    public const uint AURA_REG_MSM5232_GROUP1_DECAY_OFFSET = 11;
    public const uint AURA_REG_MSM5232_GROUP0_CONTROL_OFFSET = 12;
    public const uint AURA_REG_MSM5232_GROUP1_CONTROL_OFFSET = 13;
    /// <summary>
    /// Each range below holds 8 registers with inclusive ENDs. Volume is 2170..2177, pan is
    /// 2178..2185 and drawbar is 2186..2193. AURA_REG_MSM5232_END aliases the drawbar end.
    /// </summary>
    public const uint AURA_REG_MSM5232_CHANNEL_VOLUME_BASE = AURA_REG_MSM5232_ORIGINAL_END + 1;
    public const uint AURA_REG_MSM5232_CHANNEL_VOLUME_END = AURA_REG_MSM5232_CHANNEL_VOLUME_BASE + 7;
    public const uint AURA_REG_MSM5232_CHANNEL_PAN_BASE = AURA_REG_MSM5232_CHANNEL_VOLUME_END + 1;
    public const uint AURA_REG_MSM5232_CHANNEL_PAN_END = AURA_REG_MSM5232_CHANNEL_PAN_BASE + 7;
    public const uint AURA_REG_MSM5232_GROUP_DRAWBAR_BASE = AURA_REG_MSM5232_CHANNEL_PAN_END + 1;
    public const uint AURA_REG_MSM5232_GROUP_DRAWBAR_END = AURA_REG_MSM5232_GROUP_DRAWBAR_BASE + 7;
    public const uint AURA_REG_MSM5232_END = AURA_REG_MSM5232_GROUP_DRAWBAR_END;
    /// <summary>
    /// 2193 + 1 = 2194. Organ state takes 12 registers for each of 16 voices: 2194..2385.
    /// </summary>
    public const uint AURA_REG_ORGAN16_STATE_BASE = AURA_REG_MSM5232_END + 1;
    public const uint AURA_REG_ORGAN16_STATE_STRIDE = 12;
    public const uint AURA_REG_ORGAN16_ENABLE_OFFSET = 0;
    public const uint AURA_REG_ORGAN16_NOTE_OFFSET = 1;
    public const uint AURA_REG_ORGAN16_VELOCITY_OFFSET = 2;
    public const uint AURA_REG_ORGAN16_MODE_OFFSET = 3;
    public const uint AURA_REG_ORGAN16_PRESET_OFFSET = 4;
    public const uint AURA_REG_ORGAN16_VOLUME_OFFSET = 5;
    public const uint AURA_REG_ORGAN16_PAN_OFFSET = 6;
    public const uint AURA_REG_ORGAN16_ATTACK_OFFSET = 7;
    public const uint AURA_REG_ORGAN16_RELEASE_OFFSET = 8;
    public const uint AURA_REG_ORGAN16_PERCUSSION_OFFSET = 9;
    public const uint AURA_REG_ORGAN16_ROTARY_SEND_OFFSET = 10;
    public const uint AURA_REG_ORGAN16_FLAGS_OFFSET = 11;
    /// <summary>
    /// 2194 + 16 * 12 = 2386. The stride borrows AURA_WAVE_VOICE_COUNT (16), which matches offsets
    /// 0..15. For AURA_ORGAN_REGISTRATION_COUNT = 32 registrations the span is 2386..2897, ending
    /// just under the organ gate set base at 2898. The registration count itself is not used in the
    /// derivation.
    /// </summary>
    public const uint AURA_REG_ORGAN_REGISTRATION_BASE = AURA_REG_ORGAN16_STATE_BASE + AURA_ORGAN_VOICE_COUNT * AURA_REG_ORGAN16_STATE_STRIDE;
    public const uint AURA_REG_ORGAN_REGISTRATION_STRIDE = AURA_WAVE_VOICE_COUNT;
    public const uint AURA_REG_ORGAN_REG_DRAWBAR0_OFFSET = 0;
    public const uint AURA_REG_ORGAN_REG_DRAWBAR1_OFFSET = 1;
    public const uint AURA_REG_ORGAN_REG_DRAWBAR2_OFFSET = 2;
    public const uint AURA_REG_ORGAN_REG_DRAWBAR3_OFFSET = 3;
    public const uint AURA_REG_ORGAN_REG_DRAWBAR4_OFFSET = 4;
    public const uint AURA_REG_ORGAN_REG_DRAWBAR5_OFFSET = 5;
    public const uint AURA_REG_ORGAN_REG_DRAWBAR6_OFFSET = 6;
    public const uint AURA_REG_ORGAN_REG_DRAWBAR7_OFFSET = 7;
    public const uint AURA_REG_ORGAN_REG_DRAWBAR8_OFFSET = 8;
    public const uint AURA_REG_ORGAN_REG_PERCUSSION_OFFSET = 9;
    public const uint AURA_REG_ORGAN_REG_KEY_CLICK_OFFSET = 10;
    public const uint AURA_REG_ORGAN_REG_LEAKAGE_OFFSET = 11;
    /// <summary>
    /// CHORUS and HYBRID_TONE share offset 12, so both names address the same byte within a
    /// registration.
    /// </summary>
    public const uint AURA_REG_ORGAN_REG_CHORUS_OFFSET = 12;
    public const uint AURA_REG_ORGAN_REG_HYBRID_TONE_OFFSET = 12;
    public const uint AURA_REG_ORGAN_REG_HYBRID_METAL_LEVEL_OFFSET = 13;
    public const uint AURA_REG_ORGAN_REG_HYBRID_PIANO_LEVEL_OFFSET = 14;
    public const uint AURA_REG_ORGAN_REG_HYBRID_NOISE_LEVEL_OFFSET = 15;
    /// <summary>
    /// EFX state takes 7 registers for each of 16 slots: 7990..8101.
    /// </summary>
    public const uint AURA_REG_EFX16_STATE_BASE = 7990;
    public const uint AURA_REG_EFX16_STATE_STRIDE = 7;
    public const uint AURA_REG_EFX16_STATE_ENABLE_OFFSET = 0;
    public const uint AURA_REG_EFX16_STATE_TARGET_ENGINE_OFFSET = 1;
    public const uint AURA_REG_EFX16_STATE_TARGET_CH_OFFSET = 2;
    public const uint AURA_REG_EFX16_STATE_TYPE_OFFSET = 3;
    public const uint AURA_REG_EFX16_STATE_MIX_OFFSET = 4;
    public const uint AURA_REG_EFX16_STATE_SEND_OFFSET = 5;
    public const uint AURA_REG_EFX16_STATE_FLAGS_OFFSET = 6;
    /// <summary>
    /// 7990 + 16 * 7 = 8102. PARAM0 is the only parameter offset declared here.
    /// </summary>
    public const uint AURA_REG_EFX16_PARAM_BASE = AURA_REG_EFX16_STATE_BASE + AURA_EFX_SLOT_COUNT * AURA_REG_EFX16_STATE_STRIDE;
    public const uint AURA_REG_EFX16_PARAM_STRIDE = 1;
    public const uint AURA_REG_EFX16_PARAM0_OFFSET = 0;
    public const uint AURA_REG_SID16_FLAG_EDITOR_FX = 0x40;
    /// <summary>
    /// The stride borrows AURA_WAVE_VOICE_COUNT (16), one register per offset 0..15. The end is
    /// 8220 + 16 * 16 - 1 = 8475, so AURA_REG_PCM_WT_OWNER follows at 8476.
    /// </summary>
    public const uint AURA_REG_SID16_FX_BASE = 8220;
    public const uint AURA_REG_SID16_FX_STRIDE = AURA_WAVE_VOICE_COUNT;
    public const uint AURA_REG_SID16_FX_END = AURA_REG_SID16_FX_BASE + AURA_SID_VOICE_COUNT * AURA_REG_SID16_FX_STRIDE - 1;
    public const uint AURA_REG_SID16_FX_ENABLE_OFFSET = 0;
    public const uint AURA_REG_SID16_FX_PITCH_START_OFFSET = 1;
    public const uint AURA_REG_SID16_FX_PITCH_TIME_OFFSET = 2;
    public const uint AURA_REG_SID16_FX_PULSE_DEPTH_OFFSET = 3;
    public const uint AURA_REG_SID16_FX_PULSE_RATE_OFFSET = 4;
    public const uint AURA_REG_SID16_FX_FILTER_DEPTH_OFFSET = 5;
    public const uint AURA_REG_SID16_FX_FILTER_RATE_OFFSET = 6;
    public const uint AURA_REG_SID16_FX_FILTER_START_OFFSET = 7;
    public const uint AURA_REG_SID16_FX_FILTER_TIME_OFFSET = 8;
    public const uint AURA_REG_SID16_FX_VIBRATO_DEPTH_OFFSET = 9;
    public const uint AURA_REG_SID16_FX_VIBRATO_RATE_OFFSET = 10;
    public const uint AURA_REG_SID16_FX_FILTER_MODE_OFFSET = 11;
    public const uint AURA_REG_SID16_FX_FILTER_CUTOFF_OFFSET = 12;
    public const uint AURA_REG_SID16_FX_FILTER_RESONANCE_OFFSET = 13;
    public const uint AURA_REG_SID16_FX_FILTER_MIX_OFFSET = 14;
    public const uint AURA_REG_SID16_FX_FILTER_DRIVE_OFFSET = 15;
    /// <summary>
    /// Owner and key take 8476 and 8477, the two registers between the SID16 FX block and the APG
    /// envelope extension at 8478.
    /// </summary>
    public const uint AURA_REG_PCM_WT_OWNER = 8476;
    public const uint AURA_REG_PCM_WT_KEY = 8477;
    /// <summary>
    /// These values continue the flash command numbering 0..3 declared near the end of the class,
    /// so the full set is 0..6 with no overlap.
    /// </summary>
    public const uint AURA_REG_PCM_FLASH_COMMAND_WAVE_NOTE_OFF = 4;
    public const uint AURA_REG_PCM_FLASH_COMMAND_WAVE_RELEASE_OWNER = 5;
    public const uint AURA_REG_PCM_FLASH_COMMAND_WAVE_STOP_OWNER = 6;
    /// <summary>
    /// 8478 + 16 APG voices (16..31; voices 0..15 keep their envelope in CH_EX) * 6 - 1 = 8573,
    /// which matches the literal END.
    /// </summary>
    public const uint AURA_REG_APG_ENV_EXT_BASE = 8478;
    public const uint AURA_REG_APG_ENV_EXT_STRIDE = 6;
    /// <summary>
    /// END is a literal, not derived from BASE and STRIDE. If either of those changes, END must be
    /// updated by hand, because the PWM32 envelope block below is placed from it.
    /// </summary>
    public const uint AURA_REG_APG_ENV_EXT_END = 8573;
    /// <summary>
    /// The PWM32 envelope block starts at 8573 + 1 = 8574 and reuses the 6-register stride of the
    /// APG envelope extension.
    /// </summary>
    public const uint AURA_REG_PWM32_ENV_BASE = AURA_REG_APG_ENV_EXT_END + 1;
    public const uint AURA_REG_PWM32_ENV_STRIDE = AURA_REG_APG_ENV_EXT_STRIDE;
    /// <summary>
    /// 8574 + 32 * 6 - 1 = 8765.
    /// </summary>
    public const uint AURA_REG_PWM32_ENV_END = AURA_REG_PWM32_ENV_BASE + AURA_PWM_VOICE_COUNT * AURA_REG_PWM32_ENV_STRIDE - 1;
    /// <summary>
    /// 8765 + 1 = 8766 is the total size of the map, so valid addresses are 0..8765. The literal
    /// addresses elsewhere in this class, such as 8182 and 8198, also fall inside this range.
    /// </summary>
    public const uint AURA_REG_COUNT = AURA_REG_PWM32_ENV_END + 1;

    // noise register values and masks
    public const uint AURA_REG_NOISE_STEP_BASE = 0x1FF6; // 8182
    // Explicit AY/APG/PSG type exposure. The older shared aliases above remain
    // for compatibility with existing banks and host sessions.
    public const uint AURA_REG_NOISE_TYPE_AY_CLOCKED = 12;
    /// <summary>
    /// These values continue the noise type numbering after the 0..11 values declared further down.
    /// Together they form 0..15 with no overlap.
    /// </summary>
    public const uint AURA_REG_NOISE_TYPE_PCE18 = 13;
    public const uint AURA_REG_NOISE_TYPE_NES_CLOCKED_LONG = 14;
    public const uint AURA_REG_NOISE_TYPE_NES_CLOCKED_SHORT = 15;
    
    // Wave32 register values and masks
    public const uint AURA_REG_WAVE32_CTRL_DEPTH_MASK = 0x03;
    public const uint AURA_REG_WAVE32_CTRL_DEPTH_8BIT = 0;
    public const uint AURA_REG_WAVE32_CTRL_DEPTH_4BIT = 1;
    public const uint AURA_REG_WAVE32_CTRL_DEPTH_16BIT = 2;
    /// <summary>
    /// The source selector values run 0..3.
    /// </summary>
    public const uint AURA_REG_WAVE32_SOURCE_USER = 0;
    public const uint AURA_REG_WAVE32_SOURCE_PRESET4 = 1;
    public const uint AURA_REG_WAVE32_SOURCE_PRESET8 = 2;
    public const uint AURA_REG_WAVE32_SOURCE_PRESET16 = 3;
    /// <summary>
    /// The command values run 0..9, with 0 meaning no command.
    /// </summary>
    public const uint AURA_REG_WAVE32_COMMAND_NONE = 0;
    public const uint AURA_REG_WAVE32_COMMAND_LOAD_SOURCE_TO_ACTIVE = 1;
    public const uint AURA_REG_WAVE32_COMMAND_STORE_ACTIVE_TO_USER = 2;
    public const uint AURA_REG_WAVE32_COMMAND_WRITE_USER_SAMPLE = 3;
    public const uint AURA_REG_WAVE32_COMMAND_LOAD_PRESET = 4;
    public const uint AURA_REG_WAVE32_COMMAND_COMMIT_EEPROM = 5;
    public const uint AURA_REG_WAVE32_COMMAND_ERASE_USER = 6;
    public const uint AURA_REG_WAVE32_COMMAND_LOAD_USER = 7;
    public const uint AURA_REG_WAVE32_COMMAND_REBUILD_CACHE = 8;
    public const uint AURA_REG_WAVE32_COMMAND_VALIDATE_EEPROM = 9;
    /// <summary>
    /// OK, BUSY and ERROR are separate bits (0x01, 0x02, 0x80), so a status byte can carry more
    /// than one of them. Test each with a bitwise AND rather than an equality check.
    /// </summary>
    public const uint AURA_REG_WAVE32_STATUS_OK = 0x01;
    public const uint AURA_REG_WAVE32_STATUS_BUSY = 0x02;
    public const uint AURA_REG_WAVE32_STATUS_ERROR = 0x80;
    
    // Ay registers
    public const uint AURA_REG_AY_AMP_LEVEL_MASK = 0x0F;
    public const uint AURA_REG_AY_AMP_ENV_ENABLE = 0x10;
    /// <summary>
    /// The noise period is 5 bits (0..31) and the coarse tone is 4 bits (0..15). The mixer's valid
    /// mask 0x3F equals all six mixer bits below ORed together (1 + 2 + 4 + 8 + 16 + 32 = 63).
    /// </summary>
    public const uint AURA_REG_AY_NOISE_PERIOD_MASK = 0x1F;
    public const uint AURA_REG_AY_TONE_COARSE_MASK = 0x0F;
    public const uint AURA_REG_AY_MIXER_VALID_MASK = 0x3F;
    public const uint AURA_REG_AY_ENV_SHAPE_MASK = 0x0F;

    // AY mixer values
    public const uint AURA_REG_AY_MIXER_TONE_A_DISABLE = 1 << 0;
    public const uint AURA_REG_AY_MIXER_TONE_B_DISABLE = 1 << 1;
    public const uint AURA_REG_AY_MIXER_TONE_C_DISABLE = 1 << 2;
    public const uint AURA_REG_AY_MIXER_NOISE_A_DISABLE = 1 << 3;
    public const uint AURA_REG_AY_MIXER_NOISE_B_DISABLE = 1 << 4;
    public const uint AURA_REG_AY_MIXER_NOISE_C_DISABLE = 1 << 5;
    
    // Noise registers
    public const uint AURA_REG_NOISE_TYPE_WHITE = 0;
    public const uint AURA_REG_NOISE_TYPE_PINK = 1;
    public const uint AURA_REG_NOISE_TYPE_LFSR = 2;
    public const uint AURA_REG_NOISE_TYPE_RANDOM = 3;
    public const uint AURA_REG_NOISE_TYPE_DMG15 = 4;
    public const uint AURA_REG_NOISE_TYPE_DMG7 = 5;
    public const uint AURA_REG_NOISE_TYPE_SN76489 = 6;
    public const uint AURA_REG_NOISE_TYPE_SN76489A = 7;
    public const uint AURA_REG_NOISE_TYPE_SEGA_PSG = 8;
    public const uint AURA_REG_NOISE_TYPE_NES_APU_LONG = 9;
    public const uint AURA_REG_NOISE_TYPE_NES_APU_SHORT = 10;
    public const uint AURA_REG_NOISE_TYPE_SEGA_PSG_PERIODIC = 11;
    
    // Ch noise values
    public const uint AURA_REG_CH_NOISE_ENABLE = 0x80;
    public const uint AURA_REG_CH_NOISE_SOURCE_MASK = 0x03;
    public const uint AURA_REG_CH_NOISE_VALID_MASK = AURA_REG_CH_NOISE_ENABLE | AURA_REG_CH_NOISE_SOURCE_MASK;
    /// <summary>
    /// Envelope mode is a single bit: 0 is ADSR and 1 is AHDSR. The valid mask 1 keeps only that
    /// bit.
    /// </summary>
    public const uint AURA_REG_ENV_MODE_ADSR = 0;
    public const uint AURA_REG_ENV_MODE_AHDSR_ENABLE = 1;
    public const uint AURA_REG_ENV_MODE_VALID_MASK = 1;


    // Ch waveform values
    public const uint AURA_REG_WAVEFORM_SQUARE = 0;
    public const uint AURA_REG_WAVEFORM_SINE = 1;
    public const uint AURA_REG_WAVEFORM_SAW01 = 2;
    public const uint AURA_REG_WAVEFORM_SAW_DOWN = 3;
    public const uint AURA_REG_WAVEFORM_TRIANGLE = 4;
    public const uint AURA_REG_WAVEFORM_STAIR_UP = 5;
    public const uint AURA_REG_WAVEFORM_STAIR_DOWN = 6;
    public const uint AURA_REG_WAVEFORM_STAIR_UPDOWN = 7;
    public const uint AURA_REG_WAVEFORM_FULL_RECT_POS = 8;
    public const uint AURA_REG_WAVEFORM_FULL_RECT_NEG = 9;
    public const uint AURA_REG_WAVEFORM_HALF_RECT_POS = 10;
    public const uint AURA_REG_WAVEFORM_HALF_RECT_NEG = 11;
    public const uint AURA_REG_WAVEFORM_SAW02 = 12;
    public const uint AURA_REG_WAVEFORM_TRAPEZOID = 13;
    public const uint AURA_REG_WAVEFORM_PULSE_SQUARE = 14;
    public const uint AURA_REG_WAVEFORM_PULSE_SINE = 15;
    public const uint AURA_REG_WAVEFORM_PULSE_TRIANGLE = 16;
    public const uint AURA_REG_WAVEFORM_WAVE32 = 17; 
    public const uint AURA_REG_WAVEFORM_EXP_UP = 18;
    public const uint AURA_REG_WAVEFORM_EXP_DOWN = 19;
    public const uint AURA_REG_WAVEFORM_LOG_UP = 20;
    public const uint AURA_REG_WAVEFORM_LOG_DOWN = 21;
    public const uint AURA_REG_WAVEFORM_STAIR4 = 22;
    public const uint AURA_REG_WAVEFORM_STAIR16 = 23;
    public const uint AURA_REG_WAVEFORM_BITSAW = 24;
    public const uint AURA_REG_WAVEFORM_BITSQUARE = 25;
    public const uint AURA_REG_WAVEFORM_QUANT_SINE = 26;
    public const uint AURA_REG_WAVEFORM_QUANT_TRI = 27;
    public const uint AURA_REG_WAVEFORM_FOLD_SAW = 28;
    public const uint AURA_REG_WAVEFORM_FOLD_SINE = 29;
    public const uint AURA_REG_WAVEFORM_DOUBLE_SAW = 30;
    public const uint AURA_REG_WAVEFORM_DOUBLE_PULSE = 31;
    public const uint AURA_REG_WAVEFORM_SPIKE = 32;
    public const uint AURA_REG_WAVEFORM_SHARK = 33;
    public const uint AURA_REG_WAVEFORM_CAMEL = 34;
    public const uint AURA_REG_WAVEFORM_ORGAN1 = 35;
    public const uint AURA_REG_WAVEFORM_ORGAN2 = 36;
    public const uint AURA_REG_WAVEFORM_ORGAN3 = 37;
    public const uint AURA_REG_WAVEFORM_ORGAN4 = 38;
    public const uint AURA_REG_WAVEFORM_VRC6 = 39;
    public const uint AURA_REG_WAVEFORM_SCC_LIKE = 40;
    public const uint AURA_REG_WAVEFORM_FDS_LIKE = 41;
    public const uint AURA_REG_WAVEFORM_HUC6280_LIKE = 42;
    public const uint AURA_REG_WAVEFORM_SID1 = 43;
    public const uint AURA_REG_WAVEFORM_SID2 = 44;
    public const uint AURA_REG_WAVEFORM_PD1 = 45;
    public const uint AURA_REG_WAVEFORM_PD2 = 46;
    public const uint AURA_REG_WAVEFORM_PD3 = 47;
    public const uint AURA_REG_WAVEFORM_FORMANT_A = 48;
    public const uint AURA_REG_WAVEFORM_FORMANT_E = 49;
    public const uint AURA_REG_WAVEFORM_FORMANT_I = 50;
    public const uint AURA_REG_WAVEFORM_FORMANT_O = 51;
    public const uint AURA_REG_WAVEFORM_FORMANT_U = 52;
    public const uint AURA_REG_WAVEFORM_NOISE_WHITE = 53;
    public const uint AURA_REG_WAVEFORM_NOISE_PINK = 54;
    public const uint AURA_REG_WAVEFORM_NOISE_BROWN = 55;
    public const uint AURA_REG_WAVEFORM_NOISE_METAL = 56;
    public const uint AURA_REG_WAVEFORM_RANDOM = 57;
    public const uint AURA_REG_WAVEFORM_WINDOW_SINE = 58;
    public const uint AURA_REG_WAVEFORM_WINDOW_SAW = 59;
    public const uint AURA_REG_WAVEFORM_ZIGZAG = 60;
    public const uint AURA_REG_WAVEFORM_BENT_SAW = 61;
    public const uint AURA_REG_WAVEFORM_BENT_TRI = 62;
    public const uint AURA_REG_WAVEFORM_MORPH1 = 63;
    public const uint AURA_REG_WAVEFORM_MORPH2 = 64;
    public const uint AURA_REG_WAVEFORM_PWM_SWEEP_BASE = 65;
    public const uint AURA_REG_WAVEFORM_CLEAR_SINE = 66;
    public const uint AURA_REG_WAVEFORM_GLASS_SINE = 67;
    public const uint AURA_REG_WAVEFORM_SOFT_SINE = 68;
    public const uint AURA_REG_WAVEFORM_SOFT_SAW = 69;
    public const uint AURA_REG_WAVEFORM_AIR_PAD = 70;
    public const uint AURA_REG_WAVEFORM_ROUNDED_SQUARE = 71;
    public const uint AURA_REG_WAVEFORM_APG_CRYSTAL = 72;
    public const uint AURA_REG_WAVEFORM_APG_THIN_CRYSTAL = 73;
    public const uint AURA_REG_WAVEFORM_APG_BRIGHT_EDGE = 74;
    public const uint AURA_REG_WAVEFORM_APG_GLASS_PULSE = 75;
    public const uint AURA_REG_WAVEFORM_APG_AIR_SQUARE = 76;
    public const uint AURA_REG_WAVEFORM_APG_HOLLOW = 77;
    public const uint AURA_REG_WAVEFORM_APG_SID_PULSE = 78;
    public const uint AURA_REG_WAVEFORM_NOISE_SNARE = 79;
    public const uint AURA_REG_WAVEFORM_NOISE_LOW = 80;
    public const uint AURA_REG_WAVEFORM_NOISE_DRUM = 81;
    public const uint AURA_REG_WAVEFORM_APG_CUSTOM32 = 82;
    public const uint AURA_REG_WAVEFORM_MAX = AURA_REG_WAVEFORM_APG_CUSTOM32;
    
    // SID16 waveform values
    public const uint AURA_REG_SID16_WAVEFORM_TRIANGLE = 0x1;
    public const uint AURA_REG_SID16_WAVEFORM_SAW = 0x2;
    public const uint AURA_REG_SID16_WAVEFORM_PULSE = 0x4;
    public const uint AURA_REG_SID16_WAVEFORM_NOISE = 0x8;
    public const uint AURA_REG_SID16_WAVEFORM_VALID_MASK = AURA_REG_SID16_WAVEFORM_TRIANGLE | AURA_REG_SID16_WAVEFORM_SAW | AURA_REG_SID16_WAVEFORM_PULSE | AURA_REG_SID16_WAVEFORM_NOISE;

    // SID16 flags
    public const uint AURA_REG_SID16_FLAG_SYNC = 0x01;
    public const uint AURA_REG_SID16_FLAG_RING = 0x02;
    public const uint AURA_REG_SID16_FLAG_FILTER = 0x04;
    public const uint AURA_REG_SID16_FLAG_TEST = 0x08;
    public const uint AURA_REG_SID16_FLAG_LIVE_REGISTERS = 0x10;  // 0 = snapshot envelopes at gate-set; 1 = follow live control registers.
    public const uint AURA_REG_SID16_FLAG_NTSC = 0x20;            // 0 = PAL oscillator clock, 1 = NTSC oscillator clock.
    public const uint AURA_REG_SID16_FLAGS_VALID_MASK = AURA_REG_SID16_FLAG_SYNC | AURA_REG_SID16_FLAG_RING | AURA_REG_SID16_FLAG_FILTER | AURA_REG_SID16_FLAG_TEST | AURA_REG_SID16_FLAG_LIVE_REGISTERS | AURA_REG_SID16_FLAG_NTSC | AURA_REG_SID16_FLAG_EDITOR_FX;
    
    // SID filter values.
    public const uint AURA_REG_SID_FILTER_MODE_OFF = 0;
    public const uint AURA_REG_SID_FILTER_MODE_LPF = 1;
    public const uint AURA_REG_SID_FILTER_MODE_HPF = 2;
    public const uint AURA_REG_SID_FILTER_MODE_BPF = 3;
    public const uint AURA_REG_SID_FILTER_MODE_LPF_BPF = 4;
    public const uint AURA_REG_SID_FILTER_MODE_LPF_HPF = 5;
    public const uint AURA_REG_SID_FILTER_MODE_BPF_HPF = 6;
    public const uint AURA_REG_SID_FILTER_MODE_ALL = 7;
    public const uint AURA_REG_SID_FILTER_MODE_MAX = AURA_REG_SID_FILTER_MODE_ALL;
    
    // PWM32 waveform values
    public const uint AURA_REG_PWM32_WAVEFORM_PULSE = 0;
    
    // PWM32 flags
    public const uint AURA_REG_PWM32_FLAG_DUTY_LFO = 0x01;
    public const uint AURA_REG_PWM32_FLAG_DMG_PULSE = 0x02;
    public const uint AURA_REG_PWM32_FLAGS_VALID_MASK = AURA_REG_PWM32_FLAG_DUTY_LFO | AURA_REG_PWM32_FLAG_DMG_PULSE;
    
    // Organ modes
    public const uint AURA_REG_ORGAN16_MODE_HAMMOND = 0;
    public const uint AURA_REG_ORGAN16_MODE_DIGITAL = 1;
    
    // Organ flags
    public const uint AURA_REG_ORGAN16_FLAG_KEYBOARD_HYBRID = 0x01;
    public const uint AURA_REG_ORGAN16_FLAGS_VALID_MASK = AURA_REG_ORGAN16_FLAG_KEYBOARD_HYBRID;

    // Effect targets and types.
    public const uint AURA_REG_EFX16_TARGET_MASTER = 0;
    public const uint AURA_REG_EFX16_TARGET_POLY32 = 1;
    public const uint AURA_REG_EFX16_TARGET_PWM32 = 2;
    public const uint AURA_REG_EFX16_TARGET_SID16 = 3;
    public const uint AURA_REG_EFX16_TARGET_ORGAN16 = 4;
    public const uint AURA_REG_EFX16_TARGET_PCM5 = 5;
    public const uint AURA_REG_EFX16_TARGET_PCM_OSC = 6;
    public const uint AURA_REG_EFX16_TYPE_OFF = 0;
    public const uint AURA_REG_EFX16_TYPE_GAIN = 1;
    public const uint AURA_REG_EFX16_TYPE_DRIVE = 2;
    public const uint AURA_REG_EFX16_TYPE_LOWPASS = 3;
    public const uint AURA_REG_EFX16_FLAG_TARGET_CH = 0x01;
    public const uint AURA_REG_EFX16_FLAGS_VALID_MASK = AURA_REG_EFX16_FLAG_TARGET_CH;

    // PCM5 and flash PCM values
    public const uint AURA_REG_PCM5_FORMAT_U8 = 0;
    public const uint AURA_REG_PCM5_FORMAT_S8 = 1;
    public const uint AURA_REG_PCM_FLASH_MODE_DRUM = 0;
    public const uint AURA_REG_PCM_FLASH_MODE_WAVE = 1;
    public const uint AURA_REG_PCM_FLASH_COMMAND_NONE = 0;
    public const uint AURA_REG_PCM_FLASH_COMMAND_PLAY = 1;
    public const uint AURA_REG_PCM_FLASH_COMMAND_RELOAD = 2;
    public const uint AURA_REG_PCM_FLASH_COMMAND_RESET_VOICES = 3;
}
