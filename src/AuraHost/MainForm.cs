/*
 * Holds the constants and instance state of the main window: timing limits and timeouts, channel
 * and slot counts, MIDI input mode labels, the music file dialog filter, a user32 SendMessage
 * import with two edit-control message codes, and fields for the window's controls and its
 * playback, connection and MIDI state. Control fields are nullable and start as null, so code that
 * reads them must allow for a control that has not been created yet. Some flags are volatile, so
 * plain reads and writes are seen across threads. Some "in progress" flags are ints, which
 * Interlocked calls accept and bool does not.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AuraHost.Services;
using Microsoft.Win32;

namespace AuraHost;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// These are two separate serial log caps: 10000 lines in total and 160 lines in one flush.
    /// Changing one does not change the other.
    /// </summary>
    private const int MaxSerialLogLines = 10000;
    private const int MaxSerialLogFlushLines = 160;
    /// <summary>
    /// At 100 ms there are ten flushes a second. At 16 ms there are about 62.5, close to one per
    /// frame on a 60 Hz display.
    /// </summary>
    private const int DefaultSerialLogFlushIntervalMs = 100;
    private const int FastSerialLogFlushIntervalMs = 16;
    /// <summary>
    /// All three sync timeouts are 10000 ms, which is ten seconds. Each is its own constant, so
    /// changing one leaves the other two as they are.
    /// </summary>
    private const int ManualConnectSyncTimeoutMs = 10000;
    private const int StartupConnectSyncTimeoutMs = 10000;
    private const int RunReauthSyncTimeoutMs = 10000;
    /// <summary>
    /// 1200 ms is 1.2 seconds, much shorter than the ten-second sync timeouts above it.
    /// </summary>
    private const int DeviceLedCommandTimeoutMs = 1200;
    /// <summary>
    /// 285000 ms is 285 seconds, or four minutes and 45 seconds.
    /// </summary>
    private const int AuraRunReauthAfterSilenceMs = 285000;
    private const int DeviceLoadWatchdogIntervalMs = 1000;
    /// <summary>
    /// 66 ms gives about 15 register dump flushes a second (1000 / 66 ≈ 15.2). The 1000 ms watchdog
    /// interval above it gives one tick a second.
    /// </summary>
    private const int LiveRegisterDumpFlushIntervalMs = 66;
    /// <summary>
    /// These are Win32 edit-control messages. 0x00CE is EM_GETFIRSTVISIBLELINE, which returns the
    /// zero-based index of the topmost visible line. 0x00B6 is EM_LINESCROLL, which scrolls by the
    /// number of characters in wParam and the number of lines in lParam.
    /// </summary>
    private const int TextBoxGetFirstVisibleLineMessage = 0x00CE;
    private const int TextBoxLineScrollMessage = 0x00B6;
    /// <summary>
    /// This is the raw user32 SendMessage. wParam, lParam and the result are all pointer-sized, so
    /// one signature works in both 32- and 64-bit processes. A line count goes in as new IntPtr(n),
    /// and a returned index comes back out through ToInt32.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SendMessage")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    /// <summary>
    /// There are three distinct taskbar ID strings, one for each tool window. Windows groups
    /// taskbar buttons by application ID, so windows with different IDs get separate buttons.
    /// </summary>
    private const string DeviceSettingsTaskbarAppId = "AURAHost.DeviceSettings.AuraIcon";
    private const string RawSenderTaskbarAppId = "AURAHost.RawSender.AuraIcon";
    private const string SerialLogTaskbarAppId = "AURAHost.SerialLog.AuraIcon";
    /// <summary>
    /// An embedded resource name is the default namespace, the folder path and the file name joined
    /// with dots. Moving or renaming LOGO.ico therefore changes the string needed here.
    /// </summary>
    private const string ApplicationIconResourceName = "AuraHost.Assets.LOGO.ico";
    private const string AppWindowTitle = "AURA HOST";
    private const string MinimumApgCustomToneFirmwareVersion = "1.016";
    /// <summary>
    /// The total of 32 is 16 wave channels plus 16 MIDI channels. None of the three is computed
    /// from the others, so changing one count does not update the rest.
    /// </summary>
    private const int ChannelCount = 32;
    private const int WaveChannelCount = 16;
    private const int MidiChannelCount = 16;
    /// <summary>
    /// These mode labels are plain text, so any match against them is exact. In MIDI, OMNI means
    /// receiving on all 16 channels; the second label names a per-channel filter instead.
    /// </summary>
    private const string MidiInputModeKeyboardOmni = "MIDI Keyboard Mode (OMNI)";
    private const string MidiInputModeChannelFilter = "MIDI Input Mode";
    /// <summary>
    /// MIDI pitch bend is a 14-bit value from 0 to 16383, with 0x2000 (8192) as the centre, meaning
    /// no bend. For example, 12288 is 4096 above centre, which is half of the full upward travel.
    /// With the default range of 2 semitones, that works out to one semitone up.
    /// </summary>
    private const int LiveMidiPitchBendCenter = 0x2000;
    private const byte LiveMidiDefaultPitchBendRangeSemitones = 2;
    private const int LiveMidiExpressionControllerQuantum = 1;
    /// <summary>
    /// This is a double, so arithmetic that uses it runs in floating point rather than integer
    /// division. 4096 is half of the 8192 pitch bend centre.
    /// </summary>
    private const double LiveMidiPitchDetuneScale = 4096.0;
    private const int DefaultOverloadLimiterThresholdPercent = 90;
    /// <summary>
    /// The default polyphony limit of 32 is the same as ChannelCount.
    /// </summary>
    private const int DefaultOverloadLimiterPolyphonyLimit = 32;
    private const int OverloadLimiterReleaseMarginPercent = 15;
    /// <summary>
    /// Both PCM control counts are 10, so valid indexes run from 0 to 9. PcmPrimaryControlIndex 0
    /// is the first of them.
    /// </summary>
    private const int Pcm5ControlCount = 10;
    private const int PcmControlCount = 10;
    private const int PcmPrimaryControlIndex = 0;
    private const int PcmPlaybackPathCount = 4;
    /// <summary>
    /// Width in pixels of the transport buttons (Play, Stop, track and playlist buttons).
    /// </summary>
    private const int PlaybackButtonWidth = 72;
    private const int ChannelMeterReleaseStep = 24;
    /// <summary>
    /// 16 ms is about 62.5 meter updates a second, the same rate as the fast serial log flush.
    /// </summary>
    private const int MeterUiIntervalMs = 16;
    private const int PhraseMemorySlotCount = 5;
    /// <summary>
    /// 1048576 bytes is exactly 1 MiB (1024 × 1024). 966656 bytes is 944 KiB, which is 81920 bytes
    /// (80 KiB) less.
    /// </summary>
    private const int PcmDrumFlashTargetBytes = 1048576;
    private const int PcmDrumFlashBankBytes = 966656;
    private const string MidiPcmDrumApgBalanceText = "PCM 240% melody";
    /// <summary>
    /// The two envelope values sit at opposite ends of the byte range: 0, and 255, which is
    /// byte.MaxValue.
    /// </summary>
    private const byte ToneEnvelopeDisabledZero = 0;
    private const byte ToneEnvelopeDisabledSustain = 255;
    /// <summary>
    /// This is a WinForms FileDialog filter: descriptions and patterns alternate, separated by "|",
    /// and patterns within one entry are separated by ";". Each concatenated piece except the last
    /// ends in "|". Dropping one would merge two entries and pair every later description with the
    /// wrong pattern. The first entry gathers every extension listed in the later entries, so it is
    /// the view shown first while FilterIndex stays at its default of 1. Some extensions, such as
    /// *.m3u and *.gbs, appear in several entries, which the format allows.
    /// </summary>
    private const string MusicFileDialogFilter =
        "Music files (*.vgm;*.vgz;*.s98;*.mdx;*.mod;*.xm;*.it;*.s3m;*.opi;*.ovi;*.ozi;*.m;*.m2;*.mz;*.mml;*.fur;*.wav;*.sdg;*.mid;*.midi;*.m3u;*.nsf;*.sid;*.pd;*.pmd;*.gb;*.hes;*.gbs;*.kss;*.ay;*.asc;*.fls;*.ftc;*.fxm;*.gtr;*.psc;*.psg;*.pt1;*.pt2;*.pt3;*.rsf;*.sqt;*.stc;*.stp;*.vtx;*.ym;*.yrg)|" +
        "*.vgm;*.vgz;*.s98;*.mdx;*.mod;*.xm;*.it;*.s3m;*.opi;*.ovi;*.ozi;*.m;*.m2;*.mz;*.mml;*.fur;*.wav;*.sdg;*.mid;*.midi;*.m3u;*.nsf;*.sid;*.pd;*.pmd;*.gb;*.hes;*.gbs;*.kss;*.ay;*.asc;*.fls;*.ftc;*.fxm;*.gtr;*.psc;*.psg;*.pt1;*.pt2;*.pt3;*.rsf;*.sqt;*.stc;*.stp;*.vtx;*.ym;*.yrg|" +
        "MUSIC.COM MML files (*.mml)|*.mml|" +
        "Furnace files (*.fur)|*.fur|" +
        "WAV/SDG PCM files (*.wav;*.sdg)|*.wav;*.sdg|" +
        "VGM/S98 files (*.vgm;*.vgz;*.s98)|*.vgm;*.vgz;*.s98|" +
        "MIDI files (*.mid;*.midi)|*.mid;*.midi|" +
        "M3U track files (*.m3u)|*.m3u|" +
        "SID files (*.sid)|*.sid|" +
        "P/ECE PWM files (*.pd;*.pmd)|*.pd;*.pmd|" +
        "Game Boy files (*.gb;*.gbs;*.m3u)|*.gb;*.gbs;*.m3u|" +
        "Hardware music files (*.hes;*.gbs;*.kss;*.m3u)|*.hes;*.gbs;*.kss;*.m3u|" +
        "AY/PSG tracker files (*.ay;*.asc;*.fls;*.ftc;*.fxm;*.gtr;*.psc;*.psg;*.pt1;*.pt2;*.pt3;*.rsf;*.sqt;*.stc;*.stp;*.vtx;*.ym;*.yrg)|*.ay;*.asc;*.fls;*.ftc;*.fxm;*.gtr;*.psc;*.psg;*.pt1;*.pt2;*.pt3;*.rsf;*.sqt;*.stc;*.stp;*.vtx;*.ym;*.yrg|" +
        "PC-98 FMP/PMD files (*.opi;*.ovi;*.ozi;*.m;*.m2;*.mz)|*.opi;*.ovi;*.ozi;*.m;*.m2;*.mz|" +
        "Tracker modules (*.mod;*.xm;*.it;*.s3m)|*.mod;*.xm;*.it;*.s3m|" +
        "X68000 MDX files (*.mdx)|*.mdx|" +
        "NSF files (*.nsf)|*.nsf|" +
        "All files (*.*)|*.*";
    /// <summary>
    /// This uses the same filter format with two entries: Furnace files, then all files.
    /// </summary>
    private const string FurnaceFileDialogFilter =
        "Furnace files (*.fur)|*.fur|" +
        "All files (*.*)|*.*";

    /// <summary>
    /// Because this field is readonly, it can be assigned only during construction, so one player
    /// instance serves the form for its whole life.
    /// </summary>
    private readonly VgmPlayer _player;
    private CancellationTokenSource? _startupConnectionCancellation;
    /// <summary>
    /// Awaiting a stored Task&lt;bool&gt; again returns the same result; it does not run the
    /// connection attempt a second time.
    /// </summary>
    private Task<bool>? _connectionAttemptTask;
    private AuraDeviceLoadInfo? _pendingDeviceLoad;
    private int _liveMidiPlaybackEpoch;
    /// <summary>
    /// volatile makes a write on one thread visible to reads on other threads without a lock. A
    /// read followed by a write is still two separate steps, not one atomic operation.
    /// </summary>
    private volatile bool _liveMidiNeedsSetupAfterPlayback;
    private bool _liveMidiStartDeferredForPlayback;
    private bool _liveMidiDispatchRunning;
    /// <summary>
    /// Control fields from here on are nullable and start as null. Nullable analysis requires a
    /// check or a null-forgiving operator before any member of one is used.
    /// </summary>
    private Label? _midiEngineStatusLabel;
    private Label? _exStatusLabel;
    private CheckBox? _keepUserMidiEngineSelectionCheckBox;
    private CheckBox? _volumeOnLoadOnlyCheckBox;
    /// <summary>
    /// A control's Checked property may be read only on the thread that created the control. This
    /// volatile bool, next to its checkbox, can be read from any thread.
    /// </summary>
    private volatile bool _volumeOnLoadOnly;
    private CheckBox? _keepUserMidiToneSelectionCheckBox;
    private CheckBox? _autoLoadChannelContainerCheckBox;
    private Button? _loadChannelContainerButton;
    private Button? _saveChannelContainerButton;
    private TreeView? _scaleTreeView;
    private Label? _scaleStatusLabel;
    private bool _activeMidiInputChannelFilterEnabled;
    private bool _activeMidiInputFollowChannel1;
    private bool _midiInputSettingsPendingUntilStop;
    private ComboBox? _portComboBox;
    private Button? _refreshPortsButton;
    private Button? _connectButton;
    /// <summary>
    /// Icon is IDisposable and keeps its GDI handle until it is disposed.
    /// </summary>
    private Icon? _applicationIcon;
    private CheckBox? _autoConnectCheckBox;
    private ComboBox? _midiInputDeviceComboBox;
    private CheckBox? _midiInputEnabledCheckBox;
    private ComboBox? _midiInputModeComboBox;
    private CheckBox? _midiInputFollowChannel1CheckBox;
    private Label? _midiInputKeyboardModeLabel;
    private GroupBox? _midiInputChannelGroup;
    private CheckBox? _midiInputSourceFilterEnabledCheckBox;
    private CheckBox? _midiInputFilterExpressionCheckBox;
    private CheckBox? _midiInputFilterDrumChannelCheckBox;
    private CheckBox? _midiInputFilterVelocityCheckBox;
    private CheckBox? _midiInputFilterVolumeCheckBox;
    private CheckBox? _midiInputFilterToneCheckBox;
    private CheckBox? _midiInputFilterIgnoreNextProgramChangeCheckBox;
    private Label? _midiInputControlChangeSummaryLabel;
    private Button? _midiInputControlChangeEditButton;
    private CheckBox? _midiSourceFilterEnabledCheckBox;
    private CheckBox? _midiFilterExpressionCheckBox;
    private CheckBox? _midiFilterDrumChannelCheckBox;
    private CheckBox? _midiFilterVelocityCheckBox;
    private CheckBox? _midiFilterVolumeCheckBox;
    private CheckBox? _midiFilterToneCheckBox;
    private CheckBox? _midiFilterIgnoreNextProgramChangeCheckBox;
    private Label? _midiFilterControlChangeSummaryLabel;
    private Button? _midiFilterControlChangeEditButton;
    private NumericUpDown? _systemMelodyGainNumeric;
    private NumericUpDown? _systemWave32GainNumeric;
    private NumericUpDown? _systemSidGainNumeric;
    private NumericUpDown? _systemOrganGainNumeric;
    private NumericUpDown? _systemMidiDrumGainNumeric;
    private NumericUpDown? _systemPcmGainNumeric;
    private NumericUpDown? _systemDpcmGainNumeric;
    private NumericUpDown? _systemDdaGainNumeric;
    private NumericUpDown? _systemPiecePcmGainNumeric;
    private NumericUpDown? _systemYmFmHostPcmGainNumeric;
    private NumericUpDown? _systemS98FmDataVolumeBiasNumeric;
    private NumericUpDown? _systemYm2151HostPcmGainNumeric;
    private NumericUpDown? _systemVgmNativePcmGainNumeric;
    private NumericUpDown? _systemPcmPlaybackAlignmentNumeric;
    private TextBox? _systemPcmDrumDefinitionPathTextBox;
    private Button? _systemPcmDrumDefinitionBrowseButton;
    private Button? _systemPcmDrumDefinitionDefaultButton;
    private CheckBox? _systemDeviceLedOffWhileConnectedCheckBox;
    private CheckBox? _systemVgmFmPitchAdsrEmulationCheckBox;
    private CheckBox? _systemYm2413Vrc7HostPcmCheckBox;
    private CheckBox? _systemOplHostPcmCheckBox;
    private CheckBox? _systemYmFmHostPcmCheckBox;
    private CheckBox? _systemC352PcmOutputCheckBox;
    private CheckBox? _systemLowRatePcmUpconvertCheckBox;
    private CheckBox? _systemWaveMemoryQualityFilterCheckBox;
    private ComboBox? _systemWaveMemoryQualityComboBox;
    private Button? _deleteSettingsFileButton;
    private ToolStripMenuItem? _deviceSettingsMenuItem;
    private ToolStripMenuItem? _rawSenderMenuItem;
    private ToolStripMenuItem? _serialLogMenuItem;
    private ToolStripMenuItem? _openFurMenuItem;
    private ToolStripMenuItem? _aboutMenuItem;
    private ToolStripMenuItem? _quickHelpMenuItem;
    private QuickHelpForm? _quickHelpForm;
    private Label? _syncStatusLabel;
    private Label? _polyphonyWarningLabel;
    private Label? _deviceSettingsStatusLabel;
    private Label? _counterLabel;
    private Control? _hostMainPanel;
    private Control? _rawRunPanel;
    private Form? _deviceSettingsForm;
    private Form? _rawSenderForm;
    private Form? _serialLogForm;
    private NumericUpDown? _masterVolumeNumeric;
    private NumericUpDown? _dacEqLowNumeric;
    private NumericUpDown? _dacEqMidNumeric;
    private NumericUpDown? _dacEqHighNumeric;
    private NumericUpDown? _selectedExChannelNumeric;
    private NumericUpDown? _wave32PresetNumeric;
    private TextBox? _vgmPathTextBox;
    private Label? _vgmStatusLabel;
    private Label? _chipStatusLabel;
    private Button? _loadVgmButton;
    private Button? _saveGeneratedMmlVgmButton;
    private Button? _playButton;
    private Button? _reversePlayButton;
    private Button? _pauseButton;
    private Button? _stopButton;
    private Button? _previousTrackButton;
    private Button? _nextTrackButton;
    private CheckBox? _autoAdvanceSubSongsCheckBox;
    private Label? _trackNumberLabel;
    private TrackBar? _playProgressBar;
    private Label? _playPositionLabel;
    private NumericUpDown? _speedNumeric;
    private NumericUpDown? _keyTransposeNumeric;
    private NumericUpDown? _singleLoopNumeric;
    private CheckBox? _midiPcmDrumsCheckBox;
    private CheckBox? _playbackFadeOutCheckBox;
    private Label? _midiPcmDrumStatusLabel;
    private CheckBox? _realtimeSerialLogCheckBox;
    private CheckBox? _playbackSummaryLogCheckBox;
    private CheckBox? _playbackDetailLogCheckBox;
    private CheckBox? _rawSerialTrafficLogCheckBox;
    private CheckBox? _allSerialTrafficLogCheckBox;
    private CheckBox? _fastSerialLogFlushCheckBox;
    private CheckBox? _overloadLimiterCheckBox;
    private NumericUpDown? _overloadThresholdNumeric;
    private NumericUpDown? _overloadPolyphonyNumeric;
    private Label? _overloadStatusLabel;
    /// <summary>
    /// The overload flag and load percent are each visible across threads on their own. A reader
    /// can still see a new value of one together with an old value of the other.
    /// </summary>
    private volatile bool _playbackOverloadLimiterActive;
    private volatile int _playbackOverloadLoadPercent;
    /// <summary>
    /// This flag is an int, not a bool, so it can be set with Interlocked.Exchange or
    /// CompareExchange, which have no bool overload. The same applies to _auraRunReauthInProgress,
    /// _portRefreshInProgress and _midiInputRefreshInProgress.
    /// </summary>
    private int _deviceLoadPollInProgress;
    private bool _connectionReleaseRunning;
    private int _playbackOverloadDroppedVoices;
    private int _lastPlaybackOverloadLoggedDropCount;
    private ListView? _phraseListView;
    private TextBox? _phraseNameTextBox;
    private CheckBox? _phraseLoopCheckBox;
    private Button? _phraseSetStartButton;
    private Button? _phraseSetEndButton;
    private Button? _phrasePlayButton;
    private Button? _phraseClearButton;
    private ListView? _toneLibraryListView;
    private TextBox? _toneSearchTextBox;
    private ComboBox? _toneChipFilterComboBox;
    private Label? _toneLibraryStatusLabel;
    private NumericUpDown? _toneChannelNumeric;
    private ComboBox? _toneEngineComboBox;
    private NumericUpDown? _toneNoteNumeric;
    private NumericUpDown? _toneVelocityNumeric;
    private NumericUpDown? _toneVolumeNumeric;
    private NumericUpDown? _tonePanNumeric;
    private ComboBox? _toneShapeComboBox;
    private Label? _toneShapeLabel;
    private NumericUpDown? _toneParamANumeric;
    private NumericUpDown? _toneParamBNumeric;
    private Label? _toneParamALabel;
    private Label? _toneParamBLabel;
    private Label? _toneStatusLabel;
    private ToneCycleEditorControl? _toneCycleEditor;
    private NumericUpDown? _toneEditChannelNumeric;
    private NumericUpDown? _toneWaveformNumeric;
    private ListView? _pcmDrumFlashListView;
    private NumericUpDown? _pcmDrumFlashSlotNumeric;
    private TextBox? _pcmDrumFlashNameTextBox;
    private CheckBox? _pcmDrumFlashDrumUseCheckBox;
    private CheckBox? _pcmDrumFlashWaveUseCheckBox;
    private CheckBox? _pcmDrumFlashLoopUseCheckBox;
    private CheckBox? _pcmDrumFlashAssignmentEnabledCheckBox;
    private NumericUpDown? _pcmDrumFlashRootNoteNumeric;
    private NumericUpDown? _pcmDrumFlashVolumeNumeric;
    private NumericUpDown? _pcmDrumFlashPanNumeric;
    private NumericUpDown? _pcmDrumFlashLoopStartNumeric;
    private NumericUpDown? _pcmDrumFlashLoopEndNumeric;
    private NumericUpDown? _pcmDrumFlashAttackNumeric;
    private NumericUpDown? _pcmDrumFlashDecayNumeric;
    private NumericUpDown? _pcmDrumFlashSustainNumeric;
    private NumericUpDown? _pcmDrumFlashReleaseNumeric;
    private Label? _pcmDrumFlashStatusLabel;
    private Label? _pcmDrumFlashCapacityLabel;
    private ProgressBar? _pcmDrumFlashCapacityProgressBar;
    /// <summary>
    /// SoundPlayer plays WAV data only, and it is IDisposable.
    /// </summary>
    private System.Media.SoundPlayer? _pcmDrumFlashAuditionPlayer;
    private string? _pcmDrumFlashAuditionPath;
    private ListBox? _playlistListBox;
    private NumericUpDown? _playlistLoopNumeric;
    private Button? _playlistPlayButton;
    private Button? _playlistMoveUpButton;
    private Button? _playlistMoveDownButton;
    private ListView? _channelStatusListView;
    private TextBox? _liveRegisterTextBox;
    private TextBox? _fmPitchRegisterTextBox;
    private int _fmPitchTraceCursor;
    private VgmFile? _fmPitchTraceFile;
    private TextBox? _rawTextBox;
    private TextBox? _logTextBox;
    private bool _pcmPlaybackCheckInProgress;
    private bool _playlistArchiveImportInProgress;
    /// <summary>
    /// A CancellationTokenSource is IDisposable. Cancelling it signals every token taken from it,
    /// not just the latest one.
    /// </summary>
    private CancellationTokenSource? _playlistArchiveImportCancellation;
    private VgmFile? _loadedVgm;
    private CancellationTokenSource? _playbackCancellation;
    /// <summary>
    /// A TaskCompletionSource&lt;bool&gt; completes only once. A second SetResult throws, while
    /// TrySetResult just returns false.
    /// </summary>
    private TaskCompletionSource<bool>? _playbackCompletion;
    private bool _playlistPlaybackActive;
    private bool _playlistPlaybackStartInProgress;
    private bool _playbackPaused;
    private bool _updatingPlaylistUi;
    private bool _updatingChannelControls;
    private bool _updatingExControls;
    private bool _channelSendPending;
    private int _channelControllerRequestRevision;
    /// <summary>
    /// As an int, this mask has 32 bits, the same number as ChannelCount. Bit 31 is the sign bit,
    /// so a value with that bit set reads as negative.
    /// </summary>
    private int _channelControllerRestorePendingMask;
    private PcmPlaybackPath? _pcmOscControllerPathApplied;
    /// <summary>
    /// Being nullable, this field has a third state besides true and false, and it starts as null.
    /// </summary>
    private bool? _pcmOscControllerMutedApplied;
    private bool _exSendPending;
    private bool _globalExSendPending;
    private bool _liveUiDirty;
    private bool _meterUiDirty;
    private bool _logUiDirty;
    private bool _updatingPlayPosition;
    private VgmPlaybackProgress _pendingPlaybackProgress;
    private bool _playbackProgressUiPending;
    private bool _updatingScaleControls;
    private bool _exitReleaseRunning;
    private bool _allowCloseAfterRelease;
    private bool _musicLoadInProgress;
    private bool _musicLoadTabLockActive;
    private MusicLoadProgress _musicLoadProgress;
    private bool _trackSwitchInProgress;
    private bool _updatingPhraseUi;
    private bool _phrasePlaybackActive;
    /// <summary>
    /// This is a volatile request flag, so a write on one thread is seen by another thread's next
    /// read. Reading it and then clearing it are still two separate steps.
    /// </summary>
    private volatile bool _phraseContinueToFullPlaybackRequested;
    private bool _auraRunReady;
    private int _auraRunReauthInProgress;
    private int _portRefreshInProgress;
    private int _midiInputRefreshInProgress;
    private bool _updatingSettingsUi;
    private bool _updatingMidiInputUi;
    private bool _updatingMidiEngineSelection;
    private bool _updatingToneControls;
    private bool _updatingPcmDrumFlashUi;
    private bool _midiEngineSwitchInProgress;
    private int _midiEngineSelectionVersion;
    private int _s98FmDataVolumeBias;
    private int _pcmPlaybackAlignmentMs;
    private bool _deviceLedSuppressedForConnection;
    private bool _vgmFmPitchAdsrEmulationEnabled;
    private bool _ym2413Vrc7HostPcmEnabled;
    private bool _oplHostPcmEnabled;
    private bool _ymFmHostPcmEnabled;
    private bool _c352PcmOutputEnabled;
    private bool _waveMemoryQualityFilterEnabled;
    private byte _chSynthMode;
    private byte _chSynthLevel;
    private int _keyTransposeSemitones;
    private int _selectedPhraseSlot;
    /// <summary>
    /// Held as a long, this serial wraps only after 9223372036854775807, rather than after int's
    /// 2147483647.
    /// </summary>
    private long _liveMidiVoiceSerial;
    private int _toneLibrarySortColumn;
    private int _currentPlaybackEventIndex;
    /// <summary>
    /// This sample position is a long. At 44100 samples a second, the VGM timing rate, an int would
    /// overflow after about 13.5 hours (2147483647 / 44100 ≈ 48695 s).
    /// </summary>
    private long _currentPlaybackSample;
    private FirmwareVersionInfo? _firmwareVersionInfo;
    /// <summary>
    /// The settings object is readonly: the reference cannot change after construction, though its
    /// contents still can.
    /// </summary>
    private readonly AuraHostSettings _settings;
    private ScaleMode _scaleMode;
    private bool _startupSequenceRunning;
    private bool _startupSequenceStarted;
    private bool _stopPlaybackInProgress;
    private int _pcmWtAuditionSerial;
    private MidiParser.MidiPcmDrumKit? _liveMidiDrumKit;
    private bool _liveMidiUsesPcmDrums;
    private bool _liveMidiDrumModeChanging;
    private int _liveMidiDrumModeRevision;
    private bool _settingsPageBuildPosted;
    private bool _settingsDeviceRefreshPending;
    private bool _lazyTabRetryPosted;
    /// <summary>
    /// An event field is null until a handler subscribes, so raising it needs a null check, such as
    /// ?.Invoke.
    /// </summary>
    internal event EventHandler? InitialPaintCompleted;
    /// <summary>
    /// This auto-property starts as null, and code in the same assembly can set it or clear it.
    /// </summary>
    internal StartupSplashForm? StartupSplash { get; set; }
    private bool _changingVolumeUnits;
}
