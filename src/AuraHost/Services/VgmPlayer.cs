using System.Diagnostics;
using static AuraHost.Services.AuraFirmwareConstants;

namespace AuraHost.Services;

/// <summary>
/// Plays a loaded VgmFile on the board in real time. Every hook into the main window is a delegate
/// read on each use, so a change of setting takes effect at the next batch.
/// </summary>
internal sealed class VgmPlayer
{
    private const double SampleRate = 44100;
    private const long FadeSamples = 3 * 44100;
    private const int FadeSteps = 32;
    private const int PcmChunkFrames = 1024;
    private const long LoopPollSamples = 4410;
    private const double ProgressIntervalSeconds = 0.05;


    private readonly AuraRunClient _client;

    public VgmPlayer(AuraRunClient client)
    {
        _client = client;
    }

    public Func<VgmFile, IReadOnlyList<RegisterWrite>> PlaybackSetupWritesProvider { get; set; } = _ => [];
    public Func<VgmFile, IReadOnlyList<RegisterWrite>> LoopBoundaryWritesProvider { get; set; } = _ => [];
    public Func<IReadOnlyList<RegisterWrite>, bool, IReadOnlyList<RegisterWrite>> PlaybackWriteTransform { get; set; } = (writes, _) => writes;
    public Func<PcmPlaybackPath, bool> PcmPathMutedProvider { get; set; } = _ => false;
    public Func<PcmPlaybackPath, int, bool> PcmPathLaneMutedProvider { get; set; } = (_, _) => false;
    public Func<PcmPlaybackPath, int, byte> PcmPathLaneVolumeProvider { get; set; } = (_, _) => 255;
    public Func<PcmPlaybackPath, int, byte> PcmPathLanePanProvider { get; set; } = (_, _) => 128;
    public Func<int> PcmGainPercentProvider { get; set; } = () => 100;
    public Func<int> DpcmGainPercentProvider { get; set; } = () => 100;
    public Func<int> DdaGainPercentProvider { get; set; } = () => 100;
    public Func<int> PiecePcmGainPercentProvider { get; set; } = () => 100;
    public Func<int> PcmPlaybackAlignmentMsProvider { get; set; } = () => 0;
    public Func<int, int> PcmDrumSlotGainPercentProvider { get; set; } = _ => 100;

    /// <summary>
    /// While set, playback holds: its clock stops and nothing is sent. Entering the pause releases
    /// every gate on the board once; resuming does not restore them.
    /// </summary>
    public bool Paused { get; set; }

    /// <summary>Each register batch as sent (after PlaybackWriteTransform), raised on the playback thread.</summary>
    public event Action<VgmRegisterBatchApplied>? RegisterBatchApplied;

    /// <summary>Per host-PCM chunk and lane: the chunk's peak scaled to 0..255 (lane -1 for a mono plan).</summary>
    public event Action<VgmPcmActivity>? PcmActivity;

    /// <summary>The event about to play and the position, at most about 20 times a second.</summary>
    public event Action<VgmPlaybackProgress>? ProgressChanged;

    /// <summary>
    /// Plays startEventIndex..endEventIndex (an end of 0 or less, or past the last event, is the
    /// file's end), stopping early at endSample when it is above 0. Throws OperationCanceledException
    /// after releasing every gate.
    /// </summary>
    public Task PlayAsync(VgmFile file, int speedPercent, CancellationToken cancellationToken, bool clearBeforePlayback, bool fadeOutAfterFileEnd, bool fadeEnd, byte fromMasterVolume, byte initialMasterVolume, int startEventIndex = 0, int startSample = 0, IReadOnlyList<RegisterWrite>? seekStateWrites = null, int endEventIndex = -1, int endSample = -1, bool loopSegment = false, Func<bool>? continueToFullPlaybackRequested = null, Action? onContinuedToFullPlayback = null)
    {
        var playback = new Playback(this, file, speedPercent, cancellationToken);
        return Task.Run(() => playback.ReleaseGatesIfCancelledAsync(playback.ForwardAsync(
            clearBeforePlayback, fadeOutAfterFileEnd, fadeEnd, fromMasterVolume, initialMasterVolume, startEventIndex, startSample,
            seekStateWrites ?? [], endEventIndex, endSample, loopSegment, continueToFullPlaybackRequested, onContinuedToFullPlayback)), CancellationToken.None);
    }

    /// <summary>
    /// Plays the events before startEventIndex in reverse order down to the first, without host PCM.
    /// The board traffic is already logged through the client's TrafficLogged event, so
    /// logBoardTrafficToText asks for nothing more here.
    /// </summary>
    public Task PlayReverseAsync(VgmFile file, int speedPercent, CancellationToken cancellationToken, bool logBoardTrafficToText, bool applyFadeOut, byte fromMasterVolume, byte initialMasterVolume, int startEventIndex)
    {
        var playback = new Playback(this, file, speedPercent, cancellationToken);
        return Task.Run(() => playback.ReleaseGatesIfCancelledAsync(playback.ReverseAsync(applyFadeOut, fromMasterVolume, initialMasterVolume, startEventIndex)), CancellationToken.None);
    }

    private static RegisterWrite MasterVolume(byte volume) => new((ushort)AURA_REG_MASTER_VOLUME, volume);

    /// <summary>
    /// One run of the player. Time is counted in "elapsed" wait samples since the start (the
    /// Stopwatch scaled by the speed), so every event is due at an absolute time and no drift adds
    /// up; the file position is _offset + _direction * elapsed and jumps only at a segment loop.
    /// </summary>
    private sealed class Playback(VgmPlayer player, VgmFile file, int speedPercent, CancellationToken ct)
    {
        private readonly Stopwatch _clock = new();
        private readonly double _speed = Math.Max(1, speedPercent) / 100.0;
        private long _elapsed;
        private long _offset;
        private int _direction = 1;
        private long _stop = long.MaxValue;
        private int _eventIndex;
        private double _lastProgress = double.NegativeInfinity;
        private byte _fadeFrom;
        private long _fadeStart = -1;
        private long _fadeEnd = -1;
        private int _fadeStep = -1;
        private IReadOnlyList<IReadOnlyList<short>>? _pcmSources;
        private bool _pcmStereo;
        private double _pcmRate = 1;
        private double _pcmDataEnd;
        private double _pcmElapsed;

        private double Now => _clock.Elapsed.TotalSeconds * SampleRate * _speed;

        public async Task ReleaseGatesIfCancelledAsync(Task playing)
        {
            try
            {
                await playing.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                await player._client.SendBatchFastAsync(AuraRegisters.AllGatesOff, CancellationToken.None).ConfigureAwait(false);
                throw;
            }
        }

        public async Task ForwardAsync(bool clear, bool fadeAfter, bool fadeEnd, byte fromVolume, byte initialVolume, int startEvent, int startSample, IReadOnlyList<RegisterWrite> seekWrites, int endEvent, int endSample, bool loopSegment, Func<bool>? continueRequested, Action? onContinued)
        {
            var events = file.Events;
            var first = Math.Clamp(startEvent, 0, events.Count);
            var last = endEvent <= 0 || endEvent >= events.Count ? events.Count : Math.Max(endEvent + 1, first);
            _offset = Math.Max(0, startSample);
            _stop = endSample > 0 ? endSample : long.MaxValue;
            _fadeFrom = fromVolume;
            var looping = loopSegment;
            if (clear) await SendAsync(player.PlaybackSetupWritesProvider(file)).ConfigureAwait(false);
            await SendAsync([MasterVolume(initialVolume)]).ConfigureAwait(false);
            await SendAsync(seekWrites).ConfigureAwait(false);
            if (!looping) PlanFade(Math.Min(_stop - _offset, WaitSum(first, last)));
            StartPcm();
            await PumpPcmAsync().ConfigureAwait(false);
            _clock.Start();

            // A start inside the first wait plays only what is left of it, on every pass.
            var startInWait = _offset - WaitSum(0, first);
            var i = first;
            var doneInWait = startInWait;
            while (true)
            {
                var passStart = _elapsed;
                while (i < last && Position(_elapsed) < _stop)
                {
                    if (looping && continueRequested?.Invoke() == true) ContinueToFull();
                    var e = events[i];
                    _eventIndex = i;
                    if (e.Kind == VgmEventKind.Wait)
                    {
                        // While looping, long waits are cut into short steps so that a request to
                        // continue is seen within a tenth of a second.
                        var step = Math.Min(e.WaitSamples - doneInWait, _stop - Position(_elapsed));
                        if (looping) step = Math.Min(step, LoopPollSamples);
                        await AdvanceAsync(step).ConfigureAwait(false);
                        doneInWait += step;
                        if (doneInWait < e.WaitSamples) continue;
                    }
                    else
                    {
                        await PlayEventAsync(e).ConfigureAwait(false);
                    }

                    i++;
                    doneInWait = 0;
                }

                // A segment that takes no time cannot loop.
                if (!looping || _elapsed == passStart) break;
                if (continueRequested?.Invoke() == true)
                {
                    ContinueToFull();
                    continue;
                }

                await SendAsync(player.LoopBoundaryWritesProvider(file)).ConfigureAwait(false);
                await SendAsync(seekWrites).ConfigureAwait(false);
                i = first;
                doneInWait = startInWait;
                _offset = Math.Max(0, startSample) - _elapsed;
            }

            if (fadeAfter && !fadeEnd && _fadeEnd > _elapsed) await AdvanceAsync(_fadeEnd - _elapsed).ConfigureAwait(false);
            _eventIndex = i;
            await FinishAsync().ConfigureAwait(false);

            void ContinueToFull()
            {
                looping = false;
                last = events.Count;
                _stop = long.MaxValue;
                PlanFade(WaitSum(i, last) - doneInWait);
                onContinued?.Invoke();
            }

            // The fade runs over the last 3 s of what is left to play (all of it when shorter), or
            // over 3 s after the end.
            void PlanFade(long remaining)
            {
                remaining = Math.Max(0, remaining);
                if (fadeEnd) SetFade(_elapsed + remaining - Math.Min(FadeSamples, remaining), _elapsed + remaining);
                else if (fadeAfter) SetFade(_elapsed + remaining, _elapsed + remaining + FadeSamples);
            }
        }

        public async Task ReverseAsync(bool applyFadeOut, byte fromVolume, byte initialVolume, int startEvent)
        {
            var first = Math.Clamp(startEvent, 0, file.Events.Count);
            _direction = -1;
            _offset = WaitSum(0, first);
            _fadeFrom = fromVolume;
            if (applyFadeOut) SetFade(_offset - Math.Min(FadeSamples, _offset), _offset);
            await SendAsync([MasterVolume(initialVolume)]).ConfigureAwait(false);
            _clock.Start();
            for (var i = first - 1; i >= 0; i--)
            {
                _eventIndex = i;
                var e = file.Events[i];
                await (e.Kind == VgmEventKind.Wait ? AdvanceAsync(e.WaitSamples) : PlayEventAsync(e)).ConfigureAwait(false);
            }

            _eventIndex = 0;
            await FinishAsync().ConfigureAwait(false);
        }

        private async Task FinishAsync()
        {
            await TickAsync(_elapsed).ConfigureAwait(false);
            if (_fadeEnd >= 0) await FadeAsync(_fadeEnd).ConfigureAwait(false);
            _lastProgress = double.NegativeInfinity;
            ReportProgress(_elapsed);
            await SendAsync(player.LoopBoundaryWritesProvider(file)).ConfigureAwait(false);
        }

        private long Position(double elapsed) => _offset + (_direction * (long)elapsed);

        private long WaitSum(int from, int to) =>
            file.Events.Skip(from).Take(to - from).Where(e => e.Kind == VgmEventKind.Wait).Sum(e => (long)e.WaitSamples);

        private void SetFade(long start, long end) => (_fadeStart, _fadeEnd) = (start, end);

        /// <summary>Register batches and PCM flash drum hits; the other kinds have nothing to send here.</summary>
        private async Task PlayEventAsync(VgmEvent e)
        {
            await TickAsync(_elapsed).ConfigureAwait(false);
            if (e.Kind == VgmEventKind.RegisterBatch) await ApplyBatchAsync(e.Writes).ConfigureAwait(false);
            else if (e.Kind == VgmEventKind.PcmDrumFlashPlay) await ApplyBatchAsync(DrumFlashWrites(e)).ConfigureAwait(false);
        }

        private IReadOnlyList<RegisterWrite> DrumFlashWrites(VgmEvent e)
        {
            var slot = e.PcmDrumFlashSlot;
            var volume = e.PcmDrumFlashApplySlotGain
                ? Math.Clamp(e.PcmDrumFlashVolume * player.PcmDrumSlotGainPercentProvider(slot) / 100, 0, 255)
                : e.PcmDrumFlashVolume;
            return AuraRegisters.BuildPcmFlashPlay(slot, (byte)volume, e.PcmDrumFlashPan, e.PcmDrumFlashWaveMode, e.PcmDrumFlashNote);
        }

        private async Task ApplyBatchAsync(IReadOnlyList<RegisterWrite> writes)
        {
            var transformed = player.PlaybackWriteTransform(writes, true);
            await SendAsync(transformed).ConfigureAwait(false);
            player.RegisterBatchApplied?.Invoke(new VgmRegisterBatchApplied(transformed, ToTime(Position(_elapsed))));
        }

        /// <summary>A false return (ERR, timeout, no link) is not fatal: playback goes on.</summary>
        private async Task SendAsync(IReadOnlyList<RegisterWrite> writes)
        {
            if (writes.Count == 0) return;
            await player._client.SendTransferCommandsFastAsync(AuraRegisters.BuildTransferCommands(writes, player._client.GateControlSupported), ct).ConfigureAwait(false);
        }

        /// <summary>Waits until the clock reaches _elapsed + samples (ticking every 10 ms at most), then moves _elapsed there.</summary>
        private async Task AdvanceAsync(long samples)
        {
            var target = _elapsed + samples;
            while (true)
            {
                await TickAsync(target).ConfigureAwait(false);
                var dueMs = (target - Now) * 1000 / (SampleRate * _speed);
                if (dueMs <= 0) break;
                await Task.Delay(TimeSpan.FromMilliseconds(Math.Min(dueMs, 10)), ct).ConfigureAwait(false);
            }

            _elapsed = target;
        }

        /// <summary>Holds while paused, then keeps the fade, the host PCM and the progress up to now (at most upTo).</summary>
        private async Task TickAsync(long upTo)
        {
            ct.ThrowIfCancellationRequested();
            if (player.Paused)
            {
                _clock.Stop();
                await player._client.SendBatchFastAsync(AuraRegisters.AllGatesOff, ct).ConfigureAwait(false);
                while (player.Paused) await Task.Delay(20, ct).ConfigureAwait(false);
                _clock.Start();
            }

            var now = Math.Min(Now, upTo);
            await FadeAsync(now).ConfigureAwait(false);
            await PumpPcmAsync().ConfigureAwait(false);
            ReportProgress(now);
        }

        private async Task FadeAsync(double now)
        {
            if (_fadeEnd < 0 || now < _fadeStart) return;
            var step = now >= _fadeEnd ? FadeSteps : (int)((now - _fadeStart) * FadeSteps / (_fadeEnd - _fadeStart));
            if (step == _fadeStep) return;
            _fadeStep = step;
            await SendAsync([MasterVolume((byte)(_fadeFrom * (FadeSteps - step) / FadeSteps))]).ConfigureAwait(false);
        }

        private void ReportProgress(double elapsed)
        {
            var seconds = _clock.Elapsed.TotalSeconds;
            if (seconds - _lastProgress < ProgressIntervalSeconds) return;
            _lastProgress = seconds;
            player.ProgressChanged?.Invoke(new VgmPlaybackProgress(_eventIndex, ToTime(Math.Min(Position(elapsed), file.TotalWaitSamples))));
        }

        private static TimeSpan ToTime(long samples) => TimeSpan.FromTicks((long)(samples * TimeSpan.TicksPerSecond / SampleRate));

        /// <summary>
        /// Host PCM of the PwmPcmPlan: per-lane words mixed to stereo by pan, or the mono words;
        /// read at the file position of each output frame, so the speed scales the pitch too.
        /// </summary>
        private void StartPcm()
        {
            var plan = file.PwmPcmPlan;
            if (!plan.HasPayload) return;
            _pcmStereo = plan.PcmLaneRawSample16Words.Any(lane => lane.Count > 0);
            _pcmSources = _pcmStereo ? plan.PcmLaneRawSample16Words : [plan.RawSample16Words];
            _pcmRate = plan.RawSampleRate > 0 ? plan.RawSampleRate / SampleRate : 1;
            _pcmDataEnd = _pcmSources.Max(lane => lane.Count) / _pcmRate;
        }

        /// <summary>Keeps the sent PCM one chunk (plus the alignment offset) ahead of the clock, in chunks of 1024 frames.</summary>
        private async Task PumpPcmAsync()
        {
            if (_pcmSources is null || _direction < 0) return;
            var now = Now;
            var lead = Math.Max(0, PcmChunkFrames + (player.PcmPlaybackAlignmentMsProvider() * SampleRate / 1000)) * _speed;
            // Behind the clock (at the start, or after a slow send): skip ahead rather than lag.
            _pcmElapsed = Math.Max(_pcmElapsed, now);
            while (_pcmElapsed < now + lead)
            {
                var start = _offset + _pcmElapsed;
                var frames = (int)Math.Min(PcmChunkFrames, Math.Ceiling((Math.Min(_stop, _pcmDataEnd) - start) / _speed));
                if (frames <= 0) return;
                await SendPcmChunkAsync(start, frames).ConfigureAwait(false);
                _pcmElapsed += frames * _speed;
            }
        }

        private async Task SendPcmChunkAsync(double start, int frames)
        {
            var plan = file.PwmPcmPlan;
            var path = PcmPlaybackPath.PwmPcm;
            var gain = player.PcmPathMutedProvider(path) ? 0 : player.PcmGainPercentProvider() / 100.0;
            var left = new double[frames];
            var right = new double[frames];
            for (var lane = 0; lane < _pcmSources!.Count; lane++)
            {
                double volume = gain, toLeft = 1, toRight = 1;
                if (_pcmStereo)
                {
                    volume = player.PcmPathLaneMutedProvider(path, lane) ? 0 : gain * player.PcmPathLaneVolumeProvider(path, lane) / 255.0;
                    // The plan's pan wins; a centred lane takes the mixer's pan.
                    var pan = lane < plan.PcmLanePans.Count && plan.PcmLanePans[lane] != 128 ? plan.PcmLanePans[lane] : player.PcmPathLanePanProvider(path, lane);
                    (toLeft, toRight) = (Math.Min(1, (255 - pan) / 127.5), Math.Min(1, pan / 127.5));
                }

                var words = _pcmSources[lane];
                double peak = 0;
                for (var f = 0; f < frames; f++)
                {
                    var value = Interpolate(words, (start + (f * _speed)) * _pcmRate) * volume;
                    peak = Math.Max(peak, Math.Abs(value));
                    left[f] += value * toLeft;
                    right[f] += value * toRight;
                }

                player.PcmActivity?.Invoke(new VgmPcmActivity(path, (byte)Math.Min(255, peak * 255 / 32767), peak > 0, _pcmStereo ? lane : -1));
            }

            IHostPcmSender sender = player._client;
            await (_pcmStereo
                ? sender.SendHostPcmStereo44kSamplesFastAsync(left.Select((value, f) => new PcmStereo16Sample(Clip(value), Clip(right[f]))).ToArray(), ct)
                : sender.SendHostPcm44kSamplesFastAsync(left.Select(Clip).ToArray(), ct)).ConfigureAwait(false);
        }

        /// <summary>Linear between neighbouring words; silence past the end.</summary>
        private static double Interpolate(IReadOnlyList<short> words, double index)
        {
            var i = (int)index;
            if (i < 0 || i >= words.Count) return 0;
            var next = i + 1 < words.Count ? words[i + 1] : words[i];
            return words[i] + ((next - words[i]) * (index - i));
        }

        private static short Clip(double value) => (short)Math.Round(Math.Max(short.MinValue, Math.Min(short.MaxValue, value)));
    }
}
