/*
 * Holds per-category counts of a device's active voices and condenses them into a one-line status
 * string.
 */
namespace AuraHost.Services;

internal sealed record AuraDeviceLoadBreakdown(
    int TotalActive           ,
    int CostScore             ,
    int DirectSquareActive    ,
    int DirectWave32Active    ,
    int DirectOtherActive     ,
    int ApgSquareActive       ,
    int ApgWave32Active       ,
    int ApgOtherActive        ,
    int Pwm32Active           ,
    int Sid16Active           ,
    int Organ16Active         ,
    int Pcm5Active            ,
    int PcmDrumActive         ,
    int PcmOscActive          ,
    int EfxActive             ,
    int PcmQueued      = -1   ,
    int PcmUnderflows  = -1   ,
    int PcmDrops       = -1   )
{
    public string ToCompactString()
    {
        // Direct and APG counts merge per waveform and the three PCM kinds sum, so 2 direct plus 1
        // APG square voices print as SQ3; Other, Sid16 and Organ16 counts are not printed.
        int square = DirectSquareActive + ApgSquareActive;
        int wave32 = DirectWave32Active + ApgWave32Active;
        int pcm = Pcm5Active + PcmDrumActive + PcmOscActive;
        string text = System.FormattableString.Invariant(
            $"V{TotalActive} C{CostScore} SQ{square} W32{wave32} PWM{Pwm32Active} PCM{pcm}");
        if (EfxActive > 0)
        {
            text += " EFX";
        }

        // The -1 defaults mark FIFO figures as not supplied, which suppresses this suffix.
        if (PcmOscActive > 0 && PcmQueued >= 0)
        {
            text += $" FIFO{PcmQueued} U{PcmUnderflows} D{PcmDrops}";
        }

        return text;
    }
}
