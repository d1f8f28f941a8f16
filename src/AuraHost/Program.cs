using AuraHost.Services;

namespace AuraHost;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // The same executable is the out-of-process native decoder worker.
        if (NativeDecoderProcess.TryRunWorker(args, out var code)) return code;
        GarneTor_Player.ApplicationConfiguration.Initialize();

        using var splash = new StartupSplashForm("Starting AURA HOST...");
        splash.Show();
        // Lets the splash paint before the main window's construction occupies the UI thread.
        Application.DoEvents();
        splash.SetStage("Loading settings and building the main window...");
        Application.DoEvents();
        using var form = new MainForm { StartupSplash = splash };
        form.Shown += (_, _) => splash.FollowWindow(form);
        // The splash follows the form once it is shown and finishes after the form's first paint.
        form.InitialPaintCompleted += (_, _) => splash.CompleteStartup();
        Application.Run(form);
        return 0;
    }
}
