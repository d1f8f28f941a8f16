namespace AuraHost;

/// <summary>A thin horizontal level bar for the mixer rows and PCM lanes.</summary>
internal sealed class ThinLevelMeter : Control
{
}
