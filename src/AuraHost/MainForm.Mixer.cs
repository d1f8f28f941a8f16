/*
 * Builds the Mixer tab and turns its edits into register writes for the board during playback.
 * Control handlers only record values and either raise pending flags or queue EX offsets.
 * SendPendingMixerChangesAsync later gathers everything pending into one batch and sends each
 * row's changes to the slot of the engine that row plays on now. The _updating flags are set while
 * code fills the controls itself, so those fills are not mistaken for user edits. UpdateMeters
 * decays the row and lane meters, and OnPcmActivity feeds in PCM peaks under _liveUiLock.
 */
using System.Globalization;
using System.Reflection;
using AuraHost.Services;
using static AuraHost.Services.AuraFirmwareConstants;

namespace AuraHost;

/// <summary>
/// The Mixer tab: per row mute, solo, volume, pan, engine, EX and meters; the PCM lanes; the EX
/// values of one row. Changes reach the board at once while a file plays.
/// </summary>
public sealed partial class MainForm
{
    private const int ExValueCount = 52;

    /// <summary>The EX offsets EnvelopeWritesForRow sends, by name; pan (16) is the mixer's own.</summary>
    private static readonly (ushort Offset, string Name)[] ExOffsets = typeof(AuraFirmwareConstants)
        .GetFields(BindingFlags.Public | BindingFlags.Static)
        .Where(field => field.Name.StartsWith("AURA_REG_CH_EX_", StringComparison.Ordinal) && field.Name.EndsWith("_OFFSET", StringComparison.Ordinal))
        .Select(field => ((ushort)(uint)field.GetValue(null)!, field.Name.Substring(15, field.Name.Length - 22).Replace('_', ' ').ToLowerInvariant()))
        .Where(item => item.Item1 != AURA_REG_CH_EX_PAN_OFFSET)
        .Concat([((ushort)49, "waveform"), ((ushort)51, "duty")])
        .ToArray();

    /// <summary>
    /// Ties one EX numeric to the offset it edits, so the shared ValueChanged handler knows which
    /// byte of the selected row to change.
    /// </summary>
    private sealed class ExControlBinding
    {
        public ExControlBinding(ushort offset, NumericUpDown control)
        {
            Offset = offset;
            Control = control;
        }

        public ushort Offset { get; }
        public NumericUpDown Control { get; }
    }

    /// <summary>
    /// Lays out one 12-column grid row per channel and one 6-column row per PCM lane. Controls are
    /// added in heading order, so each lands under its heading. Each initial value is set before
    /// its handler is attached, so building the panel queues no sends.
    /// </summary>
    private Control BuildMixerPanel()
    {
        var rows = new TableLayoutPanel { AutoSize = true, ColumnCount = 12, Dock = DockStyle.Top };
        string[] headings = ["Row", "Mute", "Solo", "Volume", "Pan", "Engine", "EX", "ADSR", "Tone", "Level", "Velocity", "Out"];
        foreach (var heading in headings) rows.Controls.Add(new Label { Text = heading, AutoSize = true, Font = new Font(Font, FontStyle.Bold) });
        for (var row = 0; row < ChannelCount; row++)
        {
            // This is a per-iteration copy for the lambdas. A lambda capturing row itself would
            // see the loop's final value, ChannelCount.
            int index = row;
            _channelMuteCheckBoxes[row] = new CheckBox { AutoSize = true };
            _channelSoloCheckBoxes[row] = new CheckBox { AutoSize = true };
            _channelVolumeNumerics[row] = new NumericUpDown { Maximum = 255, Value = _channelVolumes[row], Width = 56 };
            _channelPanTrackBars[row] = new TrackBar { Maximum = 255, Value = _channelPans[row], TickStyle = TickStyle.None, Width = 110, Height = 24, AutoSize = false };
            _midiEngineComboBoxes[row] = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 90 };
            _midiEngineComboBoxes[row].Items.AddRange(Enum.GetValues(typeof(MidiMelodicEngineKind)).Cast<object>().ToArray());
            _midiEngineComboBoxes[row].SelectedItem = _midiEngineSelections[row];
            _channelExCheckBoxes[row] = new CheckBox { AutoSize = true };
            _channelAdsrCheckBoxes[row] = new CheckBox { AutoSize = true };
            _channelToneButtons[row] = new Button { Text = "Tone...", AutoSize = true };
            _channelVolumeMeters[row] = new ThinLevelMeter { Margin = new Padding(3, 9, 3, 3) };
            _channelVelocityMeters[row] = new ThinLevelMeter { ForeColor = Color.Orange, Margin = new Padding(3, 9, 3, 3) };
            _channelOutputIndicators[row] = new Label { Width = 14, Height = 14, BackColor = Color.DimGray, Margin = new Padding(3, 7, 3, 3) };
            rows.Controls.AddRange([new Label { Text = string.Create(CultureInfo.InvariantCulture, $"CH{row + 1}"), AutoSize = true, Margin = new Padding(3, 7, 3, 3) }, _channelMuteCheckBoxes[row], _channelSoloCheckBoxes[row], _channelVolumeNumerics[row], _channelPanTrackBars[row], _midiEngineComboBoxes[row], _channelExCheckBoxes[row], _channelAdsrCheckBoxes[row], _channelToneButtons[row], _channelVolumeMeters[row], _channelVelocityMeters[row], _channelOutputIndicators[row]]);
            // Mute and solo reread every row, so these handlers need no index.
            _channelMuteCheckBoxes[row].CheckedChanged += (_, _) => OnRowMuteSoloChanged();
            _channelSoloCheckBoxes[row].CheckedChanged += (_, _) => OnRowMuteSoloChanged();
            _channelVolumeNumerics[row].ValueChanged += (_, _) => OnRowVolumeChanged(index);
            _channelPanTrackBars[row].ValueChanged += (_, _) => OnRowPanChanged(index);
            _midiEngineComboBoxes[row].SelectedIndexChanged += (_, _) => OnRowEngineChanged(index);
            _channelExCheckBoxes[row].CheckedChanged += (_, _) => OnRowExEnabledChanged(index);
            _channelAdsrCheckBoxes[row].CheckedChanged += (_, _) => OnRowExEnabledChanged(index);
        }

        var lanes = new TableLayoutPanel { AutoSize = true, ColumnCount = 6, Dock = DockStyle.Top };
        foreach (var heading in new[] { "PCM lane", "Mute", "Solo", "Volume", "Pan", "Level" }) lanes.Controls.Add(new Label { Text = heading, AutoSize = true, Font = new Font(Font, FontStyle.Bold) });
        for (var lane = 0; lane < PcmControlCount; lane++)
        {
            int index = lane;
            _pcmMuteCheckBoxes[lane] = new CheckBox { AutoSize = true };
            _pcmSoloCheckBoxes[lane] = new CheckBox { AutoSize = true };
            _pcmVolumeNumerics[lane] = new NumericUpDown { Maximum = 255, Value = _pcmVolumes[lane], Width = 56 };
            _pcmPanTrackBars[lane] = new TrackBar { Maximum = 255, Value = _pcmPans[lane], TickStyle = TickStyle.None, Width = 110, Height = 24, AutoSize = false };
            _pcmLevelMeters[lane] = new ThinLevelMeter { ForeColor = Color.DeepSkyBlue, Margin = new Padding(3, 9, 3, 3) };
            lanes.Controls.AddRange([new Label { Text = string.Create(CultureInfo.InvariantCulture, $"PCM {lane + 1}"), AutoSize = true, Margin = new Padding(3, 7, 3, 3) }, _pcmMuteCheckBoxes[lane], _pcmSoloCheckBoxes[lane], _pcmVolumeNumerics[lane], _pcmPanTrackBars[lane], _pcmLevelMeters[lane]]);
            // PCM lane edits go straight into the lane arrays, with no update guard and no pending
            // flag.
            _pcmMuteCheckBoxes[lane].CheckedChanged += (_, _) => _pcmMuteEnabled[index] = _pcmMuteCheckBoxes[index].Checked;
            _pcmSoloCheckBoxes[lane].CheckedChanged += (_, _) => _pcmSoloEnabled[index] = _pcmSoloCheckBoxes[index].Checked;
            _pcmVolumeNumerics[lane].ValueChanged += (_, _) => _pcmVolumes[index] = (byte)_pcmVolumeNumerics[index].Value;
            _pcmPanTrackBars[lane].ValueChanged += (_, _) => _pcmPans[index] = (byte)_pcmPanTrackBars[index].Value;
        }

        _volumeOnLoadOnlyCheckBox = new CheckBox { Text = "Volumes at load only", AutoSize = true };
        _volumeOnLoadOnlyCheckBox.CheckedChanged += (_, _) => _volumeOnLoadOnly = _volumeOnLoadOnlyCheckBox.Checked;
        _keepUserMidiEngineSelectionCheckBox = new CheckBox { Text = "Keep engines at load", AutoSize = true };
        _keepUserMidiToneSelectionCheckBox = new CheckBox { Text = "Keep tones at load", AutoSize = true };
        _midiEngineStatusLabel = new Label { AutoSize = true, Margin = new Padding(8, 4, 3, 3) };
        var options = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top };
        options.Controls.AddRange([_volumeOnLoadOnlyCheckBox, _keepUserMidiEngineSelectionCheckBox, _keepUserMidiToneSelectionCheckBox, _midiEngineStatusLabel]);

        var mixer = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        // Controls docked to the top stack with the last one added on top. The options therefore
        // sit above the channel rows, and the PCM lanes come last.
        mixer.Controls.AddRange([lanes, rows, options]);
        var layout = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel2 };
        layout.Panel1.Controls.Add(mixer);
        layout.Panel2.Controls.Add(BuildExPanel());
        // Keeps the EX panel about 330 pixels wide and the mixer at least 100. A 1000-pixel split
        // puts the splitter at 670, and a 400-pixel split puts it at 100.
        layout.SizeChanged += (_, _) => layout.SplitterDistance = Math.Max(100, layout.Width - 330);
        UpdateMidiEngineSelectionStatus(CountMidiEngineSelections());
        return layout;
    }

    private Control BuildExPanel()
    {
        // Row numbers are 1-based here, and SelectedExRow turns them into an index.
        _selectedExChannelNumeric = new NumericUpDown { Minimum = 1, Maximum = ChannelCount, Value = 1, Width = 50 };
        _exStatusLabel = new Label { AutoSize = true, Margin = new Padding(6, 6, 3, 3) };
        var grid = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Dock = DockStyle.Top };
        foreach (var (offset, name) in ExOffsets)
        {
            var numeric = new NumericUpDown { Maximum = 255, Width = 60 };
            var binding = new ExControlBinding(offset, numeric);
            _exBindings.Add(binding);
            numeric.ValueChanged += (_, _) => OnExValueChanged(binding);
            // Each label puts the offset right-aligned in two places, so offset 49 reads "49
            // waveform". Names taken from constants are the field name without its 15-character
            // AURA_REG_CH_EX_ prefix and 7-character _OFFSET suffix, lower-cased, with spaces for
            // underscores.
            grid.Controls.AddRange([new Label { Text = string.Create(CultureInfo.InvariantCulture, $"{offset,2} {name}"), AutoSize = true, Margin = new Padding(3, 6, 3, 3) }, numeric]);
        }

        var header = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top };
        header.Controls.AddRange([new Label { Text = "EX of row", AutoSize = true, Margin = new Padding(3, 6, 3, 3) }, _selectedExChannelNumeric, _exStatusLabel]);
        _selectedExChannelNumeric.ValueChanged += (_, _) => LoadExControls();
        var panel = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        // As in the mixer, the header is docked last and so appears above the grid.
        panel.Controls.AddRange([grid, header]);
        // Filled once here so the boxes show row 1's values before any change event fires.
        LoadExControls();
        return panel;
    }

    private int SelectedExRow => (int)_selectedExChannelNumeric!.Value - 1;

    private void LoadExControls()
    {
        // The flag makes OnExValueChanged ignore the assignments below. Without it, each value
        // would be stored back and queued for sending. finally resets the flag even if an
        // assignment throws.
        _updatingExControls = true;
        try
        {
            var values = _channelExValues[SelectedExRow];
            // Each row's value array must be longer than the largest offset, 51.
            foreach (var binding in _exBindings) binding.Control.Value = values[binding.Offset];
            _exStatusLabel!.Text = _channelExEnabled[SelectedExRow] || _channelAdsrEnabled[SelectedExRow] ? "sent to the board" : "row's EX/ADSR is off";
        }
        finally
        {
            _updatingExControls = false;
        }
    }

    /// <summary>
    /// Stores the byte for the row picked in the header and queues its offset. Nothing is sent
    /// here; the next SendPendingMixerChangesAsync sends it.
    /// </summary>
    private void OnExValueChanged(ExControlBinding binding)
    {
        if (_updatingExControls) return;
        int row = SelectedExRow;
        _channelExValues[row][binding.Offset] = (byte)binding.Control.Value;
        lock (_liveUiLock)
        {
            _pendingExOffsets[row].Add(binding.Offset);
            _exSendPending = true;
        }
    }

    /// <summary>
    /// Toggling EX or ADSR queues every offset of the row. BuildRowExWrites then keeps only the
    /// offsets whose part is on, so switching a part off queues offsets that produce no writes.
    /// </summary>
    private void OnRowExEnabledChanged(int row)
    {
        _channelExEnabled[row] = _channelExCheckBoxes[row].Checked;
        _channelAdsrEnabled[row] = _channelAdsrCheckBoxes[row].Checked;
        lock (_liveUiLock)
        {
            foreach (var (offset, _) in ExOffsets) _pendingExOffsets[row].Add(offset);
            _exSendPending = true;
        }

        // Refreshes the boxes and status label only when this row is the one on display.
        if (row == SelectedExRow) LoadExControls();
    }

    /// <summary>An EX offset goes to the board when its part of the row is on: ADSR for the envelope, EX for the rest.</summary>
    private bool ExOffsetEnabled(int row, ushort offset) => IsToneEnvOffset(offset) ? _channelAdsrEnabled[row] : _channelExEnabled[row];

    /// <summary>The row's EX values that differ from the defaults, for the start of playback.</summary>
    private IEnumerable<RegisterWrite> BuildRowExWrites(int row, IEnumerable<ushort> offsets)
    {
        // The slot follows the row's current engine, so the values go to where the voice plays
        // now.
        var slot = MidiEngineSelection.SlotFor(_midiEngineSelections[row], row);
        // ToArray builds the writes immediately, from the values held at call time.
        return offsets.Where(offset => ExOffsetEnabled(row, offset)).SelectMany(offset => EnvelopeWritesForRow(row, slot, offset, _channelExValues[row][offset])).ToArray();
    }

    /// <summary>
    /// Copies every box, not only the one that changed, and leaves the writes to the next mixer
    /// send.
    /// </summary>
    private void OnRowMuteSoloChanged()
    {
        if (_updatingChannelControls) return;
        for (var row = 0; row < ChannelCount; row++)
        {
            _channelMuteEnabled[row] = _channelMuteCheckBoxes[row].Checked;
            _channelSoloEnabled[row] = _channelSoloCheckBoxes[row].Checked;
        }

        _channelSendPending = true;
    }

    /// <summary>
    /// Marks the volume as user-locked and pending. The send clears only the pending flag, so the
    /// lock stays.
    /// </summary>
    private void OnRowVolumeChanged(int row)
    {
        if (_updatingChannelControls) return;
        _channelVolumes[row] = _pendingPlaybackVolumes[row] = (byte)_channelVolumeNumerics[row].Value;
        _channelVolumeUserLocked[row] = _pendingPlaybackVolumeUpdates[row] = true;
    }

    private void OnRowPanChanged(int row)
    {
        if (_updatingChannelControls) return;
        _channelPans[row] = _pendingPlaybackPans[row] = (byte)_channelPanTrackBars[row].Value;
        _channelPanUserLocked[row] = _pendingPlaybackPanUpdates[row] = true;
    }

    /// <summary>While a file plays, the row's voice leaves its old engine and sounds on the new one.</summary>
    private void OnRowEngineChanged(int row)
    {
        // Returns while code fills the combos, when the item is not an engine, or when the engine
        // did not change. The version therefore bumps only on a real user change.
        if (_updatingMidiEngineSelection || _midiEngineComboBoxes[row].SelectedItem is not MidiMelodicEngineKind engine || engine == _midiEngineSelections[row]) return;
        // The old slot must be read before the selection is overwritten, or the gate-off would
        // target the new slot.
        var oldSlot = MidiEngineSelection.SlotFor(_midiEngineSelections[row], row);
        _midiEngineSelections[row] = engine;
        _midiEngineSelectionVersion++;
        UpdateMidiEngineSelectionStatus(CountMidiEngineSelections());
        // With no connection, no playback or an ungated voice, only the selection changes and no
        // writes are sent.
        if (!_client.IsOpen || _playbackCancellation is null || !_routedPlaybackVoiceStates[row].Gate) return;
        var writes = BuildSlotGateOffWrites(row, oldSlot).Concat(BuildSelectedEngineRoutingWrites(row, MidiEngineSelection.SlotFor(engine, row), RoutedPlaybackUpdateKind.Gate)).ToArray();
        // The batch is sent without awaiting. The old slot's gate-off comes first, then the
        // routing to the new slot.
        _ = _client.SendBatchFastAsync(writes, CancellationToken.None);
    }

    /// <summary>The gate-off of one engine slot.</summary>
    private static IReadOnlyList<RegisterWrite> BuildSlotGateOffWrites(int row, MidiEngineSlot slot)
    {
        // PcmWavetable has no gate block and uses its own note-off. Wave32 channels 0 to 15 use
        // the direct block. Wave32 channels 16 and up, and every kind not listed, use the APG
        // block.
        var (block, channel) = slot.Engine switch
        {
            MidiMelodicEngineKind.PcmWavetable => (null, 0),
            MidiMelodicEngineKind.Pwm32 => ((GateMaskTarget?)GateMaskTarget.Pwm32, slot.Channel),
            MidiMelodicEngineKind.Sid16 => (GateMaskTarget.Sid16, slot.Channel),
            MidiMelodicEngineKind.Organ16 => (GateMaskTarget.Organ16, slot.Channel),
            MidiMelodicEngineKind.Wave32 when slot.Channel < 16 => (GateMaskTarget.Direct, slot.Channel),
            _ => (GateMaskTarget.Apg, slot.Channel),
        };
        if (block is null) return AuraRegisters.BuildPcmWtNoteOff((byte)row);
        var gate = AuraRegisters.GateBlocks.First(item => item.Target == block);
        // Each clear byte covers eight channels, so channel 11 writes mask 0x08 at ClearBase + 1.
        // First throws when no gate block matches the target.
        return [new RegisterWrite((ushort)(gate.ClearBase + (channel / 8)), (byte)(1 << (channel % 8)))];
    }

    /// <summary>
    /// Sends what the user changed since the last tick: held volumes and pans, mute and solo (as
    /// level writes, and the file's AY mixer and levels again through the playback filter), and EX
    /// values, each on the slot the row plays on now.
    /// </summary>
    private async Task SendPendingMixerChangesAsync()
    {
        // With no connection or no playback, the method returns before touching any flag, so
        // pending changes wait for a later call.
        if (!_client.IsOpen || _playbackCancellation is null) return;
        var writes = new List<RegisterWrite>();
        bool anySolo = _channelSoloEnabled.Any(solo => solo);
        // The mute flag is read and cleared once, before the loop, because every row uses the same
        // value.
        bool muteChanged = _channelSendPending;
        _channelSendPending = false;
        for (var row = 0; row < ChannelCount; row++)
        {
            var slot = MidiEngineSelection.SlotFor(_midiEngineSelections[row], row);
            // PCM wavetable rows are skipped entirely, so their pending volume, pan and EX entries
            // stay set.
            if (slot.Engine == MidiMelodicEngineKind.PcmWavetable) continue;
            bool muted = ChannelMutedByController(row, anySolo);
            // Only rows whose muted state differs from what was last applied get a new level. A
            // solo therefore rewrites just the rows it mutes or unmutes.
            bool muteFlipped = muteChanged && muted != _channelControllerMutedApplied[row];
            _channelControllerMutedApplied[row] = muted;
            if (_pendingPlaybackVolumeUpdates[row] || muteFlipped)
            {
                _pendingPlaybackVolumeUpdates[row] = false;
                // Muted rows get 0. Otherwise a held user volume wins over the voice's current
                // volume. Only volume writes pass through ApplyPlaybackDacGain.
                byte volume = muted ? (byte)0 : IsPlaybackVolumeHeld(row) ? _channelVolumes[row] : _routedPlaybackVoiceStates[row].Volume;
                writes.AddRange(BuildSelectedEngineSingleWrite(row, slot, NativeVolumeOffset(slot.Engine), volume).Select(ApplyPlaybackDacGain));
            }

            if (_pendingPlaybackPanUpdates[row])
            {
                _pendingPlaybackPanUpdates[row] = false;
                writes.AddRange(BuildSelectedEngineSingleWrite(row, slot, NativePanOffset(slot.Engine), _channelPans[row]));
            }

            if (_exSendPending)
            {
                ushort[] offsets;
                lock (_liveUiLock)
                {
                    // The row's queue is copied and emptied in one locked step, so an offset
                    // queued concurrently is either in this batch or left for a later one.
                    offsets = _pendingExOffsets[row].ToArray();
                    _pendingExOffsets[row].Clear();
                }

                writes.AddRange(BuildRowExWrites(row, offsets));
            }
        }

        _exSendPending = false;
        // Registers 7 to 10 are replayed from _sourceAyRegisters, skipping negative entries, and
        // go through TransformPlaybackWrites like playback writes.
        if (muteChanged) writes.AddRange(TransformPlaybackWrites(Enumerable.Range(7, 4).Where(register => _sourceAyRegisters[register] >= 0).Select(register => new RegisterWrite((ushort)(AURA_REG_AY_BASE + register), (byte)_sourceAyRegisters[register])).ToArray(), playBuffer: false));
        if (muteChanged) AppendLog("INFO Mixer: mute/solo applied.");
        // Everything goes in one batch per call, and nothing is sent when no write was built.
        if (writes.Count > 0) await _client.SendBatchFastAsync(writes, CancellationToken.None);
    }

    /// <summary>The meters follow the routed voices and the PCM lanes the player reports, falling back at a fixed rate.</summary>
    private void UpdateMeters()
    {
        for (var row = 0; row < ChannelCount; row++)
        {
            var state = _routedPlaybackVoiceStates[row];
            // A row counts as sounding only with its gate on, a nonzero velocity and playback
            // running. Otherwise each meter drops by ChannelMeterReleaseStep per call and stops at
            // 0.
            bool sounding = state.Gate && state.Velocity > 0 && _playbackCancellation is not null;
            _displayedChannelVolumeLevels[row] = sounding ? state.Volume : Math.Max(0, _displayedChannelVolumeLevels[row] - ChannelMeterReleaseStep);
            _displayedChannelVelocityLevels[row] = sounding ? state.Velocity : Math.Max(0, _displayedChannelVelocityLevels[row] - ChannelMeterReleaseStep);
            _channelVolumeMeters[row].Level = _displayedChannelVolumeLevels[row];
            _channelVelocityMeters[row].Level = _displayedChannelVelocityLevels[row];
            // The green indicator also requires that mute and solo leave the row audible.
            var indicator = sounding && !ChannelMutedByController(row, _channelSoloEnabled.Any(solo => solo)) ? Color.LimeGreen : Color.DimGray;
            // The colour is assigned only when it changes.
            if (_channelOutputIndicators[row].BackColor != indicator) _channelOutputIndicators[row].BackColor = indicator;
        }

        for (var lane = 0; lane < PcmControlCount; lane++)
        {
            int target;
            lock (_liveUiLock)
            {
                // The target is read and zeroed under the lock, so each reported peak is taken
                // once.
                target = _pcmLevelTargets[lane];
                _pcmLevelTargets[lane] = 0;
            }

            // The meter rises at once to a new peak and otherwise decays. A displayed 50 with a
            // step of 10 and a target of 0 shows 40 next.
            _displayedPcmLevels[lane] = Math.Max(target, _displayedPcmLevels[lane] - ChannelMeterReleaseStep);
            _pcmLevelMeters[lane].Level = _displayedPcmLevels[lane];
        }
    }

    private void OnPcmActivity(VgmPcmActivity activity)
    {
        int lane = PcmControlIndex(activity.Lane);
        // Keeps the highest level reported for the lane since UpdateMeters last took it.
        lock (_liveUiLock) _pcmLevelTargets[lane] = Math.Max(_pcmLevelTargets[lane], activity.Level);
    }

    /// <summary>The combos show the engines the rows play on now.</summary>
    private void RefreshMidiLogicalChannelUi()
    {
        // Stops OnRowEngineChanged from treating these assignments as user choices, which would
        // bump the version and send gate writes.
        _updatingMidiEngineSelection = true;
        try
        {
            for (var row = 0; row < ChannelCount; row++) _midiEngineComboBoxes[row].SelectedItem = _midiEngineSelections[row];
        }
        finally
        {
            _updatingMidiEngineSelection = false;
        }

        UpdateMidiEngineSelectionStatus(CountMidiEngineSelections());
    }

    /// <summary>The volume and pan controls show the rows' values after a load.</summary>
    private void RefreshChannelControls()
    {
        // Stops the volume and pan handlers from user-locking rows and queuing sends for values
        // set by code.
        _updatingChannelControls = true;
        try
        {
            for (var row = 0; row < ChannelCount; row++)
            {
                _channelVolumeNumerics[row].Value = _channelVolumes[row];
                _channelPanTrackBars[row].Value = _channelPans[row];
            }
        }
        finally
        {
            _updatingChannelControls = false;
        }
    }
}
