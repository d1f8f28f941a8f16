/*
 * Limits playback voices when the board reports overload. Row flags and counters are shared under
 * _playbackOverloadLock. AdmitPlaybackGate decides for each gate event whether a row may sound.
 * FeedPlaybackOverloadLimiter takes each load poll result, engages or releases the limiter with a
 * hysteresis band, and on engaging during playback starts the immediate gate-off. The status label
 * is always written on the UI thread, and each new drop is logged once.
 */
using System.Globalization;
using AuraHost.Services;

namespace AuraHost;

/// <summary>
/// The overload limiter: when the board's load reaches the threshold, playback holds its voices to
/// the polyphony limit and the voices over it are gated off at once.
/// </summary>
public sealed partial class MainForm
{
    /// <summary>
    /// Every change to the checkbox or either number resets the limiter state, so new settings
    /// start from a clean count.
    /// </summary>
    private Control BuildOverloadLimiterPanel()
    {
        _overloadLimiterCheckBox = new CheckBox { Text = "Overload limiter", AutoSize = true, Checked = _playbackOverloadLimiterEnabled, Margin = new Padding(3, 6, 3, 3) };
        _overloadThresholdNumeric = new NumericUpDown { Minimum = 10, Maximum = 100, Value = DefaultOverloadLimiterThresholdPercent, Width = 55 };
        _overloadPolyphonyNumeric = new NumericUpDown { Minimum = 1, Maximum = ChannelCount, Value = DefaultOverloadLimiterPolyphonyLimit, Width = 55 };
        _overloadStatusLabel = new Label { AutoSize = true, Margin = new Padding(8, 7, 3, 3) };
        _overloadLimiterCheckBox.CheckedChanged += (_, _) => ResetPlaybackOverloadLimiterState();
        _overloadThresholdNumeric.ValueChanged += (_, _) => ResetPlaybackOverloadLimiterState();
        _overloadPolyphonyNumeric.ValueChanged += (_, _) => ResetPlaybackOverloadLimiterState();
        var panel = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        panel.Controls.AddRange([_overloadLimiterCheckBox, Caption("Load threshold %"), _overloadThresholdNumeric, Caption("Polyphony"), _overloadPolyphonyNumeric, _overloadStatusLabel]);
        return panel;
    }

    /// <summary>The voice cap: the polyphony limit while the limiter is engaged, all rows otherwise.</summary>
    private int PlaybackOverloadEffectiveLimitLocked() =>
        _playbackOverloadLimiterEnabled && _playbackOverloadLimiterActive ? _playbackOverloadPolyphonyLimit : ChannelCount;

    /// <summary>
    /// Counts the rows marked as sounding; the caller holds _playbackOverloadLock.
    /// </summary>
    private int PlaybackOverloadActiveVoiceCountLocked() => _overloadLimiterActiveRows.Count(active => active);

    /// <summary>
    /// Clears the routed gate state together with the gate-off writes, so the stored state matches
    /// what the board is told.
    /// </summary>
    private void AddPlaybackOverloadGateOffWrites(List<RegisterWrite> writes, int row, MidiEngineSelection selection)
    {
        _routedPlaybackVoiceStates[row].Gate = false;
        writes.AddRange(BuildSlotGateOffWrites(row, selection.SlotForRow(row)));
    }

    /// <summary>
    /// A gate of a row: the limiter counts it while it sounds, and while engaged keeps a new voice
    /// over the limit from starting. False when the gate is to be dropped.
    /// </summary>
    private bool AdmitPlaybackGate(int row, bool gateOn)
    {
        lock (_playbackOverloadLock)
        {
            // A gate off always passes and clears both flags, so the row can be admitted again on
            // its next gate on.
            if (!gateOn)
            {
                _overloadLimiterActiveRows[row] = _overloadLimiterSuppressedRows[row] = false;
                return true;
            }

            // A suppressed row stays dropped until its gate off, and a row already sounding passes
            // without being counted twice. Example: with a limit of 4 and 4 rows sounding, a fifth
            // row's gate on is dropped and the counter rises by 1; its next gate ons before a gate
            // off are dropped without counting again.
            if (_overloadLimiterSuppressedRows[row] || (!_overloadLimiterActiveRows[row] && PlaybackOverloadActiveVoiceCountLocked() >= PlaybackOverloadEffectiveLimitLocked()))
            {
                if (!_overloadLimiterSuppressedRows[row]) _playbackOverloadDroppedVoices++;
                _overloadLimiterSuppressedRows[row] = true;
                return false;
            }

            _overloadLimiterActiveRows[row] = true;
            return true;
        }
    }

    /// <summary>The board's load engages the limiter at the threshold and releases it a margin below.</summary>
    private void FeedPlaybackOverloadLimiter(AuraDeviceLoadInfo load)
    {
        bool engaged;
        lock (_playbackOverloadLock)
        {
            // Stored for the status label.
            _playbackOverloadLoadPercent = load.InstantPercent;
            _playbackOverloadLoadDetailText = load.Breakdown.ToCompactString();
            bool wasActive = _playbackOverloadLimiterActive;
            // Engages at the threshold only when enabled, and releases below the threshold minus
            // the margin, with the release point floored at 1 so it stays reachable at 0% load.
            // Between the release point and the threshold the state is kept.
            if (_playbackOverloadLimiterEnabled && load.InstantPercent >= _playbackOverloadThresholdPercent) _playbackOverloadLimiterActive = true;
            else if (load.InstantPercent < Math.Max(1, _playbackOverloadThresholdPercent - OverloadLimiterReleaseMarginPercent)) _playbackOverloadLimiterActive = false;
            // True only on the transition from idle to limiting.
            engaged = _playbackOverloadLimiterActive && !wasActive;
        }

        // The gate-off is started without awaiting, and only on that transition and only while
        // playback runs.
        if (engaged && _playbackCancellation is not null) _ = ApplyPlaybackOverloadImmediateGateOffAsync();
        UpdatePlaybackOverloadStatusLabelThreadSafe();
    }

    private void UpdatePlaybackOverloadStatusLabelThreadSafe()
    {
        // Load polls and other callers may run off the UI thread, so the update is posted to the
        // form's thread.
        if (InvokeRequired)
        {
            BeginInvoke(new Action(UpdatePlaybackOverloadStatusLabelThreadSafe));
            return;
        }

        // Counts are read under the lock so the voices, limit and drops shown agree with one
        // another.
        int active, limit, dropped;
        lock (_playbackOverloadLock)
        {
            active = PlaybackOverloadActiveVoiceCountLocked();
            limit = PlaybackOverloadEffectiveLimitLocked();
            dropped = _playbackOverloadDroppedVoices;
        }

        _overloadStatusLabel!.Text = string.Create(CultureInfo.InvariantCulture, $"{(_playbackOverloadLimiterActive ? "LIMITING" : "idle")}: load {_playbackOverloadLoadPercent}% ({_playbackOverloadLoadDetailText}), voices {active}/{limit}, dropped {dropped}");
        // Logs only drops since the last logged count; for example, 7 dropped after 3 already
        // logged gives "dropped 4".
        if (dropped > _lastPlaybackOverloadLoggedDropCount)
        {
            AppendLog(string.Create(CultureInfo.InvariantCulture, $"WARN Overload limiter dropped {dropped - _lastPlaybackOverloadLoggedDropCount} voices (load {_playbackOverloadLoadPercent}%)."));
            _lastPlaybackOverloadLoggedDropCount = dropped;
        }
    }
}
