/*
 * Holds a window's saved state: revision, position, size, maximized flag and a DPI that defaults
 * to 96. It also keeps string-keyed maps of tab values, double arrays for splits and int arrays
 * for scroll positions.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AuraHost.Services;

internal sealed class UiWindowLayout
{
    public int Revision { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public bool Maximized { get; set; }
    public int Dpi { get; set; } = 96;
    public Dictionary<string, string> Tabs { get; set; } = new();
    public Dictionary<string, double[]> Splits { get; set; } = new();
    public Dictionary<string, int[]> Scrolls { get; set; } = new();
}
