/*
 * Records a screen region or one window to an MP4 part file, together with system sound and
 * microphone sound, and then hands the file on to be completed. Start opens the grabber, the sound
 * sources and the writer, and starts the video thread. It waits for that thread's practice frame,
 * then starts the clock and the audio thread. Both loops pace themselves from Seconds and write
 * through the one writer under _writerGate. Stop freezes the end time, raises _stop and starts
 * Finish, which joins the loops, closes the writer and either deletes the part file or completes
 * it. If the hardware encoder fails in the first seconds, Write replaces the writer and restarts
 * the clock; the video loop notices through _restart and the audio loop by reading Seconds again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Reel.Core;
using Vortice.MediaFoundation;
using static Reel.Core.Native;

namespace Reel.Capture
{
    // One recording, from the first frame to the finished file. The video thread and the
    // audio thread run separately; the shared writer is protected by a lock.
    //
    // Timing follows one clock: a Stopwatch minus the paused time. Frame n is due at n / fps
    // and is stamped in 100 ns units. The loop fills in every frame that is due, so a slow
    // frame is written more than once rather than skipped, and the video ends where the
    // recording was stopped. Pause and a suspended PC are left out of the clock. The audio
    // follows the same clock in blocks of 480 samples at 48 kHz.
    public sealed class Recorder : IDisposable
    {
        /// <summary>
        /// Moves Idle → Recording ⇄ Paused → Finishing → Done, set by Start, Pause, Resume, Stop
        /// and Finish in turn.
        /// </summary>
        public RecState State { get; private set; } = RecState.Idle;
        public RecordingTarget Target => _target;
        /// <summary>
        /// Empty until Start names the file; it is the final name with its extension swapped for
        /// Paths.PartSuffix.
        /// </summary>
        public string PartFile => _part;

        // Called on the recorder's own thread when it finishes, fails or the limit is reached.
        public event Action<RecordingResult> Finished;

        // Invoked for each new key, with key display on and the keyboard watched.
        public event Action<KeyStroke> KeyPressed;
        /// <summary>
        /// Wall ticks minus all finished pauses, minus the pause still running if there is one.
        /// Example: 10 s on the wall, 2 s paused earlier, paused again 1 s ago: 10 − 2 − 1 = 7 s.
        /// The result is never below zero.
        /// </summary>
        public double Seconds { get { long t = _wall.ElapsedTicks - _pausedTicks; if (_paused && _pauseStarted != 0) t -= _wall.ElapsedTicks - _pauseStarted; return Math.Max(0, (double)t / Stopwatch.Frequency); } }

        // The first samples of a new track are skipped to make up for the delay with which
        // sound arrives; always a whole number of 480-sample blocks.
        private int AudioLatencyFrames => (int)((0.060 - 0.5 / Math.Max(15, _fps)) * Mf.AudioRate) / 480 * 480;

        private readonly Db _db;
        private readonly Settings _cfg;
        private readonly RecordingTarget _target;
        private Mp4Writer _writer;
        /// <summary>
        /// Serialises every writer call from the video and audio threads, the writer swap in Write,
        /// and the audio counters.
        /// </summary>
        private readonly object _writerGate = new();
        private ScreenGrabber _screen;
        private AudioSource _system, _mic;
        private InputWatcher _input;
        private Thread _videoThread, _audioThread;
        private readonly Stopwatch _wall = new();
        /// <summary>
        /// _cw/_ch is the capture size, even and at least 64; _w/_h is the encoded size after
        /// scaling.
        /// </summary>
        private int _w, _h, _cw, _ch, _fps, _bitrate;
        /// <summary>
        /// 0 means no sound; 1 means one mixed track; 3 means the mix plus system and mic each on
        /// their own track.
        /// </summary>
        private int _audioTracks;
        private int _audioRate;
        private long _pausedTicks;
        private long _pauseStarted;
        /// <summary>
        /// Volatile because the loops on other threads poll them.
        /// </summary>
        private volatile bool _stop, _paused;
        private volatile bool _discard;
        private int _stopping; // set once by the first Stop, so a second caller starts no second Finish
        private volatile int _restart; // a failed writer was replaced; start the clock again
        /// <summary>
        /// Click times are on the Seconds clock. The input callback adds them and the video loop
        /// prunes them; the list itself is the lock.
        /// </summary>
        private readonly List<(double t, int x, int y, bool right)> _clicks = [];
        private StopReason _reason = StopReason.User;
        private string _message = "";
        private string _part = "", _final = "";
        private TimeSpan _cpuAtStart;
        private readonly Process _me = Process.GetCurrentProcess();
        /// <summary>
        /// Handshake: the video thread sets _primed after its practice frame, and Start sets _go
        /// once the clock runs.
        /// </summary>
        private readonly ManualResetEventSlim _primed = new();
        private readonly ManualResetEventSlim _go = new();
        private readonly object _stallGate = new();
        /// <summary>
        /// Wall ticks at the last Stalled check. Zero means there is no reference yet, so the first
        /// check after a start or a restart counts no gap.
        /// </summary>
        private long _lastAlive;

        private long _frames, _repeated, _dropped;
        private long _bytes;
        private double _worstMs;
        private bool _hardwareAllowed;

        public Recorder(Db db, Settings settings, RecordingTarget target)
        {
            _db = db;
            _cfg = settings.Clone();
            _target = target;
        }

        public RecorderStats Stats()
        {
            // Seconds is read before the slower process refresh. CPU percent is process time since
            // start over wall time, which includes pauses. It reports 0 for the first half second.
            double s = Seconds;
            _me.Refresh();
            TimeSpan cpu = _me.TotalProcessorTime - _cpuAtStart;
            return new RecorderStats
            {
                Seconds = s,
                Bytes = Interlocked.Read(ref _bytes),
                Frames = Interlocked.Read(ref _frames),
                Repeated = Interlocked.Read(ref _repeated),
                Dropped = Interlocked.Read(ref _dropped),
                Hardware = _writer?.Hardware ?? false,
                Encoder = _writer?.EncoderName ?? "",
                Method = _screen?.Method ?? "",
                Width = _w,
                Height = _h,
                Fps = _fps,
                MicLive = MicLive,
                SystemLive = _system is { Running: true },
                SystemPeak = _system?.TakePeak() ?? 0,
                MicPeak = _mic?.TakePeak() ?? 0,
                WorstFrameMs = _worstMs,
                AudioCorrectionPpm = _system?.CorrectionPpm ?? _mic?.CorrectionPpm ?? 0,
                AudioUnderruns = (_system?.Underruns ?? 0) + (_mic?.Underruns ?? 0),
                CpuPercentOfCore = _wall.Elapsed.TotalSeconds > 0.5 ? cpu.TotalSeconds / _wall.Elapsed.TotalSeconds * 100 : 0,
            };
        }

        /// <summary>
        /// _mic is read once into a local, because Finish may set it to null on another thread
        /// between the two checks.
        /// </summary>
        public bool MicLive { get { AudioSource m = _mic; return m is { Running: true } && State == RecState.Recording; } }

        public void Start()
        {
            if (State != RecState.Idle) throw new InvalidOperationException("Already started.");
            // Any rate other than 15, 30 or 60 falls back to 30.
            _fps = _cfg.Fps is 15 or 30 or 60 ? _cfg.Fps : 30;

            // Frame sizes are even, as the encoder's NV12 frames need.
            _cw = Math.Max(64, _target.Region.W) & ~1;
            _ch = Math.Max(64, _target.Region.H) & ~1;
            (_w, _h) = Plan.OutputSize(_cw, _ch, _cfg.Scale);
            _bitrate = Plan.VideoBitrate(_w, _h, _fps, _cfg.Quality);
            // Quality is clamped into 0..2 so it always indexes the table.
            _audioRate = Plan.AudioBytesPerSecond[Math.Clamp(_cfg.Quality, 0, 2)];
            _hardwareAllowed = _cfg.HardwareEncoder;

            try
            {
                _screen = new ScreenGrabber(false);
                if (_cfg.SystemSound && AudioDevices.HasSpeakers())
                    _system = new AudioSource(loopback: true, "");
                if (_cfg.Mic && AudioDevices.HasMicrophone())
                    _mic = new AudioSource(loopback: false, _cfg.MicId);
                // A source that did not come up running is dropped, so the recording goes ahead
                // without it rather than failing.
                if (_system is { Running: false }) { _system.Dispose(); _system = null; }
                if (_mic is { Running: false }) { _mic.Dispose(); _mic = null; }
                // Three tracks only when both sources run and SeparateTracks is set; otherwise
                // everything is mixed into one track.
                if (_system is null && _mic is null) _audioTracks = 0;
                else _audioTracks = _system is not null && _mic is not null && _cfg.SeparateTracks ? 3 : 1;

                _final = Paths.NewFile(_cfg, Paths.Clean(_target.Source), ".mp4", DateTime.Now);
                _part = Path.ChangeExtension(_final, null) + Paths.PartSuffix;
                // The journal entry is written before the writer creates the part file.
                _db.JournalStart(_part, _final, _target.Source, (int)_target.Mode);

                _writer = OpenWriter(_hardwareAllowed);

                if (_cfg.Ripples || _cfg.KeyDisplay)
                {
                    _input = new InputWatcher(_cfg.Ripples, _cfg.KeyDisplay, _cfg.KeyDisplayAll);
                    // Runs on the watcher's thread and stamps the click with the clock at arrival,
                    // hence the lock.
                    _input.Click += (x, y, r) => { lock (_clicks) _clicks.Add((Seconds, x, y, r)); };
                    _input.Key += k => KeyPressed?.Invoke(k);
                }
            }
            catch
            {
                // Any setup failure releases what was opened, deletes the part file and its
                // journal entry, then rethrows with State still Idle.
                Cleanup(deleteFile: true);
                throw;
            }

            // Sets the Windows timer resolution to 1 ms for precise sleeps; Finish undoes it with
            // timeEndPeriod.
            timeBeginPeriod(1);
            // The skip is set before either loop can produce sound.
            _audioSkip = AudioLatencyFrames;
            State = RecState.Recording;
            _videoThread = new Thread(VideoLoop) { IsBackground = true, Name = "Reel video", Priority = ThreadPriority.AboveNormal };
            _videoThread.Start();

            // A practice frame is made before the clock starts, so its cost takes no time in the file.
            _primed.Wait(4000);
            _me.Refresh();
            // The CPU baseline and the source flushes sit just before _wall starts, so they line
            // up with time zero.
            _cpuAtStart = _me.TotalProcessorTime;
            _system?.Flush();
            _mic?.Flush();
            _wall.Start();
            // Releases the video loop. The audio thread starts only afterwards, and only when
            // there is a track to fill.
            _go.Set();
            if (_audioTracks > 0)
            {
                _audioThread = new Thread(AudioLoop) { IsBackground = true, Name = "Reel audio", Priority = ThreadPriority.AboveNormal };
                _audioThread.Start();
            }
            Log.Write($"Recording started: {Modes.Names[(int)_target.Mode]} {_cw}x{_ch} -> {_w}x{_h} at {_fps} fps, " +
                $"{_bitrate / 1000} kbps, {_writer.EncoderName}{(_writer.Hardware ? " (graphics card)" : "")}, capture by {_screen.Method}, sound tracks {_audioTracks}.");
        }

        private Mp4Writer OpenWriter(bool hardware)
        {
            // The filter retries only a hardware attempt; a software failure goes up to Start's
            // catch.
            try { return new Mp4Writer(_part, _w, _h, _fps, _bitrate, _audioTracks, _audioRate, hardware, true); }
            catch (Exception e) when (hardware)
            {
                Log.Write("The graphics card's encoder refused these settings, using Windows' software encoder: " + e.Message);
                return new Mp4Writer(_part, _w, _h, _fps, _bitrate, _audioTracks, _audioRate, false, true);
            }
        }

        public void Pause()
        {
            if (State != RecState.Recording) return;
            // _pauseStarted is set before _paused, so anything that sees the flag also has a start
            // tick.
            _pauseStarted = _wall.ElapsedTicks;
            _paused = true;
            State = RecState.Paused;
        }

        public void Resume()
        {
            if (State != RecState.Paused) return;
            _system?.Flush();
            _mic?.Flush();
            // Under _stallGate so Stalled cannot see _paused cleared while _lastAlive still dates
            // from before the pause. Without that, a pause longer than 3 s would also be counted
            // as a suspend and taken out twice.
            lock (_stallGate)
            {
                _pausedTicks += _wall.ElapsedTicks - _pauseStarted;
                _pauseStarted = 0;
                _lastAlive = _wall.ElapsedTicks;
                _paused = false;
            }
            State = RecState.Recording;
        }

        public void Stop(StopReason reason = StopReason.User, string message = "")
        {
            // The state check plus the exchange let only the first caller through, even when the
            // video loop, audio loop, Limits and the user all stop at once.
            if (State is not (RecState.Recording or RecState.Paused)) return;
            if (Interlocked.Exchange(ref _stopping, 1) != 0) return;
            // A running pause is closed out first, so _endTicks leaves it out.
            if (_paused) { _pausedTicks += _wall.ElapsedTicks - _pauseStarted; _pauseStarted = 0; }
            _reason = reason;
            _message = message;
            _discard = reason == StopReason.Discarded;
            State = RecState.Finishing;
            // The end on the recording clock; the video loop fills up to it and Finish reports it
            // as the length.
            _endTicks = _wall.ElapsedTicks - _pausedTicks;
            _stop = true;
            _paused = false;
            // Finish runs on its own thread because Stop is also called from the video and audio
            // threads, and Finish joins them.
            new Thread(Finish) { IsBackground = true, Name = "Reel finish" }.Start();
        }

        public void Discard() => Stop(StopReason.Discarded);

        // When recording stopped, on the recording clock; the video is filled up to here.
        private long _endTicks;

        // Lets a test supply the pictures instead of the screen; the rest of the pipeline runs as usual.
        internal unsafe delegate bool PictureSource(RectI region, byte* dest, int stride, bool force);
        /// <summary>
        /// When set, it replaces _screen.Grab for both the practice frame and the real frames. A
        /// false return is treated like an unchanged screen.
        /// </summary>
        internal PictureSource TestSource;

        // How long a click ripple lasts.
        private const double RippleSeconds = 0.45;

        private unsafe void VideoLoop()
        {
            using PreciseSleep nap = new();
            var pointer = new PointerPainter();
            // raw holds the capture as BGRA at capture size, and work is the copy that takes the
            // overlays. spare holds a window grabbed at another size, and scaled holds the output
            // when it differs from the capture. dst is scratch space for Pixels.Scale.
            byte[] raw = new byte[_cw * _ch * 4];
            byte[] work = new byte[_cw * _ch * 4];
            byte[] spare = null;
            byte[] scaled = _w != _cw || _h != _ch ? new byte[_w * _h * 4] : null;
            byte[] dst = null;
            // last is the newest written buffer and the source of every repeat. pending holds a
            // buffer between NewFrame and becoming last, so the finally can release it.
            IMFMediaBuffer last = null, pending = null;
            PointerPainter.State lastPtr = default;
            bool hadClicks = false;
            // Asks the grabber for a full picture. It is set at the start, after a pause, after a
            // writer restart and when spare is reallocated, and it is cleared after each grab.
            bool force = true;
            bool wasPaused = false;
            long frame = 0;
            long lastLimits = 0;
            // Frame length in 100 ns units, e.g. 333,333 at 30 fps.
            long duration = 10000000L / _fps;
            RectI source = _target.Region with { W = _cw, H = _ch };
            int seen = 0;
            try
            {
                // A practice frame before the clock starts, so the first real frame is not slowed by warming up.
                try
                {
                    fixed (byte* cap = raw)
                    {
                        if (TestSource is not null) TestSource(source, cap, _cw * 4, true);
                        else _screen.Grab(source, cap, _cw * 4, true);
                    }
                    using IMFMediaBuffer first = _writer.NewFrame();
                    // The practice picture goes through the full conversion into a writer buffer
                    // but is never written; using releases it.
                    first.Lock(out nint p, out _, out _);
                    fixed (byte* cpy = raw)
                    {
                        if (scaled is null) Pixels.BgraToNv12(cpy, _cw * 4, _w, _h, (byte*)p, _w);
                        else fixed (byte* sub = scaled)
                        {
                            Pixels.Scale(cpy, _cw, _ch, _cw * 4, sub, _w, _h, _w * 4, ref dst);
                            Pixels.BgraToNv12(sub, _w * 4, _w, _h, (byte*)p, _w);
                        }
                    }
                    first.Unlock();
                    if (_cfg.Pointer) fixed (byte* canvas = work) pointer.Draw(PointerPainter.Now(), canvas, _cw * 4, _cw, _ch, source);
                }
                catch (Exception e) { Log.Write("Practice frame: " + e.Message); }
                // Set even when the practice frame failed, so Start never waits out its full
                // timeout for that reason.
                _primed.Set();

                _go.Wait();
                while (!_stop)
                {
                    // Polls while paused; on return, force makes the first grab a full one.
                    if (_paused) { wasPaused = true; Thread.Sleep(15); continue; }
                    if (wasPaused) { wasPaused = false; force = true; }
                    if (seen != _restart)
                    {
                        // A failed writer was replaced and the clock started again.
                        seen = _restart;
                        // The clock restarted at zero, so numbering does too. last came from the
                        // replaced writer and is released.
                        frame = 0;
                        last?.Dispose();
                        last = null;
                        force = true;
                    }

                    Stalled();
                    double now = Seconds;
                    // Example: frame 45 at 30 fps is due at 1.5 s; at 1.48 s the loop sleeps 20 ms
                    // and checks again.
                    double due = (double)frame / _fps;
                    if (now < due) { nap.Sleep((due - now) * 1000); continue; }

                    // owed counts the frames whose time has passed. Example: now 2.0 s, frame 45 →
                    // owed 60, so frames 45..59 repeat last and count as dropped, and frame 60 is
                    // captured fresh.
                    long owed = (long)(now * _fps);
                    if (owed > frame)
                    {
                        // Overdue frames repeat the last picture, so the file keeps time.
                        Interlocked.Add(ref _dropped, owed - frame);
                        for (; frame < owed && last != null && seen == _restart; frame++)
                        {
                            Write(last, frame * 10000000L / _fps, duration);
                            Interlocked.Increment(ref _frames);
                        }
                        // With no picture yet there is nothing to repeat, so numbering restarts
                        // and the first captured frame is stamped at zero.
                        if (last == null) frame = 0;
                        // A writer restarted during the repeats starts over at the top with the new clock.
                        if (seen != _restart) continue;
                    }
                    long t0 = Stopwatch.GetTimestamp();

                    // A window that kept its size is captured as it is; one that changed size is fitted onto the frame.
                    // A minimized window keeps its last bounds, so same is measured on them.
                    bool same = source.W == _cw && source.H == _ch;
                    if (_target.Mode == RecordMode.Window)
                    {
                        if (!IsWindow(_target.Window))
                        {
                            // break skips to the final fill, so a closed window still yields a
                            // file that runs to _endTicks.
                            Stop(StopReason.WindowClosed, "The window was closed, so the recording was stopped and saved.");
                            break;
                        }
                        if (!IsIconic(_target.Window))
                        {
                            RectI bounds = WindowBounds(_target.Window);
                            if (bounds.W > 0 && bounds.H > 0)
                            {
                                // One extra pixel still counts as the same size, because _cw/_ch
                                // were rounded down to even. An 801-pixel-wide window with _cw 800
                                // is cropped to 800 rather than scaled.
                                same = bounds.W >= _cw && bounds.H >= _ch && bounds.W <= _cw + 1 && bounds.H <= _ch + 1;
                                if (same) bounds = bounds with { W = _cw, H = _ch };
                                source = bounds;
                            }
                        }
                    }

                    bool ok;
                    fixed (byte* cap = raw)
                    {
                        if (TestSource is not null)
                            ok = TestSource(source, cap, _cw * 4, force);
                        else if (same)
                            ok = _screen.Grab(source, cap, _cw * 4, force);
                        else
                        {
                            // A new size needs a new buffer, and a full grab into it.
                            if (spare is null || spare.Length != source.W * source.H * 4) { spare = new byte[source.W * source.H * 4]; force = true; }
                            fixed (byte* cropped = spare)
                            {
                                ok = _screen.Grab(source, cropped, source.W * 4, force);
                                if (ok)
                                {
                                    // Fits the window inside the frame and centres it on opaque
                                    // black. Example: 1000×500 into 800×600 gives fit 0.8, so
                                    // 800×400 placed 100 rows down.
                                    double fit = Math.Min((double)_cw / source.W, (double)_ch / source.H);
                                    int fitW = Math.Max(2, (int)(source.W * fit)), fitH = Math.Max(2, (int)(source.H * fit));
                                    Pixels.Fill(cap, _cw * 4, _cw, _ch, 0xFF000000);
                                    Pixels.Scale(cropped, source.W, source.H, source.W * 4, cap + (long)((_ch - fitH) / 2) * _cw * 4 + (_cw - fitW) / 2 * 4, fitW, fitH, _cw * 4, ref dst);
                                }
                            }
                        }
                    }
                    force = false;

                    // Pointer state is read once per frame and shared by the shape and the highlight.
                    var ptr = _cfg.Pointer || _cfg.Highlight ? PointerPainter.Now() : default;

                    bool any;
                    lock (_clicks)
                    {
                        // Drops ripples older than RippleSeconds, measured against this pass's
                        // clock reading.
                        _clicks.RemoveAll(c => now - c.t > RippleSeconds);
                        any = _clicks.Count > 0;
                    }
                    // Non-short-circuit ORs. hadClicks forces one more redraw after the last
                    // ripple expires, so the finished ripple is erased rather than left frozen in
                    // a repeat.
                    bool moved = ptr != lastPtr | any | hadClicks;
                    lastPtr = ptr;
                    hadClicks = any;

                    // Nothing new on screen and no overlay change: last is written again under
                    // this frame's time and counted as a repeat.
                    if (!ok && !moved && last != null)
                    {
                        // Identical to the last frame, so the last one is written again.
                        Write(last, frame * 10000000L / _fps, duration);
                        Interlocked.Increment(ref _repeated);
                    }
                    else
                    {
                        byte[] src = raw;
                        // Drawn only when the window is captured unscaled and the pointer lies
                        // within 64 px of the region, so a pointer partly over an edge still
                        // shows.
                        bool onCanvas = same && ptr.Visible && ptr.X >= source.X - 64 && ptr.Y >= source.Y - 64 && ptr.X < source.Right + 64 && ptr.Y < source.Bottom + 64;
                        if (any || onCanvas)
                        {
                            // Overlays go on a copy, leaving raw as it was captured.
                            System.Buffer.BlockCopy(raw, 0, work, 0, raw.Length);
                            src = work;
                            fixed (byte* canvas = work)
                            {
                                // Overlay sizes follow the display scale at the region's centre,
                                // clamped to 1..3. At 150%, for example, the highlight radius is
                                // 36 px.
                                double boost = Math.Clamp(ScreenAt(source.X + _cw / 2, source.Y + _ch / 2).Scale, 1, 3);
                                if (_cfg.Highlight && onCanvas)
                                {
                                    Pixels.Ring(canvas, _cw * 4, _cw, _ch, ptr.X - source.X, ptr.Y - source.Y, 24 * boost, 24 * boost, 0xFFD23F, 0.16);
                                    Pixels.Ring(canvas, _cw * 4, _cw, _ch, ptr.X - source.X, ptr.Y - source.Y, 25 * boost, 3 * boost, 0xFFC400, 0.85);
                                }
                                lock (_clicks)
                                    foreach (var (t, x, y, right) in _clicks)
                                    {
                                        // age runs 0→1 over a ripple's life: the radius grows from
                                        // 10 to 36 (times boost) and the opacity falls from 0.9 to
                                        // 0. Right clicks use the second colour.
                                        double age = (now - t) / RippleSeconds;
                                        if (age < 0 || age > 1) continue;
                                        Pixels.Ring(canvas, _cw * 4, _cw, _ch, x - source.X, y - source.Y, (10 + 26 * age) * boost, 3.5 * boost, right ? 0x3BA7FF : 0xFFB020, 0.9 * (1 - age));
                                    }
                                if (_cfg.Pointer && onCanvas)
                                    pointer.Draw(ptr, canvas, _cw * 4, _cw, _ch, source);
                            }
                        }

                        // Held in pending until it becomes last, so an exception in conversion or
                        // Write still releases it.
                        IMFMediaBuffer buffer = pending = _writer.NewFrame();
                        buffer.Lock(out nint p, out _, out _);
                        fixed (byte* scr = src)
                        {
                            if (scaled is null)
                                Pixels.BgraToNv12(scr, _cw * 4, _w, _h, (byte*)p, _w);
                            else fixed (byte* sub = scaled)
                            {
                                Pixels.Scale(scr, _cw, _ch, _cw * 4, sub, _w, _h, _w * 4, ref dst);
                                Pixels.BgraToNv12(sub, _w * 4, _w, _h, (byte*)p, _w);
                            }
                        }
                        buffer.Unlock();

                        Write(buffer, frame * 10000000L / _fps, duration);
                        // The old buffer is released only after the new one is written and takes
                        // its place.
                        last?.Dispose();
                        last = buffer;
                        pending = null;
                    }
                    Interlocked.Increment(ref _frames);
                    frame++;

                    double ms = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
                    // The first five frames are left out of the worst-frame time.
                    if (ms > _worstMs && frame > 5) _worstMs = ms;

                    long ticks = Environment.TickCount64;
                    // Disk and limit checks run at most every 500 ms of tick count.
                    if (ticks - lastLimits >= 500) { lastLimits = ticks; Limits(now); }
                }

                // The video is filled up to the moment recording stopped.
                long total = (long)((double)_endTicks / Stopwatch.Frequency * _fps);
                for (; last != null && !_discard && frame < total; frame++)
                {
                    Write(last, frame * 10000000L / _fps, duration);
                    Interlocked.Increment(ref _frames);
                }
            }
            catch (Exception e)
            {
                Log.Write("Video: " + e);
                // An exception skips the final fill. It stops with Error unless a stop is already
                // under way.
                if (!_stop) Stop(StopReason.Error, "Recording stopped because of an error: " + e.Message);
            }
            // A new frame that failed before it became last is released too.
            finally { last?.Dispose(); pending?.Dispose(); }
        }

        // A gap of more than three seconds means the PC was suspended; that time is left out of the clock.
        private void Stalled()
        {
            lock (_stallGate)
            {
                long now = _wall.ElapsedTicks;
                // Both loops call this, and the lock lets only one of them add a gap. Example:
                // last check at 10 s, now 25 s: 15 s is added to _pausedTicks and the clock steps
                // back by that much.
                if (_lastAlive != 0 && !_paused && now - _lastAlive > 3 * Stopwatch.Frequency)
                {
                    Log.Write($"The PC stopped for {(double)(now - _lastAlive) / Stopwatch.Frequency:0.0} s during the recording; that time is left out.");
                    _pausedTicks += now - _lastAlive;
                    _system?.Flush();
                    _mic?.Flush();
                }
                _lastAlive = now;
            }
        }

        // If the graphics card's encoder fails in the first seconds, the recording starts over with the software encoder.
        private void Write(IMFMediaBuffer frame, long time, long duration)
        {
            try
            {
                lock (_writerGate) _writer.WriteVideo(frame, time, duration);
            }
            catch (Exception e) when (_writer.Hardware && Seconds < 8 && !_stop)
            {
                Log.Write("The graphics card's encoder failed, starting again with Windows' software encoder: " + e.Message);
                lock (_writerGate)
                {
                    // Under _writerGate, so the audio thread cannot write between the old writer's
                    // disposal and the new one.
                    _writer.Dispose();
                    try { File.Delete(_part); } catch { }
                    _writer = new Mp4Writer(_part, _w, _h, _fps, _bitrate, _audioTracks, _audioRate, false, true);
                    // _wall.Restart zeroes the elapsed time, so accumulated pauses are cleared
                    // with it. A zero _lastAlive keeps Stalled from seeing the restart as a gap.
                    _pausedTicks = 0;
                    _lastAlive = 0;
                    _wall.Restart();
                    _audioWritten = 0;
                    _audioSkip = AudioLatencyFrames;
                    _audioProduced = 0;
                    Interlocked.Exchange(ref _frames, 0);
                    Interlocked.Exchange(ref _dropped, 0);
                    Interlocked.Exchange(ref _repeated, 0);
                    // The video loop compares _restart with its seen copy and starts numbering
                    // again at zero.
                    _restart++;
                }
            }
        }

        private void Limits(double seconds)
        {
            try
            {
                // The size is published to Stats through Interlocked. The checks run in the order
                // time, size, disk, and only the first that applies stops.
                long size = new FileInfo(_part).Length;
                Interlocked.Exchange(ref _bytes, size);
                // A megabyte is counted as 1,000,000 bytes.
                if (_cfg.AutoStopMinutes > 0 && seconds >= _cfg.AutoStopMinutes * 60.0)
                    Stop(StopReason.TimeLimit, $"Stopped by itself at the {_cfg.AutoStopMinutes}-minute limit you set.");
                else if (_cfg.AutoStopMb > 0 && size >= _cfg.AutoStopMb * 1000000L)
                    Stop(StopReason.SizeLimit, $"Stopped by itself at the {_cfg.AutoStopMb} MB limit you set.");
                else if (FreeBytes(Path.GetDirectoryName(_part)) < size * 1.1 + 150_000_000)
                    Stop(StopReason.LowDisk, "Stopped because the disk is nearly full. What was recorded has been saved.");
            }
            catch { }
        }

        /// <summary>
        /// _audioProduced counts samples per channel taken on the clock, skipped ones included;
        /// _audioWritten counts those written and sets the timestamps. Both are guarded by
        /// _writerGate and reset by Write.
        /// </summary>
        private long _audioProduced, _audioWritten;
        private int _audioSkip;

        private unsafe void AudioLoop()
        {
            // Each buffer holds 480 interleaved stereo samples.
            float* sys = stackalloc float[480 * 2], mic = stackalloc float[480 * 2];
            short* mix = stackalloc short[480 * 2], one = stackalloc short[480 * 2];
            using PreciseSleep nap = new();
            try
            {
                while (!_stop)
                {
                    if (_paused) { Thread.Sleep(15); continue; }
                    Stalled();

                    // Every block of 480 samples that the clock makes due is produced before resting.
                    long due = (long)(Seconds * Mf.AudioRate);
                    if (_audioProduced + 480 > due) { nap.Sleep(5); continue; }

                    // Blocks are caught up in a burst after a slow pass, so the sound keeps pace
                    // with the clock. The clock is read again each block, as a writer restart
                    // starts it over.
                    while (_audioProduced + 480 <= (long)(Seconds * Mf.AudioRate) && !_stop && !_paused)
                    {
                        // Volumes are clamped to 0..2 and read again for every block.
                        float g = (float)Math.Clamp(_cfg.SystemVolume, 0, 2);
                        float h = (float)Math.Clamp(_cfg.MicVolume, 0, 2);
                        // A missing source gives silence, so the mix below holds for any set of
                        // sources.
                        if (_system is not null) _system.Read(sys, 480);
                        else new Span<float>(sys, 480 * 2).Clear();
                        if (_mic is not null) _mic.Read(mic, 480);
                        else new Span<float>(mic, 480 * 2).Clear();

                        lock (_writerGate)
                        {
                            // Advanced inside the lock so a writer restart cannot fall between
                            // counting and writing. The first blocks only consume the latency
                            // skip; continue moves on to the next block.
                            _audioProduced += 480;
                            if (_audioSkip > 0) { _audioSkip -= 480; continue; }
                            // Example: after 48000 written samples the stamp is 10,000,000, i.e. 1
                            // s.
                            long time = _audioWritten * 10000000L / Mf.AudioRate;
                            for (int j = 0; j < 480 * 2; j++) mix[j] = ToPcm(sys[j] * g + mic[j] * h);
                            _writer.WriteAudio(0, mix, 480, time);
                            if (_audioTracks == 3)
                            {
                                for (int j = 0; j < 480 * 2; j++) one[j] = ToPcm(sys[j] * g);
                                _writer.WriteAudio(1, one, 480, time);
                                for (int j = 0; j < 480 * 2; j++) one[j] = ToPcm(mic[j] * h);
                                _writer.WriteAudio(2, one, 480, time);
                            }
                            _audioWritten += 480;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("Audio: " + e);
                if (!_stop) Stop(StopReason.Error, "Recording stopped because of an error with the sound: " + e.Message);
            }
        }

        static short ToPcm(float v)
        {
            // Soft knee above 0.8: loud peaks are rounded off smoothly rather than clipped.
            float a = Math.Abs(v);
            // Below 0.8 the sample is linear (0.5 → 16383). A full-scale 1.0 maps to 0.8 +
            // 0.2·tanh(1) ≈ 0.952 → 31204, and larger inputs approach 1.0 without reaching it.
            if (a > 0.8f) v = Math.Sign(v) * (0.8f + 0.2f * MathF.Tanh((a - 0.8f) / 0.2f));
            return (short)Math.Clamp(v * 32767f, -32768f, 32767f);
        }

        void Finish()
        {
            // The timeouts let Finish go on even if a loop does not end.
            _videoThread?.Join(15000);
            _audioThread?.Join(5000);

            RecorderStats stats = Stats();
            // The reported length is the frozen stop time, not the clock read after the loops
            // drained.
            stats.Seconds = (double)_endTicks / Stopwatch.Frequency;
            // Pairs with timeBeginPeriod in Start.
            timeEndPeriod(1);
            _input?.Dispose();
            _input = null;

            Recording made = null;
            string message = _message;
            StopReason reason = _reason;
            try
            {
                try
                {
                    // A failure to complete the writer is only logged; Library.Complete then
                    // decides whether the file is usable.
                    _writer?.Finish();
                }
                catch (Exception e)
                {
                    Log.Write("Completing the recording file: " + e.Message);
                }
                _writer?.Dispose(); _writer = null;
                _screen?.Dispose(); _screen = null;
                _system?.Dispose(); _mic?.Dispose(); _system = _mic = null;

                // A discarded recording deletes the part file and closes its journal entry, and
                // nothing goes into the library.
                if (_discard)
                {
                    try { File.Delete(_part); } catch { }
                    _db.JournalEnd(_part);
                    message = "Recording discarded.";
                }
                else
                {
                    // A null result turns the outcome into Error. Otherwise the warning is
                    // reported only when the stop gave no message of its own.
                    made = Library.Complete(_db, _part, _final, _target.Source, (int)_target.Mode, out string warn);
                    if (made is null) { reason = StopReason.Error; message = $"The recording could not be saved: {warn}"; }
                    else if (warn != "" && message == "") message = warn;
                }
            }
            catch (Exception e)
            {
                Log.Write("Finishing: " + e);
                reason = StopReason.Error;
                message = "The recording could not be completed: " + e.Message;
            }

            Log.Write($"Recording ended ({reason}): {stats.Seconds:0.0} s, {stats.Frames} frames ({stats.Repeated} repeats), " +
                $"{stats.Dropped} dropped, worst frame {stats.WorstFrameMs:0.0} ms, processor {stats.CpuPercentOfCore:0}% of one core, " +
                $"sound correction {stats.AudioCorrectionPpm:0} ppm, {stats.AudioUnderruns} sound gaps.");
            // Done is set before Finished is raised on this finish thread.
            State = RecState.Done;
            Finished?.Invoke(new RecordingResult(reason, made, message, stats));
        }

        // Releases everything after a failed start; nothing here may throw.
        private void Cleanup(bool deleteFile)
        {
            // Each release is in its own try, so one failure still lets the rest run.
            try { _input?.Dispose(); } catch { }
            try { _writer?.Dispose(); } catch { }
            try { _screen?.Dispose(); } catch { }
            try { _system?.Dispose(); } catch { }
            try { _mic?.Dispose(); } catch { }
            _writer = null; _screen = null; _system = _mic = null;
            // _part is empty if naming the file never happened, and then there is nothing to
            // delete.
            if (deleteFile && _part != "")
            {
                try { File.Delete(_part); } catch { }
                try { _db.JournalEnd(_part); } catch { }
            }
        }

        // Dispose stops a recording that was left running.
        public void Dispose()
        {
            // Dispose only starts the stop. Finish still runs on its own thread and raises
            // Finished later.
            if (State is RecState.Recording or RecState.Paused) Stop();
        }
    }
}
