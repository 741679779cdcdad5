using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace Orate.Overlay;

/// <summary>
/// The recording pill: a self-drawn, click-through capsule that springs between its idle,
/// listening, processing and message faces.
/// </summary>
public sealed class PillView : FrameworkElement
{
    // Panel geometry in device-independent pixels.
    public const double PanelWidth = 460;
    public const double PanelHeight = 80;
    public const double PillCenterY = 26;
    // Height of every active face.
    const double ActiveHeight = 36;
    const double ListeningWidth = 188;
    public const double HandsFreeWidth = 218;
    const double ProcessingWidth = 80;
    internal const double FillAlpha = 0.9;
    const double IdleFillAlpha = 0.55;
    internal const double BorderAlpha = 0.13;
    const double IdleBorderAlpha = 0.32;
    // The scrolling waveform.
    const double BarWidth = 3.6;
    const double BarStep = 5.25;
    const double ScrollSpeed = 82;
    const double MinBar = 2.5;
    const double MaxBar = 23;
    const double WaveLeftInset = 30;
    const double WaveRightInset = 14;
    const double WaveWidth = 144;
    const double SpringDamping = 22;
    const double SpringStiffness = 280;
    static readonly Size IdleSize = new(36, 6);
    internal static readonly Color FillColor = Color.FromRgb(19, 19, 22);
    static readonly Color RecordBlue = Color.FromRgb(91, 140, 255);
    static readonly Color Coral = Color.FromRgb(255, 115, 102);

    static readonly Typeface TextFace = new(new FontFamily("Segoe UI"), FontStyles.Normal,
        FontWeights.SemiBold, FontStretches.Normal);
    static readonly Typeface IconFace = new(new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
        FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    static readonly Dictionary<string, string> Glyphs = new()
    {
        ["exclamationmark.circle.fill"] = "\uE783",
        ["person.crop.circle.badge.exclamationmark"] = "\uE77B",
        ["timer"] = "\uE916",
        ["hourglass"] = "\uE823",
        ["wifi.slash"] = "\uF384",
        ["clock.badge.exclamationmark"] = "\uE823",
        ["mic.slash"] = "\uF781",
        ["character.book.closed.fill"] = "\uE82D",
        ["doc.on.clipboard"] = "\uE77F",
    };

    // The pill's two animated scalars. Each carries its own velocity.
    struct Spring
    {
        public double Value;
        public double Target;
        double _velocity;

        public Spring(double value)
        {
            _velocity = 0;
            Value = value;
            Target = value;
        }

        public readonly bool Settled =>
            Math.Abs(Value - Target) < 0.02 && Math.Abs(_velocity) < 0.05;

        public void Step(double dt)
        {
            for (var remaining = dt; remaining > 0;)
            {
                var step = Math.Min(1 / 240.0, remaining);
                // Semi-implicit Euler in fixed 1/240 s substeps keeps the 280/22 spring stable
                // whatever the frame time; one large step could overshoot and diverge.
                _velocity += (-SpringStiffness * (Value - Target) - SpringDamping * _velocity) * step;
                Value += _velocity * step;
                // Subtracts the full substep even when the last step was shorter, so the loop
                // always ends; a dt of zero or less runs no substeps.
                remaining -= 1 / 240.0;
            }
            // Snapping once within 0.02 of the target and under 0.05 velocity lets Tick see the
            // spring as Settled and stop rendering.
            if (Settled) { Value = Target; _velocity = 0; }
        }
    }

    // The ramps restart from wherever they are.
    sealed class Fade
    {
        double _from, _to, _start, _duration;

        public Fade(double value) => _from = _to = value;

        public void Set(double now, double to, double duration, double delay = 0)
        {
            // Starting from the current eased value means retargeting mid-ramp never jumps, e.g. a
            // fill at 0.7 heading to 0.9 sent back to 0.55 starts at 0.7.
            _from = Value(now);
            _to = to;
            _start = now + delay;
            _duration = duration;
        }

        public bool Active(double now) => now < _start + _duration;

        public double Value(double now)
        {
            // Checked before the start test, so a zero duration returns the target at once instead
            // of dividing by zero.
            if (now >= _start + _duration) return _to;
            if (now <= _start) return _from;
            var t = (now - _start) / _duration;
            // Ease-out 1-(1-t)^2: halfway through the ramp (t = 0.5) the value has covered 75% of
            // the distance.
            return _from + (_to - _from) * (1 - (1 - t) * (1 - t)); // ease-out
        }
    }

    enum Phase { Idle, Listening, Processing, Message }

    public enum Tone
    {
        /// <summary>Coral icon and a shake — something failed.</summary>
        Error,
        /// <summary>Muted icon, plain label.</summary>
        Info,
        /// <summary>Blue icon and a pop, the learned term emphasised (the dictionary toast).</summary>
        Learned,
    }

    Phase _phase = Phase.Idle;
    public bool IsListening { get; private set; }
    public bool IsTranscribing { get; private set; }

    // Monotonic, so a clock set while the capsule is up cannot move it.
    readonly Stopwatch _clock;
    bool _ticking;
    double _lastTick;

    Spring _width;
    Spring _height;
    readonly Fade _fill, _border, _shadow, _wave, _dot, _thinking, _message;
    readonly List<(double, double)> _bars; // (height, opacity) per bar
    double _scrollOffset;
    /// <summary>
    /// Static, so the learned levels carry over between views and are written back to Preferences
    /// when listening stops.
    /// </summary>
    static double _noiseFloor = Preferences.Double("waveNoiseFloor") ?? -60;
    static double _speechLevel = Preferences.Double("waveSpeechLevel") ?? -34;
    double _listeningSince;
    static readonly Random Jitter = new();

    // The message face's two label runs, made once per message and drawn at their true size.
    FormattedText? _messageIcon, _messageText;

    double _shakeAt;
    double _popAt;
    readonly Queue<string> _queuedLearned;
    readonly DispatcherTimer _messageDismiss;
    double _levelTarget;
    double _lastLevelAt;
    double _envelope;

    public event Action? Activating; // the host re-anchors the window at the mouse's monitor

    /// <summary>Raised with true when hands-free recording wants the close control, false when it should go.</summary>
    public event Action<bool>? CloseButtonWanted;

    double Now => _clock.Elapsed.TotalSeconds;

    public PillView()
    {
        _clock = Stopwatch.StartNew();
        _width = new(IdleSize.Width);
        _height = new(IdleSize.Height);
        _fill = new(IdleFillAlpha);
        _border = new(IdleBorderAlpha);
        _shadow = new(0);
        _wave = new(0);
        _dot = new(0);
        _thinking = new(0);
        _message = new(0);
        _bars = new List<(double, double)>();
        _shakeAt = double.NegativeInfinity;
        _popAt = double.NegativeInfinity;
        _queuedLearned = new();
        _messageDismiss = new();
        Width = PanelWidth;
        Height = PanelHeight;
        IsHitTestVisible = false; // the pill owns no input; the close window owns its own control
        // Enough bars to cover the wave band plus two spare, so a fresh bar is already in place at
        // the right as the row scrolls: ceil(144 / 5.25) + 2 = 30.
        for (int i = 0, capacity = (int)Math.Ceiling(WaveWidth / BarStep) + 2; i < capacity; i++)
            _bars.Add((MinBar, 0.45));

        _messageDismiss.Tick += (_, _) =>
        {
            _messageDismiss.Stop();
            // A timer that fires after another face has taken over leaves that face alone.
            if (_phase == Phase.Message) EnterIdle();
        };
    }

    public void SetListening(bool listening)
    {
        if (listening == IsListening) return;
        IsListening = listening;
        if (listening) EnterListening();
        else
        {
            // Keep the learned noise floor and speech level for the next recording.
            Preferences.Set("waveNoiseFloor", _noiseFloor);
            Preferences.Set("waveSpeechLevel", _speechLevel);
        }
        // While transcription is still running, the processing face stays up after listening ends.
        if (!listening && !IsTranscribing) EnterIdle();
    }

    public void SetTranscribing(bool transcribing)
    {
        if (transcribing == IsTranscribing) return;
        IsTranscribing = transcribing;
        if (transcribing) EnterProcessing();
        else if (!IsListening) EnterIdle();
    }

    public void SetHandsFree()
    {
        // Only widens an active listening pill; calls in any other phase are ignored.
        if (_phase != Phase.Listening) return;
        SpringPill(HandsFreeWidth, ActiveHeight, FillAlpha, BorderAlpha);
        CloseButtonWanted?.Invoke(true);
    }

    public void ShowLearned(string term)
    {
        // Learned while another face still owns the capsule, the reveal waits its turn instead of
        // silently losing its announcement; EnterIdle drains the queue
        if (_phase != Phase.Idle)
        {
            _queuedLearned.Enqueue(term);
            return;
        }
        var cited = $"“{term}”";
        ShowMessage($"{cited} added to Vocabulary", "character.book.closed.fill", Tone.Learned, emphasis: cited);
    }

    /// <summary>The capsule's message face: leading icon + label.</summary>
    public void ShowMessage(string text, string symbol, Tone tone, string? emphasis = null)
    {
        _messageDismiss.Stop();
        // A message replaces both states, so a later SetListening(true) or SetTranscribing(true)
        // is a real change and re-enters its face.
        IsListening = false;
        IsTranscribing = false;
        _phase = Phase.Message;
        Activating?.Invoke();
        var now = Now;
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var iconColor = tone switch
        {
            Tone.Error => Coral,
            Tone.Learned => RecordBlue,
            _ => Color.FromArgb(217, 255, 255, 255),
        };
        // Unknown symbol names fall back to the exclamation glyph.
        _messageIcon = new FormattedText(Glyphs.GetValueOrDefault(symbol, Glyphs["exclamationmark.circle.fill"]),
            System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, IconFace,
            14, Brush(iconColor), dpi);
        _messageText = new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, TextFace, 12.5,
            Brush(emphasis == null ? Color.FromArgb(237, 255, 255, 255) : Color.FromArgb(184, 255, 255, 255)),
            dpi)
        { MaxTextWidth = 300, MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis };
        if (emphasis != null)
        {
            var at = text.IndexOf(emphasis, StringComparison.Ordinal);
            // If the emphasis is not found in the text, the label keeps its uniform style.
            if (at >= 0)
            {
                _messageText.SetFontWeight(FontWeights.Normal);
                _messageText.SetFontWeight(FontWeights.SemiBold, at, emphasis.Length);
                _messageText.SetForegroundBrush(Brush(Colors.White), at, emphasis.Length);
            }
        }
        // Pill width is the icon seat, gap and label plus 17 dip padding per side.
        var width = MessageContentWidth + 34;
        _wave.Set(now, 0, 0.1);
        _dot.Set(now, 0, 0.1);
        CloseButtonWanted?.Invoke(false);
        _thinking.Set(now, 0, 0.1);
        _shadow.Set(now, 1, 0.2);
        SpringPill(width, ActiveHeight, FillAlpha, BorderAlpha);
        _message.Set(now, 1, 0.2, 0.1);
        // The shake and pop begin 0.12 s after the face appears; other tones push them to negative
        // infinity so they never play or hold the ticker.
        _shakeAt = tone == Tone.Error ? now + 0.12 : double.NegativeInfinity;
        _popAt = tone == Tone.Learned ? now + 0.12 : double.NegativeInfinity;
        _messageDismiss.Interval = TimeSpan.FromSeconds(tone switch
        {
            Tone.Error => 3.2,
            Tone.Learned => 4.2,
            _ => 3.6,
        });
        _messageDismiss.Start();
        StartTicking();
    }

    public void UpdateLevel(double db)
    {
        var now = Now;
        // The first reading after listening starts has no predecessor: a fixed short frame
        var dt = _lastLevelAt == 0 ? 0.05 : Math.Min(0.25, now - _lastLevelAt);
        _lastLevelAt = now;

        // The connection lead-in is not the room: the wave stays flat for its first 0.4 s.
        if (now - _listeningSince <= 0.4) { _levelTarget = 0; return; }

        // The floor drops the instant the room is quieter than the floor believes, and
        // crawls upward at 6 dB a second otherwise.
        _noiseFloor = Math.Max(-75, db < _noiseFloor ? db : _noiseFloor + 6 * dt);

        // The speech level follows only readings that clear the floor, with a 2 s time constant.
        var seed = _noiseFloor + 6;
        // The 1 - exp(-dt/2) factor makes the update independent of how often readings arrive.
        if (db > seed + 3) _speechLevel += (db - _speechLevel) * (1 - Math.Exp(-dt / 2));

        // The ceiling clears the seed by 16 dB at minimum, so steady noise just above the floor
        // does not pin the wave at the ceiling.
        var room = Math.Max(_speechLevel + 7, seed + 16);
        // Example: floor -60 gives seed -54; speech -34 gives room -27, so -40 dB yields raw 14/27
        // ≈ 0.52.
        var raw = (db - seed) / (room - seed);

        // A gentle curve lifts quieter speech.
        _levelTarget = raw > 0 ? Math.Min(1, Math.Pow(raw, 0.85)) : 0;
    }

    void EnterIdle()
    {
        _messageDismiss.Stop();
        _phase = Phase.Idle;
        var now = Now;
        _wave.Set(now, 0, 0.12);
        _dot.Set(now, 0, 0.12);
        CloseButtonWanted?.Invoke(false);
        _thinking.Set(now, 0, 0.12);
        _message.Set(now, 0, 0.12);
        _shadow.Set(now, 0, 0.25);
        SpringPill(IdleSize.Width, IdleSize.Height, IdleFillAlpha, IdleBorderAlpha);
        StartTicking();
        // Queued terms are shown one per idle visit, each after the capsule has shrunk.
        if (_queuedLearned.Count > 0)
        {
            // The reveal waits out the shrink — the capsule returns to idle, then says its word
            var wait = new DispatcherTimer { Interval = TimeSpan.FromSeconds(0.45) };
            wait.Tick += (_, _) =>
            {
                wait.Stop();
                // Rechecked when the timer fires, since listening or another message may have
                // started in the meantime.
                if (_phase == Phase.Idle && _queuedLearned.Count > 0)
                    ShowLearned(_queuedLearned.Dequeue());
            };
            wait.Start();
        }
    }

    void EnterListening()
    {
        _messageDismiss.Stop();

        _phase = Phase.Listening;
        Activating?.Invoke();
        var now = Now;
        // Resetting _lastLevelAt to 0 marks the next reading as the first; _listeningSince starts
        // the 0.4 s lead-in and the dot's breathing.
        _levelTarget = 0; _lastLevelAt = 0; _listeningSince = now; _envelope = 0;
        _scrollOffset = 0;
        for (int i = 0; i < _bars.Count; i++) _bars[i] = (MinBar, 0.45);
        _message.Set(now, 0, 0.1);
        _thinking.Set(now, 0, 0.1);
        _shadow.Set(now, 1, 0.2);
        SpringPill(ListeningWidth, ActiveHeight, FillAlpha, BorderAlpha);
        _wave.Set(now, 1, 0.22, 0.06);
        _dot.Set(now, 1, 0.22, 0.06);
        CloseButtonWanted?.Invoke(false);
        StartTicking();
    }

    void EnterProcessing()
    {
        _messageDismiss.Stop();
        _phase = Phase.Processing;
        var now = Now;
        _wave.Set(now, 0, 0.08);
        _dot.Set(now, 0, 0.06);
        CloseButtonWanted?.Invoke(false);
        _message.Set(now, 0, 0.1);
        _shadow.Set(now, 1, 0.2);
        SpringPill(ProcessingWidth, ActiveHeight, FillAlpha, BorderAlpha);
        _thinking.Set(now, 1, 0.2, 0.08);
        StartTicking();
    }

    void SpringPill(double width, double height, double fill, double border)
    {
        var now = Now;
        _width.Target = width;
        _height.Target = height;
        _fill.Set(now, fill, 0.25);
        _border.Set(now, border, 0.25);
    }

    void StartTicking()
    {
        // Guards against subscribing Tick to Rendering twice, which would step the springs twice
        // per frame.
        if (_ticking) return;
        _ticking = true;
        // Zero makes the first frame use 1/60 s instead of the time since the clock started.
        _lastTick = 0;
        CompositionTarget.Rendering += Tick;
    }

    void Tick(object? sender, EventArgs e)
    {
        var now = Now;
        // Frame time is capped at 0.05 s so a stall does not jump the springs or scroll the wave
        // in one leap.
        var dt = _lastTick == 0 ? 1.0 / 60 : Math.Min(now - _lastTick, 0.05);
        _lastTick = now;
        _width.Step(dt);
        _height.Step(dt);
        if (_phase == Phase.Listening) AdvanceWaveform(dt);
        InvalidateVisual();
        // Rendering stops only once nothing is moving; listening and processing keep ticking for
        // the live wave and pulsing leaves.
        if (_phase != Phase.Listening && _phase != Phase.Processing
            && _width.Settled && _height.Settled
            && now >= _shakeAt + 0.42 && now >= _popAt + 0.5
            && !_fill.Active(now) && !_border.Active(now) && !_shadow.Active(now)
            && !_wave.Active(now) && !_dot.Active(now) && !_thinking.Active(now)
            && !_message.Active(now))
        {
            _ticking = false;
            CompositionTarget.Rendering -= Tick;
        }
    }

    void AdvanceWaveform(double dt)
    {
        // The envelope smooths the level: a word's attack climbs quickly and its release relaxes
        // over a steadier span, so the bars lean through a word instead of answering it case by case.
        var tau = _levelTarget > _envelope ? 0.025 : 0.11;
        _envelope += (_levelTarget - _envelope) * (1 - Math.Exp(-dt / tau));
        // Scroll left at a steady pace; each bar that leaves makes room for a new one at the right.
        _scrollOffset += dt * ScrollSpeed;
        // One bar per 5.25 dip scrolled: at 82 dip/s about 15.6 bars enter per second, and the bar
        // count never changes.
        while (_scrollOffset >= BarStep)
        {
            _scrollOffset -= BarStep;
            _bars.RemoveAt(0);
            // Up to 18% jitter keeps a steady level from drawing a flat row.
            var amplitude = _envelope * (0.82 + 0.18 * Jitter.NextDouble());
            _bars.Add((MinBar + (MaxBar - MinBar) * amplitude,
                       0.45 + (1 - 0.45) * Math.Min(1, amplitude * 1.6)));
        }
    }

    protected override void OnRender(DrawingContext dc) => Draw(dc);

    /// <summary>Draws the pill; a learned message pops once on arrival, after a 0.12 s dwell.</summary>
    public void Draw(DrawingContext dc)
    {
        var now = Now;
        var scale = PopScale(now);
        // Outside a pop no transform is pushed.
        if (scale == 1) { DrawPill(dc); return; }

        // Scales about (230, 54), the pill centre: half of 460 wide, and 80 - 26 down.
        dc.PushTransform(new ScaleTransform(scale, scale, 230, 54));
        DrawPill(dc);
        dc.Pop();
    }

    double PopScale(double now)
    {
        var t = (now - _popAt) / 0.5;
        if (t <= 0 || t >= 1) return 1;
        // Keyframes: up to 1.09 at 35%, a dip to 0.98 at 70%, back to 1 at the end.
        double[] times = [0, 0.35, 0.7, 1], scales = [1, 1.09, 0.98, 1];
        for (int i = 1; i < times.Length; i++)
        {
            if (t <= times[i])
            {
                var u = (t - times[i - 1]) / (times[i] - times[i - 1]);
                return scales[i - 1] + (scales[i] - scales[i - 1]) * (1 - (1 - u) * (1 - u)); // easeOut
            }
        }
        return 1;
    }

    void DrawPill(DrawingContext dc)
    {
        var now = Now;
        var cx = PanelWidth / 2 + ShakeOffset(now);
        var cy = PanelHeight - PillCenterY;
        // At least 1 dip, so an overshooting spring cannot produce an empty or negative rectangle.
        var width = Math.Max(_width.Value, 1);
        var height = Math.Max(_height.Value, 1);
        var outer = new Rect(cx - width / 2, cy - height / 2, width, height);
        var radius = height / 2;

        var shadow = _shadow.Value(now);
        if (shadow > 0.01)
        {
            // A soft shadow: eight stacked rings, 2 dip down.
            var ring = Brush(Color.FromArgb((byte)(20 * 0.255 * shadow), 0, 0, 0));
            for (double o = 7; o >= 0; o--)
            {
                var r = Rect.Inflate(outer, o, o);
                r.Offset(0, 2);
                dc.DrawRoundedRectangle(ring, null, r, radius + o, radius + o);
            }
        }

        // One device pixel, in dips, for the edge stroke.
        var dpiScale = VisualTreeHelper.GetDpi(this).DpiScaleX;
        var pixel = 1 / dpiScale;
        var shape = new RectangleGeometry(outer, radius, radius);
        dc.DrawGeometry(Brush(WithAlpha(FillColor, _fill.Value(now))), null, shape);

        // Everything inside is clipped to the pill.
        dc.PushClip(shape);
        // A faint top-down glaze (alpha 0.07 → 0) over the flat fill.
        var glaze = new LinearGradientBrush(Color.FromArgb(18, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), new Point(0.5, 0), new Point(0.5, 0.55));
        dc.DrawRectangle(glaze, null, outer);

        // Speaker dot: a breathing blue dot with a soft glow, near the pill's left end.
        var speaker = _dot.Value(now);
        if (speaker > 0.01)
        {
            var center = new Point(outer.Left + 17, cy);
            dc.PushOpacity(speaker * Breathe(now));
            var glow = new RadialGradientBrush(WithAlpha(RecordBlue, 0.55), WithAlpha(RecordBlue, 0));
            dc.DrawEllipse(glow, null, center, 9, 9);
            dc.DrawEllipse(Brush(RecordBlue), null, center, 3.5, 3.5);
            dc.Pop();
        }

        var spectrum = _wave.Value(now);
        if (spectrum > 0.01)
        {
            var left = outer.Left + WaveLeftInset;
            var band = new Rect(left, cy - ActiveHeight / 2, WaveWidth, ActiveHeight);
            var fade = new LinearGradientBrush { MappingMode = BrushMappingMode.Absolute, StartPoint = band.TopLeft, EndPoint = band.TopRight };
            fade.GradientStops.Add(new GradientStop(Colors.Transparent, 0));
            fade.GradientStops.Add(new GradientStop(Colors.White, 0.16));
            // The bars fade in over the first 16% of the band and out over the last 10%.
            fade.GradientStops.Add(new GradientStop(Colors.White, 0.9));
            fade.GradientStops.Add(new GradientStop(Colors.Transparent, 1));
            dc.PushClip(new RectangleGeometry(band));
            dc.PushOpacityMask(fade);
            dc.PushOpacity(spectrum);
            for (int i = 0; i < _bars.Count; i++)
            {
                var x = left + BarWidth / 2 + i * BarStep - _scrollOffset;
                DrawLeaf(dc, x, cy, BarWidth, _bars[i].Item1, _bars[i].Item2);
            }
            // Three pops match the clip, opacity mask and opacity pushed above.
            dc.Pop();
            dc.Pop();
            dc.Pop();
        }

        // Processing: five leaves pulsing in a travelling wave around the pill's centre.
        var thinking = _thinking.Value(now);
        if (thinking > 0.01)
        {
            dc.PushOpacity(thinking);
            for (int i = 0; i < 5; i++)
            {
                // Cubing the sine sharpens each pulse; each leaf lags the previous by 0.75 rad at
                // 1.1 Hz.
                var phase = Math.Pow(0.5 + 0.5 * Math.Sin(now * 2 * Math.PI * 1.1 - i * 0.75), 3);
                DrawLeaf(dc, cx + (i - 2) * 7.5, cy, BarWidth, 3 + 13 * phase, 0.35 + 0.65 * phase);
            }
            dc.Pop();
        }

        // The message face: leading icon in a 15-dip seat, then the label 7 dip after it.
        var messaging = _message.Value(now);
        if (messaging > 0.01 && _messageIcon != null && _messageText != null)
        {
            var runLeft = cx - MessageContentWidth / 2;
            dc.PushOpacity(messaging);
            dc.DrawText(_messageIcon, new Point(runLeft + (15 - _messageIcon.Width) / 2,
                cy - _messageIcon.Height / 2));
            dc.DrawText(_messageText, new Point(runLeft + 15 + 7,
                cy - _messageText.Height / 2 - 0.5));
            dc.Pop();
        }

        // Ends the pill clip so the edge stroke is drawn outside it.
        dc.Pop();

        // And one uniform edge. WPF centers the pen on the geometry, so inset by half the pen.
        var edge = Rect.Inflate(outer, -pixel / 2, -pixel / 2);
        dc.DrawRoundedRectangle(null, new Pen(Brush(WithAlpha(Colors.White, _border.Value(now))), pixel),
            edge, radius, radius);
    }

    double MessageContentWidth => 15 + 7 + Math.Ceiling(_messageText?.Width ?? 0);

    static void DrawLeaf(DrawingContext dc, double x, double cy, double width, double height, double opacity)
    {
        // A leaf-shaped bar, centred vertically on cy.
        var halfWidth = width / 2 * 0.98 * 1.3;
        var halfHeight = height / 2;
        var top = cy - halfHeight;
        var bottom = cy + halfHeight;
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(new Point(x, top), isFilled: true, isClosed: true);
            context.BezierTo(new Point(x + halfWidth, top + height * 0.32), new Point(x + halfWidth, top + height * 0.78), new Point(x, bottom), true, true);
            context.BezierTo(new Point(x - halfWidth, top + height * 0.78), new Point(x - halfWidth, top + height * 0.32), new Point(x, top), true, true);
        }
        dc.DrawGeometry(Brush(WithAlpha(Colors.White, opacity)), null, geometry);
    }

    // The dot breathes from the start of listening: a smoothed triangle on a 1.8 s loop,
    // dipping to 45% opacity.
    double Breathe(double now)
    {
        // Breathing starts 0.3 s after listening begins; each half-cycle is 0.9 s.
        var t = (now - _listeningSince - 0.3) / 0.9;
        if (t <= 0) return 1;
        var half = t % 2;
        var p = half < 1 ? half : 2 - half;
        // Smoothstep on the triangle; at its peak the opacity is 1 - 0.55 = 0.45.
        return 1 - 0.55 * (p * p * (3 - 2 * p));
    }

    /// <summary>The error shake: a 0.42 s horizontal wobble through the keyframes below, in dip.</summary>
    double ShakeOffset(double now)
    {
        var t = (now - _shakeAt) / 0.42;
        if (t <= 0 || t >= 1) return 0;
        double[] times = [0, 0.2, 0.45, 0.65, 0.85, 1];
        double[] values = [0, -5, 4, -2.5, 1, 0];
        for (int i = 1; i < times.Length; i++)
        {
            if (t <= times[i])
            {
                var u = (t - times[i - 1]) / (times[i] - times[i - 1]);
                return values[i - 1] + (values[i] - values[i - 1]) * (1 - (1 - u) * (1 - u));
            }
        }
        return 0;
    }

    static Color WithAlpha(Color color, double alpha) =>
        Color.FromArgb((byte)Math.Round(255 * Math.Clamp(alpha, 0, 1)), color.R, color.G, color.B);

    static SolidColorBrush Brush(Color color)
    {
        var brush = new SolidColorBrush(color);
        // Frozen brushes cannot change later and skip change tracking while drawing.
        brush.Freeze();
        return brush;
    }
}
