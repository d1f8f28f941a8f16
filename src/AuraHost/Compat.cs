using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// The .NET Core members that the code calls and that net48 (with Polyfill) lacks.
/// </summary>
internal static class NetCoreCompat
{
    extension(nint)
    {
        public static nint Zero => IntPtr.Zero;
        public static int Size => IntPtr.Size;
    }

    extension(nuint value)
    {
        public ulong ToUInt64() => value;
    }

    extension(double)
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    extension(Math)
    {
        public static double Tau => 2 * Math.PI;
    }

    extension(Array)
    {
        public static int MaxLength => 0x7FFFFFC7;

        public static void Fill<T>(T[] array, T value)
        {
            for (var index = 0; index < array.Length; index++) array[index] = value;
        }
    }

    extension(ObjectDisposedException)
    {
        public static void ThrowIf(bool condition, object instance)
        {
            if (condition) throw new ObjectDisposedException(instance.GetType().FullName);
        }
    }

    extension(string)
    {
        public static string Create(IFormatProvider? provider, [InterpolatedStringHandlerArgument(nameof(provider))] ref DefaultInterpolatedStringHandler handler) =>
            handler.ToStringAndClear();
    }

    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode mode) => true;
    }

    /// <summary>The request line is ASCII, which every encoding of the platform writes the same.</summary>
    extension(ProcessStartInfo info)
    {
        public Encoding? StandardInputEncoding
        {
            get => null;
            set { }
        }
    }
}

namespace System.Windows.Forms
{
    /// <summary>DPI modes; Mono's Windows Forms has no per-monitor DPI, so setting one changes nothing.</summary>
    internal enum HighDpiMode
    {
        DpiUnaware,
        SystemAware,
        PerMonitor,
        PerMonitorV2,
        DpiUnawareGdiScaled,
    }
}
