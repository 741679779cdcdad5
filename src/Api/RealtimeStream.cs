using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Orate.Api;

/// <summary>The server's read of one dictation: the text it will paste, plus the accounting
/// fields that come with it.</summary>
public sealed record FinalTranscript(
    string Text, string RawText, int? PolishMs, string? RecordingId,
    int WordsUsed, int WordsRemaining, int DurationMs, int? ServerLatencyMs);

/// <summary>The stream ended differently than a transcript did. <c>Code</c> is the wire
/// vocabulary: the same codes <see cref="PillLabel"/> and <see cref="PillSymbol"/> map to pill copy.</summary>
public sealed class StreamException : Exception
{
    public StreamException(string code, string message) : base(message) => Code = code;
    public string Code { get; }

    public static StreamException Connection(string detail) => new("connection", $"Couldn't reach Orate ({detail}).");
    public static StreamException TimedOut() => new("timeout", "Orate took too long to respond.");
    public static StreamException Cancelled() => new("cancelled", "Cancelled.");

    /// <summary>
    /// Any code the server sends that is not listed here gets the generic label.
    /// </summary>
    public string PillLabel => Code switch
    {
        "unauthorized" => "Sign in to Orate",
        "insufficient_credits" => "You're out of words",
        "audio_too_long" => "Recordings are limited to 10 minutes",
        "busy" => "Orate is busy, try again",
        "connection" => "You're offline",
        "timeout" => "That took too long, try again",
        _ => "Something went wrong",
    };

    public string PillSymbol => Code switch
    {
        "unauthorized" => "person.crop.circle.badge.exclamationmark",
        "audio_too_long" => "timer",
        "busy" => "hourglass",
        "connection" => "wifi.slash",
        "timeout" => "clock.badge.exclamationmark",
        _ => "exclamationmark.circle.fill",
    };
}

/// <summary>One dictation over the realtime endpoint: a WebSocket the client writes PCM chunks
/// into while the hotkey is held, reads partials back from, and awaits the final from.
///
/// Two loops run for the life of the socket. The send loop drains an unbounded channel into the
/// socket, then closes it. <see cref="Send"/> never blocks the caller. <see cref="Cancel"/> is a
/// control message queued <i>behind</i> whatever PCM is already waiting.
///
/// The receive loop is the one that completes the session: with the final transcript, with the
/// server's error, or with a transport failure. It never writes to the socket.</summary>
public sealed class StreamSession
{
    /// <summary>
    /// This bounds only the WebSocket handshake.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan FinishTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// This bounds the closing handshake, so the send loop cannot hang on a peer that stops
    /// answering.
    /// </summary>
    private static readonly TimeSpan CloseTimeout = TimeSpan.FromSeconds(2);

    private readonly Uri _url;
    private readonly ClientWebSocket _socket = new();
    private readonly Channel<Outgoing> _outbox =
        Channel.CreateUnbounded<Outgoing>(new UnboundedChannelOptions { SingleReader = true });
    private readonly TaskCompletionSource<FinalTranscript> _result =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Holds 0 or 1. It is written with Interlocked and read with Volatile, because the hotkey
    /// thread and the receive loop both use it.
    /// </summary>
    private int _finishSent;

    /// <summary>Fires once per interim draft, in arrival order, on the receive loop's thread.
    /// Assign before <see cref="Start"/>. Not fired for the final.</summary>
    public Action<string>? OnPartial { get; set; }

    /// <summary>The server ended the dictation with an error <i>before</i> the client asked it to
    /// finish, not as the answer to our own finish. Fires at most once, after the stream has
    /// already failed. Assign before <see cref="Start"/>.</summary>
    public Action<StreamException>? OnEarlyError { get; set; }

    public StreamSession(string token, string appName)
    {
        _url = OrateApi.StreamUrl(appName);
        _socket.Options.SetRequestHeader("Authorization", "Bearer " + token);
        // The awaiter is FinishAsync's; this only keeps a later fault from surfacing as an
        // unobserved task exception.
        _ = _result.Task.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
    }

    public void Start() => _ = Task.Run(RunAsync);

    /// <summary>Queues one chunk of 16 kHz mono signed-16-bit PCM, and returns without waiting.
    /// The array is queued as is, not copied.</summary>
    public void Send(byte[] pcm)
    {
        // Once the session is resolved, further chunks are dropped. The outbox writer is completed
        // at that point too, so TryWrite would fail anyway.
        if (!_result.Task.IsCompleted)
            _outbox.Writer.TryWrite(new Outgoing(pcm, WebSocketMessageType.Binary));
    }

    /// <summary>The key came up. Completes with the server's final, or with an error describing
    /// why the server never sent one.</summary>
    public Task<FinalTranscript> FinishAsync()
    {
        // Set this before queuing the finish, so an error the server sends in reply to it is never
        // reported through OnEarlyError.
        Interlocked.Exchange(ref _finishSent, 1);
        SendText("""{"type":"finish"}""");
        // The timer is never cancelled. If the final lands first, Complete finds the task already
        // resolved and the timeout does nothing. The 15 s are counted from the moment the key
        // comes up.
        _ = Task.Delay(FinishTimeout).ContinueWith(_ => Complete(StreamException.TimedOut()));
        return _result.Task;
    }

    /// <summary>Queues a cancel behind whatever PCM is still waiting and resolves the session
    /// with the cancelled error; <see cref="Send"/> refuses anything after this.</summary>
    public void Cancel()
    {
        // The cancel must be queued before Complete, because Complete closes the outbox. In the
        // other order TryWrite would fail and the cancel would never be sent.
        SendText("""{"type":"cancel"}""");
        Complete(StreamException.Cancelled());
    }

    private void SendText(string json) =>
        _outbox.Writer.TryWrite(new Outgoing(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text));

    private async Task RunAsync()
    {
        try
        {
            using (var connect = new CancellationTokenSource(ConnectTimeout))
                await _socket.ConnectAsync(_url, connect.Token);
            // The receive loop returns only after the session has resolved. That resolution
            // completes the outbox, which in turn lets the send loop drain and finish.
            var sending = SendLoopAsync();
            await ReceiveLoopAsync();
            await sending;
        }
        catch (Exception e)
        {
            // The session may already hold a final or an error by now. In that case this call does
            // nothing.
            Complete(StreamException.Connection(Describe(e)));
        }
        finally
        {
            // This covers exits through the catch, so that no queued message is left waiting.
            _outbox.Writer.TryComplete();
            _socket.Dispose();
        }
    }

    private async Task SendLoopAsync()
    {
        try
        {
            await foreach (var message in _outbox.Reader.ReadAllAsync())
                await _socket.SendAsync(new ArraySegment<byte>(message.Payload), message.Type, true, CancellationToken.None);
            using var closing = new CancellationTokenSource(CloseTimeout);
            if (_socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, closing.Token);
        }
        catch (Exception e)
        {
            Log.Info("stream", "send failed: " + Describe(e));
        }
        finally
        {
            // Abort runs on every path, normal or failed, so the socket is left finished however
            // sending ended.
            _socket.Abort();
        }
    }

    private async Task ReceiveLoopAsync()
    {
        var chunk = new byte[8192];
        using var message = new MemoryStream();
        while (true)
        {
            WebSocketReceiveResult received;
            try
            {
                received = await _socket.ReceiveAsync(new ArraySegment<byte>(chunk), CancellationToken.None);
            }
            catch (Exception e)
            {
                Complete(StreamException.Connection(Describe(e)));
                return;
            }
            // A close from the server before the final is treated as a connection failure. If the
            // final has already arrived, this Complete does nothing.
            if (received.MessageType == WebSocketMessageType.Close)
            {
                Complete(StreamException.Connection($"closed {(int?)received.CloseStatus}"));
                return;
            }
            message.Write(chunk, 0, received.Count);
            // Frames are gathered until the message is complete. Binary messages are gathered as
            // well, then discarded.
            if (!received.EndOfMessage) continue;
            if (received.MessageType == WebSocketMessageType.Text)
                Handle(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
            message.SetLength(0);
        }
    }

    private void Handle(string text)
    {
        JsonElement json;
        try { json = JsonDocument.Parse(text).RootElement; }
        catch (JsonException) { return; } // never a reason to fail the dictation
        if (json.ValueKind != JsonValueKind.Object) return;

        switch (Str(json, "type"))
        {
            case "partial":
                if (Str(json, "text") is { } draft) OnPartial?.Invoke(draft);
                break;
            case "final":
                Complete(new FinalTranscript(
                    Text: Str(json, "text") ?? "",
                    RawText: Str(json, "raw_text") ?? "",
                    PolishMs: Int(json, "polish_ms"),
                    RecordingId: Str(json, "recording_id"),
                    WordsUsed: Int(json, "words_used") ?? 0,
                    WordsRemaining: Int(json, "words_remaining") ?? 0,
                    DurationMs: Int(json, "duration_ms") ?? 0,
                    ServerLatencyMs: Int(json, "latency_ms")));
                break;
            case "error":
                // If the message has no code, the generic pill copy is used.
                var failure = new StreamException(Str(json, "code") ?? "error",
                    Str(json, "message") ?? "Something went wrong.");
                // An error that answers our own finish is not an early one.
                var earlyEnd = Volatile.Read(ref _finishSent) == 0;
                // OnEarlyError fires only when this error actually resolved the session, not when
                // a final or timeout resolved it first.
                if (Complete(failure) && earlyEnd)
                    OnEarlyError?.Invoke(failure);
                break;
            case "ready":
                Log.Info("stream", "upstream ready");
                break;
        }
    }

    private void Complete(FinalTranscript transcript)
    {
        if (_result.TrySetResult(transcript))
            _outbox.Writer.TryComplete();
    }

    /// <returns>Whether this call resolved the session: false when the final already landed.</returns>
    private bool Complete(StreamException error)
    {
        if (!_result.TrySetException(error)) return false;
        _outbox.Writer.TryComplete();
        return true;
    }

    /// <summary>
    /// The inner exception usually carries the more specific socket or DNS reason.
    /// </summary>
    private static string Describe(Exception error) => error.InnerException?.Message ?? error.Message;

    private static string? Str(JsonElement json, string name) =>
        json.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;

    private static int? Int(JsonElement json, string name) =>
        json.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
            ? (int)value.GetDouble() : null;

    private readonly record struct Outgoing(byte[] Payload, WebSocketMessageType Type);
}
