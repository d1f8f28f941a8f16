/*
 * Edits one tone patch with a toolbar for engine (Wave32 or Apg32), edit mode and name, above a
 * canvas where mouse presses and drags change the sample table or the pulse duty. The Patch setter
 * derives the edit mode from engine and waveform. After that, changing the engine or mode rewrites
 * the waveform to match and pads the table. Painting draws the table as bars when it is what
 * sounds, and overlays the waveform from ToneWaveformPreview. Preview and Register pass a
 * normalized copy to delegates set by the caller, keep the buttons disabled while the work runs,
 * and show any failure in a message box.
 */
using AuraHost.Services;
using static AuraHost.Services.AuraFirmwareConstants;

namespace AuraHost;

/// <summary>
/// Edits one wave cycle of a tone: the 32-sample table of WAVE32 or of APG32's custom waveform
/// (82) drawn with the mouse, or the duty of a pulse cycle; other APG32 waveforms are shown only.
/// </summary>
internal sealed class ToneCycleEditorControl : Control
{
    /// <summary>
    /// DrawAt and PaintCycle index Samples 0 through 31, so the table needs at least this many
    /// entries; ApplyModeToWaveform pads shorter ones.
    /// </summary>
    private const int CycleSamples = 32;
    private const byte ApgCustomWaveform = (byte)AURA_REG_WAVEFORM_APG_CUSTOM32;
    private const byte ApgPulseWaveform = 0;
    private const byte Wave32Waveform = (byte)AURA_REG_WAVEFORM_WAVE32;

    private readonly ComboBox _engineBox = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 90 };
    private readonly ComboBox _modeBox = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 100 };
    private readonly TextBox _nameBox = new() { Width = 140 };
    private readonly CycleCanvas _canvas = new() { Dock = DockStyle.Fill, BackColor = Color.Black };
    private readonly Button _previewButton = new() { Text = "Preview", AutoSize = true };
    private readonly Button _registerButton = new() { Text = "Register", AutoSize = true };
    private AuraTonePatch _patch = new AuraTonePatch { Engine = MidiMelodicEngineKind.Wave32 }.Normalize();
    private WaveCycleEditMode _mode;
    /// <summary>
    /// Set while ShowPatch selects items in code, so the SelectedIndexChanged handlers ignore those
    /// events and leave the waveform alone.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// -1 means no earlier sample in the current stroke; MouseDown resets it so a new stroke does
    /// not fill from where the last one ended.
    /// </summary>
    private int _lastIndex = -1;

    public ToneCycleEditorControl()
    {
        Size = new Size(560, 220);
        Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right;
        // Only these two engines are offered; a patch with any other engine leaves the box without
        // a selection.
        _engineBox.Items.AddRange([MidiMelodicEngineKind.Wave32, MidiMelodicEngineKind.Apg32]);
        _modeBox.Items.AddRange(Enum.GetValues(typeof(WaveCycleEditMode)).Cast<object>().ToArray());
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true };
        bar.Controls.AddRange([
            Caption("Engine"), _engineBox, Caption("Mode"), _modeBox, Caption("Name"), _nameBox, _previewButton, _registerButton]);
        // The Fill canvas is added before the Top bar, so the bar takes its strip first and the
        // canvas fills what is left.
        Controls.Add(_canvas);
        Controls.Add(bar);

        _engineBox.SelectedIndexChanged += (_, _) => OnEngineChanged();
        _modeBox.SelectedIndexChanged += (_, _) => OnModeChanged();
        // Name edits go straight into the patch, and Register is enabled only for a name that is
        // not blank.
        _nameBox.TextChanged += (_, _) =>
        {
            _patch.Name = _nameBox.Text;
            _registerButton.Enabled = !string.IsNullOrWhiteSpace(_nameBox.Text);
        };
        _canvas.Paint += (_, e) => PaintCycle(e.Graphics, _canvas.ClientSize);
        _canvas.MouseDown += (_, e) =>
        {
            _lastIndex = -1;
            DrawAt(e.Location);
        };
        _canvas.MouseMove += (_, e) =>
        {
            if (e.Button == MouseButtons.Left) DrawAt(e.Location);
        };
        // RunAsync catches exceptions from these async handlers and shows them in a message box
        // instead of letting them escape.
        _previewButton.Click += async (_, _) => await RunAsync(PreviewAsync, "Tone Preview");
        _registerButton.Click += async (_, _) => await RunAsync(RegisterAsync, "Register Tone");
        ShowPatch();
    }

    public Func<AuraTonePatch, Task>? PreviewRequested { get; set; }
    public Func<AuraTonePatch, Task>? RegisterRequested { get; set; }

    /// <summary>A copy of the edited patch; setting it shows a copy of the given one.</summary>
    public AuraTonePatch Patch
    {
        get => _patch.Copy();
        set
        {
            _patch = value.Copy().Normalize();
            // Wave32 always opens in Amplitude mode. Apg32 opens in Amplitude with the custom
            // waveform and in Pulse with the pulse waveform. Any other waveform or engine opens
            // read-only.
            _mode = _patch.Engine switch
            {
                MidiMelodicEngineKind.Wave32 => WaveCycleEditMode.Amplitude,
                MidiMelodicEngineKind.Apg32 when _patch.Waveform == ApgCustomWaveform => WaveCycleEditMode.Amplitude,
                MidiMelodicEngineKind.Apg32 when _patch.Waveform == ApgPulseWaveform => WaveCycleEditMode.Pulse,
                _ => WaveCycleEditMode.ReadOnly,
            };
            ShowPatch();
        }
    }

    /// <summary>The sample table is what sounds: WAVE32, or APG32 with its custom waveform.</summary>
    private bool PlaysTable => _patch.Engine == MidiMelodicEngineKind.Wave32
        || (_patch.Engine == MidiMelodicEngineKind.Apg32 && _patch.Waveform == ApgCustomWaveform);

    /// <summary>What a press or drag at this canvas point does in the current mode.</summary>
    internal void DrawAt(Point point)
    {
        Size size = _canvas.ClientSize;
        // These floors keep the divisions below from dividing by zero; the vertical mapping
        // divides by height - 1.
        int width = Math.Max(1, size.Width), height = Math.Max(2, size.Height);
        if (_mode == WaveCycleEditMode.Amplitude && PlaysTable)
        {
            // With width 320, X = 100 gives sample 100 * 32 / 320 = 10. With height 201, Y = 100
            // gives 255 - 100 * 255 / 200 = 128, so the top edge is 255 and the bottom edge is 0.
            int index = Math.Clamp(point.X * CycleSamples / width, 0, CycleSamples - 1);
            byte value = (byte)Math.Clamp(255 - (point.Y * 255 / (height - 1)), 0, 255);
            // A fast drag skips columns, so every sample between the last one and this one is set.
            int from = _lastIndex < 0 ? index : _lastIndex;
            for (int sample = Math.Min(from, index); sample <= Math.Max(from, index); sample++) _patch.Samples[sample] = value;
            _lastIndex = index;
        }
        else if (_mode == WaveCycleEditMode.Pulse)
        {
            // Duty follows X across 0-255, clamped to 1-255: with width 256, X = 64 gives 64 and X
            // = 0 gives 1.
            _patch.Duty = (byte)Math.Clamp(point.X * 256 / width, 1, 255);
            if (_patch.Engine == MidiMelodicEngineKind.Wave32)
            {
                // On Wave32 the pulse is drawn into the table. Sample s is high when s * 8 < Duty,
                // so a Duty of 64 makes samples 0-7 high (255) and 8-31 low (0). On APG32 only
                // Duty changes.
                for (int sample = 0; sample < CycleSamples; sample++) _patch.Samples[sample] = sample * 256 / CycleSamples < _patch.Duty ? (byte)255 : (byte)0;
            }
        }
        else
        {
            // Read-only mode, or Amplitude mode when the table does not sound, changes nothing and
            // skips the repaint.
            return;
        }

        _canvas.Invalidate();
    }

    /// <summary>
    /// When no handler is set, the call completes at once with nothing to do.
    /// </summary>
    internal Task PreviewAsync() => PreviewRequested?.Invoke(_patch.Copy().Normalize()) ?? Task.CompletedTask;

    internal Task RegisterAsync() =>
        string.IsNullOrWhiteSpace(_nameBox.Text) ? Task.CompletedTask : RegisterRequested?.Invoke(_patch.Copy().Normalize()) ?? Task.CompletedTask;

    private async Task RunAsync(Func<Task> action, string title)
    {
        // Both buttons stay disabled for the whole await, so a second click cannot start an
        // overlapping run.
        _previewButton.Enabled = _registerButton.Enabled = false;
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            // The failure is shown and not rethrown, so the finally block still re-enables the
            // buttons.
            MessageBox.Show(this, ex.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            _previewButton.Enabled = true;
            _registerButton.Enabled = !string.IsNullOrWhiteSpace(_nameBox.Text);
        }
    }

    private void ShowPatch()
    {
        _updating = true;
        _engineBox.SelectedItem = _patch.Engine;
        // Clears any earlier selection when the engine is not one of the two listed, so the box
        // does not show a stale engine.
        if (_engineBox.SelectedItem is null) _engineBox.SelectedIndex = -1;
        _modeBox.SelectedItem = _mode;
        // Setting this text is not guarded by _updating: TextChanged writes the name back and
        // refreshes Register's enabled state.
        _nameBox.Text = _patch.Name;
        _updating = false;
        _canvas.Invalidate();
    }

    private void OnEngineChanged()
    {
        // The type pattern also turns away a null selection.
        if (_updating || _engineBox.SelectedItem is not MidiMelodicEngineKind engine) return;
        _patch.Engine = engine;
        ApplyModeToWaveform();
    }

    private void OnModeChanged()
    {
        if (_updating || _modeBox.SelectedItem is not WaveCycleEditMode mode) return;
        _mode = mode;
        ApplyModeToWaveform();
    }

    /// <summary>WAVE32 always plays its table; APG32 plays its custom table to draw on, or a pulse to set.</summary>
    private void ApplyModeToWaveform()
    {
        // An APG32 patch in read-only mode keeps its waveform.
        if (_patch.Engine == MidiMelodicEngineKind.Wave32) _patch.Waveform = Wave32Waveform;
        else if (_patch.Engine == MidiMelodicEngineKind.Apg32 && _mode != WaveCycleEditMode.ReadOnly)
            _patch.Waveform = _mode == WaveCycleEditMode.Amplitude ? ApgCustomWaveform : ApgPulseWaveform;
        // A shorter table is padded with the midline value 128: 20 samples get 12 appended, so
        // indexes up to 31 stay in range.
        if (_patch.Samples.Length < CycleSamples) _patch.Samples = [.. _patch.Samples, .. Enumerable.Repeat((byte)128, CycleSamples - _patch.Samples.Length)];
        _canvas.Invalidate();
    }

    /// <summary>The table as bars from the midline (when it is what sounds) and the engine's waveform as a line.</summary>
    private void PaintCycle(Graphics graphics, Size size)
    {
        // Y divides by height - 1, and a canvas this small has nothing useful to draw.
        if (size.Width < 2 || size.Height < 2) return;
        // Maps 255 to the top row and 0 to the bottom row: with height 201, Y(128) is 127 * 200 /
        // 255, about 99.6.
        float Y(byte value) => (255 - value) * (size.Height - 1) / 255f;
        using var grid = new Pen(Color.DimGray);
        graphics.DrawLine(grid, 0, size.Height / 2, size.Width, size.Height / 2);
        if (PlaysTable)
        {
            using var bar = new SolidBrush(Color.SteelBlue);
            float middle = Y(128);
            for (int sample = 0; sample < CycleSamples; sample++)
            {
                // Each bar runs from the midline to its sample, up or down. It is at least 1 pixel
                // high so a sample at the midline still shows, and 2 pixels narrower than its
                // column to leave a gap.
                float left = sample * size.Width / (float)CycleSamples, top = Math.Min(Y(_patch.Samples[sample]), middle);
                graphics.FillRectangle(bar, left + 1, top, Math.Max(1, size.Width / (float)CycleSamples - 2), Math.Max(1, Math.Abs(Y(_patch.Samples[sample]) - middle)));
            }
        }

        // The preview can have any length. Each value becomes a flat step across its share of the
        // width, using two points per value, so the line is a staircase and not a slope.
        byte[] preview = ToneWaveformPreview.Build(_patch);
        if (preview.Length == 0) return;
        var points = new PointF[preview.Length * 2];
        for (int index = 0; index < preview.Length; index++)
        {
            points[index * 2] = new PointF(index * size.Width / (float)preview.Length, Y(preview[index]));
            points[index * 2 + 1] = new PointF((index + 1) * size.Width / (float)preview.Length, Y(preview[index]));
        }

        using var line = new Pen(Color.Orange, 2);
        graphics.DrawLines(line, points);
    }

    private static Label Caption(string text) => new() { Text = text, AutoSize = true, Margin = new Padding(3, 7, 0, 0) };

    /// <summary>
    /// ResizeRedraw repaints everything on resize because all scaling depends on the client size;
    /// double buffering keeps drags from flickering.
    /// </summary>
    private sealed class CycleCanvas : Panel
    {
        public CycleCanvas()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
        }
    }
}
