namespace AuraHost;

/// <summary>
/// Common sizing for dialogs: a window is laid out at its design size and its content scrolls when
/// the window is made smaller than that.
/// </summary>
internal static class ResponsiveTileLayout
{
    public static void ConfigureWindow(Form form)
    {
        form.SuspendLayout();
        form.AutoScaleMode = AutoScaleMode.None;
    }

    public static Control Viewport(Control content, Size designSize)
    {
        var viewport = new Panel { Dock = DockStyle.Fill, AutoScroll = true, AutoScrollMinSize = designSize };
        content.Dock = DockStyle.Fill;
        viewport.Controls.Add(content);
        return viewport;
    }

    public static void CompleteWindow(Form form)
    {
        form.ResumeLayout(true);
    }
}
