/*
 * Turns a stream of timed level changes into band-limited float samples at the output rate. Calls
 * to SetLevel spread each change's difference over 64 ring slots with a kernel chosen by the
 * change's fractional position. Calls to Advance consume those slots one frame at a time into a
 * running integrator and record a sample once 32 frames have passed. BuildSamples then plays out
 * the 32 pending frames into a copy without changing any state. Events must come in time order, no
 * earlier than the current frame and at most one frame after it.
 */
using System;
using System.Collections.Generic;

namespace AuraHost.Services;

/// <summary>
/// Band-limited level resampler. Each level transition is spread as an impulse through a
/// 64-tap polyphase windowed-sinc step kernel, integrated, and delayed by 32 output samples.
/// </summary>
internal sealed class NesDpcmResampler
{
    private const int TapCount = 64;
    private const int PhaseCount = 1024;
    private const int Delay = 32;
    /// <summary>
    /// Taps are written from at most one frame ahead, reaching at most 64 frames past the current
    /// one, so 128 slots never wrap onto a slot Advance has yet to consume; the size must stay a
    /// power of two for the bit mask.
    /// </summary>
    private const int RingSize = 128;
    private const double Cutoff = 0.45d;
    private static readonly double[][] Kernels = BuildKernels();

    /// <summary>
    /// _level holds the last requested level so each change becomes a delta, while _integrator is
    /// the band-limited output that trails it by Delay frames.
    /// </summary>
    private double _level;
    private double _integrator;
    private readonly double[] _impulses = new double[RingSize];
    private readonly List<float> _samples = new();
    private double _lastEventTime;
    private int _frames;

    public NesDpcmResampler(double initialLevel = 0d)
    {
        if (!double.IsFinite(initialLevel)) throw new ArgumentOutOfRangeException(nameof(initialLevel));
        _level = _integrator = initialLevel;
    }

    public void SetLevel(double absoluteOutputSampleTime, double level)
    {
        if (!double.IsFinite(absoluteOutputSampleTime) || !double.IsFinite(level) ||
            absoluteOutputSampleTime < _frames - 1e-8 ||
            absoluteOutputSampleTime > _frames + 1.0 + 1e-8 ||
            absoluteOutputSampleTime < _lastEventTime - 1e-8)
        {
            throw new ArgumentOutOfRangeException(nameof(absoluteOutputSampleTime));
        }
        // Small rounding overshoots are accepted above; the event itself uses the clamped time.
        var time = Math.Clamp(absoluteOutputSampleTime, _frames, _frames + 1.0);
        _lastEventTime = time;
        // Only reachable while _frames is 0: the level is set outright, with no transition spread
        // through the kernel.
        if (time == 0d)
        {
            _level = _integrator = level;
            return;
        }
        var delta = level - _level;
        _level = level;
        if (delta == 0d) return;
        var baseFrame = (int)Math.Floor(time);
        // Time 10.25 gives baseFrame 10 and phase 256; the Min keeps a fraction that rounds up to
        // 1024 inside the table.
        var phase = Math.Min(PhaseCount - 1, (int)((time - baseFrame) * PhaseCount));
        var kernel = Kernels[phase];
        for (var t = 0; t < TapCount; t++)
        {
            var slotTime = (long)baseFrame + t;
            _impulses[(int)(slotTime & (RingSize - 1))] += delta * kernel[t];
        }
    }

    public void Advance(int outputSamples)
    {
        if (outputSamples < 0 || outputSamples > int.MaxValue - _frames)
        {
            throw new ArgumentOutOfRangeException(nameof(outputSamples));
        }
        var target = _frames + outputSamples;
        _samples.EnsureCapacity(Math.Max(0, target - Delay));
        while (_frames < target)
        {
            // Reading a slot and clearing it right away frees the slot for taps written 128 frames
            // later.
            var slot = _frames & (RingSize - 1);
            _integrator += _impulses[slot];
            _impulses[slot] = 0d;
            // The first 32 frames only cover the kernel's lead-in, so stored sample n is
            // integrator frame n + 32.
            if (_frames >= Delay) _samples.Add((float)_integrator);
            _frames++;
        }
    }

    public IReadOnlyList<float> BuildSamples()
    {
        // _samples holds _frames − 32 entries, or none; the loop fills the last 32 positions by
        // integrating future slots into a local copy.
        var samples = new float[_frames];
        _samples.CopyTo(samples);
        var integrator = _integrator;
        for (var step = 0; step < Delay; step++)
        {
            var futureTime = (long)_frames + step;
            var slotTime = (int)(futureTime & (RingSize - 1));
            integrator += _impulses[slotTime];
            if (futureTime >= Delay) samples[futureTime - Delay] = (float)integrator;
        }
        return samples;
    }

    private static double[][] BuildKernels()
    {
        var table = new double[PhaseCount][];
        for (var phase = 0; phase < PhaseCount; phase++)
        {
            var kernel = new double[TapCount];
            var sum = 0d;
            for (var tap = 0; tap < TapCount; tap++)
            {
                // A transition at absolute time b reaches output n with kernel h(n-b).
                for (var subphase = 0; subphase < 8; subphase++)
                {
                    // Each tap averages the sinc at 8 points across one output interval, offset by
                    // Delay and the fractional phase.
                    var input = tap - Delay - phase / (double)PhaseCount - 1d +
                        (subphase + 0.5d) / 8d;
                    // Points 30 or more samples from the centre lie outside the window and add
                    // nothing.
                    if (Math.Abs(input) >= 30d) continue;
                    var sinc = Math.Abs(input) < 1e-12d
                        ? 2d * Cutoff
                        : Math.Sin(Math.Tau * Cutoff * input) / (Math.PI * input);
                    var x = Math.PI * input / 30d;
                    // Blackman window coefficients, spanning ±30 samples.
                    var window = 0.42d + 0.5d * Math.Cos(x) + 0.08d * Math.Cos(2d * x);
                    kernel[tap] += sinc * window / 8d;
                }
                sum += kernel[tap];
            }
            // DC gain is exactly 1.
            for (var tap = 0; tap < TapCount; tap++) kernel[tap] /= sum;
            table[phase] = kernel;
        }
        return table;
    }
}
