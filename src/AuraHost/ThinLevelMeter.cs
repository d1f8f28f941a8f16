namespace AuraHost;

/// <summary>A thin horizontal level bar for the mixer rows and PCM lanes.</summary>
internal sealed class ThinLevelMeter : Control
{
    private int _level;

    public ThinLevelMeter()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        Size = new Size(60, 8);
        BackColor = Color.FromArgb(32, 32, 32);
        ForeColor = Color.LimeGreen;
    }

    /// <summary>0-255; the bar repaints only when the level changes.</summary>
    public int Level
    {
        get => _level;
        set
        {
            value = Math.Clamp(value, 0, 255);
            if (value == _level) return;
            _level = value;
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        using var brush = new SolidBrush(ForeColor);
        e.Graphics.FillRectangle(brush, 0, 0, Width * _level / 255, Height);
    }
}
