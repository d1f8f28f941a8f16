/*
 * Puts a form back at its saved size and place when those bounds still overlap some screen's
 * working area, and on closing stores its normal bounds, maximized flag, DPI and a revision
 * counted up from the layout read at attach (1 if there was none) under the same key, then calls
 * save.
 */
using AuraHost.Services;

namespace AuraHost;

/// <summary>
/// Restores a window's saved bounds when it loads and records them again when it closes.
/// </summary>
internal static class UiLayoutPersistence
{
    public static void Attach(Form form, string key, AuraHostSettings settings, Action save)
    {
        if (settings.Windows.TryGetValue(key, out var layout) && layout.Width > 0 && layout.Height > 0)
        {
            var bounds = new Rectangle(layout.X, layout.Y, layout.Width, layout.Height);
            if (Screen.AllScreens.Any(screen => screen.WorkingArea.IntersectsWith(bounds)))
            {
                form.StartPosition = FormStartPosition.Manual;
                form.Bounds = bounds;
                if (layout.Maximized) form.WindowState = FormWindowState.Maximized;
            }
        }

        form.FormClosing += (_, _) =>
        {
            // When maximized or minimized, RestoreBounds gives the normal-state rectangle, so the
            // stored size is the unmaximized one and Maximized records the state separately.
            var bounds = form.WindowState == FormWindowState.Normal ? form.Bounds : form.RestoreBounds;
            settings.Windows[key] = new UiWindowLayout
            {
                Revision = layout?.Revision + 1 ?? 1,
                X = bounds.X,
                Y = bounds.Y,
                Width = bounds.Width,
                Height = bounds.Height,
                Maximized = form.WindowState == FormWindowState.Maximized,
                Dpi = (int)form.CreateGraphics().DpiX,
            };
            save();
        };
    }
}
