namespace AuraHost;

/// <summary>
/// Holds an owner's layout for a block of control updates, so the window repaints once at the end.
/// </summary>
internal sealed class UiPaintBatch : IDisposable
{
    private readonly Control _owner;
    private readonly bool _performLayout;

    public UiPaintBatch(Control owner, bool suspendChildren, bool performLayout)
    {
        _owner = owner;
        _performLayout = performLayout;
        _owner.SuspendLayout();
    }

    public void Dispose() => _owner.ResumeLayout(_performLayout);
}
