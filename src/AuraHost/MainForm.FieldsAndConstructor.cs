/*
 * Holds the main window's shared state and builds the window. The state is kept in parallel arrays
 * sized 32 for output rows, 16 for MIDI channels and 10 for PCM lanes, with one index meaning the
 * same slot across the arrays of each size. It also holds the locks, queues and timers that the
 * live MIDI, logging, metering and playback code share. The constructor runs in a fixed order: it
 * loads the settings, applies them, creates the player and wires its callbacks, then builds the
 * controls, wires the events and attaches layout persistence. It records a cumulative startup time
 * after each step.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Runtime;
using System.Runtime.InteropServices;
using AuraHost.Services;

namespace AuraHost;

public sealed partial class MainForm : Form
{
    private readonly AuraRunClient _client = new();
    private readonly MidiInputPort _midiInputPort = new();
    /// <summary>
    /// Created with a count of one and a maximum of one, so only one sender can hold it at a time,
    /// and a caller can await it without blocking the UI thread.
    /// </summary>
    private readonly SemaphoreSlim _midiInputSendLock = new(1, 1);
    private readonly object _liveMidiStateLock = new();
    private readonly object _liveMidiDispatchLock = new();
    /// <summary>
    /// Each queued message carries a generation number alongside it. The consumer can compare this
    /// number with a current generation before acting on the message.
    /// </summary>
    private readonly Queue<(MidiInputMessage Message, int Generation)> _liveMidiInputQueue = new();
    /// <summary>
    /// Starts as an already completed task, so code that awaits or chains onto the dispatch task
    /// before any dispatch has run goes on at once.
    /// </summary>
    private Task _liveMidiDispatchTask = Task.CompletedTask;
    private readonly CancellationTokenSource _connectionLifetime = new();
    /// <summary>
    /// Kept as an int, not a bool, and starts at 1, so the counters count as dirty before the first
    /// UI refresh.
    /// </summary>
    private int _counterUiDirty = 1;
    private readonly System.Windows.Forms.Timer _autoSendTimer = new();
    private readonly System.Windows.Forms.Timer _logUiTimer = new();
    private readonly ToolTip _toolTip = new();
    private readonly CheckBox[] _channelMuteCheckBoxes = new CheckBox[32];
    private readonly CheckBox[] _channelSoloCheckBoxes = new CheckBox[32];
    private readonly CheckBox[] _channelExCheckBoxes = new CheckBox[32];
    private readonly CheckBox[] _channelAdsrCheckBoxes = new CheckBox[32];
    private readonly CheckBox[] _channelFmNoisePercussionCheckBoxes = new CheckBox[32];
    private readonly ComboBox[] _midiEngineComboBoxes = new ComboBox[32];
    /// <summary>
    /// Every one of the 32 rows starts on the Apg32 engine until a selection changes it.
    /// </summary>
    private readonly MidiMelodicEngineKind[] _midiEngineSelections = Enumerable.Repeat(MidiMelodicEngineKind.Apg32, 32).ToArray();
    private readonly bool[] _channelMuteEnabled = new bool[32];
    private readonly bool[] _channelSoloEnabled = new bool[32];
    private readonly bool[] _channelExEnabled = new bool[32];
    private readonly bool[] _channelAdsrEnabled = new bool[32];
    private readonly bool[] _channelFmNoisePercussionEnabled = new bool[32];
    /// <summary>
    /// Volumes start at 200 and pans at 128 for all 32 rows. The matching user-locked flags start
    /// false.
    /// </summary>
    private readonly byte[] _channelVolumes = Enumerable.Repeat((byte)200, 32).ToArray();
    private readonly bool[] _channelVolumeUserLocked = new bool[32];
    private readonly byte[] _channelPans = Enumerable.Repeat((byte)128, 32).ToArray();
    private readonly bool[] _channelPanUserLocked = new bool[32];
    private readonly NumericUpDown[] _channelVolumeNumerics = new NumericUpDown[32];
    private readonly TrackBar[] _channelPanTrackBars = new TrackBar[32];
    private readonly Button[] _channelToneButtons = new Button[32];
    private readonly Button[] _channelAdsrButtons = new Button[32];
    private readonly NumericUpDown[] _pcmVolumeNumerics = new NumericUpDown[10];
    private readonly TrackBar[] _pcmPanTrackBars = new TrackBar[10];
    private readonly CheckBox[] _pcmMuteCheckBoxes = new CheckBox[10];
    private readonly CheckBox[] _pcmSoloCheckBoxes = new CheckBox[10];
    private readonly ThinLevelMeter[] _channelVolumeMeters = new ThinLevelMeter[32];
    private readonly ThinLevelMeter[] _channelVelocityMeters = new ThinLevelMeter[32];
    private readonly Label[] _channelOutputIndicators = new Label[32];
    private readonly int[] _channelOutputIndicatorLevels = new int[32];
    private readonly ThinLevelMeter[] _pcmLevelMeters = new ThinLevelMeter[10];
    private readonly int[] _displayedChannelVolumeLevels = new int[32];
    private readonly int[] _displayedChannelVelocityLevels = new int[32];
    private readonly int[] _displayedPcmLevels = new int[10];
    private readonly int[] _pcmLevelTargets = new int[10];
    private readonly bool[] _pcmLevelGates = new bool[10];
    private readonly int[] _pcmOscLevelTargets = new int[10];
    private readonly bool[] _pcmOscLevelGates = new bool[10];
    /// <summary>
    /// Starts at -1 for each of the 10 lanes. -1 is not a valid array index, so it cannot be
    /// mistaken for a real track number.
    /// </summary>
    private readonly int[] _pcmOscTrackOwners = Enumerable.Repeat(-1, 10).ToArray();
    private readonly RoutedPlaybackVoiceState[] _routedPlaybackVoiceStates = Enumerable.Range(0, 32).Select(_ => new RoutedPlaybackVoiceState()).ToArray();
    /// <summary>
    /// BuildDefaultExValues runs once per row, so each of the 32 rows gets its own array. Writing
    /// to one row's values leaves the others unchanged.
    /// </summary>
    private readonly byte[][] _channelExValues = Enumerable.Range(0, 32).Select(_ => BuildDefaultExValues()).ToArray();
    private readonly byte[] _channelWave32Presets = new byte[32];
    private readonly bool[] _channelWave32ToneUserLocked = new bool[32];
    /// <summary>What routing loaded into each direct channel's wave memory: a preset number or a user tone; null when not known.</summary>
    private readonly object?[] _routedWave32AppliedPresets = new object?[16];
    private readonly LiveChannelState[] _liveChannelStates = Enumerable.Range(0, 32).Select(_ => new LiveChannelState()).ToArray();
    private readonly byte[] _liveAyRegisters = new byte[16];
    /// <summary>
    /// The source arrays from here on start at -1. That value lies outside the byte range, so the
    /// first real value read from a source always differs from the starting value.
    /// </summary>
    private readonly int[] _sourceChannelWaveforms = Enumerable.Repeat(-1, 16).ToArray();
    private readonly int[] _sourceChannelPwmEnables = Enumerable.Repeat(-1, 16).ToArray();
    private readonly int[] _sourceChannelPwmDuties = Enumerable.Repeat(-1, 16).ToArray();
    private readonly int[] _sourceChannelVelocities = Enumerable.Repeat(-1, 16).ToArray();
    private readonly int[] _sourceChannelGates = Enumerable.Repeat(-1, 16).ToArray();
    private readonly int[] _sourceApgVelocities = Enumerable.Repeat(-1, 32).ToArray();
    private readonly int[] _sourceApgGates = Enumerable.Repeat(-1, 32).ToArray();
    private readonly int[] _sourcePwm32Velocities = Enumerable.Repeat(-1, 32).ToArray();
    private readonly int[] _sourcePwm32Gates = Enumerable.Repeat(-1, 32).ToArray();
    private readonly int[] _sourceSid16Velocities = Enumerable.Repeat(-1, 16).ToArray();
    private readonly int[] _sourceSid16Gates = Enumerable.Repeat(-1, 16).ToArray();
    private readonly int[] _sourceOrgan16Velocities = Enumerable.Repeat(-1, 16).ToArray();
    private readonly int[] _sourceOrgan16Gates = Enumerable.Repeat(-1, 16).ToArray();
    private readonly int[] _sourcePcm5Volumes = Enumerable.Repeat(-1, 10).ToArray();
    private readonly int[] _sourcePcm5Gates = Enumerable.Repeat(-1, 10).ToArray();
    private readonly MidiEngineSlot?[] _sourcePlaybackRestoreSlots = new MidiEngineSlot?[32];
    private readonly bool[] _overloadLimiterActiveRows = new bool[32];
    private readonly bool[] _overloadLimiterSuppressedRows = new bool[32];
    private readonly int[] _sourceAyRegisters = Enumerable.Repeat(-1, 16).ToArray();
    /// <summary>
    /// Pending playback volumes and pans start at the same values as the channel volumes and pans,
    /// 200 and 128. The matching update flags start false, so nothing is pending at startup.
    /// </summary>
    private readonly byte[] _pendingPlaybackVolumes = Enumerable.Repeat((byte)200, 32).ToArray();
    private readonly bool[] _pendingPlaybackVolumeUpdates = new bool[32];
    private readonly byte[] _pendingPlaybackPans = Enumerable.Repeat((byte)128, 32).ToArray();
    private readonly bool[] _pendingPlaybackPanUpdates = new bool[32];
    private readonly bool[] _channelControllerMutedApplied = new bool[32];
    private readonly bool[] _pcmControllerMutedApplied = new bool[10];
    private readonly bool[] _pcmMuteEnabled = new bool[10];
    private readonly bool[] _pcmSoloEnabled = new bool[10];
    /// <summary>
    /// PCM lane volumes start at 255, unlike the 200 used for the 32 output rows.
    /// </summary>
    private readonly byte[] _pcmVolumes = Enumerable.Repeat((byte)255, 10).ToArray();
    private readonly byte[] _pcmPans = Enumerable.Repeat((byte)128, 10).ToArray();
    private int _sourceChannel0Velocity = -1;
    private int _sourceChannel0Gate = -1;
    private readonly Queue<string> _pendingLogLines = new();
    private readonly List<string> _serialLogLines = new();
    private readonly object _liveUiLock = new();
    private readonly object _logLock = new();
    private readonly object _playbackOverloadLock = new();
    private readonly System.Windows.Forms.Timer _liveUiTimer = new();
    private readonly System.Windows.Forms.Timer _meterUiTimer = new();
    private readonly System.Windows.Forms.Timer _deviceLoadTimer = new();
    private readonly System.Windows.Forms.Timer _musicLoadAnimationTimer = new();
    private readonly List<ExControlBinding> _exBindings = new();
    /// <summary>
    /// Builds five markers with slots 1 to 5, named "Phrase 1" to "Phrase 5". The invariant culture
    /// keeps the digits the same under any system locale.
    /// </summary>
    private readonly PhraseMarker[] _phraseMarkers = Enumerable.Range(1, 5)
        .Select(slot => new PhraseMarker { Slot = slot, Name = string.Create(CultureInfo.InvariantCulture, $"Phrase {slot}") })
        .ToArray();
    private readonly ToneLibrary _toneLibrary = new();
    /// <summary>
    /// Compares names case-insensitively, so "Song.vgm" and "SONG.VGM" count as one entry.
    /// </summary>
    private readonly HashSet<string> _toneLibraryExtractedSources = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each of the 32 rows has its own set of ushort offsets, so an offset added twice for one row
    /// is stored only once.
    /// </summary>
    private readonly HashSet<ushort>[] _pendingExOffsets = Enumerable.Range(0, 32).Select(_ => new HashSet<ushort>()).ToArray();
    private readonly bool[] _pendingWave32Presets = new bool[32];
    /// <summary>
    /// Holds 16 sets of 32 sample bytes, all starting at 128. The flags in the matching array start
    /// false, so no sample counts as valid at first.
    /// </summary>
    private readonly byte[][] _waveMemoryQualitySourceSamples = Enumerable.Range(0, 16)
        .Select(_ => Enumerable.Repeat((byte)128, 32).ToArray())
        .ToArray();
    private readonly bool[][] _waveMemoryQualitySourceValid = Enumerable.Range(0, 16)
        .Select(_ => new bool[32])
        .ToArray();
    private readonly byte[] _midiChannelApgWaveforms = Enumerable.Repeat((byte)0, 16).ToArray();
    private readonly byte[] _midiChannelApgDuties = Enumerable.Repeat((byte)128, 16).ToArray();
    private readonly bool[] _midiChannelApgToneUserLocked = new bool[16];
    private readonly byte[] _midiChannelPwm32Duties = Enumerable.Repeat((byte)128, 16).ToArray();
    private readonly byte[] _midiChannelPwm32Flags = new byte[16];
    private readonly byte[] _midiChannelPwm32DutyLfoDepths = new byte[16];
    private readonly byte[] _midiChannelPwm32DutyLfoRates = new byte[16];
    private readonly byte[] _midiChannelPwm32Waveforms = Enumerable.Repeat((byte)0, 16).ToArray();
    private readonly byte[] _midiChannelPwm32PresetIds = new byte[16];
    private readonly bool[] _midiChannelPwm32ToneUserLocked = new bool[16];
    private readonly byte[] _midiChannelSid16Waveforms = Enumerable.Repeat((byte)4, 16).ToArray();
    private readonly byte[] _midiChannelSid16Duties = Enumerable.Repeat((byte)128, 16).ToArray();
    private readonly byte[] _midiChannelSid16FilterCutoffs = new byte[16];
    private readonly bool[] _midiChannelSid16ToneUserLocked = new bool[16];
    private readonly byte[] _midiChannelOrgan16Modes = Enumerable.Repeat((byte)1, 16).ToArray();
    private readonly byte[] _midiChannelOrgan16Presets = new byte[16];
    private readonly byte[] _midiChannelOrgan16RotarySends = new byte[16];
    private readonly byte[] _midiChannelOrgan16Flags = new byte[16];
    private readonly bool[] _midiChannelOrgan16ToneUserLocked = new bool[16];
    private readonly ushort[] _midiChannelPcmWaveSlots = new ushort[16];
    private readonly bool[] _midiChannelPcmWaveToneUserLocked = new bool[16];
    /// <summary>
    /// The live MIDI defaults follow the MIDI conventions: channel volume 100, expression 127, pan
    /// 64 (the middle of 0 to 127) and pitch bend 8192 (the middle of the 14-bit range, meaning no
    /// bend).
    /// </summary>
    private readonly byte[] _liveMidiChannelVolumes = Enumerable.Repeat((byte)100, 16).ToArray();
    private readonly byte[] _liveMidiChannelExpressions = Enumerable.Repeat((byte)127, 16).ToArray();
    /// <summary>
    /// Starts at -1, which no 7-bit expression value can equal, so the first expression check on a
    /// channel always finds a difference.
    /// </summary>
    private readonly int[] _liveMidiLastSentExpressions = Enumerable.Repeat(-1, 16).ToArray();
    private readonly byte[] _liveMidiChannelPans = Enumerable.Repeat((byte)64, 16).ToArray();
    private readonly int[] _liveMidiPitchBends = Enumerable.Repeat(8192, 16).ToArray();
    private readonly int[] _liveMidiPwmPrograms = Enumerable.Repeat(-1, 16).ToArray();
    /// <summary>
    /// The bend range starts at 2 semitones and 0 cents per channel, the usual MIDI default range.
    /// </summary>
    private readonly byte[] _liveMidiPitchBendRangeSemitones = Enumerable.Repeat((byte)2, 16).ToArray();
    private readonly byte[] _liveMidiPitchBendRangeCents = new byte[16];
    private readonly byte[] _liveMidiModulations = new byte[16];
    private readonly byte[] _liveMidiModulationRates = Enumerable.Repeat((byte)64, 16).ToArray();
    /// <summary>
    /// Both RPN bytes start at 127, which selects the MIDI null RPN. Data entry messages then
    /// change no parameter until an RPN is selected.
    /// </summary>
    private readonly byte[] _liveMidiRpnMsbs = Enumerable.Repeat((byte)127, 16).ToArray();
    private readonly byte[] _liveMidiRpnLsbs = Enumerable.Repeat((byte)127, 16).ToArray();
    private readonly Dictionary<int, LiveMidiVoiceState> _liveMidiVoicesByKey = new();
    private readonly Dictionary<ushort, byte> _liveMidiExRegisterValues = new();
    /// <summary>
    /// Maps a route voice byte back to the live voice key. The dictionary above maps that key to
    /// its state.
    /// </summary>
    private readonly Dictionary<byte, int> _liveMidiVoiceKeysByRouteVoice = new();
    private MidiFilterSettings _activeMidiInputFilter = new();
    private bool[] _activeMidiInputChannelEnabled = AuraHostSettings.CreateDefaultMidiInputChannelEnabled();
    private readonly CheckBox[] _midiInputChannelCheckBoxes = new CheckBox[16];
    private readonly CheckBox[] _midiFileChannelCheckBoxes = new CheckBox[16];
    private readonly HashSet<TabPage> _buildingSettingsPages = new();
    private readonly HashSet<TabPage> _buildingLazyTabs = new();
    private readonly HashSet<TabPage> _deferredLazyTabs = new();
    private readonly object _userToneSync = new();
    /// <summary>
    /// Keyed by the route together with the engine, so one route can hold a different user tone for
    /// each engine.
    /// </summary>
    private readonly Dictionary<(int Route, MidiMelodicEngineKind Engine), AuraTonePatch> _selectedUserTones = new();
    private readonly Dictionary<ushort, byte> _userToneParameters = new();
    private readonly HashSet<ushort> _userApgCustomWaveformAddresses = new();
    private readonly Dictionary<ushort, byte> _toneWaveRamShadow = new();
    /// <summary>
    /// Both versions start at -1, a value that cannot equal a real version number, so the first
    /// version compared against them always counts as new.
    /// </summary>
    private long _userToneCacheVersion = -1;
    private long _userToneLiveUploadVersion = -1;
    private readonly SourceVolumeScale[] _volumeScales = Enumerable.Repeat(SourceVolumeScale.Percent, 32).ToArray();
    private readonly int[] _nativeVolumeSelections = Enumerable.Repeat(-1, 32).ToArray();
    private SourceVolumeScale _pcmVolumeScale = SourceVolumeScale.BusPercent;
    private readonly int[] _pcmNativeVolumeSelections = Enumerable.Repeat(-1, 10).ToArray();
    private readonly NumericUpDown[] _systemHostPresetRhythmSlotNumerics = new NumericUpDown[10];
    private readonly NumericUpDown[] _systemMidiPcmDrumToneGainNumerics = new NumericUpDown[10];
    private readonly Dictionary<string, NumericUpDown> _systemChipFrequencyTrimNumerics = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, NumericUpDown> _systemVgmPcmSourceGainNumerics = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, NumericUpDown> _systemApgSourceGainNumerics = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, NumericUpDown> _systemWave32SourceGainNumerics = new(StringComparer.OrdinalIgnoreCase);
    private readonly CheckBox[] _midiPcmDrumToneCheckBoxes = new CheckBox[10];
    /// <summary>
    /// These fields are volatile so that reads from other threads see the latest values written.
    /// </summary>
    private volatile int _playbackSpeedPercent = 100;
    private volatile bool _playbackOverloadLimiterEnabled = true;
    private volatile int _playbackOverloadThresholdPercent = 90;
    private volatile int _playbackOverloadPolyphonyLimit = 32;
    private string _playbackOverloadLoadDetailText = string.Empty;
    private Task _deviceLoadPollTask = Task.CompletedTask;
    private PcmDrumPack _pcmDrumFlashPack = PcmDrumPack.Empty();
    private readonly ComboBox[] _pcmDrumFlashToneSlotComboBoxes = new ComboBox[10];
    private readonly CheckBox[] _pcmDrumFlashTonePitchCheckBoxes = new CheckBox[10];
    private readonly CheckBox[] _pcmDrumFlashToneOriginalCheckBoxes = new CheckBox[10];
    /// <summary>
    /// Keyed by the source file name and the track number. The tuple compares strings with the
    /// default equality, which is case-sensitive.
    /// </summary>
    private readonly Dictionary<(string SourceFile, int Track), FmPitchChannelDisplayState> _fmPitchChannelStates = new();
    private int _fmPitchTraceSample = -1;
    private string _rawSenderText = "b030004000500060007ff0800003c016e0201";
    private readonly bool[] _meterGateSnapshot = new bool[32];
    private readonly int[] _meterVelocitySnapshot = new int[32];
    private readonly bool[] _meterPcm5GateSnapshot = new bool[10];
    private readonly bool[] _meterPcmOscGateSnapshot = new bool[10];
    private readonly int[] _meterPcmOscLevelSnapshot = new int[10];
    private readonly int[] _meterPendingVolumeSnapshot = Enumerable.Repeat(-1, 32).ToArray();
    private readonly int[] _livePendingVolumeSnapshot = Enumerable.Repeat(-1, 32).ToArray();
    private readonly int[] _livePendingPanSnapshot = Enumerable.Repeat(-1, 32).ToArray();
    private readonly List<PlaylistEntry> _playlist = new();
    private int _pendingPlaylistStartIndex = -1;
    private readonly SemaphoreSlim _channelControllerApplyLock = new(1, 1);
    private readonly object _playbackProgressUiLock = new();
    private readonly List<TabControl> _musicLoadLockedTabs = new();
    private readonly Stopwatch _musicLoadAnimationStopwatch = new();
    private string _musicLoadAnimationText = string.Empty;
    private DateTime _lastAuraRunAudioActivityUtc = DateTime.MinValue;
    private int _loadedMidiEngineSelectionVersion = -1;
    private byte _masterVolume = 200;
    private byte _dacEqLow = 127;
    private byte _dacEqMid = 127;
    private byte _dacEqHigh = 127;
    private int _melodyGainPercent = 100;
    private int _wave32GainPercent = 100;
    private int _sidGainPercent = 100;
    private int _organGainPercent = 100;
    private int _midiDrumGainPercent = 100;
    private int _pcmGainPercent = 100;
    private int _dpcmGainPercent = 100;
    private int _ddaGainPercent = 100;
    private int _piecePcmGainPercent = 100;
    private int _ymFmHostPcmGainPercent = 100;
    private int _ym2151HostPcmGainPercent = 100;
    private int _vgmNativePcmGainPercent = 100;
    private IReadOnlyDictionary<string, int> _vgmPcmSourceGainPercent = AuraHostSettings.CreateDefaultVgmPcmSourceGainPercent();
    private IReadOnlyDictionary<string, int> _apgSourceGainPercent = AuraHostSettings.CreateDefaultApgSourceGainPercent();
    private IReadOnlyDictionary<string, int> _wave32SourceGainPercent = AuraHostSettings.CreateDefaultWave32SourceGainPercent();
    private int _c140PitchScalePercent = 100;
    private int[] _midiPcmDrumToneGainPercent = AuraHostSettings.CreateDefaultMidiPcmDrumToneGainPercent();
    private bool _lowRatePcmUpconvertEnabled = true;
    private int _playlistCurrentIndex = -1;
    private bool _toneLibrarySortAscending = true;
    private WaveMemoryQualityMode _waveMemoryQualityMode = WaveMemoryQualityMode.Normal;

    /// <summary>
    /// Holds startup trace entries for code outside this class to read.
    /// </summary>
    internal List<string> StartupSequenceTrace { get; } = new();

    /// <summary>
    /// Uses ordinal comparison. Each value is the total milliseconds since the constructor started,
    /// not the length of a single step.
    /// </summary>
    internal Dictionary<string, long> StartupTimingsMs { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// A one-permit semaphore, like the MIDI send lock, that guards changes to the drum mode.
    /// </summary>
    private readonly SemaphoreSlim _liveMidiDrumModeLock = new(1, 1);
    /// <summary>
    /// Holds one drum serial per MIDI channel. The pending cutoff queue stores three-value tuples
    /// with no field names.
    /// </summary>
    private readonly long[] _liveMidiDrumSerials = new long[16];
    private readonly Queue<(int, long, int)> _liveMidiPendingDrumCutoffs = new();
    private int _masterDisplayMaximum = 100;

    public MainForm()
    {
        // Because the stopwatch is never reset, each timing is cumulative. For example, if loading
        // settings takes 12 ms and applying them takes 3 ms, "settings" reads 12 and
        // "runtime-settings" reads 15.
        var startupStopwatch = Stopwatch.StartNew();
        // The settings must be loaded first, because the next call applies them to the runtime and
        // later steps use _settings.
        _settings = AuraHostSettings.LoadOrCreate();
        StartupTimingsMs["settings"] = startupStopwatch.ElapsedMilliseconds;
        ApplySystemSettingsToRuntime();
        StartupTimingsMs["runtime-settings"] = startupStopwatch.ElapsedMilliseconds;

        // The player is created around the shared client and gets its callbacks here, before any
        // controls exist, so it is fully wired before any UI event can start playback.
        _player = new VgmPlayer(_client);
        // These callbacks are method groups on this form, so the player calls back into the form's
        // current state each time it needs setup writes, loop writes, write transforms or PCM lane
        // mute, volume and pan.
        _player.PlaybackSetupWritesProvider = BuildPlaybackSetupWrites;
        _player.LoopBoundaryWritesProvider = BuildPlaybackLoopBoundaryWrites;
        _player.PlaybackWriteTransform = TransformPlaybackWrites;
        _player.PcmPathMutedProvider = IsPcmPlaybackPathMuted;
        _player.PcmPathLaneMutedProvider = IsPcmPlaybackPathMuted;
        _player.PcmPathLaneVolumeProvider = PcmPlaybackPathVolume;
        _player.PcmPathLanePanProvider = PcmPlaybackPathPan;
        // Each lambda reads its field when the player calls it, not when it is assigned. A later
        // change to a gain percent therefore takes effect without wiring the callback again.
        _player.PcmGainPercentProvider = () => _pcmGainPercent;
        _player.DpcmGainPercentProvider = () => _dpcmGainPercent;
        _player.DdaGainPercentProvider = () => _ddaGainPercent;
        _player.PiecePcmGainPercentProvider = () => _piecePcmGainPercent;
        _player.PcmPlaybackAlignmentMsProvider = () => _pcmPlaybackAlignmentMs;
        _player.PcmDrumSlotGainPercentProvider = PcmDrumSlotGainPercent;
        StartupTimingsMs["player"] = startupStopwatch.ElapsedMilliseconds;

        // The controls must exist before the next steps, which attach event handlers and layout
        // persistence to them.
        InitializeComponent();
        StartupTimingsMs["components"] = startupStopwatch.ElapsedMilliseconds;

        WireEvents();
        // Attaches layout persistence under the key "main" using the loaded settings. Its callback
        // saves through SaveSettingsFile.
        UiLayoutPersistence.Attach(this, "main", _settings, () => SaveSettingsFile());
        StartupTimingsMs["events"] = startupStopwatch.ElapsedMilliseconds;
    }
}
