/*
 * Turns a global hotkey into dictation sessions. A key-down starts microphone capture that streams
 * chunks into a StreamSession. A long hold ends it on release, while a short tap waits for a
 * possible second press that switches to hands-free mode, where the next key-down ends it. Hook,
 * audio and session callbacks are all posted to the dispatcher captured at construction, so the
 * state fields are only changed from that dispatcher's thread. One field holds the session still
 * recording and another the session awaiting its final text, and Publish derives the shown state
 * from both after each change.
 */
using System.Diagnostics;
using System.Windows.Threading;
using Orate.Api;
using Orate.Audio;
using Orate.Input;

namespace Orate;

public sealed class DictationController : IDisposable
{
    /// <summary>
    /// Bound to the thread that constructs the controller; every handler below is posted here.
    /// </summary>
    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
    private readonly KeyboardHook _hook = new();
    private readonly AudioCapture _audio = new();

    /// <summary>
    /// A release sooner than this after key-down counts as a tap that may become a double-press.
    /// </summary>
    private static readonly TimeSpan ShortPress = TimeSpan.FromMilliseconds(300);
    /// <summary>
    /// How long after a tap a second key-down is awaited before the dictation is finished.
    /// </summary>
    private static readonly TimeSpan DoublePressGap = TimeSpan.FromMilliseconds(300);

    /// <summary>
    /// Set only once the microphone has started; cleared by finishing, cancelling or an early
    /// error.
    /// </summary>
    private StreamSession? _liveSession;
    /// <summary>
    /// Can be non-null alongside a new _liveSession, since a new dictation may start while an older
    /// one is still transcribing.
    /// </summary>
    private StreamSession? _finishingSession;
    private bool _isHandsFree;
    private long _keyDownAt;
    /// <summary>
    /// Non-null together with a live session means a tap was just released, so the next key-down is
    /// read as a double-press.
    /// </summary>
    private DispatcherTimer? _pendingFinish;

    /// <summary>Drops the key-up of a press that already acted on its key-down.</summary>
    private bool _ignoreNextKeyUp;

    /// <summary>Which app the current dictation was started in, for crediting corrections to the right place.</summary>
    private string? _dictationAppName;

    /// <summary>Final text of the most recent dictation, for paste-again.</summary>
    public string? LastTranscription { get; private set; }

    public event Action<DictationState>? StateChanged;
    public event Action<string, string>? ErrorShown;
    /// <summary>Something worth telling the user that is not an error and went no further than the clipboard.</summary>
    public event Action<string, string>? NoticeShown;
    public event Action<double>? LevelChanged;
    public event Action<FinalTranscript>? Transcribed;
    public event Action<RemoteRecording>? RecordingAdded;
    /// <summary>The server refused because there are no words left.</summary>
    public event Action? OutOfWords;

    /// <summary>
    /// Call once: each call subscribes another set of handlers.
    /// </summary>
    public void Start()
    {
        _hook.HotkeyDown += () => _dispatcher.BeginInvoke(OnHotkeyDown);
        _hook.HotkeyUp += () => _dispatcher.BeginInvoke(OnHotkeyUp);
        _hook.EscapePressed += () => _dispatcher.BeginInvoke(OnEscape);
        _audio.OnLevel = level => _dispatcher.BeginInvoke(() => LevelChanged?.Invoke(level));
        _hook.HotkeyVk = Hotkey.Current;
        // Keeps the hook's key in step with later changes to the chosen hotkey.
        Hotkey.Changed += () => _hook.HotkeyVk = Hotkey.Current;
        _hook.Start();
    }

    public void Dispose()
    {
        // Both sessions are cancelled before the hook goes, so neither outlives the controller.
        CancelListening();
        CancelTranscription();
        _hook.Dispose();
    }

    private void OnHotkeyDown()
    {
        if (_pendingFinish is not null && _liveSession is not null)
        {
            // The previous press was short; this one is a double-press, so hands-free mode is on.
            _pendingFinish.Stop();
            _pendingFinish = null;
            _isHandsFree = true;
            // The second press's release must not reach OnHotkeyUp, or it would end the dictation
            // that just went hands-free.
            _ignoreNextKeyUp = true;
            Log.Info("app", "Hands-free on");
            Publish();
            return;
        }

        // In hands-free mode the next press ends dictation, and its release is swallowed too.
        if (_isHandsFree && _liveSession is not null)
        {
            _ignoreNextKeyUp = true;
            FinishDictation();
            return;
        }

        // Clears a flag left set by an earlier press whose key-up never arrived.
        _ignoreNextKeyUp = false;
        _keyDownAt = Stopwatch.GetTimestamp();
        StartDictation();
    }

    private void OnHotkeyUp()
    {
        if (_ignoreNextKeyUp)
        {
            _ignoreNextKeyUp = false;
            return;
        }
        if (_liveSession is null || _isHandsFree)
        {
            return;
        }

        // Example: released after 120 ms, a 300 ms timer is armed and a key-down within it turns
        // on hands-free; released after 500 ms, dictation finishes at once.
        if (Stopwatch.GetElapsedTime(_keyDownAt) < ShortPress)
        {
            // Could still become a double-press — wait before ending.
            var timer = new DispatcherTimer { Interval = DoublePressGap };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                // A tick from a timer that was replaced or cleared by ResetHandsFree or a
                // double-press does nothing.
                if (_pendingFinish != timer)
                {
                    return;
                }
                _pendingFinish = null;
                FinishDictation();
            };
            _pendingFinish = timer;
            timer.Start();
            return;
        }

        FinishDictation();
    }

    private void OnEscape()
    {
        // While recording, Escape drops the recording; otherwise it abandons a pending
        // transcription.
        if (_liveSession is not null)
        {
            CancelListening();
        }
        else if (_finishingSession is not null)
        {
            CancelTranscription();
        }
    }

    public void CancelListening()
    {
        var session = _liveSession;
        if (session is null)
        {
            return;
        }
        // Cleared before stopping audio so no later callback sees this session as live.
        _liveSession = null;
        ResetHandsFree();
        _audio.Stop();
        // Detaching the chunk handler stops audio reaching the cancelled session.
        _audio.OnChunk = null;
        session.Cancel();
        Log.Info("app", "Dictation cancelled while listening");
        Publish();
    }

    /// <summary>
    /// Stops waiting for server acks. Safe mid-flight: nothing is inserted until Finish returns, so no
    /// partially-filled text can appear.
    /// </summary>
    private void CancelTranscription()
    {
        var session = _finishingSession;
        if (session is null)
        {
            return;
        }
        _finishingSession = null;
        session.Cancel();
        Log.Info("app", "Transcription cancelled by user");
        Publish();
    }

    private void ResetHandsFree()
    {
        _isHandsFree = false;
        _pendingFinish?.Stop();
        _pendingFinish = null;
    }

    /// <summary>Pastes the last transcription again.</summary>
    public async void PasteLastTranscription()
    {
        if (LastTranscription is not { } text)
        {
            return;
        }

        // If the shortcut is still held down, the modifiers would combine with ctrl+V into
        // e.g. ctrl+shift+V. Wait briefly for the user to release them before pasting.
        for (var waited = 0; waited < 1000 && TextInserter.ModifiersDown(); waited += 20)
        {
            await Task.Delay(20);
        }
        CorrectionLearner.Shared.StopWatching();
        if (!TextInserter.InsertText(text))
        {
            // A failed insert is reported as a notice rather than an error.
            NoticeShown?.Invoke("Copied. Can't paste into an admin app", "doc.on.clipboard");
        }
    }

    private void StartDictation()
    {
        if (_liveSession is not null)
        {
            return;
        }
        var token = AuthStore.Shared.Token;
        if (token is null)
        {
            ShowError("Sign in to Orate", "person.crop.circle.badge.exclamationmark", "Not signed in");
            return;
        }

        var appName = ForegroundApp.Name();
        CorrectionLearner.Shared.DictationStarting();
        var session = new StreamSession(token, appName);

        // The session may fail early, before dictation is finished.
        session.OnEarlyError = error => _dispatcher.BeginInvoke(() => HandleEarlyError(error, session));
        session.Start();
        // The chunk handler is attached before the microphone starts, so the first captured audio
        // already has somewhere to go.
        _audio.OnChunk = session.Send;
        try
        {
            _audio.Start(Microphones.CaptureDeviceId());
        }
        catch (Exception ex)
        {
            // Undone here because _liveSession was never set, so state stays idle.
            _audio.OnChunk = null;
            session.Cancel();
            ShowError("Can't use the microphone", "mic.slash", ex.Message);
            return;
        }

        _liveSession = session;
        _dictationAppName = appName;
        SoundFeedback.Shared.PlayStartSound();
        Log.Info("app", $"Listening (app: {appName ?? "none"})");
        Publish();
    }

    private async void FinishDictation()
    {
        if (_liveSession is not { } session)
        {
            return;
        }
        // Clearing this first lets a new key-down start a fresh dictation while this one awaits
        // its text.
        _liveSession = null;
        ResetHandsFree();
        _audio.Stop();
        _audio.OnChunk = null;
        SoundFeedback.Shared.PlayStopSound();

        // Captured now, before the await: by then another dictation may have started.
        var appName = _dictationAppName;
        // Only the latest finishing session is tracked; an older one still awaiting no longer
        // shows as Transcribing.
        _finishingSession = session;
        Publish();
        var releasedAt = Stopwatch.GetTimestamp();
        try
        {
            var result = await session.FinishAsync();
            // Cleared only if no cancel or newer dictation has replaced it meanwhile.
            if (_finishingSession == session)
            {
                _finishingSession = null;
            }
            Publish();

            // Measured from just after the key was released to the arrival of the final text.
            var latency = (int)Stopwatch.GetElapsedTime(releasedAt).TotalMilliseconds;
            Log.Info("app",
                $"Final text {latency}ms after release (server {result.ServerLatencyMs ?? -1}ms, polish {result.PolishMs ?? -1}ms, {result.DurationMs}ms audio, {result.WordsUsed} words)");
            // Words remaining are updated even when the text is empty.
            AuthStore.Shared.UpdateWordsRemaining(result.WordsRemaining);
            // Empty text leaves LastTranscription unchanged and inserts nothing.
            if (result.Text.Length == 0)
            {
                return;
            }

            LastTranscription = result.Text;
            if (TextInserter.InsertText(result.Text))
            {
                CorrectionLearner.Shared.DidPaste(result.Text, result.RawText, appName);
            }
            else
            {
                NoticeShown?.Invoke("Copied. Can't paste into an admin app", "doc.on.clipboard");
            }
            Transcribed?.Invoke(result);
            if (result.RecordingId is { } id)
            {
                // The raw text is attached only when a polish time was reported.
                RecordingAdded?.Invoke(new RemoteRecording(
                    id, DateTimeOffset.Now, result.DurationMs, result.Text, result.WordsUsed,
                    latency, appName,
                    result.PolishMs is not null ? result.RawText : null, result.PolishMs));
            }
        }
        catch (StreamException ex)
        {
            if (_finishingSession == session)
            {
                _finishingSession = null;
            }
            Publish();
            // Raised when the session was cancelled through Escape or Dispose; no error is shown.
            if (ex.Code == "cancelled")
            {
                return; // user cancelled
            }
            ShowError(ex.PillLabel, ex.PillSymbol, ex.Message);
            if (ex.Code == "unauthorized")
            {
                OrateApi.NotifyUnauthorized();
            }
        }
    }

    /// <summary>
    /// The session failed while still listening. Closes the mic at once and shows the error.
    /// </summary>
    private void HandleEarlyError(StreamException error, StreamSession session)
    {
        // Errors from a session already finished or cancelled are dropped.
        if (_liveSession != session)
        {
            return;
        }
        _liveSession = null;
        ResetHandsFree();
        _audio.Stop();
        _audio.OnChunk = null;
        Publish();
        ShowError(error.PillLabel, error.PillSymbol, error.Message);
        if (error.Code == "unauthorized")
        {
            OrateApi.NotifyUnauthorized();
        }
        if (error.Code == "insufficient_credits")
        {
            OutOfWords?.Invoke();
        }
    }

    private void ShowError(string label, string symbol, string detail)
    {
        Log.Error("app", $"Dictation failed: {detail}");
        SoundFeedback.Shared.PlayErrorSound();
        ErrorShown?.Invoke(label, symbol);
    }

    private void Publish()
    {
        // The hook swallows Escape only while there is a recording or transcription it can cancel.
        _hook.SwallowEscape = _liveSession is not null || _finishingSession is not null;
        // Recording takes precedence, so a new dictation shows Listening even while an older one
        // is still transcribing.
        StateChanged?.Invoke(_liveSession is not null
            ? _isHandsFree ? DictationState.HandsFree : DictationState.Listening
            : _finishingSession is not null ? DictationState.Transcribing : DictationState.Idle);
    }
}
