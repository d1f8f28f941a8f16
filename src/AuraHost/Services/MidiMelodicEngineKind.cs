/*
 * Six melodic engine kinds, implicitly numbered zero through five in declaration order.
 */
namespace AuraHost.Services;

internal enum MidiMelodicEngineKind
{
    Wave32,
    PcmWavetable,
    Apg32,
    Pwm32,
    Sid16,
    Organ16
}
