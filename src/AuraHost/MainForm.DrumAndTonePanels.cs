/*
 * Builds the MIDI drum, tone-cycle and PCM flash panels of the main form. Each builder creates its
 * controls and stores the ones other methods read or update in fields. It then hooks their events
 * to handlers such as UpdateSelectedPcmDrumFlashSlotFromEditor or
 * OnPcmDrumFlashAssignmentUiChanged. Last, it calls a refresh or enable method so the first
 * display matches the settings. Order matters: BuildPcmDrumFlashPanel builds the assignment grid
 * through BuildPcmDrumFlashAssignmentPanel, and only after every field is assigned does it call
 * RefreshPcmDrumFlashList.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Ports;
using AuraHost.Services;
using System.Windows.Forms;

namespace AuraHost;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Builds one check box per element of _midiPcmDrumToneCheckBoxes, so that array's length sets
    /// the count. The label list and the normalized enabled array are indexed by the same i, so
    /// both must hold at least that many entries.
    /// </summary>
    private Control BuildMidiPcmDrumToneAssignmentPanel()
    {
        FlowLayoutPanel panel = new FlowLayoutPanel
        {
            Name = "MidiDrumAssignments",
            Dock = DockStyle.Fill,
            AutoSize = true,
            WrapContents = true,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        panel.Controls.Add(new Label
        {
            Text = "Assign",
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0, 4, 8, 4)
        });

        // The stored setting is passed through NormalizeMidiPcmDrumToneEnabled before indexing,
        // and the loop reads from the returned array, not from the raw setting.
        bool[] enabled = AuraHostSettings.NormalizeMidiPcmDrumToneEnabled(_settings.MidiPcmDrumToneEnabled);
        IReadOnlyList<string> labels = MidiParser.PcmDrumToneAssignmentShortLabels;
        for (int i = 0; i < _midiPcmDrumToneCheckBoxes.Length; i++)
        {
            // Checked is set in the initializer, before the CheckedChanged handler is attached, so
            // building the panel does not itself trigger a settings save.
            CheckBox checkBox = new CheckBox
            {
                Text = labels[i],
                Checked = enabled[i],
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 4, 8, 4)
            };
            // On any toggle, the handler rebuilds the whole assignment array from every box
            // through CurrentMidiPcmDrumToneAssignments and writes the settings file at once.
            // Clicking three boxes therefore saves three times, each with the full current state.
            checkBox.CheckedChanged += (_, _) =>
            {
                _settings.MidiPcmDrumToneEnabled = CurrentMidiPcmDrumToneAssignments();
                SaveSettingsFile();
            };
            // Storing the box in the field is what lets CurrentMidiPcmDrumToneAssignments and
            // UpdateMidiPcmDrumToneAssignmentUiEnabled reach it later.
            _midiPcmDrumToneCheckBoxes[i] = checkBox;
            panel.Controls.Add(checkBox);
        }

        // Runs only after every box is created, so the master drum switch greys out all of them in
        // one pass.
        UpdateMidiPcmDrumToneAssignmentUiEnabled();
        return panel;
    }

    /// <summary>
    /// Enables the per-tone boxes only while _midiPcmDrumsCheckBox is checked. If that field is
    /// still null, the boxes are treated as enabled. Null array entries are skipped, so the method
    /// can run before the tone panel has been built.
    /// </summary>
    private void UpdateMidiPcmDrumToneAssignmentUiEnabled()
    {
        bool enabled = _midiPcmDrumsCheckBox == null || _midiPcmDrumsCheckBox.Checked;
        foreach (CheckBox checkBox in _midiPcmDrumToneCheckBoxes)
        {
            if (checkBox != null)
            {
                checkBox.Enabled = enabled;
            }
        }
    }

    /// <summary>
    /// Hosts a ToneCycleEditorControl in a single full-width auto-size row and routes its preview
    /// and register requests to PreviewToneCycleAsync and RegisterToneCycleAsync. Each call
    /// replaces the control held in _toneCycleEditor.
    /// </summary>
    private Control BuildToneControllerPanel()
    {
        TableLayoutPanel panel = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            RowCount = 1,
            ColumnStyles = { new ColumnStyle(SizeType.Percent, 100) }
        };
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        _toneCycleEditor = new ToneCycleEditorControl
        {
            PreviewRequested = PreviewToneCycleAsync,
            RegisterRequested = RegisterToneCycleAsync
        };
        panel.Controls.Add(_toneCycleEditor, 0, 0);

        return panel;
    }

    /// <summary>
    /// Assembles the PCM Flash group: a button strip, a slot editor, a status line, a capacity
    /// label, a progress bar and tabs holding the slot list and the MIDI assignment grid. Editor
    /// controls write back to the selected slot on every change, and selecting a list row or
    /// changing the slot number drives which slot is edited.
    /// </summary>
    private Control BuildPcmDrumFlashPanel()
    {
        GroupBox group = new GroupBox
        {
            Text = "PCM Flash",
            Dock = DockStyle.Fill,
            AutoSize = false,
            Padding = new Padding(8, 4, 8, 8)
        };

        TableLayoutPanel panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = false,
            ColumnCount = 1,
            RowCount = 6
        };
        // Five auto-size rows fit the buttons, editor, status, capacity label and progress bar.
        // The sixth row takes the remaining 100 percent of height for the tab control.
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        FlowLayoutPanel buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            WrapContents = true
        };
        Button openButton = new Button { Text = "Open WAV", AutoSize = true };
        Button clearButton = new Button { Text = "Clear Slot", AutoSize = true };
        Button presetButton = new Button { Text = "Load Preset", AutoSize = true };
        Button loadPackButton = new Button { Text = "Load Pack", AutoSize = true };
        Button savePackButton = new Button { Text = "Save Pack", AutoSize = true };
        Button initializeButton = new Button { Text = "Init PCM Data", AutoSize = true };
        Button writeButton = new Button { Text = "Write Flash", AutoSize = true };
        Button readButton = new Button { Text = "Read Flash", AutoSize = true };
        Button playDrumButton = new Button { Text = "Play Drum", AutoSize = true };
        Button playWaveButton = new Button { Text = "Play Wave", AutoSize = true };
        buttons.Controls.Add(openButton);
        buttons.Controls.Add(clearButton);
        buttons.Controls.Add(presetButton);
        buttons.Controls.Add(loadPackButton);
        buttons.Controls.Add(savePackButton);
        // A FlowLayoutPanel lays controls out in the order they are added, so Write Flash and Read
        // Flash appear before Init PCM Data even though the init button is created first.
        buttons.Controls.Add(writeButton);
        buttons.Controls.Add(readButton);
        buttons.Controls.Add(initializeButton);
        buttons.Controls.Add(playDrumButton);
        buttons.Controls.Add(playWaveButton);

        FlowLayoutPanel editor = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            WrapContents = true
        };
        // The slot number runs from 1 to 128 and starts at 1; changing it moves the list selection
        // through SelectPcmDrumFlashSlotFromEditor.
        _pcmDrumFlashSlotNumeric = new NumericUpDown { Minimum = 1, Maximum = 128, Value = 1, Width = 48 };
        _pcmDrumFlashNameTextBox = new TextBox { Width = 150 };
        _pcmDrumFlashDrumUseCheckBox = new CheckBox
        {
            Text = "Drum",
            AutoSize = true,
            Checked = true,
            Padding = new Padding(8, 4, 0, 0)
        };
        _pcmDrumFlashWaveUseCheckBox = new CheckBox
        {
            Text = "Wave",
            AutoSize = true,
            Padding = new Padding(8, 4, 0, 0)
        };
        // Pitch is a MIDI note from 0 to 127 and defaults to 60. Volume and pan both span 0 to
        // 255, with defaults of 200 and 128.
        _pcmDrumFlashRootNoteNumeric = new NumericUpDown { Minimum = 0, Maximum = 127, Value = 60, Width = 56 };
        _pcmDrumFlashVolumeNumeric = new NumericUpDown { Minimum = 0, Maximum = 255, Value = 200, Width = 58 };
        _pcmDrumFlashPanNumeric = new NumericUpDown { Minimum = 0, Maximum = 255, Value = 128, Width = 58 };
        _pcmDrumFlashLoopUseCheckBox = new CheckBox
        {
            Text = "Loop",
            AutoSize = true,
            Padding = new Padding(8, 4, 0, 0)
        };
        // Loop start defaults to 0 and loop end to 32000, so a new slot's loop covers the whole
        // allowed range until edited.
        _pcmDrumFlashLoopStartNumeric = new NumericUpDown { Minimum = 0, Maximum = 32000, Width = 70 };
        _pcmDrumFlashLoopEndNumeric = new NumericUpDown { Minimum = 0, Maximum = 32000, Value = 32000, Width = 70 };
        _pcmDrumFlashAttackNumeric = new NumericUpDown { Minimum = 0, Maximum = 255, Width = 52 };
        _pcmDrumFlashDecayNumeric = new NumericUpDown { Minimum = 0, Maximum = 255, Width = 52 };
        // Attack, decay and release start at 0 while sustain starts at 255, the top of its range.
        _pcmDrumFlashSustainNumeric = new NumericUpDown { Minimum = 0, Maximum = 255, Value = 255, Width = 52 };
        _pcmDrumFlashReleaseNumeric = new NumericUpDown { Minimum = 0, Maximum = 255, Width = 52 };
        editor.Controls.Add(new Label
        {
            Text = "Slot",
            AutoSize = true,
            Padding = new Padding(0, 6, 4, 0)
        });
        editor.Controls.Add(_pcmDrumFlashSlotNumeric);
        editor.Controls.Add(new Label
        {
            Text = "Name",
            AutoSize = true,
            Padding = new Padding(0, 6, 4, 0)
        });
        editor.Controls.Add(_pcmDrumFlashNameTextBox);
        editor.Controls.Add(_pcmDrumFlashDrumUseCheckBox);
        editor.Controls.Add(_pcmDrumFlashWaveUseCheckBox);
        editor.Controls.Add(new Label
        {
            Text = "Pitch",
            AutoSize = true,
            Padding = new Padding(12, 6, 4, 0)
        });
        editor.Controls.Add(_pcmDrumFlashRootNoteNumeric);
        // The tooltip keeps the older name for this field visible to users, since the label now
        // reads Pitch.
        _toolTip.SetToolTip(_pcmDrumFlashRootNoteNumeric, "Pitch: sample reference MIDI note (0..127), formerly Root.");
        editor.Controls.Add(new Label
        {
            Text = "Vol",
            AutoSize = true,
            Padding = new Padding(12, 6, 4, 0)
        });
        editor.Controls.Add(_pcmDrumFlashVolumeNumeric);
        editor.Controls.Add(new Label
        {
            Text = "Pan",
            AutoSize = true,
            Padding = new Padding(12, 6, 4, 0)
        });
        editor.Controls.Add(_pcmDrumFlashPanNumeric);
        editor.Controls.Add(_pcmDrumFlashLoopUseCheckBox);
        editor.Controls.Add(new Label
        {
            Text = "Start",
            AutoSize = true,
            Padding = new Padding(12, 6, 4, 0)
        });
        editor.Controls.Add(_pcmDrumFlashLoopStartNumeric);
        editor.Controls.Add(new Label
        {
            Text = "End",
            AutoSize = true,
            Padding = new Padding(8, 6, 4, 0)
        });
        editor.Controls.Add(_pcmDrumFlashLoopEndNumeric);
        editor.Controls.Add(new Label
        {
            Text = "A",
            AutoSize = true,
            Padding = new Padding(12, 6, 4, 0)
        });
        editor.Controls.Add(_pcmDrumFlashAttackNumeric);
        editor.Controls.Add(new Label
        {
            Text = "D",
            AutoSize = true,
            Padding = new Padding(8, 6, 4, 0)
        });
        editor.Controls.Add(_pcmDrumFlashDecayNumeric);
        editor.Controls.Add(new Label
        {
            Text = "S",
            AutoSize = true,
            Padding = new Padding(8, 6, 4, 0)
        });
        editor.Controls.Add(_pcmDrumFlashSustainNumeric);
        editor.Controls.Add(new Label
        {
            Text = "R",
            AutoSize = true,
            Padding = new Padding(8, 6, 4, 0)
        });
        editor.Controls.Add(_pcmDrumFlashReleaseNumeric);

        // The list shows one slot per row in details view with single selection. Its thirteen
        // columns mirror the editor fields, plus length and byte size.
        _pcmDrumFlashListView = new BufferedListView
        {
            Dock = DockStyle.Fill,
            FullRowSelect = true,
            HideSelection = false,
            MultiSelect = false,
            Scrollable = true,
            View = View.Details,
            HeaderStyle = ColumnHeaderStyle.Nonclickable
        };
        _pcmDrumFlashListView.Columns.Add("Slot", 46);
        _pcmDrumFlashListView.Columns.Add("Name", 150);
        _pcmDrumFlashListView.Columns.Add("Len", 70);
        _pcmDrumFlashListView.Columns.Add("Bytes", 74);
        _pcmDrumFlashListView.Columns.Add("Drum", 54);
        _pcmDrumFlashListView.Columns.Add("Wave", 54);
        _pcmDrumFlashListView.Columns.Add("Pitch", 50);
        _pcmDrumFlashListView.Columns.Add("Vol", 46);
        _pcmDrumFlashListView.Columns.Add("Pan", 46);
        _pcmDrumFlashListView.Columns.Add("Loop", 54);
        _pcmDrumFlashListView.Columns.Add("Start", 60);
        _pcmDrumFlashListView.Columns.Add("End", 60);
        // A single ADSR column holds all four envelope values of a slot.
        _pcmDrumFlashListView.Columns.Add("ADSR", 86);

        // The status label has a fixed 26-pixel minimum height, so changing status text does not
        // resize the rows below it.
        _pcmDrumFlashStatusLabel = new Label
        {
            Dock = DockStyle.Fill,
            AutoSize = false,
            Height = 26,
            MinimumSize = new Size(0, 26),
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(6, 4, 0, 0),
            Margin = new Padding(0, 4, 0, 4)
        };
        _pcmDrumFlashCapacityLabel = new Label
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(6, 0, 0, 2)
        };
        // The progress bar uses a 0 to 1000 scale. Any Value assigned to it must stay inside that
        // range, or WinForms throws ArgumentOutOfRangeException.
        _pcmDrumFlashCapacityProgressBar = new ProgressBar
        {
            Dock = DockStyle.Top,
            Height = 12,
            Maximum = 1000,
            Margin = new Padding(0, 0, 0, 3)
        };

        // Selecting a row loads that slot into the editor, and the slot numeric selects the
        // matching row. These two handlers keep list and editor pointing at the same slot.
        _pcmDrumFlashListView.SelectedIndexChanged += (_, _) => LoadSelectedPcmDrumFlashSlotEditor();
        _pcmDrumFlashSlotNumeric.ValueChanged += (_, _) => SelectPcmDrumFlashSlotFromEditor();
        // Double-clicking a row does the same as the Open WAV button.
        _pcmDrumFlashListView.MouseDoubleClick += async (_, _) => await OpenPcmDrumFlashWaveAsync();
        // Every editor field, including the check boxes, funnels into
        // UpdateSelectedPcmDrumFlashSlotFromEditor, so each single change is pushed to the
        // selected slot at once.
        _pcmDrumFlashNameTextBox.TextChanged += (_, _) => UpdateSelectedPcmDrumFlashSlotFromEditor();
        _pcmDrumFlashDrumUseCheckBox.CheckedChanged += (_, _) => UpdateSelectedPcmDrumFlashSlotFromEditor();
        _pcmDrumFlashWaveUseCheckBox.CheckedChanged += (_, _) => UpdateSelectedPcmDrumFlashSlotFromEditor();
        _pcmDrumFlashRootNoteNumeric.ValueChanged += (_, _) => UpdateSelectedPcmDrumFlashSlotFromEditor();
        _pcmDrumFlashVolumeNumeric.ValueChanged += (_, _) => UpdateSelectedPcmDrumFlashSlotFromEditor();
        _pcmDrumFlashPanNumeric.ValueChanged += (_, _) => UpdateSelectedPcmDrumFlashSlotFromEditor();
        _pcmDrumFlashLoopUseCheckBox.CheckedChanged += (_, _) => UpdateSelectedPcmDrumFlashSlotFromEditor();
        _pcmDrumFlashLoopStartNumeric.ValueChanged += (_, _) => UpdateSelectedPcmDrumFlashSlotFromEditor();
        _pcmDrumFlashLoopEndNumeric.ValueChanged += (_, _) => UpdateSelectedPcmDrumFlashSlotFromEditor();
        _pcmDrumFlashAttackNumeric.ValueChanged += (_, _) => UpdateSelectedPcmDrumFlashSlotFromEditor();
        _pcmDrumFlashDecayNumeric.ValueChanged += (_, _) => UpdateSelectedPcmDrumFlashSlotFromEditor();
        _pcmDrumFlashSustainNumeric.ValueChanged += (_, _) => UpdateSelectedPcmDrumFlashSlotFromEditor();
        _pcmDrumFlashReleaseNumeric.ValueChanged += (_, _) => UpdateSelectedPcmDrumFlashSlotFromEditor();
        // Handlers for file and flash work await their tasks inside async lambdas, so the form
        // stays responsive during serial or file I/O.
        openButton.Click += async (_, _) => await OpenPcmDrumFlashWaveAsync();
        clearButton.Click += (_, _) => ClearSelectedPcmDrumFlashSlot();
        presetButton.Click += (_, _) => LoadPcmDrumFlashPreset();
        loadPackButton.Click += (_, _) => LoadPcmDrumFlashPack();
        savePackButton.Click += (_, _) => SavePcmDrumFlashPack();
        writeButton.Click += async (_, _) => await WritePcmDrumFlashAsync();
        readButton.Click += async (_, _) => await ReadPcmDrumFlashAsync();
        initializeButton.Click += async (_, _) => await InitializePcmDrumFlashDataAsync();
        // AuditionPcmDrumFlashSlotAsync gets false for drum-style playback and true for wave
        // playback of the same slot.
        playDrumButton.Click += async (_, _) => await AuditionPcmDrumFlashSlotAsync(false);
        playWaveButton.Click += async (_, _) => await AuditionPcmDrumFlashSlotAsync(true);

        // The tab control has a 260-pixel minimum height, so the slot list keeps a usable height
        // when the form shrinks.
        TabControl tabs = new TabControl
        {
            Dock = DockStyle.Fill,
            MinimumSize = new Size(0, 260)
        };
        // The Slots tab does not scroll itself because the list view scrolls its own rows. The
        // assignment tab does scroll, since its grid has a fixed size.
        TabPage slotsTab = new TabPage("Slots")
        {
            AutoScroll = false,
            Padding = new Padding(6)
        };
        TabPage assignmentsTab = new TabPage("MIDI Assign")
        {
            AutoScroll = true,
            Padding = new Padding(6)
        };
        slotsTab.Controls.Add(_pcmDrumFlashListView);
        // Building the assignment panel here fills the combo and check-box fields before
        // RefreshPcmDrumFlashList runs below.
        assignmentsTab.Controls.Add(BuildPcmDrumFlashAssignmentPanel());
        tabs.TabPages.Add(slotsTab);
        tabs.TabPages.Add(assignmentsTab);

        panel.Controls.Add(buttons, 0, 0);
        panel.Controls.Add(editor, 0, 1);
        panel.Controls.Add(_pcmDrumFlashStatusLabel, 0, 2);
        panel.Controls.Add(_pcmDrumFlashCapacityLabel, 0, 3);
        panel.Controls.Add(_pcmDrumFlashCapacityProgressBar, 0, 4);
        panel.Controls.Add(tabs, 0, 5);
        group.Controls.Add(panel);
        // Fills the list once every control exists, with 0 passed as the starting argument.
        RefreshPcmDrumFlashList(0);
        return group;
    }

    /// <summary>
    /// Builds the MIDI drum assignment grid: a Use Slots master switch read from settings, then one
    /// row per tone. Each row has a slot combo and two check boxes that choose between pitched and
    /// original playback.
    /// </summary>
    private Control BuildPcmDrumFlashAssignmentPanel()
    {
        GroupBox group = new GroupBox
        {
            Text = "MIDI Drum Assign",
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(6, 4, 6, 4),
            Margin = new Padding(0, 2, 0, 0)
        };

        TableLayoutPanel layout = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            RowCount = 2,
            Margin = Padding.Empty,
            Padding = new Padding(0, 2, 0, 0)
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        _pcmDrumFlashAssignmentEnabledCheckBox = new CheckBox
        {
            Text = "Use Slots",
            Checked = _settings.MidiPcmDrumSlotAssignmentEnabled,
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 1),
            Padding = Padding.Empty
        };
        // Passing -1 marks a change to the master switch rather than to one tone row.
        _pcmDrumFlashAssignmentEnabledCheckBox.CheckedChanged += (_, _) => OnPcmDrumFlashAssignmentUiChanged(-1);
        layout.Controls.Add(_pcmDrumFlashAssignmentEnabledCheckBox, 0, 0);

        // Eleven rows give one header row plus ten tone rows. The four columns are tone label,
        // slot combo, pitch and original.
        TableLayoutPanel panel = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 4,
            RowCount = 11,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 76));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 76));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 88));
        // Each row gets a fixed 25-pixel height, so the grid's height does not depend on its
        // contents.
        for (int rowIndex = 0; rowIndex < panel.RowCount; rowIndex++)
        {
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 25));
        }

        panel.Controls.Add(BuildCompactHeaderLabel("Tone"), 0, 0);
        panel.Controls.Add(BuildCompactHeaderLabel("Slot"), 1, 0);
        panel.Controls.Add(BuildCompactHeaderLabel("Pitch"), 2, 0);
        panel.Controls.Add(BuildCompactHeaderLabel("Original"), 3, 0);

        // The label list and the normalized pitch array are indexed by i up to the combo array's
        // length. The pitch and original check-box arrays must be at least as long.
        IReadOnlyList<string> labels = MidiParser.PcmDrumToneAssignmentShortLabels;
        bool[] pitchEnabled = AuraHostSettings.NormalizeMidiPcmDrumTonePitchEnabled(_settings.MidiPcmDrumTonePitchEnabled);
        for (int i = 0; i < _pcmDrumFlashToneSlotComboBoxes.Length; i++)
        {
            // The loop variable i is shared by all iterations of a for loop. Copying it to
            // toneIndex gives each lambda its own value; without the copy, every row would report
            // the final value of i.
            int toneIndex = i;
            // Row 0 holds the headers, so tone i sits in grid row i + 1; for example, tone 0 sits
            // in row 1.
            int rowIndex = i + 1;
            ComboBox combo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Dock = DockStyle.Fill,
                DropDownWidth = 240,
                IntegralHeight = false,
                Margin = new Padding(0, 1, 8, 1)
            };
            combo.SelectedIndexChanged += (_, _) => OnPcmDrumFlashAssignmentUiChanged(toneIndex);
            _pcmDrumFlashToneSlotComboBoxes[i] = combo;

            // The two boxes start as complements. If pitchEnabled[i] is true, Pitch is checked and
            // Original is not; otherwise the reverse.
            CheckBox pitchCheckBox = new CheckBox
            {
                Text = "",
                Checked = pitchEnabled[i],
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(4, 1, 0, 1)
            };
            CheckBox originalCheckBox = new CheckBox
            {
                Text = "",
                Checked = !pitchEnabled[i],
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(4, 1, 0, 1)
            };
            // Both boxes call the same handler, with true or false to say which one changed. Their
            // Checked values were set before these handlers were attached, so building the grid
            // raises no mode-change calls.
            pitchCheckBox.CheckedChanged += (_, _) => OnPcmDrumFlashAssignmentPlaybackModeChanged(toneIndex, true);
            originalCheckBox.CheckedChanged += (_, _) => OnPcmDrumFlashAssignmentPlaybackModeChanged(toneIndex, false);
            _pcmDrumFlashTonePitchCheckBoxes[i] = pitchCheckBox;
            _pcmDrumFlashToneOriginalCheckBoxes[i] = originalCheckBox;

            panel.Controls.Add(new Label
            {
                Text = labels[i],
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoSize = false,
                Margin = new Padding(0, 1, 4, 1)
            }, 0, rowIndex);
            panel.Controls.Add(combo, 1, rowIndex);
            panel.Controls.Add(pitchCheckBox, 2, rowIndex);
            panel.Controls.Add(originalCheckBox, 3, rowIndex);
        }

        layout.Controls.Add(panel, 0, 1);
        group.Controls.Add(layout);
        // Combos are filled with slot choices first, and then the enabled state is applied, so the
        // master switch's state covers controls that already have their items.
        RefreshPcmDrumFlashAssignmentCombos();
        UpdatePcmDrumFlashAssignmentUiEnabled();
        return group;
    }

    /// <summary>
    /// Creates a header label that fills its grid cell with left-centred text and a small right and
    /// bottom margin, matching the compact 25-pixel rows.
    /// </summary>
    private static Label BuildCompactHeaderLabel(string text)
    {
        return new Label
        {
            Text = text,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            AutoSize = false,
            Margin = new Padding(0, 0, 4, 2)
        };
    }
}
