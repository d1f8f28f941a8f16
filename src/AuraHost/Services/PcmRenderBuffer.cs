/*
 * Copies each rendered block into growing lists, the mixed sample to one list and each lane's
 * sample to its own. A small helper takes the sine of a phase given in whole cycles.
 */
namespace AuraHost.Services;

internal static class PcmRenderBuffer
{
    /// <summary>
    /// Appends one rendered block: laneBuffer holds lanes.Length values per frame.
    /// </summary>
    public static void Append(List<int> mixed, List<int>[] lanes, int[] mixedBuffer, int[] laneBuffer, int frames)
    {
        for (var frame = 0; frame < frames; frame++)
        {
            mixed.Add(mixedBuffer[frame]);
            for (var lane = 0; lane < lanes.Length; lane++)
            {
                // laneBuffer is interleaved by frame: with 3 lanes, lane 1 of frame 2 sits at
                // 2*3+1 = 7.
                lanes[lane].Add(laneBuffer[(frame * lanes.Length) + lane]);
            }
        }
    }
}

internal static class SinePhaseTable
{
    public static double SinCycles(double phaseInCycles) => Math.Sin(Math.Tau * phaseInCycles);
}
