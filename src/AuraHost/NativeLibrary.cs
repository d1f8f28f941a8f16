/*
 * Provides Load, GetExport and Free on top of libdl's dlopen, dlsym and dlclose. A library or
 * symbol that cannot be found raises the matching .NET exception, carrying the dlerror text.
 */
namespace System.Runtime.InteropServices;

/// <summary>
/// NativeLibrary of .NET Core for net48 under Mono on Linux: dlopen, dlsym and dlclose from libdl.
/// </summary>
internal static class NativeLibrary
{
    /// <summary>
    /// RTLD_NOW resolves every symbol when the library loads, not on first use.
    /// </summary>
    private const int RtldNow = 2;

    [DllImport("libdl.so.2")]
    private static extern IntPtr dlopen(string fileName, int flags);

    [DllImport("libdl.so.2")]
    private static extern IntPtr dlsym(IntPtr handle, string symbol);

    [DllImport("libdl.so.2")]
    private static extern int dlclose(IntPtr handle);

    [DllImport("libdl.so.2")]
    private static extern IntPtr dlerror();

    public static IntPtr Load(string libraryPath)
    {
        var handle = dlopen(libraryPath, RtldNow);
        return handle != IntPtr.Zero ? handle : throw new DllNotFoundException($"{libraryPath}: {LastError()}");
    }

    public static IntPtr GetExport(IntPtr handle, string name)
    {
        var address = dlsym(handle, name);
        return address != IntPtr.Zero ? address : throw new EntryPointNotFoundException($"{name}: {LastError()}");
    }

    public static void Free(IntPtr handle)
    {
        // A zero handle is ignored, and dlclose's result is not checked.
        if (handle != IntPtr.Zero) dlclose(handle);
    }

    private static string LastError() => Marshal.PtrToStringAnsi(dlerror()) ?? "unknown error";
}
