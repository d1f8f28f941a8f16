/*
 * Finds the largest per-frame sum of absolute lane values across all PCM lanes and, only if that
 * sum would overflow a signed 16-bit sample, scales every lane by one common gain. It then
 * rebuilds the mixed samples and their silence and peak statistics from the scaled lanes, and
 * copies every other plan field unchanged. When no scaling is needed the same plan comes back and
 * gain stays 1.
 */
using System.Linq;

namespace AuraHost.Services;

/// <summary>
/// Scales PCM lanes down when their summed peak would overflow signed 16-bit range,
/// then rebuilds the mixed samples from the scaled lanes.
/// </summary>
internal static class NsfPcmHeadroom
{
    public static PwmPcmPlan Apply(PwmPcmPlan plan, out double gain)
    {
        gain = 1d;
        var rawLanes = plan.PcmLaneRawSample16Words;
        var rawFrames = plan.RawSample16Words.Count;
        // A single lane, or a plan with no mixed frames, cannot overflow through summing, so the
        // plan is returned with gain 1.
        if (rawLanes.Count < 2 || rawFrames == 0)
        {
            return plan;
        }

        long worstUnscaled = 0;
        for (var rawIndex = 0; rawIndex < rawFrames; rawIndex++)
        {
            long magnitude = 0;
            foreach (var lane in rawLanes)
            {
                // Lanes shorter than the mixed buffer contribute nothing to frames past their end.
                if (rawIndex < lane.Count)
                {
                    // The value is widened to int before Math.Abs, because Math.Abs on
                    // short.MinValue throws OverflowException.
                    magnitude += System.Math.Abs((int)lane[rawIndex]);
                }
            }

            worstUnscaled = System.Math.Max(worstUnscaled, magnitude);
        }

        if (worstUnscaled <= short.MaxValue)
        {
            return plan;
        }

        // Subtracting the lane count leaves room for each lane's rounding of up to half a step.
        // With 3 lanes and a worst sum of 40000, gain = 29997 / 40000 ≈ 0.75, and the scaled sum
        // stays at or below about 29998.5, well inside short range.
        gain = (30000d - rawLanes.Count) / worstUnscaled;
        var scaledLanes = new IReadOnlyList<short>[rawLanes.Count];
        for (var laneIndex = 0; laneIndex < rawLanes.Count; laneIndex++)
        {
            var rawLane = rawLanes[laneIndex];
            var scaled = new short[rawLane.Count];
            for (var rawIndex = 0; rawIndex < rawLane.Count; rawIndex++)
            {
                scaled[rawIndex] = (short)System.Math.Round(rawLane[rawIndex] * gain);
            }

            scaledLanes[laneIndex] = scaled;
        }

        // Only frames up to the original mixed length are rebuilt. Any lane samples beyond that
        // length are scaled but left out of the mix.
        var mixed = new short[rawFrames];
        long nonSilent = 0;
        int peak = 0;
        for (var rawIndex = 0; rawIndex < rawFrames; rawIndex++)
        {
            int sum = 0;
            foreach (var lane in scaledLanes)
            {
                if (rawIndex < lane.Count)
                {
                    sum += lane[rawIndex];
                }
            }

            mixed[rawIndex] = (short)sum;
            if (sum != 0)
            {
                nonSilent++;
            }

            peak = System.Math.Max(peak, System.Math.Abs(sum));
        }

        // HasSourceGainApplied is set through a with expression because the positional constructor
        // does not take it.
        return new PwmPcmPlan(
            plan.Segments,
            plan.SourceFrames,
            nonSilent,
            peak,
            plan.StreamStartCount,
            plan.SegmentFrameRate,
            plan.RawSamples,
            plan.RawSampleRate,
            plan.CompatibilityKind,
            plan.Pan,
            plan.PcmLaneRawSamples,
            plan.PcmLaneOverflowHits,
            plan.RecommendedGainPercent,
            mixed,
            scaledLanes,
            plan.PcmLanePans) with { HasSourceGainApplied = plan.HasSourceGainApplied };
    }
}
