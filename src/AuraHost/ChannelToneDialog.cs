/*
 * A modal dialog for one channel: the user picks a tone from a tree of options grouped by engine
 * and edits two byte parameters. The constructor builds the layout and preselects the tone
 * matching the caller's current one. The selected leaf node's Tag supplies SelectedTone, and the
 * two numeric boxes supply ParamA and ParamB. Once construction finishes, picking a leaf loads
 * that option's parameter defaults. Double-clicking a node passes the selection and parameters to
 * the audition callback.
 */
using AuraHost.Services;

namespace AuraHost;

sealed class ChannelToneDialog : Form {
  readonly IReadOnlyList<ToneComboOption> _options;
  readonly Func<ToneComboOption, byte, byte, Task> _selectAndAuditionAsync;
  /// <summary>
  /// Stays false while the tree is built and the initial tone is selected, so AfterSelect leaves
  /// the numerics alone before their 0..255 range and the caller's values are set.
  /// </summary>
  bool _toneDefaultsEnabled;
  readonly TreeView _toneTreeView = new();
  readonly NumericUpDown _paramANumeric = new();
  readonly NumericUpDown _paramBNumeric = new();

  public ChannelToneDialog(
    int row,
    int midiChannel,
    MidiMelodicEngineKind engine,
    ToneComboOption currentTone,
    byte paramA,
    byte paramB,
    IReadOnlyList<ToneComboOption> options,
    Func<ToneComboOption, byte, byte, Task> selectAndAuditionAsync) {
    ResponsiveTileLayout.ConfigureWindow(this);
    // An empty list falls back to the engine's built-in options.
    _options = options.Count == 0 ? ToneComboOption.OptionsFor(engine) : options;
    _selectAndAuditionAsync = selectAndAuditionAsync;
    InitializeComponent(row, midiChannel, engine, currentTone, paramA, paramB);
    ResponsiveTileLayout.CompleteWindow(this);
  }

  /// <summary>
  /// Falls back to the first option whenever the selected node carries no ToneComboOption tag.
  /// </summary>
  public ToneComboOption SelectedTone =>
    _toneTreeView.SelectedNode?.Tag as ToneComboOption
    ?? _options.First();

  /// <summary>
  /// The numerics are limited to 0..255, so the byte casts cannot lose range.
  /// </summary>
  public byte ParamA => (byte)_paramANumeric.Value;
  public byte ParamB => (byte)_paramBNumeric.Value;

  /// <summary>
  /// Selecting a group or root node moves the selection to its first leaf, which raises AfterSelect
  /// again for that leaf. Double-clicking a group with no leaf does nothing.
  /// </summary>
  void InitializeComponent(
    int row,
    int midiChannel,
    MidiMelodicEngineKind engine,
    ToneComboOption currentTone,
    byte paramA,
    byte paramB) {
    Text = string.Create(
      System.Globalization.CultureInfo.InvariantCulture,
      $"Tone CH{row + 1} {MidiEngineSelection.ShortName(engine)}");
    StartPosition = FormStartPosition.CenterParent;
    FormBorderStyle = FormBorderStyle.FixedDialog;
    MaximizeBox = false;
    MinimizeBox = false;
    ShowInTaskbar = false;
    Font = new Font("Segoe UI", 9F);
    ClientSize = new Size(460, 270);

    var root = new TableLayoutPanel {
      Dock = DockStyle.Fill,
      ColumnCount = 1,
      RowCount = 3,
      Padding = new Padding(12)
    };
    root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
    root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
    root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

    var meta = new Label {
      Text = string.Create(
        System.Globalization.CultureInfo.InvariantCulture,
        $"AURA CH{row + 1} / MIDI CH{midiChannel + 1}"),
      AutoSize = true,
      Font = new Font("Segoe UI", 9F, FontStyle.Bold),
      Padding = new Padding(0, 0, 0, 8)
    };

    var content = new TableLayoutPanel {
      Dock = DockStyle.Fill,
      ColumnCount = 2,
      RowCount = 1
    };
    content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58));
    content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));
    content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

    var toneGrid = new TableLayoutPanel {
      Dock = DockStyle.Fill,
      ColumnCount = 1,
      RowCount = 2,
      Margin = new Padding(0, 0, 10, 0)
    };
    toneGrid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
    toneGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
    var (toneLabel, paramALabel, paramBLabel) = LabelsFor(engine);
    toneGrid.Controls.Add(new Label {
      Text = toneLabel,
      AutoSize = true,
      Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
      Padding = new Padding(0, 0, 0, 4)
    }, 0, 0);
    _toneTreeView.Dock = DockStyle.Fill;
    _toneTreeView.HideSelection = false;
    _toneTreeView.FullRowSelect = true;
    _toneTreeView.ShowLines = true;
    _toneTreeView.ShowRootLines = true;
    _toneTreeView.AfterSelect += (_, args) => {
      if (args.Node is null) {
        return;
      }

      if (args.Node.Tag is not ToneComboOption) {
        TreeNode? leaf = FirstToneNode(args.Node);
        if (leaf is not null) {
          _toneTreeView.SelectedNode = leaf;
        }
        return;
      }

      if (_toneDefaultsEnabled) {
        var option = args.Node.Tag as ToneComboOption;
        if (option?.ParamADefault is { } defaultA) {
          _paramANumeric.Value = defaultA;
        }
        if (option?.ParamBDefault is { } defaultB) {
          _paramBNumeric.Value = defaultB;
        }
      }
    };
    _toneTreeView.NodeMouseDoubleClick += async (_, args) => {
      if (args.Node.Tag is not ToneComboOption) {
        TreeNode? leaf = FirstToneNode(args.Node);
        if (leaf is null) {
          return;
        }

        _toneTreeView.SelectedNode = leaf;
      }

      await SelectAndAuditionSelectedToneAsync();
    };
    PopulateToneTree(engine);
    SelectCurrentTone(currentTone);
    toneGrid.Controls.Add(_toneTreeView, 0, 1);

    _paramANumeric.Minimum = 0;
    _paramANumeric.Maximum = 255;
    _paramANumeric.Value = paramA;
    _paramANumeric.Width = 78;
    _paramBNumeric.Minimum = 0;
    _paramBNumeric.Maximum = 255;
    _paramBNumeric.Value = paramB;
    _paramBNumeric.Width = 78;
    var paramGrid = new TableLayoutPanel {
      Dock = DockStyle.Top,
      AutoSize = true,
      ColumnCount = 2,
      RowCount = 2
    };
    paramGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 76));
    paramGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
    AddDialogRow(paramGrid, 0, paramALabel, _paramANumeric);
    AddDialogRow(paramGrid, 1, paramBLabel, _paramBNumeric);
    _toneDefaultsEnabled = true;

    content.Controls.Add(toneGrid, 0, 0);
    content.Controls.Add(paramGrid, 1, 0);

    var buttons = new FlowLayoutPanel {
      Dock = DockStyle.Bottom,
      AutoSize = true,
      FlowDirection = FlowDirection.RightToLeft
    };
    var ok = new Button { Text = "OK", AutoSize = true, DialogResult = DialogResult.OK };
    var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
    buttons.Controls.Add(ok);
    buttons.Controls.Add(cancel);
    AcceptButton = ok;
    CancelButton = cancel;

    root.Controls.Add(meta, 0, 0);
    root.Controls.Add(content, 0, 1);
    root.Controls.Add(buttons, 0, 2);
    Controls.Add(root);
  }

  /// <summary>
  /// Callback failures appear as a warning box, because the async double-click handler has no
  /// caller to receive the exception.
  /// </summary>
  async Task SelectAndAuditionSelectedToneAsync() {
    try {
      await _selectAndAuditionAsync(SelectedTone, ParamA, ParamB);
    } catch (Exception exception) {
      MessageBox.Show(this, exception.Message, "Tone Audition", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
  }

  void PopulateToneTree(MidiMelodicEngineKind engine) {
    // EndUpdate sits in finally so that repainting resumes even if a filter throws.
    _toneTreeView.BeginUpdate();
    try {
      _toneTreeView.Nodes.Clear();
      var root = new TreeNode(TreeRootText(engine));

      switch (engine) {
        case MidiMelodicEngineKind.Organ16:
          // Built-in Organ16 options go to Hybrid when Organ16FlagsDefault is nonzero. With zero
          // flags, Extra 1 goes to Digital and Extra 0 to Hammond. Any other Extra value with zero
          // flags falls into no group.
          AddOptionGroup(
            root,
            "Hybrid",
            _options.Where(option => option.UserPatch is null && option.Organ16FlagsDefault != 0));
          AddOptionGroup(
            root,
            "Digital",
            _options.Where(option => option.UserPatch is null && option.Extra == 1 && option.Organ16FlagsDefault == 0));
          AddOptionGroup(
            root,
            "Hammond",
            _options.Where(option => option.UserPatch is null && option.Extra == 0 && option.Organ16FlagsDefault == 0));
          AddOptionGroup(root, "User", _options.Where(option => option.UserPatch is not null));
          break;
        case MidiMelodicEngineKind.Sid16:
          AddOptionGroup(root, "OSC", _options.Where(option => option.UserPatch is null));
          AddOptionGroup(root, "User", _options.Where(option => option.UserPatch is not null));
          break;
        case MidiMelodicEngineKind.PcmWavetable:
          AddOptionGroup(root, "PCM Flash Wave", _options);
          break;
        default:
          // GroupBy keeps first-occurrence order, so groups appear in the same order as the option
          // list.
          foreach (IGrouping<string, ToneComboOption> group in _options.GroupBy(option => option.Group)) {
            AddOptionGroup(root, group.Key, group);
          }
          break;
      }

      _toneTreeView.Nodes.Add(root);
      root.ExpandAll();
    } finally {
      _toneTreeView.EndUpdate();
    }
  }

  static string TreeRootText(MidiMelodicEngineKind engine) => engine switch {
    MidiMelodicEngineKind.Wave32 => "WAVE32",
    MidiMelodicEngineKind.PcmWavetable => "PCM WT",
    MidiMelodicEngineKind.Pwm32 => "PWM",
    MidiMelodicEngineKind.Sid16 => "SID",
    MidiMelodicEngineKind.Organ16 => "ORG",
    _ => "APG"
  };

  static void AddOptionGroup(TreeNode parent, string text, IEnumerable<ToneComboOption> options) {
    var group = new TreeNode(text);
    foreach (ToneComboOption option in options) {
      group.Nodes.Add(new TreeNode(option.DisplayText) { Tag = option });
    }

    // Empty groups are dropped, so every group node shown has at least one leaf.
    if (group.Nodes.Count > 0) {
      parent.Nodes.Add(group);
    }
  }

  void SelectCurrentTone(ToneComboOption currentTone) {
    foreach (TreeNode node in EnumerateNodes(_toneTreeView.Nodes)) {
      if (node.Tag is not ToneComboOption option) {
        continue;
      }

      // User patches match on engine plus a case-insensitive name. Built-ins match on SlotValue
      // and Extra. For example, a current tone with SlotValue 3 and Extra 1 matches the built-in
      // option with SlotValue 3 and Extra 1, whatever group it sits in.
      bool match = currentTone.UserPatch is AuraTonePatch currentPatch
        ? option.UserPatch is AuraTonePatch patch &&
          patch.Engine == currentPatch.Engine &&
          string.Equals(
            patch.Name,
            currentPatch.Name,
            StringComparison.OrdinalIgnoreCase)
        : option.UserPatch is null &&
          option.SlotValue == currentTone.SlotValue &&
          option.Extra == currentTone.Extra;
      if (match) {
        _toneTreeView.SelectedNode = node;
        node.EnsureVisible();
        return;
      }
    }

    // Without a match, the first leaf in depth-first order is selected.
    TreeNode? first = _toneTreeView.Nodes.Count == 0
      ? null
      : FirstToneNode(_toneTreeView.Nodes[0]);
    if (first is not null) {
      _toneTreeView.SelectedNode = first;
      first.EnsureVisible();
    }
  }

  /// <summary>
  /// Searches depth-first and returns the node itself if it is a leaf, so callers may pass either a
  /// leaf or a group.
  /// </summary>
  static TreeNode? FirstToneNode(TreeNode node) {
    if (node.Tag is ToneComboOption) {
      return node;
    }

    foreach (TreeNode child in node.Nodes) {
      TreeNode? option = FirstToneNode(child);
      if (option is not null) {
        return option;
      }
    }

    return null;
  }

  /// <summary>
  /// Yields each node before its descendants, in pre-order.
  /// </summary>
  static IEnumerable<TreeNode> EnumerateNodes(TreeNodeCollection nodes) {
    foreach (TreeNode node in nodes) {
      yield return node;
      foreach (TreeNode child in EnumerateNodes(node.Nodes)) {
        yield return child;
      }
    }
  }

  static (string Tone, string ParamA, string ParamB) LabelsFor(MidiMelodicEngineKind engine) =>
    engine switch {
      MidiMelodicEngineKind.Wave32 => ("WAVE", "Depth", "Detune"),
      MidiMelodicEngineKind.PcmWavetable => ("SLOT", "Vol", "Pitch"),
      MidiMelodicEngineKind.Pwm32 => ("PRESET", "Duty", "Depth"),
      MidiMelodicEngineKind.Sid16 => ("WAVE", "Duty", "Cutoff"),
      MidiMelodicEngineKind.Organ16 => ("PRESET", "Click", "Rotary"),
      _ => ("WAVE", "Duty", "Detune")
    };

  /// <summary>
  /// Each call appends an AutoSize row style, then puts the label in column 0 and the control in
  /// column 1.
  /// </summary>
  static void AddDialogRow(TableLayoutPanel grid, int row, string label, Control control) {
    grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
    grid.Controls.Add(new Label {
      Text = label,
      AutoSize = true,
      Padding = new Padding(0, 6, 8, 0)
    }, 0, row);
    grid.Controls.Add(control, 1, row);
  }
}
