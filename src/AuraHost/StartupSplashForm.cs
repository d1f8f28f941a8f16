/*
 * A borderless splash window shows embedded artwork, scaled to fit above a footer strip that holds
 * the current startup stage text and a marquee progress bar. The artwork is decoded once and
 * shared by every instance. Each form keeps its own scaled copy and rebuilds it only when the
 * image area changes size. SetStage repaints just the footer. FollowWindow keeps the splash
 * centered over an owner as that owner moves, resizes or changes visibility. CompleteStartup
 * records completion and then closes the form, and Dispose detaches the owner events.
 */
namespace AuraHost;

internal class StartupSplashForm : Form
{
    private const int FooterHeight = 42;
    /// <summary>
    /// The decoded image is copied into a new Bitmap because GDI+ needs the source stream to stay
    /// open for the lifetime of an image read from it, and this stream is disposed on return.
    /// </summary>
    private static readonly Lazy<Bitmap> Artwork = new(() =>
    {
        using Stream stream = typeof(StartupSplashForm).Assembly.GetManifestResourceStream("AuraHost.Assets.StartupSplash.png")
            ?? throw new InvalidOperationException("Startup artwork resource is missing.");
        using Image source = Image.FromStream(stream);
        return new Bitmap(source);
    });
    private readonly ProgressBar _progress;
    private string _stage;
    private Form? _trackedOwner;
    private Bitmap? _scaledArtwork;

    internal bool StartupCompleted { get; private set; }

    internal StartupSplashForm(string stage)
    {
        _progress = new() { Dock = DockStyle.Bottom, Height = 3, TabStop = false, Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 25 };
        _stage = stage;
        Text = "AURA HOST";
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = MinimizeBox = false;
        BackColor = Color.Black;
        ForeColor = Color.WhiteSmoke;
        Font = new("Segoe UI", 9F);
        DoubleBuffered = true;
        SetStyle(ControlStyles.AllPaintingInWmPaint, true);

        Bitmap artwork = Artwork.Value;
        Rectangle working = Screen.FromPoint(Cursor.Position).WorkingArea;
        int width = Math.Min(720, Math.Max(1, working.Width - 40));
        // Width is capped so that the artwork plus the footer also fits the screen height. For
        // example, a 1920x1040 work area and 1600x900 art give width 720 and client height
        // 405+42=447.
        width = Math.Min(width, Math.Max(1, (working.Height - FooterHeight - 40) * artwork.Width / artwork.Height));
        ClientSize = new(width, (int)Math.Round((double)width * artwork.Height / artwork.Width) + FooterHeight);
        Controls.Add(_progress);
    }

    internal string StageText => _stage;

    internal void FollowWindow(Form owner)
    {
        if (IsDisposed || owner.IsDisposed)
        {
            return;
        }

        // Rewiring only on an owner change stops repeated calls from stacking duplicate handlers.
        if (_trackedOwner != owner)
        {
            UntrackOwner();
            _trackedOwner = owner;
            Owner = owner;
            ShowInTaskbar = false;
            // Manual placement stops CenterScreen from overriding the position set by
            // CenterOverOwner when the form is shown.
            StartPosition = FormStartPosition.Manual;
            owner.LocationChanged += OwnerBoundsChanged;
            owner.SizeChanged += OwnerBoundsChanged;
            owner.VisibleChanged += OwnerBoundsChanged;
        }

        CenterOverOwner();
        if (Visible)
        {
            BringToFront();
        }
    }

    private void OwnerBoundsChanged(object? sender, EventArgs e) => CenterOverOwner();

    private void CenterOverOwner()
    {
        Form? owner = _trackedOwner;
        // While the owner is hidden or minimized, the splash keeps its last position.
        if (owner is null || owner.IsDisposed || !owner.Visible || owner.WindowState == FormWindowState.Minimized)
        {
            return;
        }

        Rectangle area = Screen.FromControl(owner).WorkingArea;
        // Each upper bound is raised to at least the lower bound, because Math.Clamp throws when
        // max < min. A splash wider than the work area is therefore pinned to its left or top
        // edge.
        Location = new(
            Math.Clamp(owner.Left + (owner.Width - Width) / 2, area.Left, Math.Max(area.Left, area.Right - Width)),
            Math.Clamp(owner.Top + (owner.Height - Height) / 2, area.Top, Math.Max(area.Top, area.Bottom - Height)));
    }

    internal void CompleteStartup()
    {
        // The flag is set before closing, so it is already true while close events run, and it is
        // still set when the form is already disposed.
        StartupCompleted = true;
        if (!IsDisposed)
        {
            Close();
        }
    }

    private void UntrackOwner()
    {
        if (_trackedOwner is null)
        {
            return;
        }

        _trackedOwner.LocationChanged -= OwnerBoundsChanged;
        _trackedOwner.SizeChanged -= OwnerBoundsChanged;
        _trackedOwner.VisibleChanged -= OwnerBoundsChanged;
        _trackedOwner = null;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            UntrackOwner();
            _scaledArtwork?.Dispose();
            _scaledArtwork = null;
        }
        base.Dispose(disposing);
    }

    internal void SetStage(string text)
    {
        _stage = text;
        AccessibleDescription = text;
        // Only the footer strip is invalidated. Update paints it at once, even while the UI thread
        // stays busy with startup work.
        Invalidate(new Rectangle(0, Math.Max(0, ClientSize.Height - FooterHeight), ClientSize.Width, FooterHeight));
        if (Visible)
        {
            Update();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // The footer line is kept at 1 or more, so the image area never has zero height.
        int footerY = Math.Max(1, ClientSize.Height - FooterHeight);
        Rectangle imageBounds = new(0, 0, ClientSize.Width, footerY);
        if (e.ClipRectangle.IntersectsWith(imageBounds))
        {
            // The cached bitmap already matches the image area, so it is drawn without further
            // scaling.
            e.Graphics.DrawImageUnscaled(ScaledArtwork(imageBounds.Size), Point.Empty);
        }

        Rectangle footerBounds = new(0, footerY, ClientSize.Width, FooterHeight);
        if (!e.ClipRectangle.IntersectsWith(footerBounds))
        {
            return;
        }

        TextRenderer.DrawText(
            e.Graphics,
            _stage,
            Font,
            new Rectangle(18, footerY, Math.Max(1, ClientSize.Width - 36), FooterHeight - 3),
            ForeColor,
            BackColor,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }

    private Bitmap ScaledArtwork(Size size)
    {
        if (_scaledArtwork is not null && _scaledArtwork.Size == size)
        {
            return _scaledArtwork;
        }

        _scaledArtwork?.Dispose();
        _scaledArtwork = new(Math.Max(1, size.Width), Math.Max(1, size.Height), System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using Graphics graphics = Graphics.FromImage(_scaledArtwork);
        graphics.Clear(Color.Black);
        Bitmap source = Artwork.Value;
        // The smaller ratio fits the art inside the area, letterboxed on black. For example,
        // 720x500 with 1600x900 art gives a ratio of 0.45, so the art is drawn at 720x405 with y
        // offset 47.
        double ratio = Math.Min((double)size.Width / source.Width, (double)size.Height / source.Height);
        int width = Math.Max(1, (int)Math.Round(source.Width * ratio));
        int height = Math.Max(1, (int)Math.Round(source.Height * ratio));
        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        graphics.DrawImage(source, new Rectangle((size.Width - width) / 2, (size.Height - height) / 2, width, height));
        return _scaledArtwork;
    }
}
