/*
 * Provides MIDI input for Windows through winmm, together with the filter flags and message shape
 * that consumers of that input use. MidiInputPort opens a device by id and starts input. Its
 * native callback unpacks each short data message into a MidiInputMessage and raises
 * MessageReceived. Close stops, resets and closes the handle, and Open closes any earlier handle
 * first. MidiFilterSettings holds per-channel and per-controller flags plus category toggles that
 * mostly pass everything unless SourceFilterEnabled is set, and normalizing restores its arrays to
 * 16 and 128 entries.
 */
using System.Runtime.InteropServices;

namespace AuraHost.Services;

/// <summary>
/// The members that look up an array entry by index expect full-length arrays, since callers can
/// replace the arrays with any length or with null; Normalize or CloneNormalized restores that
/// length.
/// </summary>
internal sealed class MidiFilterSettings
{
    public const int MidiChannelCount = 16;
    public const int ControlChangeCount = 128;

    public bool SourceFilterEnabled { get; set; }
    /// <summary>
    /// Every channel starts enabled, so a fresh instance filters nothing by channel.
    /// </summary>
    public bool[] ChannelEnabled { get; set; } = CreateDefaultChannelEnabled();
    public bool ExpressionEnabled { get; set; } = true;
    public bool DrumChannelEnabled { get; set; } = true;
    public bool VelocityEnabled { get; set; } = true;
    public bool VolumeEnabled { get; set; } = true;
    public bool ToneEnabled { get; set; } = true;
    public bool[] ControlChangeEnabled { get; set; } = CreateDefaultControlChangeEnabled();
    /// <summary>
    /// Takes effect only through AllowsPreNoteProgramChangeSkip, which also requires
    /// SourceFilterEnabled.
    /// </summary>
    public bool IgnoreNextProgramChangeAfterPreNoteProgram { get; set; }

    public static bool[] CreateDefaultChannelEnabled()
    {
        var enabled = new bool[MidiChannelCount];
        Array.Fill(enabled, true);
        return enabled;
    }

    public static bool[] CreateDefaultControlChangeEnabled()
    {
        var enabled = new bool[ControlChangeCount];
        Array.Fill(enabled, true);
        return enabled;
    }

    /// <summary>
    /// The clone gets newly built arrays, so changing an entry in the clone's arrays leaves this
    /// instance's arrays untouched.
    /// </summary>
    public MidiFilterSettings CloneNormalized() =>
        new()
        {
            SourceFilterEnabled = SourceFilterEnabled,
            ChannelEnabled = NormalizeChannelEnabled(ChannelEnabled),
            ExpressionEnabled = ExpressionEnabled,
            DrumChannelEnabled = DrumChannelEnabled,
            VelocityEnabled = VelocityEnabled,
            VolumeEnabled = VolumeEnabled,
            ToneEnabled = ToneEnabled,
            IgnoreNextProgramChangeAfterPreNoteProgram = IgnoreNextProgramChangeAfterPreNoteProgram,
            ControlChangeEnabled = NormalizeControlChangeEnabled(ControlChangeEnabled)
        };

    /// <summary>
    /// Same resizing as CloneNormalized, but replaces this instance's own arrays.
    /// </summary>
    public void Normalize()
    {
        ChannelEnabled = NormalizeChannelEnabled(ChannelEnabled);
        ControlChangeEnabled = NormalizeControlChangeEnabled(ControlChangeEnabled);
    }

    /// <summary>
    /// Unlike the other checks, this ignores SourceFilterEnabled, so a disabled channel is rejected
    /// even with the source filter off. Channels outside 0–15 return false, for example 16 or -1.
    /// </summary>
    public bool AllowsChannel(int midiChannel) =>
        midiChannel is >= 0 and < MidiChannelCount && ChannelEnabled[Math.Clamp(midiChannel, 0, MidiChannelCount - 1)];

    /// <summary>
    /// With the source filter off every category passes; with it on, the matching flag decides. The
    /// next four properties follow the same rule.
    /// </summary>
    public bool AllowsExpression => !SourceFilterEnabled || ExpressionEnabled;

    public bool AllowsDrumChannel => !SourceFilterEnabled || DrumChannelEnabled;

    public bool AllowsVelocity => !SourceFilterEnabled || VelocityEnabled;

    public bool AllowsVolume => !SourceFilterEnabled || VolumeEnabled;

    public bool AllowsTone => !SourceFilterEnabled || ToneEnabled;

    /// <summary>
    /// Reversed from the properties above: this needs the filter on, so with the filter off no skip
    /// happens.
    /// </summary>
    public bool AllowsPreNoteProgramChangeSkip =>
        SourceFilterEnabled && IgnoreNextProgramChangeAfterPreNoteProgram;

    /// <summary>
    /// The byte can reach 255 but is clamped to the last index, so controller 200 reads the entry
    /// for 127.
    /// </summary>
    public bool AllowsControlChange(byte controller) =>
        !SourceFilterEnabled || ControlChangeEnabled[Math.Clamp((int)controller, 0, ControlChangeCount - 1)];

    /// <summary>
    /// Out-of-range input is clamped, so 130 gives "Poly Mode". Numbered ranges count from their
    /// start: 17 gives "General Purpose 2", 81 gives "General Purpose 6", and 49 gives "General
    /// Purpose 2 LSB". Unlisted numbers such as 3 give "Undefined".
    /// </summary>
    public static string ControlChangeName(int controller) =>
        Math.Clamp(controller, 0, 127) switch
        {
            0 => "Bank Select MSB",
            1 => "Modulation Wheel",
            2 => "Breath Controller",
            4 => "Foot Controller",
            5 => "Portamento Time",
            6 => "Data Entry MSB",
            7 => "Channel Volume",
            8 => "Balance",
            10 => "Pan",
            11 => "Expression",
            12 => "Effect Control 1",
            13 => "Effect Control 2",
            >= 16 and <= 19 => "General Purpose " + (controller - 15),
            32 => "Bank Select LSB",
            33 => "Modulation Wheel LSB",
            34 => "Breath Controller LSB",
            36 => "Foot Controller LSB",
            37 => "Portamento Time LSB",
            38 => "Data Entry LSB",
            39 => "Channel Volume LSB",
            40 => "Balance LSB",
            42 => "Pan LSB",
            43 => "Expression LSB",
            44 => "Effect Control 1 LSB",
            45 => "Effect Control 2 LSB",
            >= 48 and <= 51 => "General Purpose " + (controller - 47) + " LSB",
            64 => "Sustain Pedal",
            65 => "Portamento",
            66 => "Sostenuto",
            67 => "Soft Pedal",
            68 => "Legato Footswitch",
            69 => "Hold 2",
            70 => "Sound Controller 1 Variation",
            71 => "Sound Controller 2 Resonance",
            72 => "Sound Controller 3 Release",
            73 => "Sound Controller 4 Attack",
            74 => "Sound Controller 5 Brightness",
            75 => "Sound Controller 6 Decay",
            76 => "Sound Controller 7 Vibrato Rate",
            77 => "Sound Controller 8 Vibrato Depth",
            78 => "Sound Controller 9 Vibrato Delay",
            79 => "Sound Controller 10",
            >= 80 and <= 83 => "General Purpose " + (controller - 75),
            84 => "Portamento Control",
            88 => "High Resolution Velocity Prefix",
            91 => "Effects 1 Reverb Send",
            92 => "Effects 2 Tremolo",
            93 => "Effects 3 Chorus Send",
            94 => "Effects 4 Celeste",
            95 => "Effects 5 Phaser",
            96 => "Data Increment",
            97 => "Data Decrement",
            98 => "NRPN LSB",
            99 => "NRPN MSB",
            100 => "RPN LSB",
            101 => "RPN MSB",
            120 => "All Sound Off",
            121 => "Reset All Controllers",
            122 => "Local Control",
            123 => "All Notes Off",
            124 => "Omni Off",
            125 => "Omni On",
            126 => "Mono Mode",
            127 => "Poly Mode",
            _ => "Undefined"
        };

    /// <summary>
    /// Copies at most 16 entries over an all-true default. A 4-entry source leaves channels 4–15
    /// enabled, a longer source is cut to 16, and null yields all true.
    /// </summary>
    private static bool[] NormalizeChannelEnabled(bool[]? source)
    {
        var enabled = CreateDefaultChannelEnabled();
        if (source is null)
        {
            return enabled;
        }

        Array.Copy(source, enabled, Math.Min(source.Length, enabled.Length));
        return enabled;
    }

    /// <summary>
    /// Same rule for 128 controllers: missing entries default to enabled and extra ones are
    /// dropped.
    /// </summary>
    private static bool[] NormalizeControlChangeEnabled(bool[]? source)
    {
        var enabled = CreateDefaultControlChangeEnabled();
        if (source is null)
        {
            return enabled;
        }

        Array.Copy(source, enabled, Math.Min(source.Length, enabled.Length));
        return enabled;
    }
}

/// <summary>
/// Id is the winmm device index passed to Open, not the position in the list; ToString returns only
/// the name for display.
/// </summary>
internal sealed record MidiInputDeviceInfo(int Id, string Name)
{
    public override string ToString() => Name;
}

/// <summary>
/// The upper nibble of Status is the command and the lower nibble is the channel, so 0x93 gives
/// Command 0x90 and Channel 3. Statuses of 0xF0 and above are system messages and are not channel
/// messages.
/// </summary>
internal readonly record struct MidiInputMessage(byte Status, byte Data1, byte Data2, int Timestamp)
{
    public int Command => Status & 0xF0;
    public int Channel => Status & 0x0F;
    public bool IsChannelMessage => Status is >= 0x80 and <= 0xEF;
}

internal sealed class MidiInputPort : IDisposable
{
    /// <summary>
    /// Tells midiInOpen that the callback argument is a function pointer.
    /// </summary>
    private const uint CallbackFunction = 0x00030000;
    /// <summary>
    /// The winmm message code for an incoming short MIDI message.
    /// </summary>
    private const uint MimData = 0x3C3;

    /// <summary>
    /// Kept in a field so the delegate stays reachable while winmm holds a pointer to it; a
    /// temporary delegate could be collected and leave native code calling freed memory.
    /// </summary>
    private readonly MidiInProc _callback;
    private nint _handle;
    private bool _started;
    private bool _disposed;

    public MidiInputPort()
    {
        _callback = OnMidiIn;
    }

    public event Action<MidiInputMessage>? MessageReceived;

    public bool IsOpen => _handle != nint.Zero;

    /// <summary>
    /// Devices whose capability query fails are skipped, so the returned ids can have gaps.
    /// </summary>
    public static IReadOnlyList<MidiInputDeviceInfo> GetDevices()
    {
        var count = midiInGetNumDevs();
        var devices = new List<MidiInputDeviceInfo>((int)count);

        for (uint i = 0; i < count; i++)
        {
            if (midiInGetDevCaps(new UIntPtr(i), out var caps, (uint)Marshal.SizeOf<MidiInCaps>()) == 0)
            {
                devices.Add(new MidiInputDeviceInfo((int)i, caps.Name));
            }
        }

        return devices;
    }

    /// <summary>
    /// A negative id is opened as device 0. If starting fails, the handle is closed before the
    /// exception, so no half-open port remains.
    /// </summary>
    public void Open(int deviceId)
    {
        ThrowIfDisposed();
        Close();

        var result = midiInOpen(out _handle, (uint)Math.Max(0, deviceId), _callback, nint.Zero, CallbackFunction);
        ThrowOnWinMmError(result, nameof(midiInOpen));

        result = midiInStart(_handle);
        if (result != 0)
        {
            Close();
            ThrowOnWinMmError(result, nameof(midiInStart));
        }

        _started = true;
    }

    /// <summary>
    /// Returns at once when nothing is open, so repeated calls and a call before Open do nothing.
    /// Stop runs only after a successful start; the handle is then reset, closed and zeroed so
    /// IsOpen reads false.
    /// </summary>
    public void Close()
    {
        if (_handle == nint.Zero)
        {
            return;
        }

        if (_started)
        {
            midiInStop(_handle);
            _started = false;
        }

        midiInReset(_handle);
        midiInClose(_handle);
        _handle = nint.Zero;
    }

    /// <summary>
    /// After disposal Open throws ObjectDisposedException, while Close stays callable.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        Close();
        _disposed = true;
    }

    /// <summary>
    /// Called by winmm rather than on the thread that called Open, so MessageReceived handlers run
    /// in that callback context. Every message other than short data is ignored.
    /// </summary>
    private void OnMidiIn(nint handle, uint message, nint instance, nuint parameter1, nuint parameter2)
    {
        if (message != MimData)
        {
            return;
        }

        // The packed word holds status in the low byte, then data1, then data2. For example
        // 0x00407F90 gives status 0x90, data1 0x7F and data2 0x40.
        var packed = parameter1.ToUInt64();
        var status = (byte)(packed & 0xFF);
        var data1 = (byte)((packed >> 8) & 0xFF);
        var data2 = (byte)((packed >> 16) & 0xFF);
        var timestamp = (int)parameter2.ToUInt64();
        MessageReceived?.Invoke(new MidiInputMessage(status, data1, data2, timestamp));
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);

    /// <summary>
    /// Any nonzero result becomes a Win32Exception carrying that code and the failing function's
    /// name.
    /// </summary>
    private static void ThrowOnWinMmError(uint result, string api)
    {
        if (result == 0)
        {
            return;
        }

        throw new System.ComponentModel.Win32Exception((int)result, $"{api} failed: {result}");
    }

    private delegate void MidiInProc(nint handle, uint message, nint instance, nuint parameter1, nuint parameter2);

    /// <summary>
    /// Mirrors the native capabilities record; the name is a fixed 32-character buffer, and its
    /// marshalled size is passed to midiInGetDevCaps.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    private struct MidiInCaps
    {
        public ushort ManufacturerId;
        public ushort ProductId;
        public uint DriverVersion;

        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 32)]
        public string Name;

        public uint Support;
    }

    [System.Runtime.InteropServices.DllImport("winmm.dll")]
    private static extern uint midiInGetNumDevs();

    [System.Runtime.InteropServices.DllImport("winmm.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    private static extern uint midiInGetDevCaps(UIntPtr deviceId, out MidiInCaps caps, uint sizeOfMidiInCaps);

    [System.Runtime.InteropServices.DllImport("winmm.dll")]
    private static extern uint midiInOpen(out nint handle, uint deviceId, MidiInProc callback, nint instance, uint flags);

    [System.Runtime.InteropServices.DllImport("winmm.dll")]
    private static extern uint midiInStart(nint handle);

    [System.Runtime.InteropServices.DllImport("winmm.dll")]
    private static extern uint midiInStop(nint handle);

    [System.Runtime.InteropServices.DllImport("winmm.dll")]
    private static extern uint midiInReset(nint handle);

    [System.Runtime.InteropServices.DllImport("winmm.dll")]
    private static extern uint midiInClose(nint handle);
}
