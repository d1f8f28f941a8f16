/*
 * Emulates one OPL-family FM chip from register writes and renders its output as a mixed raw
 * buffer plus one raw buffer per channel, all at 44.1 kHz. Write mirrors every register and
 * decodes frequency, key-on, feedback, pan and operator levels into per-channel state. AppendWait
 * then renders audio between writes, so calls must be interleaved in time order. Rendering uses
 * the native library when a handle exists (block render, or per-sample calls once the block export
 * is found missing), and otherwise a simplified oscillator. BuildPlan pads, scales and clamps the
 * buffers into a PwmPcmPlan. Summary reports counters and the values of the last BuildPlan call.
 */
using System.Globalization;

namespace AuraHost.Services;

/// <summary>
/// Host-side OPL FM lane renderer.
///
/// Uses the native OPL emulator library when it is available and otherwise falls back
/// to a simplified per-channel oscillator. Produces a mixed raw sample buffer plus one
/// raw sample buffer per channel.
/// </summary>
internal sealed class OplHostPcmState
{
    private const int VgmSampleRate = 44_100;
    /// <summary>
    /// Equal to VgmSampleRate, so AuraSamplesToRawSample returns a positive count unchanged.
    /// </summary>
    private const int RawSampleRate = 44_100;
    private const int NativeCenterSample = 0;
    /// <summary>
    /// Fallback channel output stays within about ±1.28, so a fallback lane sample stays within
    /// about ±6656. Summed channels can exceed 16-bit range, and BuildPlan clamps them.
    /// </summary>
    private const int LaneSampleScale = 5200;

    // Per-channel modulator/carrier operator index offsets for OPL2/OPL3 register bank.
    private static readonly int[] ModulatorOffsets = { 0, 1, 2, 8, 9, 10, 16, 17, 18 };
    /// <summary>
    /// UpdateOperatorVolume compares address minus 0x40 against these arrays, where the array index
    /// is the channel within a bank. For example, 0x43 gives offset 3, the carrier of channel 0.
    /// </summary>
    private static readonly int[] CarrierOffsets = { 3, 4, 5, 11, 12, 13, 19, 20, 21 };

    private readonly OplHostPcmChipType _chipType;
    private readonly uint _clockHz;
    private readonly double _outputScale;
    private readonly int[] _nativeLaneBuffer;
    /// <summary>
    /// One native render block holds up to 1024 frames.
    /// </summary>
    private readonly int[] _nativeMixedBuffer = new int[1024];
    private readonly nint _nativeHandle;
    /// <summary>
    /// Register mirror indexed by bank, then address. UpdateOperatorVolume reads levels back from
    /// it.
    /// </summary>
    private readonly byte[,] _registers;
    private readonly ChannelState[] _channels;
    private readonly List<int> _rawSamples = [];
    private readonly List<int>[] _laneRawSamples;
    /// <summary>
    /// This field and the next one are set only by BuildPlan and read only by Summary.
    /// </summary>
    private int _lastNativePeak;
    private int _lastPcmScalePermille = 1_000;

    public OplHostPcmState(OplHostPcmChipType chipType, uint clockHz, double outputScale = 1.0)
    {
        _chipType = chipType;
        // The output scale is limited to 0 through 2.
        _outputScale = System.Math.Clamp(outputScale, 0.0, 2.0);
        // A clock of 0 selects the chip's default clock.
        _clockHz = clockHz == 0 ? DefaultClock(chipType) : clockHz;
        // YMF262 gets two register banks and 18 channels; every other chip type gets one bank and
        // 9 channels.
        var bankCount = chipType == OplHostPcmChipType.Ymf262 ? 2 : 1;
        _registers = new byte[bankCount, 256];
        _channels = Enumerable.Range(0, chipType == OplHostPcmChipType.Ymf262 ? 18 : 9)
            .Select(_ => new ChannelState())
            .ToArray();
        _laneRawSamples = Enumerable.Range(0, _channels.Length)
            .Select(_ => new List<int>())
            .ToArray();
        // Sized to hold one full block for every channel.
        _nativeLaneBuffer = new int[_nativeMixedBuffer.Length * _channels.Length];
        // A zero handle means all rendering goes through the C# fallback.
        _nativeHandle = TryCreateNative(chipType, _clockHz);
    }

    public int WriteCount { get; private set; }
    public int KeyOnCount { get; private set; }

    ~OplHostPcmState()
    {
        // The finalizer releases the native emulator. Load errors are swallowed so that
        // finalization cannot throw when the library is unusable.
        if (_nativeHandle == System.IntPtr.Zero)
        {
            return;
        }
        try
        {
            OplNative.Destroy(_nativeHandle);
        }
        catch (System.DllNotFoundException)
        {
        }
        catch (System.EntryPointNotFoundException)
        {
        }
        catch (System.BadImageFormatException)
        {
        }
    }

    /// <summary>
    /// Writes an OPL register value.
    /// </summary>
    /// <param name="port">0 = first chip bank; 1 = second YMF262 bank.</param>
    public void Write(byte port, byte address, byte value)
    {
        // Out-of-range ports are mapped to the last bank, so on single-bank chips every port
        // writes bank 0.
        port = (byte)System.Math.Clamp((int)port, 0, _registers.GetLength(0) - 1);
        _registers[port, address] = value;
        WriteCount++;

        // Only bank 0 is forwarded to the native emulator.
        if (_nativeHandle != System.IntPtr.Zero && port == 0)
        {
            OplNative.WriteReg(_nativeHandle, address, value);
        }

        // Second-bank registers address channels 9 to 17.
        var channelBase = port * 9;
        if (address is >= 0xA0 and <= 0xA8)
        {
            var channel = channelBase + (address - 0xA0);
            if (channel < _channels.Length)
            {
                // OPL FNumber is 10 bits: bits 0-7 come from A0-A8, bits 8-9 from B0-B8 bits 0-1.
                _channels[channel].FNumber = (_channels[channel].FNumber & 0x300) | value;
            }
        }
        else if (address is >= 0xB0 and <= 0xB8)
        {
            var channel = channelBase + (address - 0xB0);
            if (channel < _channels.Length)
            {
                var state = _channels[channel];
                var wasKeyOn = state.KeyOn;
                // For example, the value 0x2D gives FNumber high bits 01 (0x100 added), Block 3
                // and key on, since bit 0x20 is set.
                state.FNumber = (state.FNumber & 0xFF) | ((value & 0x03) << 8);
                state.Block = (value >> 2) & 0x07;
                state.KeyOn = (value & 0x20) != 0;
                // Only a rising edge restarts the envelope and counts a key-on. Rewriting the
                // register while the key is held changes neither.
                if (state.KeyOn && !wasKeyOn)
                {
                    state.Envelope = 0.0;
                    KeyOnCount++;
                }
            }
        }
        else if (address is >= 0xC0 and <= 0xC8)
        {
            var channel = channelBase + (address - 0xC0);
            if (channel < _channels.Length)
            {
                var state = _channels[channel];
                // Feedback comes from bits 1 to 3, and bit 0 selects additive mode.
                state.Feedback = (value >> 1) & 0x07;
                state.Additive = (value & 0x01) != 0;
                // OPL2/OPL3 C0-C8: bits 4-5 are left/right pan enable for YMF262.
                if (_chipType == OplHostPcmChipType.Ymf262)
                {
                    state.PanLeft = (value & 0x10) != 0;
                    state.PanRight = (value & 0x20) != 0;
                    if (!state.PanLeft && !state.PanRight)
                    {
                        // Neither side enabled: treat the channel as centered.
                        state.PanLeft = true;
                        state.PanRight = true;
                    }
                }
            }
        }
        else
        {
            // Every other address is passed on, but only 0x40 to 0x55 change any state there.
            UpdateOperatorVolume(port, address);
        }
    }

    /// <summary>
    /// Renders the given number of Aura-PCM samples and appends them to both the mixed
    /// and the per-channel lane buffers.
    /// </summary>
    public void AppendWait(int auraSamples)
    {
        // A negative wait counts as zero. The target is an absolute buffer length, so a wait that
        // is already covered renders nothing.
        var targetRaw = AuraSamplesToRawSample(System.Math.Max(0, auraSamples)) + _rawSamples.Count;

        _rawSamples.EnsureCapacity(targetRaw);
        foreach (var lane in _laneRawSamples)
        {
            lane.EnsureCapacity(targetRaw);
        }

        while (_rawSamples.Count < targetRaw)
        {
            if (_nativeHandle != System.IntPtr.Zero)
            {
                // Each block is bounded by both the scratch buffer size and the frames still
                // missing.
                var frames = System.Math.Min(_nativeMixedBuffer.Length, targetRaw - _rawSamples.Count);
                if (OplNative.TryRender(
                    _nativeHandle,
                    _nativeMixedBuffer,
                    _nativeLaneBuffer,
                    frames,
                    _channels.Length))
                {
                    PcmRenderBuffer.Append(
                        _rawSamples,
                        _laneRawSamples,
                        _nativeMixedBuffer,
                        _nativeLaneBuffer,
                        frames);
                    // A successful block render loops again until the target is reached. After a
                    // failed block render, TryRender keeps returning false, so later iterations go
                    // straight to the per-sample path below.
                    continue;
                }

                // Older native builds do not export aura_opl_render; render one sample at a time.
                var mixedRaw = OplNative.Calc(_nativeHandle);
                _rawSamples.Add(mixedRaw);
                for (var channel = 0; channel < _channels.Length; channel++)
                {
                    // The per-channel export takes only a channel index, and channels from 9
                    // upward get silence.
                    var channelSample = channel < 9
                        ? OplNative.ChannelSample(channel)
                        : 0;
                    _laneRawSamples[channel].Add(channelSample);
                }

                continue;
            }

            // C# fallback: per-channel oscillator.
            var mixedLevel = 0;
            for (var channel = 0; channel < _channels.Length; channel++)
            {
                // The fallback mixed sample is the sum of the already rounded lane levels, so it
                // equals the lanes' sum exactly.
                var level = (int)System.Math.Round(RenderChannel(_channels[channel], channel) * LaneSampleScale);
                mixedLevel += level;
                _laneRawSamples[channel].Add(level);
            }

            _rawSamples.Add(mixedLevel);
        }
    }

    /// <summary>
    /// Pads the buffers to the requested length, applies the output scale and converts
    /// raw PCM samples to signed 16-bit samples.
    /// </summary>
    public PwmPcmPlan BuildPlan(int totalAuraSamples)
    {
        // Padding appends zeros to the mixed buffer and every lane in the same loop.
        var targetRaw = AuraSamplesToRawSample(totalAuraSamples);
        while (_rawSamples.Count < targetRaw)
        {
            _rawSamples.Add(0);
            foreach (var lane in _laneRawSamples)
            {
                lane.Add(0);
            }
        }

        // A buffer that is empty or entirely silent yields the shared empty plan, and the Summary
        // statistics are left untouched.
        if (_rawSamples.Count == 0 || _rawSamples.All(sample => sample == 0))
        {
            return PwmPcmPlan.Empty;
        }

        // The peak is taken across the mixed buffer and all lanes, before scaling. It is recorded
        // only for Summary.
        var nativePeak = MaxAbsolutePeak(_rawSamples, _laneRawSamples);
        double pcmScale = _outputScale;
        _lastNativePeak = nativePeak;
        // Stored in thousandths, so a scale of 1.5 is reported as 1500.
        _lastPcmScalePermille = (int)System.Math.Round(pcmScale * 1000);
        var samples = ConvertNativeSamplesToSigned16(_rawSamples, pcmScale);
        var laneSamples = _laneRawSamples
            .Select(lane => ConvertNativeSamplesToSigned16(lane, pcmScale))
            .ToArray();
        // Pan bytes (0x00/0x80/0xFF), one per lane.
        var lanePanBytes = _channels
            .Take(laneSamples.Length)
            .Select(state => state.PanByte)
            .ToArray();
        // The peak is taken from the converted mixed samples, which are non-empty at this point.
        var peak = samples.Max(sample => System.Math.Abs((int)sample));

        // Arguments follow the order used in NsfPcmHeadroom.Apply. The stream start count is
        // KeyOnCount with a floor of 1, and the pan is 128. The non-silent count uses raw samples,
        // so a raw value that rounds to 0 after scaling still counts.
        return new PwmPcmPlan(
            System.Array.Empty<PwmPcmSegment>(),
            samples.Length,
            _rawSamples.LongCount(sample => sample != 0),
            peak,
            System.Math.Max(1, KeyOnCount),
            RawSampleRate,
            null,
            RawSampleRate,
            PcmOscCompatibilityKind.OplHostPcm,
            128,
            null,
            0,
            100,
            samples,
            laneSamples,
            lanePanBytes);
    }

    /// <summary>
    /// Before any BuildPlan call, this reports a native peak of 0 and a scale of 1000 permille.
    /// </summary>
    public string Summary(string label) =>
        string.Create(
            CultureInfo.InvariantCulture,
            $"{label} OPL PCM-FM ({(_nativeHandle != System.IntPtr.Zero ? "fmopl" : "fallback")}) writes={WriteCount} keys={KeyOnCount} raw={_rawSamples.Count} rate={RawSampleRate} clock={_clockHz} nativePeak={_lastNativePeak} pcmScale={_lastPcmScalePermille}permil");

    private static System.IntPtr TryCreateNative(OplHostPcmChipType chipType, uint clockHz)
    {
        // Only YM3526, Y8950 and YM3812 get a native emulator. YMF262 and YM2413 always use the
        // fallback.
        if (chipType is not (OplHostPcmChipType.Ym3526 or OplHostPcmChipType.Y8950 or OplHostPcmChipType.Ym3812))
        {
            return System.IntPtr.Zero;
        }

        try
        {
            // The native chip selector is 0 for YM3526 and 1 for both Y8950 and YM3812.
            var native = chipType == OplHostPcmChipType.Ym3526 ? 0 : 1;
            return OplNative.Create(clockHz, RawSampleRate, native);
        }
        catch (System.DllNotFoundException)
        {
            // A missing or incompatible library turns into a zero handle instead of an exception.
            return System.IntPtr.Zero;
        }
        catch (System.EntryPointNotFoundException)
        {
            return System.IntPtr.Zero;
        }
        catch (System.BadImageFormatException)
        {
            return System.IntPtr.Zero;
        }
    }

    private void UpdateOperatorVolume(byte port, byte address)
    {
        if (address is < 0x40 or > 0x55)
        {
            return;
        }

        var channelBase = port * 9;
        // The offset ranges from 0 to 21. Offsets 6, 7, 14 and 15 match no entry, and such writes
        // change no level.
        var offset = address - 0x40;
        for (var index = 0; index < 9; index++)
        {
            var channel = channelBase + index;
            if (channel >= _channels.Length)
            {
                break;
            }

            if (offset == CarrierOffsets[index])
            {
                // The low 6 bits hold the total level, where 0 is loudest. For example, 0x48 gives
                // offset 8, the modulator of channel 3.
                _channels[channel].CarrierLevel = _registers[port, address] & 0x3F;
                break;
            }

            if (offset == ModulatorOffsets[index])
            {
                _channels[channel].ModulatorLevel = _registers[port, address] & 0x3F;
                break;
            }
        }
    }

    /// <summary>
    /// Simplified FM channel oscillator for the C# fallback path (no native library).
    /// Runs at the 44100Hz raw sample rate. The native path is preferred.
    /// </summary>
    private double RenderChannel(ChannelState state, int channel)
    {
        // Each call advances the envelope and both phases, so it must run exactly once per channel
        // per output sample. An early return leaves that state unchanged, which includes holding
        // the envelope while FNumber is 0.
        if (!state.KeyOn && state.Envelope <= 0.0001)
        {
            return 0.0;
        }

        var frequencyHz = FrequencyHz(state);
        if (frequencyHz <= 0.0)
        {
            return 0.0;
        }

        // Attack adds about 0.00567 per sample, reaching full level after about 176 samples (4
        // ms). Release subtracts about 0.000283, decaying from full after about 3528 samples (80
        // ms).
        const double attack = 1.0 / 0.004 / VgmSampleRate;
        const double release = 1.0 / 0.080 / VgmSampleRate;
        state.Envelope = state.KeyOn
            ? System.Math.Min(1.0, state.Envelope + attack)
            : System.Math.Max(0.0, state.Envelope - release);

        // A total level of 0 gives 1.0, and 63 gives 0, which silences the channel.
        var carLevel = (63 - System.Math.Clamp(state.CarrierLevel, 0, 63)) / 63.0;
        if (carLevel <= 0.0)
        {
            return 0.0;
        }

        // The depth ranges from 0.10 up to 1.37, that is 0.10 + 0.85 + 7 × 0.06.
        double modDepth = 0.10
            + ((63 - System.Math.Clamp(state.ModulatorLevel, 0, 63)) / 63.0 * 0.85)
            + (state.Feedback * 0.06);
        // Small harmonic multipliers keep punch while avoiding fallback aliasing artifacts.
        double modMultiple = 1.0 + ((channel % 3) * 0.5);
        state.ModPhase = WrapPhase(state.ModPhase + (frequencyHz * modMultiple / RawSampleRate));
        state.CarPhase = WrapPhase(state.CarPhase + (frequencyHz / RawSampleRate));

        var modulator = SinePhaseTable.SinCycles(state.ModPhase);
        var fm = modulator * modDepth;
        var carrier = SinePhaseTable.SinCycles(state.CarPhase + (fm * 0.045));
        var additionalVoice = state.Additive
            ? modulator * 0.28
            : (SinePhaseTable.SinCycles((state.CarPhase * 2.0) + (fm * 0.020)) * 0.10);
        // Channels panned to one side only are attenuated to 82%.
        var panGain = state.PanLeft && state.PanRight ? 1.0 : 0.82;
        return (carrier + additionalVoice) * state.Envelope * carLevel * panGain;
    }

    private double FrequencyHz(ChannelState state)
    {
        if (state.FNumber <= 0)
        {
            return 0.0;
        }

        // For example, FNumber 580 with Block 4 at 3579545 Hz gives 580 × 3579545 / (72 × 65536) ≈
        // 440 Hz.
        return state.FNumber * (double)_clockHz / (72.0 * (1 << (20 - state.Block)));
    }

    /// <summary>
    /// Default chip clock frequency in Hz.
    /// YM2413 / YM3526 / Y8950 / YM3812: 3579545Hz.
    /// YMF262 (OPL3): 14318180Hz.
    /// </summary>
    private static uint DefaultClock(OplHostPcmChipType chipType) => chipType switch
    {
        OplHostPcmChipType.Y8950 or
        OplHostPcmChipType.Ym2413 or
        OplHostPcmChipType.Ym3526 or
        OplHostPcmChipType.Ym3812 => 3_579_545,
        OplHostPcmChipType.Ymf262 => 14_318_180,
        _ => 3_579_545
    };

    /// <summary>
    /// Keeps the fractional part in [0, 1), also for negative input.
    /// </summary>
    private static double WrapPhase(double phase) => phase - System.Math.Floor(phase);

    private static int AuraSamplesToRawSample(int samples) =>
        samples <= 0 ? 0 : (int)System.Math.Round(samples * (RawSampleRate / (double)VgmSampleRate));

    private static int MaxAbsolutePeak(List<int> samples, List<int>[] laneSamples)
    {
        int peak = 0;
        foreach (var sample in samples)
        {
            peak = System.Math.Max(peak, AbsoluteSample(sample));
        }

        foreach (var lane in laneSamples)
        {
            foreach (var sample in lane)
            {
                peak = System.Math.Max(peak, AbsoluteSample(sample));
            }
        }

        return peak;
    }

    private static int AbsoluteSample(int sample) =>
        sample == int.MinValue ? int.MaxValue : System.Math.Abs(sample);

    private static short[] ConvertNativeSamplesToSigned16(IReadOnlyList<int> samples, double scale)
    {
        var converted = new short[samples.Count];
        for (var index = 0; index < converted.Length; index++)
        {
            var scaled = (int)System.Math.Round(samples[index] * scale);
            // Values past 16-bit range saturate instead of wrapping. For example, 40000 at scale
            // 1.0 becomes 32767.
            converted[index] = (short)System.Math.Clamp(scaled, short.MinValue, short.MaxValue);
        }

        return converted;
    }

    private sealed class ChannelState
    {
        public int FNumber { get; set; }
        public int Block { get; set; }
        public bool KeyOn { get; set; }
        public int Feedback { get; set; }
        public bool Additive { get; set; }
        /// <summary>
        /// Untouched channels start at mid level with both pan sides enabled, which reads as
        /// center.
        /// </summary>
        public int CarrierLevel { get; set; } = 32;
        public int ModulatorLevel { get; set; } = 32;
        public bool PanLeft { get; set; } = true;
        public bool PanRight { get; set; } = true;
        /// <summary>
        /// Pan byte for VGM synthesis in Aura: 0x00 = mute right / left only,
        /// 0x80 = center, 0xFF = mute left / right only.
        /// </summary>
        public byte PanByte
        {
            get
            {
                if (PanLeft && !PanRight) return 0x00;
                if (!PanLeft && PanRight) return 0xFF;
                return 0x80;
            }
        }
        /// <summary>
        /// The envelope stays between 0 and 1. The phases are in cycles, kept in [0, 1) by
        /// WrapPhase.
        /// </summary>
        public double Envelope { get; set; }
        public double CarPhase { get; set; }
        public double ModPhase { get; set; }
    }

    private static class OplNative
    {
        /// <summary>
        /// Static flag shared by every instance: once the block export is found missing, block
        /// rendering stays off for the whole process.
        /// </summary>
        private static bool _hasBlockRenderer = true;

        [System.Runtime.InteropServices.DllImport("Aura.Emufm.dll", EntryPoint = "aura_opl_create", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern System.IntPtr Create(uint clockHz, uint sampleRate, int chipType);

        [System.Runtime.InteropServices.DllImport("Aura.Emufm.dll", EntryPoint = "aura_opl_destroy", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern void Destroy(System.IntPtr handle);

        [System.Runtime.InteropServices.DllImport("Aura.Emufm.dll", EntryPoint = "aura_opl_write_reg", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern void WriteReg(System.IntPtr handle, byte register, byte value);

        [System.Runtime.InteropServices.DllImport("Aura.Emufm.dll", EntryPoint = "aura_opl_calc", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern int Calc(System.IntPtr handle);

        [System.Runtime.InteropServices.DllImport("Aura.Emufm.dll", EntryPoint = "aura_opl_channel_sample", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern int ChannelSample(int channel);

        [System.Runtime.InteropServices.DllImport("Aura.Emufm.dll", EntryPoint = "aura_opl_render", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern void Render(
            System.IntPtr context,
            [System.Runtime.InteropServices.Out] int[] mixed,
            [System.Runtime.InteropServices.Out] int[] lanes,
            int frames,
            int channels);

        public static bool TryRender(
            System.IntPtr context,
            int[] mixed,
            int[] lanes,
            int frames,
            int channels)
        {
            if (!_hasBlockRenderer)
            {
                return false;
            }

            try
            {
                Render(context, mixed, lanes, frames, channels);
                return true;
            }
            catch (System.EntryPointNotFoundException)
            {
                _hasBlockRenderer = false;
                return false;
            }
        }
    }
}
