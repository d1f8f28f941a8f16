/*
 * Loads a music file, picked in a dialog or passed by path, by parsing it on a worker thread and
 * then applying the result to the form. Before the worker starts, every setting the loader needs
 * is read from the controls and settings, so the background load reads no control. A
 * Progress<string> feeds text to a timer-driven dots animation on the sync status label, and only
 * the load that started that animation can stop it. One flag keeps a second load from starting
 * while one is awaited, and finally clears it whether the load succeeds or throws.
 */
using System.Globalization;
using AuraHost.Services;

namespace AuraHost;

/// <summary>
/// Opening and loading music files.
/// </summary>
public sealed partial class MainForm
{
    private async Task OpenMusicFileAsync()
    {
        using var dialog = new OpenFileDialog { Filter = MusicFileDialogFilter, Title = "Open music file" };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            await LoadVgmPathAsync(dialog.FileName, "Loaded");
        }
    }

    /// <summary>
    /// Returns true only when the file was loaded and applied. It returns false when another load
    /// is running, when the source is unsupported or when loading throws. keepEngineSelection skips
    /// resetting the row engines to the default.
    /// </summary>
    private async Task<bool> LoadVgmPathAsync(string path, string statusText, int? trackNumber = null, bool keepEngineSelection = false)
    {
        // The check and the set both happen before the first await, so a call that arrives while a
        // load is awaited sees the flag and returns false at once instead of waiting.
        if (_musicLoadInProgress) return false;
        _musicLoadInProgress = true;
        IProgress<string>? progress = null;
        try
        {
            // The reset runs first so that BuildMidiEngineSelection and the version captured below
            // already see the default engines.
            if (!keepEngineSelection) ApplyDefaultMidiEngineSelectionForLoad(path);
            bool midiPcmDrumsEnabled = _midiPcmDrumsCheckBox?.Checked == true;
            bool[] midiPcmDrumToneEnabled = CurrentMidiPcmDrumToneAssignments();
            bool[] midiPcmDrumTonePitchEnabled = CurrentPcmDrumFlashTonePitchAssignments();
            MidiPcmDrumSlotSource drumSlotSource = CreateCurrentMidiPcmDrumSlotSource(IsMidiFile(path));
            MidiPcmWaveSlotSource? waveSlotSource = CurrentMidiPcmWaveSlotSource();
            MidiFilterSettings filter = CurrentMidiFilterSettings();
            bool keepMidiToneSelection = _keepUserMidiToneSelectionCheckBox?.Checked == true;
            MidiEngineSelection engineSelection = BuildMidiEngineSelection();
            // The version is captured together with the selection it belongs to, so a combo change
            // during the load cannot alter the value stored for this file.
            int engineSelectionVersion = _midiEngineSelectionVersion;
            bool pitchAdsrEnabled = EffectiveVgmFmPitchAdsrEmulationEnabled(path);
            bool[] noisePercussionChannels = CurrentVgmFmNoisePercussionChannelsForLoad(path, pitchAdsrEnabled);
            // progress is assigned just before the worker starts. If an earlier step throws, it
            // stays null and finally skips stopping the animation.
            progress = CreateMusicLoadProgress(path);
            // Load runs on the thread pool. The progress object was created on this thread, so its
            // reports are posted back to this thread's context instead of running on the worker.
            var file = await Task.Run(() => MusicFileLoader.Load(
                path,
                trackNumber,
                midiPcmDrumsEnabled,
                drumSlotSource,
                false,
                pitchAdsrEnabled,
                noisePercussionChannels,
                midiPcmDrumToneEnabled,
                midiPcmDrumTonePitchEnabled,
                filter,
                waveSlotSource,
                engineSelection,
                keepMidiToneSelection,
                progress));
            using (new UiPaintBatch(this, false, true))
            {
                _loadedVgm = file;
                // The loader's channel map is copied into the row engines first, so the combo
                // refresh that follows shows the engines the file actually uses.
                ApplyLoadedFileEngineSelection(file);
                RefreshMidiLogicalChannelUi();
                // Non-MIDI files record -1 instead of a version.
                _loadedMidiEngineSelectionVersion = IsMidiFile(file.Path) ? engineSelectionVersion : -1;
                _vgmPathTextBox!.Text = path;
                _chipStatusLabel!.Text = "Chips: " + (file.DetectedChips.Count == 0 ? "-" : string.Join(", ", file.DetectedChips));
                SetPlaybackPosition(file, 0, TimeSpan.Zero);
                ResetPhraseMemory();
                SyncVolumeUiToMusicData(file, forceResend: true);
                RefreshChannelControls();
                ClearLiveVgmDisplay(force: true);
                UpdateNsfTrackControls();
                RefreshFmNoisePercussionUi();
                RestoreSyncStatusAfterMusicLoad();
                UpdateMidiPcmDrumStatus(file);
                UpdateMidiEngineSelectionStatus(CountMidiEngineSelections());
                AppendLoadedMusicFileDetails(file);
                AppendMidiPcmDrumSummary(file);
                AppendPcePmdSummary(file);
            }

            UpdateVgmStatus(string.Create(CultureInfo.InvariantCulture, $"{statusText}: {file.Metadata.PlaybackTitle(Path.GetFileName(path))}"));
            return true;
        }
        catch (Exception ex) when (IsUnsupportedMusicSourceException(ex))
        {
            UpdateVgmStatus("Not loaded: " + ex.Message);
            AppendLog(string.Create(CultureInfo.InvariantCulture, $"WARN {Path.GetFileName(path)}: {ex.Message}"));
            return false;
        }
        catch (Exception ex)
        {
            UpdateVgmStatus("Load error: " + ex.Message);
            AppendLog(string.Create(CultureInfo.InvariantCulture, $"ERROR Load failed: {path}: {ex.Message}"));
            return false;
        }
        finally
        {
            // The animation stops only if this load's progress still owns it. Then the flag is
            // cleared so the next load can start.
            if (progress is not null) StopMusicLoadAnimationFor(progress);
            _musicLoadInProgress = false;
        }
    }

    /// <summary>
    /// Each report replaces the animation text with "Loading &lt;name&gt;: &lt;text&gt;", and the
    /// timer, not the report, writes that text to the label. _musicLoadProgress records which
    /// progress owns the animation, so StopMusicLoadAnimationFor can tell loads apart.
    /// </summary>
    private IProgress<string> CreateMusicLoadProgress(string path)
    {
        var progress = new Progress<string>(text => _musicLoadAnimationText = string.Create(CultureInfo.InvariantCulture, $"Loading {Path.GetFileName(path)}: {text}"));
        _musicLoadProgress = new MusicLoadProgress(progress, path);
        _musicLoadAnimationText = "Loading " + Path.GetFileName(path);
        _musicLoadAnimationStopwatch.Restart();
        _musicLoadAnimationTimer.Start();
        return progress;
    }

    private void StopMusicLoadAnimationFor(IProgress<string> progress)
    {
        // A stop from a load whose progress is no longer the owner leaves the current animation
        // running.
        if (!ReferenceEquals(_musicLoadProgress.Owner, progress)) return;
        _musicLoadProgress = default;
        _musicLoadAnimationTimer.Stop();
        _musicLoadAnimationStopwatch.Reset();
        RestoreSyncStatusAfterMusicLoad();
    }

    /// <summary>The load borrows the board status line for its text and a growing row of dots.</summary>
    private void AnimateMusicLoad() =>
        _syncStatusLabel!.Text = _musicLoadAnimationText + new string('.', 1 + (int)(_musicLoadAnimationStopwatch.ElapsedMilliseconds / 400 % 4));

    /// <summary>
    /// When called from another thread, the method posts itself to the UI thread and returns.
    /// BeginInvoke does not wait, so the label may change after the caller has moved on.
    /// </summary>
    private void UpdateVgmStatus(string text)
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => UpdateVgmStatus(text)));
            return;
        }

        _vgmStatusLabel!.Text = text;
        AppendLog("STATUS " + text);
    }

    private void AppendLoadedMusicFileDetails(VgmFile file)
    {
        var meta = file.Metadata;
        // The duration format shows minutes, seconds and truncated tenths, so 83.45 seconds prints
        // as 01:23.4. Hours are not part of the format.
        AppendLog(string.Create(CultureInfo.InvariantCulture, $"INFO Loaded {file.Path} (track {file.TrackNumber}/{file.TrackCount}), duration {file.Duration:mm\\:ss\\.f}, {file.Events.Count} events, {file.SupportedWrites} writes, {file.UnsupportedCommands} unsupported commands."));
        AppendLog("INFO Chips: detected " + (file.DetectedChips.Count == 0 ? "-" : string.Join(", ", file.DetectedChips)) + "; converted " + (file.ConvertedChips.Count == 0 ? "-" : string.Join(", ", file.ConvertedChips)) + ".");
        // Tags are logged only when there is display text or a non-blank system name. A null tag
        // prints as empty quotes.
        if (meta.HasDisplayText || !string.IsNullOrWhiteSpace(meta.SystemName))
        {
            AppendLog(string.Create(CultureInfo.InvariantCulture, $"INFO Tags: title \"{meta.TrackName}\", game \"{meta.GameName}\", system \"{meta.SystemName}\", composer \"{meta.Composer}\", date \"{meta.ReleaseDate}\", by \"{meta.Creator}\"."));
        }

        if (file.PwmPcmPlan.HasPayload)
        {
            AppendLog(string.Create(CultureInfo.InvariantCulture, $"INFO Host PCM: {file.PwmPcmPlan.SourceFrames} frames at {file.PwmPcmPlan.RawSampleRate} Hz, {file.PwmPcmPlan.PcmLaneRawSample16Words.Count} lanes, peak {file.PwmPcmPlan.Peak}."));
        }
    }

    private static bool IsUnsupportedMusicSourceException(Exception ex) => ex is UnsupportedMusicSourceException;

    /// <summary>
    /// The extension match ignores case, so FILE.MID counts as MIDI. A path with no extension does
    /// not.
    /// </summary>
    private static bool IsMidiFile(string path) => Path.GetExtension(path).ToLowerInvariant() is ".mid" or ".midi";

    private static bool IsM3uPath(string path) => Path.GetExtension(path).Equals(".m3u", StringComparison.OrdinalIgnoreCase);

    /// <summary>The FM pitch and envelope emulation applies to the VGM and S98 FM sources only.</summary>
    private bool EffectiveVgmFmPitchAdsrEmulationEnabled(string path) =>
        _vgmFmPitchAdsrEmulationEnabled && Path.GetExtension(path).ToLowerInvariant() is ".vgm" or ".vgz" or ".s98";

    /// <summary>
    /// With pitch/ADSR emulation off, every channel is false whatever the per-channel flags say.
    /// With it on, the flags are copied, so later UI changes cannot reach the running load.
    /// </summary>
    private bool[] CurrentVgmFmNoisePercussionChannelsForLoad(string path, bool pitchAdsrEnabled) =>
        pitchAdsrEnabled ? _channelFmNoisePercussionEnabled.ToArray() : new bool[ChannelCount];

    /// <summary>
    /// A null first checkbox means the drum boxes have not been built yet, so the saved settings,
    /// normalized, are used instead.
    /// </summary>
    private bool[] CurrentMidiPcmDrumToneAssignments() =>
        _midiPcmDrumToneCheckBoxes[0] is null
            ? AuraHostSettings.NormalizeMidiPcmDrumToneEnabled(_settings.MidiPcmDrumToneEnabled)
            : _midiPcmDrumToneCheckBoxes.Select(box => box.Checked).ToArray();

    private bool[] CurrentPcmDrumFlashTonePitchAssignments() =>
        _pcmDrumFlashTonePitchCheckBoxes[0] is null
            ? AuraHostSettings.NormalizeMidiPcmDrumTonePitchEnabled(_settings.MidiPcmDrumTonePitchEnabled)
            : _pcmDrumFlashTonePitchCheckBoxes.Select(box => box.Checked).ToArray();

    /// <summary>
    /// With slot assignment off, the source gets ten entries of -1 instead of the saved slots.
    /// Either way the array is a fresh copy.
    /// </summary>
    private MidiPcmDrumSlotSource CreateCurrentMidiPcmDrumSlotSource(bool forMidiFile) =>
        new(_settings.MidiPcmDrumSlotAssignmentEnabled ? _settings.MidiPcmDrumToneSlots.ToArray() : Enumerable.Repeat(-1, 10).ToArray());

    /// <summary>The slots the MIDI PCM wavetable engine plays per channel; none when no slot of the pack has Wave on.</summary>
    private MidiPcmWaveSlotSource? CurrentMidiPcmWaveSlotSource() =>
        Enumerable.Range(0, (int)Services.AuraFirmwareConstants.AURA_PCM_DRUM_SLOT_COUNT).Any(slot => _pcmDrumFlashPack.GetSlot(slot).WaveEnabled) ? new(_midiChannelPcmWaveSlots.ToArray()) : null;

    /// <summary>The file filter's boxes, read at each load.</summary>
    private MidiFilterSettings CurrentMidiFilterSettings() =>
        new MidiFilterSettings
        {
            SourceFilterEnabled = _midiSourceFilterEnabledCheckBox!.Checked,
            VelocityEnabled = _midiFilterVelocityCheckBox!.Checked,
            VolumeEnabled = _midiFilterVolumeCheckBox!.Checked,
            ExpressionEnabled = _midiFilterExpressionCheckBox!.Checked,
            ToneEnabled = _midiFilterToneCheckBox!.Checked,
            DrumChannelEnabled = _midiFilterDrumChannelCheckBox!.Checked,
        }.CloneNormalized();

    private MidiEngineSelection BuildMidiEngineSelection() => new(_midiEngineSelections, _overloadLimiterSuppressedRows);

    /// <summary>Unless the user keeps the selection, every row starts on the default engine for a new file.</summary>
    private void ApplyDefaultMidiEngineSelectionForLoad(string path)
    {
        if (_keepUserMidiEngineSelectionCheckBox?.Checked == true) return;
        // Returns without bumping the version when every row is already Apg32, so an unchanged
        // selection keeps its version number.
        if (_midiEngineSelections.All(engine => engine == MidiMelodicEngineKind.Apg32)) return;
        Array.Fill(_midiEngineSelections, MidiMelodicEngineKind.Apg32);
        _midiEngineSelectionVersion++;
    }

    /// <summary>Shows the engines the loader placed the file's voices on.</summary>
    private void ApplyLoadedFileEngineSelection(VgmFile file)
    {
        // Map entries whose row lies outside 0 to ChannelCount-1 are ignored rather than indexing
        // past the array.
        foreach (var mapping in file.AuraChannelMap.Where(mapping => mapping.Row is >= 0 and < ChannelCount))
        {
            _midiEngineSelections[mapping.Row] = mapping.Engine;
        }
    }
}
