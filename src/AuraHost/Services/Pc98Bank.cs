/*
 * Immutable record holding a bank name, path and error text.
 */
namespace AuraHost.Services;

internal sealed record Pc98Bank(string Name, string Path, string Error);
