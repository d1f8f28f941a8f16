/*
 * A ListView subclass that turns on double buffering in its constructor.
 */
using System.Windows.Forms;

namespace AuraHost;

internal sealed class BufferedListView : ListView
{
    public BufferedListView()
    {
        DoubleBuffered = true;
    }
}
