// STAND-IN for Orate's hosted service (shared/service.md), for tests and local runs only: the
// dictation stream, v1/stream. It hands the audio to Debian's pocketsphinx (packages pocketsphinx
// and pocketsphinx-en-us); the hosted service's language-model cleanup is not rebuilt, so text and
// raw_text are the same and polish_ms is null.
using System.ComponentModel;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace Orate.StubServer;

public static class DictationStream
{
    const int BytesPerMs = 32; // 16 kHz, mono, 16-bit
    const long MaxBytes = 10L * 60 * 1000 * BytesPerMs;

    static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    public static async Task HandleAsync(HttpContext context, Store store)
    {
        if (!context.WebSockets.IsWebSocketRequest)
            throw new ApiError(400, "websocket_required", "v1/stream takes a WebSocket.");
        var token = Http.Bearer(context.Request);
        var app = context.Request.Query["app"].ToString();
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        try
        {
            await RunAsync(socket, store, token, string.IsNullOrEmpty(app) ? null : app);
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException)
        {
            // The client went away mid-dictation: nothing to answer, nothing stored.
        }
    }

    static async Task RunAsync(WebSocket socket, Store store, string? token, string? app)
    {
        // Refusals come as an error message on the open socket, before any audio, as the app expects.
        Account account;
        try
        {
            account = store.Authenticate(token);
            if (store.Locked(() => account.WordsRemaining) <= 0)
                throw new ApiError(402, "insufficient_credits", "You're out of words. Add words to keep dictating.");
        }
        catch (ApiError refusal)
        {
            await SendAsync(socket, new { Type = "error", refusal.Code, refusal.Message });
            await CloseAsync(socket);
            return;
        }
        await SendAsync(socket, new { Type = "ready" });

        var audio = new MemoryStream();
        long received = 0;
        var buffer = new byte[16 * 1024];
        var text = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close) return; // gone before finishing: drop it
            if (result.MessageType == WebSocketMessageType.Binary)
            {
                received += result.Count;
                // Past ten minutes the audio is only counted: finish answers audio_too_long anyway.
                if (received <= MaxBytes) audio.Write(buffer, 0, result.Count);
                continue;
            }
            text.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;
            var type = TypeOf(text.ToArray());
            text.SetLength(0);
            if (type == "cancel")
            {
                await CloseAsync(socket);
                return;
            }
            if (type == "finish") break;
        }

        var clock = Stopwatch.StartNew();
        if (received > MaxBytes)
        {
            await SendAsync(socket, new { Type = "error", Code = "audio_too_long", Message = "Recordings are limited to 10 minutes." });
            await CloseAsync(socket);
            return;
        }

        string transcript;
        try
        {
            transcript = await Transcriber.TranscribeAsync(audio.GetBuffer().AsMemory(0, (int)audio.Length));
        }
        catch (InvalidOperationException failure)
        {
            Console.Error.WriteLine("transcription failed: " + failure.Message);
            await SendAsync(socket, new { Type = "error", Code = "transcription_failed", failure.Message });
            await CloseAsync(socket);
            return;
        }

        var words = transcript.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
        var durationMs = (int)(received / BytesPerMs);
        var latencyMs = (int)clock.ElapsedMilliseconds;
        // Nothing heard stores nothing and costs nothing; the final then has no recording id.
        var (recordingId, remaining) = store.Finish(account, transcript, words, durationMs, latencyMs, app);

        await SendAsync(socket, new
        {
            Type = "final", Text = transcript, RawText = transcript, PolishMs = (int?)null,
            RecordingId = recordingId, WordsUsed = words, WordsRemaining = remaining,
            DurationMs = durationMs, LatencyMs = latencyMs,
        });
        await CloseAsync(socket);
    }

    static string? TypeOf(byte[] message)
    {
        try
        {
            using var doc = JsonDocument.Parse(message);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                   && doc.RootElement.TryGetProperty("type", out var type) && type.ValueKind == JsonValueKind.String
                ? type.GetString() : null;
        }
        catch (JsonException) { return null; } // not a control message: ignored
    }

    static Task SendAsync(WebSocket socket, object message) =>
        socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message, Json), WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>Closes our side, then waits a little for the client's close so the socket ends cleanly.</summary>
    static async Task CloseAsync(WebSocket socket)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        try
        {
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, timeout.Token);
            var drain = new byte[4096];
            while (socket.State == WebSocketState.CloseSent)
                await socket.ReceiveAsync(drain, timeout.Token);
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
    }
}

/// <summary>Writes the PCM to a temporary WAV file and runs pocketsphinx_continuous on it.</summary>
public static class Transcriber
{
    static readonly TimeSpan Limit = TimeSpan.FromMinutes(5);

    public static async Task<string> TranscribeAsync(ReadOnlyMemory<byte> pcm)
    {
        pcm = pcm[..(pcm.Length & ~1)]; // whole 16-bit samples only
        if (pcm.Length == 0) return "";
        var path = Path.Combine(Path.GetTempPath(), $"orate-stub-{Guid.NewGuid():N}.wav");
        try
        {
            await using (var file = File.Create(path))
            {
                file.Write(WavHeader(pcm.Length));
                await file.WriteAsync(pcm);
            }

            var start = new ProcessStartInfo("pocketsphinx_continuous")
            {
                RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            };
            foreach (var arg in new[] { "-infile", path, "-logfn", "/dev/null" }) start.ArgumentList.Add(arg);

            Process process;
            try { process = Process.Start(start)!; }
            catch (Win32Exception)
            {
                throw new InvalidOperationException(
                    "pocketsphinx_continuous isn't installed (apt-get install pocketsphinx pocketsphinx-en-us).");
            }
            using (process)
            {
                var output = process.StandardOutput.ReadToEndAsync();
                var errors = process.StandardError.ReadToEndAsync();
                using var timeout = new CancellationTokenSource(Limit);
                try { await process.WaitForExitAsync(timeout.Token); }
                catch (OperationCanceledException)
                {
                    process.Kill(entireProcessTree: true);
                    throw new InvalidOperationException("pocketsphinx took too long.");
                }
                if (process.ExitCode != 0)
                    throw new InvalidOperationException($"pocketsphinx exited with {process.ExitCode}: {(await errors).Trim()}");
                // One line per utterance it found; the dictation is all of them in order.
                return string.Join(' ', (await output).Split('\n',
                    StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            }
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>The 44-byte RIFF header of 16 kHz mono 16-bit PCM.</summary>
    static byte[] WavHeader(int dataBytes)
    {
        var header = new byte[44];
        var w = new BinaryWriter(new MemoryStream(header));
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + dataBytes); w.Write(Encoding.ASCII.GetBytes("WAVE"));
        w.Write(Encoding.ASCII.GetBytes("fmt ")); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(16000); w.Write(32000); w.Write((short)2); w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(dataBytes);
        return header;
    }
}
