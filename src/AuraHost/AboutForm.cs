/*
 * Builds an About window that shows the host product name, version and vendor, the firmware
 * status, an engine description and a clickable link, with a logo column beside a text column. The
 * constructor sets the window's properties between the ResponsiveTileLayout ConfigureWindow and
 * CompleteWindow calls. It fills a single-column table row by row using the static label helpers,
 * then wraps the two-column layout in a viewport. The firmware text depends on the connected flag
 * and on whether firmware details were supplied. The logo comes from an embedded resource and is
 * disposed when the form closes.
 */
using AuraHost.Services;

namespace AuraHost;

internal sealed class AboutForm : Form
{
    private const String HostProductName = "LANDEZA AURA HOST SYSTEM";
    private const String HostVendor = "MelreVio (C) 2026";
    private const String VendorUrl = "https://melrevio.example/";
    private const String EngineInformation =
        "Advanced Programmable Generator engine since 2026\r\n" +
        "Wave32 Wavetable synthesizer since 2026\r\n\r\n" +
        "samplingrate\r\n44.1Khz 16bit";
    private const String LogoResourceName = "AuraHost.Assets.AuraLogo.png";
    /// <summary>
    /// Recomputed on every access from HostBuildInfo.Version.
    /// </summary>
    private static String HostVersion => "Version " + HostBuildInfo.Version;
    public AboutForm(FirmwareVersionInfo? firmware, Boolean connected)
    {
        // Properties assigned after this call override anything ConfigureWindow sets on the same
        // properties.
        ResponsiveTileLayout.ConfigureWindow(this);
        Text = "About AURA HOST";
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimumSize = new Size(420, 280);
        MaximizeBox = true;
        MinimizeBox = false;
        ShowInTaskbar = false;
        // With autoscaling off, the sizes below stay fixed pixel values.
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(760, 410);
        Font = new Font("Segoe UI", 9F);

        PictureBox logo = new()
        {
            Dock = DockStyle.Fill,
            SizeMode = PictureBoxSizeMode.Zoom,
            Image = LoadLogo(),
            Margin = new Padding(0, 0, 22, 0)
        };

        TableLayoutPanel text = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 10,
            Margin = Padding.Empty
        };
        // Rows 0 to 8 size to their content, and the tenth row takes the leftover height, so the
        // content stays packed at the top.
        for (Int32 i = 0; i < 9; i++)
        {
            text.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }
        text.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        text.Controls.Add(CreateLabel(HostProductName, 15F, FontStyle.Bold), 0, 0);
        text.Controls.Add(CreateLabel(HostVersion, 10F, FontStyle.Regular), 0, 1);
        text.Controls.Add(CreateLabel(HostVendor, 10F, FontStyle.Regular), 0, 2);
        // Row 3 is a one-pixel divider line with 14 pixels of space above and below it.
        text.Controls.Add(new Panel
        {
            Height = 1,
            Dock = DockStyle.Top,
            BackColor = SystemColors.ControlDark,
            Margin = new Padding(0, 14, 0, 14)
        }, 0, 3);
        text.Controls.Add(CreateLabel("Firmware Information", 11F, FontStyle.Bold), 0, 4);
        text.Controls.Add(CreateLabel(BuildFirmwareText(firmware, connected), 9F, FontStyle.Regular), 0, 5);
        text.Controls.Add(CreateLabel(EngineInformation, 8F, FontStyle.Regular), 0, 6);
        text.Controls.Add(CreateLinkLabel(VendorUrl), 0, 7);

        Button ok = new() { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true, Anchor = AnchorStyles.Right, Margin = new Padding(0, 18, 0, 0) };
        text.Controls.Add(ok, 0, 8);

        TableLayoutPanel outer = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Padding = new Padding(20)
        };
        // The logo column is fixed at 340 pixels, and the text column takes the remaining width.
        outer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 340F));
        outer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        outer.Controls.Add(logo, 0, 0);
        outer.Controls.Add(text, 1, 0);
        AcceptButton = ok;
        // Enter and Escape both trigger the same button, so closing by either key returns
        // DialogResult.OK.
        CancelButton = ok;
        Controls.Add(ResponsiveTileLayout.Viewport(outer, new Size(760, 410)));
        // Disposes the bitmap created by LoadLogo, and the null-conditional covers a missing
        // resource.
        FormClosed += (_, _) => logo.Image?.Dispose();
        ResponsiveTileLayout.CompleteWindow(this);
    }

    /// <summary>
    /// A maximum width of 360 with height 0 lets an auto-sized label wrap at 360 pixels and grow
    /// taller; each label gets its own Font instance.
    /// </summary>
    private static Label CreateLabel(String text, Single size, FontStyle style) => new()
    {
        AutoSize = true,
        MaximumSize = new Size(360, 0),
        Text = text,
        Font = new Font("Segoe UI", size, style),
        Margin = new Padding(0, 0, 0, 7)
    };

    private static LinkLabel CreateLinkLabel(String url)
    {
        LinkLabel label = new()
        {
            AutoSize = true,
            MaximumSize = new Size(360, 0),
            Text = url,
            Font = new Font("Segoe UI", 8F, FontStyle.Regular),
            Margin = new Padding(0, 0, 0, 7),
            LinkBehavior = LinkBehavior.HoverUnderline
        };
        // The link covers the whole text and carries the URL as LinkData for the click handler.
        label.Links.Add(0, url.Length, url);
        label.LinkClicked += (_, e) =>
        {
            if (e.Link?.LinkData is String target)
            {
                // UseShellExecute must be true for a URL to open in the default handler; on .NET
                // Core it defaults to false.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true });
            }
        };
        return label;
    }

    /// <summary>
    /// This covers three cases: not connected, connected with no details, and connected with full
    /// product, version, build and vendor lines.
    /// </summary>
    private static String BuildFirmwareText(FirmwareVersionInfo? firmware, Boolean connected)
    {
        if (!connected)
        {
            return "Status: Not connected\r\nVersion: -\r\nBuild: -";
        }
        if (firmware is null)
        {
            return "Status: Connected / information unavailable\r\nVersion: -\r\nBuild: -";
        }
        return String.Join("\r\n",
            "Status: Connected",
            "Product: " + firmware.ProductName,
            "Version: " + firmware.Version,
            "Build: " + firmware.BuildStamp,
            "Vendor: " + firmware.Vendor + " (C) " + firmware.CopyrightYear);
    }

    private static Image? LoadLogo()
    {
        using Stream? stream = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream(LogoResourceName);
        if (stream is null)
        {
            return null;
        }
        using Image image = Image.FromStream(stream);
        // Image.FromStream needs its stream open for the image's lifetime, so copying into a new
        // Bitmap lets the stream and source image be disposed here.
        return new Bitmap(image);
    }
}
