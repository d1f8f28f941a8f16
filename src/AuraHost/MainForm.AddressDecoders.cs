/*
 * Maps raw register addresses onto channel and offset pairs for several register blocks, masks a
 * mixer byte by controller mute state, and builds default values and playback buttons for the
 * form. The strided and wave-table decoders share one pattern: subtract a base, reject anything
 * outside count times stride, then split the remainder by division and modulo. The decoders set
 * their out values to -1 on rejection, except the AY decoder, whose register stays relative to its
 * base even when it returns false.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.IO.Compression;
using System.IO.Ports;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;
using static AuraHost.Services.AuraFirmwareConstants;

namespace AuraHost;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Covers 16 channels of 12 registers, addresses 2194 through 2385. For example, 2219 is
    /// relative 25, which gives channel 2 and offset 1.
    /// </summary>
    private static bool TryDecodeOrgan16StateAddress(ushort address, out int channel, out int offset) =>
        TryDecodeStridedStateAddress(address, 2194, 12, 16, out channel, out offset);

    /// <summary>
    /// Covers 10 channels of 19 registers, addresses 2908 through 3097.
    /// </summary>
    private static bool TryDecodePcm5StateAddress(ushort address, out int channel, out int offset) =>
        TryDecodeStridedStateAddress(address, 2908, 19, 10, out channel, out offset);

    private static bool TryDecodePcmFlashAddress(ushort address, out int offset)
    {
        if (!IsPcmFlashRegisterAddress(address))
        {
            offset = -1;
            return false;
        }

        // The offset is relative to the flash base and is 0 at the first register, because the
        // range check above is inclusive at both ends.
        offset = address - (int)AURA_REG_PCM_FLASH_BASE;
        return true;
    }

    private static bool IsPcmFlashRegisterAddress(ushort address) =>
        address >= AURA_REG_PCM_FLASH_BASE &&
        address <= AURA_REG_PCM_FLASH_END;

    private static bool TryDecodeStridedStateAddress(ushort address, ushort baseAddress, ushort stride, int count, out int channel, out int offset)
    {
        channel = -1;
        offset = -1;
        // This early return keeps the ushort subtraction below from ever going negative.
        if (address < baseAddress)
        {
            return false;
        }

        var relative = address - baseAddress;
        var limit = count * stride;
        if (relative < 0 || relative >= limit)
        {
            return false;
        }

        channel = relative / stride;
        offset = relative % stride;
        return true;
    }

    private static bool TryDecodeAyRegisterAddress(ushort address, out int register)
    {
        // The register is computed before the range test, so callers must check the returned bool
        // before using it.
        register = address - (int)AURA_REG_AY_BASE;
        return register is >= 0 and < 16;
    }

    private byte ApplySunsoft5bMixerMask(byte mixer, bool anySolo)
    {
        // Only the low six bits of the incoming mixer value are kept.
        var masked = (byte)(mixer & 0x3f);
        for (var channel = 0; channel < 3; channel++)
        {
            // The three mixer channels are controller channels 5, 6 and 7.
            if (ChannelMutedByController(5 + channel, anySolo))
            {
                // Sets both bits for the channel, bit n and bit n+3. For channel 1 that adds 0x12.
                masked |= (byte)((1 << channel) | (1 << (channel + 3)));
            }
        }

        return masked;
    }

    private static bool TryDecodeChannelWave32DataLoAddress(ushort address, out int channel, out int index) =>
        TryDecodeChannelWave32DataAddress(
            address,
            (ushort)AURA_REG_CH_WAVE32_DATA_LO_BASE,
            out channel,
            out index);

    /// <summary>
    /// Tries the low block first and falls back to the high block, so the out values come from
    /// whichever block matched.
    /// </summary>
    private static bool TryDecodeChannelWave32DataAddress(ushort address, out int channel, out int index) =>
        TryDecodeChannelWave32DataAddress(
            address,
            (ushort)AURA_REG_CH_WAVE32_DATA_LO_BASE,
            out channel,
            out index) ||
        TryDecodeChannelWave32DataAddress(
            address,
            (ushort)AURA_REG_CH_WAVE32_DATA_HI_BASE,
            out channel,
            out index);

    private static bool TryDecodeChannelWave32DataAddress(ushort address, ushort baseAddress, out int channel, out int index)
    {
        channel = -1;
        index = -1;
        if (address < baseAddress)
        {
            return false;
        }

        var relative = address - baseAddress;
        // 512 entries at 32 per channel give 16 channels per block.
        var limit = 512;
        if (relative < 0 || relative >= limit)
        {
            return false;
        }

        channel = relative / 32;
        index = relative % 32;
        return index is >= 0 and < 32;
    }

    private static byte[] BuildDefaultExValues()
    {
        var values = new byte[]
        {
            0x00, 0x00, 0x00, 0xff,
            0x00, 0x00, 0x00, 0x40,
            0x00, 0x00, 0x00, 0x80,
            0x00, 0x80, 0x00, 0x00,
            0x80, 0x00, 0xff, 0x00,
            0x40, 0x00, 0x00, 0x40,
            0x00, 0x00, 0x40, 0x00,
            0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x80,
            0x04, 0x07, 0x00, 0x00,
            0x00, 0x01, 0xff, 0x00,
            0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x80,
        };
        // Index 0x30 (48) of the 52-byte table is set after the initializer, so this write decides
        // its final value.
        values[0x30] = 0x80;
        return values;
    }

    /// <summary>
    /// Every playback button shares a fixed width and a height of 30, and a 6-pixel right margin
    /// spaces them apart.
    /// </summary>
    private static Button PlaybackButton(string text, bool enabled = true) => new()
    {
        Text = text,
        AutoSize = false,
        Size = new Size(PlaybackButtonWidth, 30),
        Margin = new Padding(0, 2, 6, 2),
        Enabled = enabled
    };
}
