/*
 * Holds the fields of the board's HELLO reply, and the host assembly's three-part version, which
 * falls back to 1.0.0 when the assembly has none.
 */
namespace AuraHost.Services;

/// <summary>The board's answer to HELLO.</summary>
internal sealed record FirmwareVersionInfo(
    string ProductName,
    string Version,
    string BuildStamp,
    string Vendor,
    int CopyrightYear);

internal static class HostBuildInfo
{
    public static string Version { get; } =
        typeof(HostBuildInfo).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
}
