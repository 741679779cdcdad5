using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Orate.Audio;

/// <summary>
/// Records one microphone in the stream's format, 16 kHz mono signed 16-bit PCM, while a
/// dictation is listening.
/// </summary>
/// <remarks>
/// WASAPI in shared mode runs at the device's own rate and channel count. NAudio's WasapiCapture
/// asks the audio engine to convert to the format set on it, so the chunks arrive ready for
/// StreamSession.Send with no resampling here.
/// </remarks>
public sealed class AudioCapture
{
    private static readonly WaveFormat StreamFormat = new(16000, 16, 1);

    /// <summary>
    /// Digital silence would read as −∞ dB. Any floor under the pill's lowest noise floor, −75,
    /// draws the same flat wave.
    /// </summary>
    private const double SilenceDb = -100;

    private WasapiCapture? _capture;

    /// <summary>
    /// Each chunk, on the capture thread. Every chunk is a fresh array, because StreamSession.Send
    /// queues it without copying while WasapiCapture reuses its buffer.
    /// </summary>
    public Action<byte[]>? OnChunk { get; set; }

    /// <summary>Each chunk's RMS level in dBFS, on the capture thread, for the pill's wave.</summary>
    public Action<double>? OnLevel { get; set; }

    /// <summary>
    /// Opens the microphone with this id, or the system default for null, and starts delivering
    /// chunks. Throws when it can't be opened, e.g. it was unplugged or access is denied.
    /// </summary>
    public void Start(string? deviceId)
    {
        using var enumerator = new MMDeviceEnumerator();
        // The device is only needed to create the capture's audio client, which lives on without
        // it.
        using var device = deviceId is null
            ? enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console)
            : enumerator.GetDevice(deviceId);
        var capture = new WasapiCapture(device) { WaveFormat = StreamFormat };
        capture.DataAvailable += (_, e) => Deliver(e.Buffer, e.BytesRecorded);
        try
        {
            // StartRecording initialises the audio client before it starts the capture thread, so
            // a device that can't be opened throws here, to the caller.
            capture.StartRecording();
        }
        catch
        {
            capture.Dispose();
            throw;
        }
        _capture = capture;
    }

    /// <summary>Closes the microphone, if one is open.</summary>
    public void Stop()
    {
        // Dispose waits for the capture thread to end, so no chunk is delivered after Stop returns
        // and the caller can detach OnChunk from a finished session safely.
        _capture?.Dispose();
        _capture = null;
    }

    private void Deliver(byte[] buffer, int length)
    {
        // The capture thread polls, and a poll that finds nothing new still raises DataAvailable.
        if (length == 0) return;
        var chunk = buffer.AsSpan(0, length).ToArray();
        OnChunk?.Invoke(chunk);
        OnLevel?.Invoke(Level(chunk));
    }

    private static double Level(byte[] pcm)
    {
        var samples = MemoryMarshal.Cast<byte, short>(pcm);
        double sum = 0;
        foreach (short sample in samples)
        {
            double value = sample / 32768.0;
            sum += value * value;
        }
        double rms = Math.Sqrt(sum / samples.Length);
        return Math.Max(SilenceDb, 20 * Math.Log10(rms));
    }
}
