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
        return 0;
    }
}
