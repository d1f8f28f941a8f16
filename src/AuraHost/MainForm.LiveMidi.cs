/*
 * Plays live MIDI input on the board. The driver thread queues each message together with the
 * current playback epoch, and a single dispatcher task drains the queue. That task drops messages
 * while a file plays or whose epoch has changed, and sends the drum setup again on the first
 * message after that. Each message is turned into register writes under _liveMidiStateLock. A
 * semaphore keeps the dispatcher's sends and the all-notes-off on disable from interleaving.
 * ApplyMidiInputSettings copies the UI choices into fields that the dispatcher reads. Voices are
 * tracked by key (channel << 8 | note) and by row.
 */
using System.Globalization;
using AuraHost.Services;
using static AuraHost.Services.AuraFirmwareConstants;

namespace AuraHost;

/// <summary>
/// Live MIDI input: the device, the channel filter and one dispatcher that plays each message on the
/// rows its MIDI channel is routed to. Held off while a file plays.
/// </summary>
public sealed partial class MainForm
{
    /// <summary>
    /// Zero-based channel index; 9 is MIDI channel 10.
    /// </summary>
    private const int LiveMidiDrumChannel = 9;

    /// <summary>
    /// The device list and the settings are applied at the end, so the dispatcher has valid
    /// settings before any message can arrive.
    /// </summary>
    private Control BuildMidiInputPanel()
    {
        _midiInputDeviceComboBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
        var refresh = new Button { Text = "Refresh", AutoSize = true };
        _midiInputEnabledCheckBox = new CheckBox { Text = "Enable MIDI input", AutoSize = true, Margin = new Padding(8, 6, 3, 3) };
        _midiInputModeComboBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
        _midiInputModeComboBox.Items.AddRange([MidiInputModeKeyboardOmni, MidiInputModeChannelFilter]);
        _midiInputModeComboBox.SelectedIndex = 0;
        _midiInputFollowChannel1CheckBox = new CheckBox { Text = "Keyboard plays MIDI CH1's tones", AutoSize = true, Checked = true, Margin = new Padding(8, 6, 3, 3) };
        _midiInputKeyboardModeLabel = new Label { AutoSize = true, Margin = new Padding(8, 7, 3, 3) };
        var top = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        top.Controls.AddRange([Caption("MIDI input"), _midiInputDeviceComboBox, refresh, _midiInputEnabledCheckBox, _midiInputModeComboBox, _midiInputFollowChannel1CheckBox, _midiInputKeyboardModeLabel]);

        _midiInputChannelGroup = new GroupBox { Text = "Input channels", Size = new Size(880, 52) };
        var channels = new FlowLayoutPanel { Dock = DockStyle.Fill };
        for (var channel = 0; channel < MidiChannelCount; channel++)
        {
            // The labels are 1-based; the array index stays 0-based.
            _midiInputChannelCheckBoxes[channel] = new CheckBox { Text = (channel + 1).ToString(CultureInfo.InvariantCulture), AutoSize = true, Checked = true };
            _midiInputChannelCheckBoxes[channel].CheckedChanged += (_, _) => ApplyMidiInputSettings();
            channels.Controls.Add(_midiInputChannelCheckBoxes[channel]);
        }

        _midiInputChannelGroup.Controls.Add(channels);
        _midiInputSourceFilterEnabledCheckBox = new CheckBox { Text = "Filter input:", AutoSize = true };
        _midiInputFilterVelocityCheckBox = new CheckBox { Text = "Velocity", AutoSize = true, Checked = true };
        _midiInputFilterVolumeCheckBox = new CheckBox { Text = "Volume", AutoSize = true, Checked = true };
        _midiInputFilterExpressionCheckBox = new CheckBox { Text = "Expression", AutoSize = true, Checked = true };
        _midiInputFilterToneCheckBox = new CheckBox { Text = "Tone", AutoSize = true, Checked = true };
        _midiInputFilterDrumChannelCheckBox = new CheckBox { Text = "Drum channel", AutoSize = true, Checked = true };
        var filters = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        filters.Controls.AddRange([_midiInputSourceFilterEnabledCheckBox, _midiInputFilterVelocityCheckBox, _midiInputFilterVolumeCheckBox, _midiInputFilterExpressionCheckBox, _midiInputFilterToneCheckBox, _midiInputFilterDrumChannelCheckBox]);
        // Every filter checkbox applies the settings again.
        foreach (var box in filters.Controls.OfType<CheckBox>()) box.CheckedChanged += (_, _) => ApplyMidiInputSettings();

        refresh.Click += (_, _) => RefreshMidiInputDevices();
        _midiInputModeComboBox.SelectedIndexChanged += (_, _) => ApplyMidiInputSettings();
        _midiInputFollowChannel1CheckBox.CheckedChanged += (_, _) => ApplyMidiInputSettings();
        _midiInputEnabledCheckBox.CheckedChanged += async (_, _) => await SetMidiInputEnabledAsync(_midiInputEnabledCheckBox.Checked);
        _midiInputPort.MessageReceived += OnLiveMidiMessage;
        var panel = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        panel.Controls.AddRange([top, _midiInputChannelGroup, filters]);
        RefreshMidiInputDevices();
        ApplyMidiInputSettings();
        return panel;
    }

    /// <summary>
    /// The first device is selected when there is one; with none, enabling input fails in
    /// SetMidiInputEnabledAsync and the checkbox is cleared.
    /// </summary>
    private void RefreshMidiInputDevices()
    {
        var devices = MidiInputPort.GetDevices();
        _midiInputDeviceComboBox!.Items.Clear();
        _midiInputDeviceComboBox.Items.AddRange(devices.Cast<object>().ToArray());
        if (devices.Count > 0) _midiInputDeviceComboBox.SelectedIndex = 0;
    }

    /// <summary>The input mode, channels and filter the dispatcher uses from the next message on.</summary>
    private void ApplyMidiInputSettings()
    {
        // Returns while the UI is being updated by code, and until the last filter checkbox
        // exists, so handlers firing while the panel is still being built do nothing.
        if (_updatingMidiInputUi || _midiInputFilterDrumChannelCheckBox is null) return;
        bool keyboard = Equals(_midiInputModeComboBox!.SelectedItem, MidiInputModeKeyboardOmni);
        _activeMidiInputChannelFilterEnabled = !keyboard;
        _activeMidiInputFollowChannel1 = keyboard && _midiInputFollowChannel1CheckBox!.Checked;
        // A new array is made each time rather than changing the old one in place, so the
        // dispatcher always reads a complete set.
        _activeMidiInputChannelEnabled = _midiInputChannelCheckBoxes.Select(box => box.Checked).ToArray();
        _midiInputChannelGroup!.Enabled = !keyboard;
        _midiInputKeyboardModeLabel!.Text = keyboard ? "every input channel plays" : "only the checked channels play";
        _activeMidiInputFilter = new MidiFilterSettings
        {
            SourceFilterEnabled = _midiInputSourceFilterEnabledCheckBox!.Checked,
            VelocityEnabled = _midiInputFilterVelocityCheckBox!.Checked,
            VolumeEnabled = _midiInputFilterVolumeCheckBox!.Checked,
            ExpressionEnabled = _midiInputFilterExpressionCheckBox!.Checked,
            ToneEnabled = _midiInputFilterToneCheckBox!.Checked,
            DrumChannelEnabled = _midiInputFilterDrumChannelCheckBox.Checked,
        }.CloneNormalized();
    }

    /// <summary>
    /// Closing the port first stops new messages before every live note is released with the -1
    /// channel.
    /// </summary>
    private async Task SetMidiInputEnabledAsync(bool enabled)
    {
        try
        {
            if (!enabled)
            {
                _midiInputPort.Close();
                await SendLiveMidiWritesAsync(BuildLiveMidiAllNotesOffWrites(BuildLiveMidiEngineSelection(), -1));
                AppendLog("INFO MIDI input closed.");
                return;
            }

            // The exception is caught below, where clearing the checkbox fires its handler again
            // with false, which closes the port and releases any notes.
            if (_midiInputDeviceComboBox!.SelectedItem is not MidiInputDeviceInfo device) throw new InvalidOperationException("No MIDI input device.");
            _midiInputPort.Open(device.Id);
            AppendLog("INFO MIDI input open: " + device.Name);
            await ApplyLiveMidiDrumModeAsync();
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or DllNotFoundException or EntryPointNotFoundException)
        {
            AppendLog("ERROR MIDI input: " + ex.Message);
            _midiInputEnabledCheckBox!.Checked = false;
        }
    }

    /// <summary>On the driver's thread: the message is queued with the playback epoch it came in under.</summary>
    private void OnLiveMidiMessage(MidiInputMessage message)
    {
        // Enqueue and the running check share the dispatcher's lock, so exactly one dispatcher
        // task runs and no message is left without one.
        lock (_liveMidiDispatchLock)
        {
            _liveMidiInputQueue.Enqueue((message, _liveMidiPlaybackEpoch));
            if (_liveMidiDispatchRunning) return;
            _liveMidiDispatchRunning = true;
            _liveMidiDispatchTask = Task.Run(DispatchLiveMidiAsync);
        }
    }

    private async Task DispatchLiveMidiAsync()
    {
        // The running flag is cleared under the same lock that the enqueue path checks, so a
        // message queued right after the queue empties starts a new task.
        while (true)
        {
            (MidiInputMessage Message, int Generation) item;
            lock (_liveMidiDispatchLock)
            {
                if (_liveMidiInputQueue.Count == 0)
                {
                    _liveMidiDispatchRunning = false;
                    return;
                }

                item = _liveMidiInputQueue.Dequeue();
            }

            // Such messages are discarded, not held; the flag makes the next accepted message send
            // the drum setup first.
            if (IsLiveMidiBlockedByPlayback() || item.Generation != _liveMidiPlaybackEpoch)
            {
                _liveMidiStartDeferredForPlayback = true;
                continue;
            }

            // The noise-drum setup is skipped when channel 10 plays PCM drums.
            if (_liveMidiNeedsSetupAfterPlayback || _liveMidiStartDeferredForPlayback)
            {
                _liveMidiNeedsSetupAfterPlayback = _liveMidiStartDeferredForPlayback = false;
                if (!_liveMidiUsesPcmDrums) await SendLiveMidiWritesAsync(MidiParser.BuildLiveDrumSetup().ToArray());
            }

            await SendLiveMidiWritesAsync(BuildLiveMidiMessageWrites(item.Message));
        }
    }

    private bool IsLiveMidiBlockedByPlayback() => IsMusicPlaybackActive() || _stopPlaybackInProgress;

    /// <summary>
    /// Does nothing on an empty batch or a closed port; a batch that the client reports as failed
    /// is only logged, not retried.
    /// </summary>
    private async Task SendLiveMidiWritesAsync(IReadOnlyList<RegisterWrite> writes)
    {
        if (writes.Count == 0 || !_client.IsOpen) return;
        await _midiInputSendLock.WaitAsync();
        try
        {
            if (!await _client.SendBatchFastAsync(writes, CancellationToken.None)) AppendLog("WARN MIDI input send failed.");
        }
        finally
        {
            _midiInputSendLock.Release();
        }
    }

    /// <summary>Live input plays on the rows' engines; in keyboard mode every channel is taken as channel 1.</summary>
    private MidiEngineSelection BuildLiveMidiEngineSelection() => new(_midiEngineSelections);

    /// <summary>Channel 10's notes, or with -1 every channel's, are released.</summary>
    private IReadOnlyList<RegisterWrite> BuildLiveMidiAllNotesOffWrites(MidiEngineSelection selection, int midiChannel)
    {
        // ToArray copies the matching entries because RemoveLiveMidiVoice removes from the same
        // dictionary.
        var writes = new List<RegisterWrite>();
        lock (_liveMidiStateLock)
        {
            foreach (var item in _liveMidiVoicesByKey.Where(item => midiChannel < 0 || item.Value.MidiChannel == midiChannel).ToArray())
            {
                RemoveLiveMidiVoice(item.Key, selection, writes);
            }
        }

        return writes;
    }

    /// <summary>The caller holds the live state lock.</summary>
    private void RemoveLiveMidiVoice(int voiceKey, MidiEngineSelection selection, List<RegisterWrite> writes)
    {
        // An unknown key does nothing, so a repeated note off is harmless.
        if (!_liveMidiVoicesByKey.TryGetValue(voiceKey, out var voice)) return;
        _liveMidiVoicesByKey.Remove(voiceKey);
        _liveMidiVoiceKeysByRouteVoice.Remove(voice.RouteVoice);
        // Noise drums carry row byte.MaxValue as a marker and are released with a zero-velocity
        // noise-drum write instead of a row gate-off.
        if (voice.MidiChannel == LiveMidiDrumChannel && voice.RouteVoice == byte.MaxValue)
        {
            writes.AddRange(MidiParser.BuildLiveNoiseDrumWrites(voice.Note, 0, false));
            return;
        }

        _routedPlaybackVoiceStates[voice.RouteVoice].Gate = false;
        writes.AddRange(BuildSlotGateOffWrites(voice.RouteVoice, selection.SlotForRow(voice.RouteVoice)));
    }

    private IReadOnlyList<RegisterWrite> BuildLiveMidiMessageWrites(MidiInputMessage message)
    {
        // Messages that are not channel messages produce no writes.
        if (!message.IsChannelMessage) return [];
        // In follow mode every channel except the drum channel is mapped to channel 1 (index 0).
        int channel = _activeMidiInputFollowChannel1 && message.Channel != LiveMidiDrumChannel ? 0 : message.Channel;
        // The channel checkboxes are checked against the incoming channel, before the mapping.
        if (_activeMidiInputChannelFilterEnabled && !_activeMidiInputChannelEnabled[message.Channel]) return [];
        // The file filter sees the mapped channel, and the drum channel also needs its own
        // allowance.
        if (!_activeMidiInputFilter.AllowsChannel(channel) || channel == LiveMidiDrumChannel && !_activeMidiInputFilter.AllowsDrumChannel) return [];
        var selection = BuildLiveMidiEngineSelection();
        var writes = new List<RegisterWrite>();
        lock (_liveMidiStateLock)
        {
            switch (message.Command)
            {
                // A note on with velocity 0 falls to the next case and acts as a note off; with
                // velocity filtering off, every note plays at 100.
                case 0x90 when message.Data2 > 0:
                    LiveNoteOn(channel, message.Data1, _activeMidiInputFilter.AllowsVelocity ? message.Data2 : (byte)100, selection, writes);
                    break;
                case 0x80 or 0x90:
                    // Key example: channel 2, note 60 gives (2 << 8) | 60 = 572.
                    RemoveLiveMidiVoice((channel << 8) | message.Data1, selection, writes);
                    break;
                case 0xB0:
                    LiveController(channel, message.Data1, message.Data2, selection, writes);
                    break;
                // Kept only when tone changes pass the filter and the channel's tone is not locked
                // by the user; program 40 gives waveform 40 % 17 = 6.
                case 0xC0 when _activeMidiInputFilter.AllowsTone && !_midiChannelApgToneUserLocked[channel]:
                    _liveMidiPwmPrograms[channel] = message.Data1;
                    _midiChannelApgWaveforms[channel] = (byte)(message.Data1 % 17);
                    break;
                case 0xE0:
                    // 14-bit bend from LSB then MSB; for example 0x00 and 0x40 give 8192. A Tone
                    // refresh rewrites each sounding voice's full state.
                    _liveMidiPitchBends[channel] = message.Data1 | (message.Data2 << 7);
                    RefreshLiveChannelVoices(channel, selection, writes, RoutedPlaybackUpdateKind.Tone);
                    break;
            }
        }

        return writes;
    }

    private void LiveNoteOn(int channel, byte note, byte velocity, MidiEngineSelection selection, List<RegisterWrite> writes)
    {
        int key = (channel << 8) | note;
        // Sending the same note again releases the old voice before the new one starts.
        RemoveLiveMidiVoice(key, selection, writes);
        if (channel == LiveMidiDrumChannel)
        {
            // PCM drums map the note to a flash slot and keep no voice, so a note off for them
            // writes nothing. Level is velocity × 2 × gain / 100, clamped to 0–255; velocity 100
            // with gain 80 gives 160. Unpitched slots always play at note 60.
            if (_liveMidiUsesPcmDrums && _liveMidiDrumKit is { } kit)
            {
                if (kit.TryGetSlot(note, out int slot, out bool pitched, out int gain))
                {
                    writes.AddRange(AuraRegisters.BuildPcmFlashPlay(slot, (byte)Math.Clamp(velocity * 2 * gain / 100, 0, 255), (byte)(_liveMidiChannelPans[channel] * 2), pitched, pitched ? note : (byte)60));
                }

                return;
            }

            // Tracked so that its note off can silence the noise drum.
            _liveMidiVoicesByKey[key] = new LiveMidiVoiceState(channel, note, byte.MaxValue, ++_liveMidiVoiceSerial);
            writes.AddRange(MidiParser.BuildLiveNoiseDrumWrites(note, (byte)Math.Min(255, velocity * 2), true));
            return;
        }

        // The channel's two rows (c and c+16) play its notes; a third note takes the older voice.
        var rows = new[] { channel, channel + 16 };
        // First free row of the pair, or -1 when both hold notes; channel 3 uses rows 3 and 19.
        int row = rows.FirstOrDefault(candidate => !_liveMidiVoiceKeysByRouteVoice.ContainsKey((byte)candidate), -1);
        if (row < 0)
        {
            // With both rows busy, the voice with the lower serial (started earlier) is released
            // and its row reused.
            row = rows.OrderBy(candidate => _liveMidiVoicesByKey[_liveMidiVoiceKeysByRouteVoice[(byte)candidate]].Serial).First();
            RemoveLiveMidiVoice(_liveMidiVoiceKeysByRouteVoice[(byte)row], selection, writes);
        }

        _liveMidiVoicesByKey[key] = new LiveMidiVoiceState(channel, note, (byte)row, ++_liveMidiVoiceSerial);
        _liveMidiVoiceKeysByRouteVoice[(byte)row] = key;
        var state = _routedPlaybackVoiceStates[row];
        // Scales velocity 0–127 to 0–254.
        state.Velocity = (byte)Math.Min(255, velocity * 2);
        state.Gate = true;
        SetLiveVoicePitchAndMix(channel, note, state);
        writes.AddRange(BuildSelectedEngineFullState(row, selection.SlotForRow(row)));
    }

    /// <summary>Pitch bend over the channel's RPN range gives the note and a detune of cents around 128.</summary>
    private void SetLiveVoicePitchAndMix(int channel, byte note, RoutedPlaybackVoiceState state)
    {
        // Cents are the bend's offset from center as a fraction of center, times the range in
        // cents. Example: 150 cents gives semitones Math.Round(1.5) = 2 and detune 128 + (150 -
        // 200) = 78; 130 cents gives 1 semitone and detune 158.
        double cents = (_liveMidiPitchBends[channel] - LiveMidiPitchBendCenter) / (double)LiveMidiPitchBendCenter * ((_liveMidiPitchBendRangeSemitones[channel] * 100) + _liveMidiPitchBendRangeCents[channel]);
        int semitones = (int)Math.Round(cents / 100);
        state.Note = (byte)Math.Clamp(note + semitones, 0, 127);
        state.Detune = (byte)Math.Clamp(128 + (int)Math.Round(cents - (semitones * 100)), 0, 255);
        // Volume × expression × 2 / 127; 127 and 127 give 254, and 100 and 127 give 200.
        state.Volume = (byte)(_liveMidiChannelVolumes[channel] * _liveMidiChannelExpressions[channel] * 2 / 127);
        // Pan 64 becomes 128.
        state.Pan = (byte)Math.Min(255, _liveMidiChannelPans[channel] * 2);
    }

    private void RefreshLiveChannelVoices(int channel, MidiEngineSelection selection, List<RegisterWrite> writes, RoutedPlaybackUpdateKind kind)
    {
        // The copy lets the state be changed while the voices are walked; noise drums (row
        // byte.MaxValue) are skipped.
        foreach (var voice in _liveMidiVoicesByKey.Values.Where(voice => voice.MidiChannel == channel && voice.RouteVoice != byte.MaxValue).ToArray())
        {
            var state = _routedPlaybackVoiceStates[voice.RouteVoice];
            SetLiveVoicePitchAndMix(channel, voice.Note, state);
            var slot = selection.SlotForRow(voice.RouteVoice);
            // Tone changes rewrite the full engine state; volume and pan send only the routing
            // writes of that kind.
            writes.AddRange(kind == RoutedPlaybackUpdateKind.Tone ? BuildSelectedEngineFullState(voice.RouteVoice, slot) : BuildSelectedEngineRoutingWrites(voice.RouteVoice, slot, kind));
        }
    }

    private void LiveController(int channel, byte controller, byte value, MidiEngineSelection selection, List<RegisterWrite> writes)
    {
        // Controllers that the filter does not allow are ignored completely.
        if (!_activeMidiInputFilter.AllowsControlChange(controller)) return;
        switch (controller)
        {
            // Stored only; nothing here applies modulation to voices.
            case 1:
                _liveMidiModulations[channel] = value;
                break;
            // Data entry sets the bend range only while RPN 0,0 (pitch bend sensitivity) is
            // selected by controllers 101 and 100; controller 38 sets the cents part in the same
            // way.
            case 6 when _liveMidiRpnMsbs[channel] == 0 && _liveMidiRpnLsbs[channel] == 0:
                _liveMidiPitchBendRangeSemitones[channel] = value;
                break;
            case 7 when _activeMidiInputFilter.AllowsVolume:
                _liveMidiChannelVolumes[channel] = value;
                RefreshLiveChannelVoices(channel, selection, writes, RoutedPlaybackUpdateKind.Volume);
                break;
            case 10:
                _liveMidiChannelPans[channel] = value;
                RefreshLiveChannelVoices(channel, selection, writes, RoutedPlaybackUpdateKind.Pan);
                break;
            case 11 when _activeMidiInputFilter.AllowsExpression:
                _liveMidiChannelExpressions[channel] = value;
                RefreshLiveChannelVoices(channel, selection, writes, RoutedPlaybackUpdateKind.Volume);
                break;
            case 38 when _liveMidiRpnMsbs[channel] == 0 && _liveMidiRpnLsbs[channel] == 0:
                _liveMidiPitchBendRangeCents[channel] = value;
                break;
            case 100:
                _liveMidiRpnLsbs[channel] = value;
                break;
            case 101:
                _liveMidiRpnMsbs[channel] = value;
                break;
            // All notes off releases only this channel's voices.
            case 123:
                writes.AddRange(BuildLiveMidiAllNotesOffWrites(selection, channel));
                break;
        }
    }
}
