/*
 * Delegate types for byte-wide port reads and writes, each addressed by a high and a low port
 * byte.
 */
namespace AuraHost.Services.AyDecoder;

public delegate byte InB(byte porth, byte portl);
public delegate void OutB(byte porth, byte portl, byte value);
