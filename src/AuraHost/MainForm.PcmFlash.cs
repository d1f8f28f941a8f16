/*
 * Runs the PCM drum flash tab. It keeps an in-memory pack of sample slots, copies the selected
 * slot into the editor controls and back, and fills slots from WAV files, a synthesised kit or a
 * pack file. It erases, writes and reads the board's flash. The _updatingPcmDrumFlashUi flag is
 * set while code fills controls, so their change handlers return early instead of writing
 * half-loaded values back into the pack or the settings. A SHA-256 of the pack image, compared
 * with the hash the board reports, decides three things: whether a write succeeded, whether
 * audition plays on the board, and whether playback must first rewrite the flash.
 */
using System.Globalization;
using System.Security.Cryptography;
using AuraHost.Services;
using static AuraHost.Services.AuraFirmwareConstants;

namespace AuraHost;

/// <summary>
/// The PCM drum flash: editing the pack, WAVs into slots, the pack file, the board's flash, audition
/// and the MIDI drum-tone slot assignment.
/// </summary>
public sealed partial class MainForm
{
    private const string PcmDrumPackFileFilter = "AURA PCM drum packs (*.aurapcm)|*.aurapcm|All files (*.*)|*.*";

    /// <summary>
    /// Combo box item for a tone's slot assignment: ToString returns Text, so the combo shows the
    /// label while Slot carries the slot index, with -1 for none.
    /// </summary>
    private sealed record PcmSlotChoice(int Slot, string Text)
    {
        public override string ToString() => Text;
    }

    private PcmDrumSlot SelectedPcmDrumFlashSlot => _pcmDrumFlashPack.GetSlot(SelectedPcmDrumFlashSlotIndex());

    private void LoadSelectedPcmDrumFlashSlotEditor()
    {
        // A ListView selection change can report no selected item, and a refresh may be filling
        // the controls; in both cases nothing is loaded.
        if (_updatingPcmDrumFlashUi || _pcmDrumFlashListView!.SelectedIndices.Count == 0) return;
        int index = _pcmDrumFlashListView.SelectedIndices[0];
        var slot = _pcmDrumFlashPack.GetSlot(index);
        // Without the flag, each control set below would fire
        // UpdateSelectedPcmDrumFlashSlotFromEditor, which would copy the other, still stale
        // controls into this slot.
        _updatingPcmDrumFlashUi = true;
        try
        {
            _pcmDrumFlashSlotNumeric!.Value = index + 1;
            _pcmDrumFlashNameTextBox!.Text = slot.Name;
            _pcmDrumFlashDrumUseCheckBox!.Checked = slot.DrumEnabled;
            _pcmDrumFlashWaveUseCheckBox!.Checked = slot.WaveEnabled;
            _pcmDrumFlashLoopUseCheckBox!.Checked = slot.LoopEnabled;
            // A stored root note above 127 is shown as 127, and the next edit of any control
            // writes 127 back into the slot.
            _pcmDrumFlashRootNoteNumeric!.Value = Math.Min(slot.RootNote, (byte)127);
            _pcmDrumFlashVolumeNumeric!.Value = slot.Volume;
            _pcmDrumFlashPanNumeric!.Value = slot.Pan;
            // Loop points are shown clamped to 0..AURA_PCM_DRUM_SLOT_SAMPLES, and, as with the
            // root note, the clamped value is what an edit stores.
            _pcmDrumFlashLoopStartNumeric!.Value = Math.Clamp(slot.LoopStart, 0, (int)AURA_PCM_DRUM_SLOT_SAMPLES);
            _pcmDrumFlashLoopEndNumeric!.Value = Math.Clamp(slot.LoopEnd, 0, (int)AURA_PCM_DRUM_SLOT_SAMPLES);
            _pcmDrumFlashAttackNumeric!.Value = slot.Attack;
            _pcmDrumFlashDecayNumeric!.Value = slot.Decay;
            _pcmDrumFlashSustainNumeric!.Value = slot.Sustain;
            _pcmDrumFlashReleaseNumeric!.Value = slot.Release;
        }
        finally
        {
            _updatingPcmDrumFlashUi = false;
        }
    }

    private void SelectPcmDrumFlashSlotFromEditor()
    {
        if (_updatingPcmDrumFlashUi) return;
        // The slot numeric is 1-based while list items are 0-based, so slot 1 selects item 0.
        int index = (int)_pcmDrumFlashSlotNumeric!.Value - 1;
        var item = _pcmDrumFlashListView!.Items[index];
        item.Selected = true;
        item.EnsureVisible();
    }

    private void UpdateSelectedPcmDrumFlashSlotFromEditor()
    {
        // The Release control is the last one copied below; while it is still null the editor is
        // not built.
        if (_updatingPcmDrumFlashUi || _pcmDrumFlashReleaseNumeric is null) return;
        var slot = SelectedPcmDrumFlashSlot;
        slot.Name = _pcmDrumFlashNameTextBox!.Text;
        slot.DrumEnabled = _pcmDrumFlashDrumUseCheckBox!.Checked;
        slot.WaveEnabled = _pcmDrumFlashWaveUseCheckBox!.Checked;
        slot.LoopEnabled = _pcmDrumFlashLoopUseCheckBox!.Checked;
        slot.RootNote = (byte)_pcmDrumFlashRootNoteNumeric!.Value;
        slot.Volume = (byte)_pcmDrumFlashVolumeNumeric!.Value;
        slot.Pan = (byte)_pcmDrumFlashPanNumeric!.Value;
        slot.LoopStart = (int)_pcmDrumFlashLoopStartNumeric!.Value;
        slot.LoopEnd = (int)_pcmDrumFlashLoopEndNumeric!.Value;
        slot.Attack = (byte)_pcmDrumFlashAttackNumeric!.Value;
        slot.Decay = (byte)_pcmDrumFlashDecayNumeric!.Value;
        slot.Sustain = (byte)_pcmDrumFlashSustainNumeric!.Value;
        slot.Release = (byte)_pcmDrumFlashReleaseNumeric.Value;
        // Only this row is redrawn, so the list selection and the editor stay as they are.
        RefreshPcmDrumFlashRow(SelectedPcmDrumFlashSlotIndex());
    }

    private Task OpenPcmDrumFlashWaveAsync()
    {
        using var dialog = new OpenFileDialog { Filter = "WAV files (*.wav)|*.wav|All files (*.*)|*.*", Title = "Open WAV into the PCM slot" };
        // The dialog runs synchronously, and the returned Task is already complete.
        if (dialog.ShowDialog(this) == DialogResult.OK) ImportPcmDrumFlashWave(SelectedPcmDrumFlashSlotIndex(), dialog.FileName);
        return Task.CompletedTask;
    }

    private void ImportPcmDrumFlashWave(int slotIndex, string path)
    {
        try
        {
            _pcmDrumFlashPack.ImportWave(slotIndex, path);
            // The status reports the slot's sample count after import, at the firmware sample
            // rate.
            _pcmDrumFlashStatusLabel!.Text = string.Create(CultureInfo.InvariantCulture, $"Slot {slotIndex + 1}: {Path.GetFileName(path)}, {_pcmDrumFlashPack.GetSlot(slotIndex).Samples.Length} samples at {AURA_PCM_DRUM_SAMPLE_RATE} Hz");
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // Only I/O, bad-data and access errors are reported here; any other exception leaves
            // the method.
            _pcmDrumFlashStatusLabel!.Text = "WAV not loaded: " + ex.Message;
        }

        // The list is refreshed after success or failure, and the imported slot stays selected.
        RefreshPcmDrumFlashList(slotIndex);
    }

    private void ClearSelectedPcmDrumFlashSlot()
    {
        int index = SelectedPcmDrumFlashSlotIndex();
        _pcmDrumFlashPack.ClearSlot(index);
        RefreshPcmDrumFlashList(index);
    }

    /// <summary>The built-in kit: ten synthesised drums in slots 1-10, one for each MIDI drum tone, assigned in order.</summary>
    private void LoadPcmDrumFlashPreset()
    {
        // The fixed seed gives the same noise on each load, so the kit always yields the same
        // samples and pack image. One generator is shared, so the noise drums draw from it in kit
        // order.
        var random = new Random(10);
        (string Name, Func<int, double> Sample, int Length)[] kit =
        [
            ("Kick", i => Math.Sin(Math.Tau * (50 + (120 * Math.Exp(-i / 600.0))) * i / 16000) * Math.Exp(-i / 2500.0), 6000),
            ("Snare", i => ((random.NextDouble() * 2) - 1) * Math.Exp(-i / 1200.0) + (0.4 * Math.Sin(Math.Tau * 190 * i / 16000) * Math.Exp(-i / 800.0)), 5000),
            ("Closed Hat", i => ((random.NextDouble() * 2) - 1) * Math.Exp(-i / 250.0), 1500),
            ("Open Hat", i => ((random.NextDouble() * 2) - 1) * Math.Exp(-i / 2500.0), 8000),
            ("Low Tom", i => Math.Sin(Math.Tau * (90 + (40 * Math.Exp(-i / 900.0))) * i / 16000) * Math.Exp(-i / 3000.0), 8000),
            ("Mid Tom", i => Math.Sin(Math.Tau * (130 + (50 * Math.Exp(-i / 900.0))) * i / 16000) * Math.Exp(-i / 2800.0), 8000),
            ("High Tom", i => Math.Sin(Math.Tau * (180 + (60 * Math.Exp(-i / 900.0))) * i / 16000) * Math.Exp(-i / 2500.0), 8000),
            ("Crash", i => ((random.NextDouble() * 2) - 1) * Math.Exp(-i / 6000.0), 24000),
            ("Ride", i => ((((random.NextDouble() * 2) - 1) * 0.5) + (0.5 * Math.Sin(Math.Tau * 3150 * i / 16000))) * Math.Exp(-i / 5000.0), 16000),
            ("Clap", i => ((random.NextDouble() * 2) - 1) * Math.Exp(-(i % 700) / 150.0) * Math.Exp(-i / 2500.0), 5000),
        ];
        // The whole pack is replaced, so every earlier slot is dropped, not only slots 1-10.
        _pcmDrumFlashPack = PcmDrumPack.Empty();
        for (var index = 0; index < kit.Length; index++)
        {
            var slot = _pcmDrumFlashPack.GetSlot(index);
            slot.Name = kit[index].Name;
            // Each value near -1..1 maps to 128 + 110 × value, which is 18..238 for that range. A
            // sum above 1 is clamped: a Snare value of 1.4 gives 282 and is stored as 255.
            slot.Samples = Enumerable.Range(0, kit[index].Length).Select(i => (byte)Math.Clamp((int)Math.Round(128 + (110 * kit[index].Sample(i))), 0, 255)).ToArray();
            // The loop end covers the whole sample.
            slot.LoopEnd = slot.Samples.Length;
            // Tone n plays slot n, so the first tone gets the Kick in slot 1.
            _settings.MidiPcmDrumToneSlots[index] = index;
        }

        _settings.MidiPcmDrumSlotAssignmentEnabled = true;
        // The assignment is saved at once, so it survives a restart even if the pack is never
        // saved.
        SaveSettingsFile();
        _pcmDrumFlashStatusLabel!.Text = "Built-in drum kit loaded into slots 1-10";
        RefreshPcmDrumFlashList(0);
    }

    private void LoadPcmDrumFlashPack()
    {
        using var dialog = new OpenFileDialog { Filter = PcmDrumPackFileFilter, Title = "Load PCM drum pack" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // If loading throws, the previous pack stays in place.
            _pcmDrumFlashPack = PcmDrumPack.Load(dialog.FileName);
            _pcmDrumFlashStatusLabel!.Text = "Pack loaded: " + Path.GetFileName(dialog.FileName);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            _pcmDrumFlashStatusLabel!.Text = "Pack not loaded: " + ex.Message;
        }

        // Slot 1 is selected whether or not the load succeeded.
        RefreshPcmDrumFlashList(0);
    }

    private void SavePcmDrumFlashPack()
    {
        using var dialog = new SaveFileDialog { Filter = PcmDrumPackFileFilter, Title = "Save PCM drum pack", DefaultExt = "aurapcm" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            _pcmDrumFlashPack.Save(dialog.FileName);
            _pcmDrumFlashStatusLabel!.Text = "Pack saved: " + Path.GetFileName(dialog.FileName);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            _pcmDrumFlashStatusLabel!.Text = "Pack not saved: " + ex.Message;
        }
    }

    private bool PcmDrumFlashBoardReady(string action)
    {
        // Flash actions need an open connection and no music playing; otherwise the status names
        // the action and why it waits.
        if (_client.IsOpen && !IsMusicPlaybackActive()) return true;
        _pcmDrumFlashStatusLabel!.Text = _client.IsOpen ? $"PCM Flash {action} waits until playback stops" : $"PCM Flash {action} needs the board";
        return false;
    }

    /// <summary>Erases the board's drum flash and writes the pack; erased (0xFF) pages are skipped.</summary>
    private async Task<bool> WritePcmDrumFlashImageAsync(byte[] image)
    {
        // The whole flash is erased first. Erased flash reads as 0xFF, so all-0xFF pages can be
        // skipped without changing the result.
        if (!await _client.EraseFlashAsync(CancellationToken.None)) return false;
        const int Page = 512;
        // The last page may be short. A 1300-byte image gives pages at offsets 0, 512 and 1024,
        // the last one 276 bytes.
        for (var offset = 0; offset < image.Length; offset += Page)
        {
            var page = image.Skip(offset).Take(Page).ToArray();
            if (page.All(value => value == 0xFF)) continue;
            if (!await _client.WriteFlashAsync(offset, page, null, CancellationToken.None)) return false;
            // The percentage is taken from the page's start offset, computed in long so offset ×
            // 100 does not overflow.
            _pcmDrumFlashStatusLabel!.Text = string.Create(CultureInfo.InvariantCulture, $"Writing PCM Flash {offset * 100L / image.Length}%");
        }

        var board = await _client.QueryFlashAsync(CancellationToken.None);
        // Success means the board's hash equals the hash of the full image, skipped pages
        // included; no answer from the board counts as failure.
        return board?.Sha256 == Sha256Hex(image);
    }

    private static string Sha256Hex(byte[] data)
    {
        using var sha = SHA256.Create();
        // Lower-case hex, two digits per byte. The comparisons with the board's hash are exact
        // string matches, so case matters.
        return string.Concat(sha.ComputeHash(data).Select(value => value.ToString("x2", CultureInfo.InvariantCulture)));
    }

    private async Task WritePcmDrumFlashAsync()
    {
        if (!PcmDrumFlashBoardReady("write")) return;
        try
        {
            bool ok = await WritePcmDrumFlashImageAsync(_pcmDrumFlashPack.ToImage());
            _pcmDrumFlashStatusLabel!.Text = ok ? "PCM Flash written; the board's checksum matches the pack" : "PCM Flash write failed";
            AppendLog(ok ? "INFO PCM Flash written." : "ERROR PCM Flash write failed.");
        }
        catch (InvalidOperationException ex)
        {
            // An InvalidOperationException from building or writing the image ends up here instead
            // of leaving the handler.
            _pcmDrumFlashStatusLabel!.Text = "PCM Flash not written: " + ex.Message;
        }
    }

    private async Task ReadPcmDrumFlashAsync()
    {
        if (!PcmDrumFlashBoardReady("read")) return;
        // Progress<int> posts each report through the context it was created on, here the UI
        // thread, so the label can be set directly.
        var image = await _client.ReadFlashAsync(0, (int)AURA_PCM_DRUM_PACK_BYTES, new Progress<int>(done => _pcmDrumFlashStatusLabel!.Text = string.Create(CultureInfo.InvariantCulture, $"Reading PCM Flash {done * 100L / AURA_PCM_DRUM_PACK_BYTES}%")), CancellationToken.None);
        try
        {
            // A missing answer is turned into the same exception as a bad image, so both are
            // reported on one path.
            if (image is null) throw new InvalidDataException("the board did not answer");
            // If the image is rejected, the current pack is kept.
            _pcmDrumFlashPack = PcmDrumPack.FromImage(image);
            _pcmDrumFlashStatusLabel!.Text = "PCM Flash read from the board";
        }
        catch (InvalidDataException ex)
        {
            _pcmDrumFlashStatusLabel!.Text = "PCM Flash not read: " + ex.Message;
        }

        RefreshPcmDrumFlashList(0);
    }

    private async Task InitializePcmDrumFlashDataAsync()
    {
        if (!PcmDrumFlashBoardReady("erase")) return;
        // Erasing needs confirmation; the in-memory pack is left unchanged.
        if (MessageBox.Show(this, "Erase all PCM drum data on the board?", "PCM Flash", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
        _pcmDrumFlashStatusLabel!.Text = await _client.EraseFlashAsync(CancellationToken.None) ? "PCM Flash erased" : "PCM Flash erase failed";
    }

    /// <summary>On the board when it holds this pack, otherwise on this computer's sound device.</summary>
    private async Task AuditionPcmDrumFlashSlotAsync(bool waveMode)
    {
        // During music playback the audition does nothing.
        if (IsMusicPlaybackActive()) return;
        int index = SelectedPcmDrumFlashSlotIndex();
        var slot = _pcmDrumFlashPack.GetSlot(index);
        // The board plays the slot only when it holds exactly this pack. Edits not yet written
        // make the hashes differ, so the computer plays the edited sound instead. The query is
        // skipped when the connection is closed or the slot is empty.
        bool onBoard = _client.IsOpen && slot.IsUsed && (await _client.QueryFlashAsync(CancellationToken.None))?.Sha256 == Sha256Hex(_pcmDrumFlashPack.ToImage());
        if (!onBoard)
        {
            await PlayPcmDrumFlashLocalAuditionAsync(waveMode);
            return;
        }

        // The slot is triggered with its own volume, pan, root note and the chosen mode.
        bool ok = await SendPcmFlashPlayRegisterAsync(index, slot.Volume, slot.Pan, waveMode, slot.RootNote, CancellationToken.None);
        _pcmDrumFlashStatusLabel!.Text = string.Create(CultureInfo.InvariantCulture, $"PCM {(waveMode ? "Wave" : "Drum")} on the board: Slot {index + 1}{(ok ? string.Empty : " (send failed)")}");
    }

    private void RefreshPcmDrumFlashRow(int index)
    {
        var slot = _pcmDrumFlashPack.GetSlot(index);
        var item = _pcmDrumFlashListView!.Items[index];
        // Thirteen cells, one for each column; each list item is created with that many subitems.
        string[] cells =
        [
            (index + 1).ToString(CultureInfo.InvariantCulture),
            slot.Name,
            slot.IsUsed ? TimeSpan.FromSeconds(slot.Samples.Length / (double)AURA_PCM_DRUM_SAMPLE_RATE).ToString("s\\.fff", CultureInfo.InvariantCulture) : string.Empty,
            slot.Samples.Length.ToString(CultureInfo.InvariantCulture),
            slot.DrumEnabled ? "yes" : string.Empty,
            slot.WaveEnabled ? "yes" : string.Empty,
            slot.RootNote.ToString(CultureInfo.InvariantCulture),
            slot.Volume.ToString(CultureInfo.InvariantCulture),
            slot.Pan.ToString(CultureInfo.InvariantCulture),
            slot.LoopEnabled ? "yes" : string.Empty,
            slot.LoopStart.ToString(CultureInfo.InvariantCulture),
            slot.LoopEnd.ToString(CultureInfo.InvariantCulture),
            string.Create(CultureInfo.InvariantCulture, $"{slot.Attack}/{slot.Decay}/{slot.Sustain}/{slot.Release}"),
        ];
        for (var cell = 0; cell < cells.Length; cell++) item.SubItems[cell].Text = cells[cell];
    }

    private void RefreshPcmDrumFlashList(int selectedSlotIndex)
    {
        _updatingPcmDrumFlashUi = true;
        try
        {
            _pcmDrumFlashListView!.BeginUpdate();
            // Items are created once and then reused, so a refresh only rewrites cell text.
            if (_pcmDrumFlashListView.Items.Count == 0)
            {
                for (var index = 0; index < AURA_PCM_DRUM_SLOT_COUNT; index++) _pcmDrumFlashListView.Items.Add(new ListViewItem(Enumerable.Repeat(string.Empty, 13).ToArray()));
            }

            for (var index = 0; index < AURA_PCM_DRUM_SLOT_COUNT; index++) RefreshPcmDrumFlashRow(index);
            _pcmDrumFlashListView.EndUpdate();
            int used = _pcmDrumFlashPack.UsedBytes;
            // Usage is compared with PcmDrumFlashBankBytes: a pack using half the bank shows
            // 50.0%.
            _pcmDrumFlashCapacityLabel!.Text = string.Create(CultureInfo.InvariantCulture, $"{used:N0} of {PcmDrumFlashBankBytes:N0} bytes ({used * 100.0 / PcmDrumFlashBankBytes:0.0}%)");
            // The bar value is thousandths of the bank, capped at 1000; half the bank gives 500.
            _pcmDrumFlashCapacityProgressBar!.Value = (int)Math.Min(1000L, used * 1000L / PcmDrumFlashBankBytes);
        }
        finally
        {
            // The flag is cleared before selecting below, so LoadSelectedPcmDrumFlashSlotEditor
            // fills the editor instead of returning early.
            _updatingPcmDrumFlashUi = false;
        }

        // An out-of-range index is clamped to the first or last slot.
        var item = _pcmDrumFlashListView.Items[Math.Clamp(selectedSlotIndex, 0, (int)AURA_PCM_DRUM_SLOT_COUNT - 1)];
        item.Selected = true;
        item.EnsureVisible();
        LoadSelectedPcmDrumFlashSlotEditor();
        // The assignment combos are refreshed only once they exist.
        if (_pcmDrumFlashToneSlotComboBoxes[0] is not null) RefreshPcmDrumFlashAssignmentCombos();
    }

    private void RefreshPcmDrumFlashAssignmentCombos()
    {
        // The previous flag value is restored rather than cleared, so a caller that set it keeps
        // it. Setting SelectedItem below then cannot fire OnPcmDrumFlashAssignmentUiChanged and
        // overwrite the saved assignments.
        bool updating = _updatingPcmDrumFlashUi;
        _updatingPcmDrumFlashUi = true;
        try
        {
            // "none" (slot -1) comes first, followed only by used slots, each labelled with its
            // number and name.
            var choices = new[] { new PcmSlotChoice(-1, "none") }
                .Concat(Enumerable.Range(0, (int)AURA_PCM_DRUM_SLOT_COUNT).Where(slot => _pcmDrumFlashPack.GetSlot(slot).IsUsed).Select(slot => new PcmSlotChoice(slot, string.Create(CultureInfo.InvariantCulture, $"{slot + 1}: {_pcmDrumFlashPack.GetSlot(slot).Name}"))))
                .ToArray();
            for (var tone = 0; tone < _pcmDrumFlashToneSlotComboBoxes.Length; tone++)
            {
                var combo = _pcmDrumFlashToneSlotComboBoxes[tone];
                combo.Items.Clear();
                combo.Items.AddRange(choices);
                // A tone assigned to an empty slot shows "none", but the settings keep the old
                // slot until the user picks another.
                combo.SelectedItem = choices.FirstOrDefault(choice => choice.Slot == _settings.MidiPcmDrumToneSlots[tone]) ?? choices[0];
            }
        }
        finally
        {
            _updatingPcmDrumFlashUi = updating;
        }
    }

    private void UpdatePcmDrumFlashAssignmentUiEnabled()
    {
        bool enabled = _pcmDrumFlashAssignmentEnabledCheckBox!.Checked;
        // The slot combos and both playback-mode check boxes follow the enable check box.
        foreach (Control control in _pcmDrumFlashToneSlotComboBoxes.Concat<Control>(_pcmDrumFlashTonePitchCheckBoxes).Concat(_pcmDrumFlashToneOriginalCheckBoxes)) control.Enabled = enabled;
    }

    private void OnPcmDrumFlashAssignmentUiChanged(int toneIndex)
    {
        if (_updatingPcmDrumFlashUi) return;
        _settings.MidiPcmDrumSlotAssignmentEnabled = _pcmDrumFlashAssignmentEnabledCheckBox!.Checked;
        // A negative toneIndex means only the enable check box changed, so no slot assignment is
        // touched. Settings are saved on every change.
        if (toneIndex >= 0 && _pcmDrumFlashToneSlotComboBoxes[toneIndex].SelectedItem is PcmSlotChoice choice) _settings.MidiPcmDrumToneSlots[toneIndex] = choice.Slot;
        SaveSettingsFile();
        UpdatePcmDrumFlashAssignmentUiEnabled();
    }

    /// <summary>Pitch and Original are the two exclusive ways a tone's slot plays.</summary>
    private void OnPcmDrumFlashAssignmentPlaybackModeChanged(int toneIndex, bool pitchBoxChanged)
    {
        if (_updatingPcmDrumFlashUi) return;
        _updatingPcmDrumFlashUi = true;
        try
        {
            // The box the user changed decides, and the other is set to its opposite. For example,
            // unchecking Original turns Pitch on.
            bool pitch = pitchBoxChanged ? _pcmDrumFlashTonePitchCheckBoxes[toneIndex].Checked : !_pcmDrumFlashToneOriginalCheckBoxes[toneIndex].Checked;
            // These programmatic changes fire this handler again, and the flag set above makes
            // that call return at once.
            _pcmDrumFlashTonePitchCheckBoxes[toneIndex].Checked = pitch;
            _pcmDrumFlashToneOriginalCheckBoxes[toneIndex].Checked = !pitch;
            // The normalised array is the one indexed and stored back in the settings.
            var pitchEnabled = AuraHostSettings.NormalizeMidiPcmDrumTonePitchEnabled(_settings.MidiPcmDrumTonePitchEnabled);
            pitchEnabled[toneIndex] = pitch;
            _settings.MidiPcmDrumTonePitchEnabled = pitchEnabled;
            SaveSettingsFile();
        }
        finally
        {
            _updatingPcmDrumFlashUi = false;
        }
    }

    /// <summary>
    /// A file or live input that plays PCM drum slots needs this pack on the board: it is written
    /// when the board's copy differs. False when the board is not ready for it.
    /// </summary>
    private async Task<bool> EnsurePcmDrumFlashPackForLoadedFileAsync(VgmFile? file, MidiPcmDrumSlotSource slotSource, bool forLiveMidi = false)
    {
        // The pack is needed for live MIDI, for a file that requests MIDI PCM drums, or for a file
        // with any PcmDrumFlashPlay event.
        bool needed = forLiveMidi || file is not null && (file.MidiPcmDrumsRequested || file.Events.Any(item => item.Kind == VgmEventKind.PcmDrumFlashPlay));
        if (!needed) return true;
        // The method returns false when the board is closed or when no tone points at a used slot,
        // for example when every assignment is -1.
        if (!_client.IsOpen || slotSource.ToneSlots.All(slot => slot < 0 || !_pcmDrumFlashPack.GetSlot(slot).IsUsed)) return false;
        // The flag is set for the whole check and write, and the finally below clears it even on
        // failure.
        _pcmPlaybackCheckInProgress = true;
        try
        {
            var image = _pcmDrumFlashPack.ToImage();
            // When the hashes match, the board already holds this pack and nothing is written.
            if ((await _client.QueryFlashAsync(CancellationToken.None))?.Sha256 == Sha256Hex(image)) return true;
            AppendLog("INFO PCM Flash differs from the pack; writing it.");
            return await WritePcmDrumFlashImageAsync(image);
        }
        finally
        {
            _pcmPlaybackCheckInProgress = false;
        }
    }
}
