using System.IO;
using System.Runtime.InteropServices;

namespace Orate.Audio;

/// <summary>
/// Plays "start", "stop" and "error" cues when dictation begins, ends and fails.
/// </summary>
/// <remarks>
/// The cues are synthesised as WAV buffers held in this process's memory and
/// handed straight to PlaySound, so no file is involved.
/// </remarks>
public sealed class SoundFeedback
{
	private const string StyleKey = "soundStyle";

	/// <summary>Which instrument the cues are played on.</summary>
	public SoundStyle Style
	{
		// A missing or unrecognised stored value falls back to Bronze. The setter stores
		// lowercase, so the parse has to ignore case.
		get => Enum.TryParse(Preferences.String(StyleKey), ignoreCase: true, out SoundStyle style) ? style : SoundStyle.Bronze;
		set => Preferences.Set(StyleKey, value.ToString().ToLowerInvariant());
	}

	public static string Title(SoundStyle style) => style.ToString();

	/// <summary>A line of prose naming what the preview will sound like.</summary>
	public static string Caption(SoundStyle style) => style switch
	{
		SoundStyle.Lyre   => "A plucked lyre string, rising as you start and falling as you finish.",
		SoundStyle.Bronze => "Small struck bronze cymbals, the kymbala of Greek ritual.",
		SoundStyle.Krotala => "Wooden clappers, the krotala dancers kept time with.",
		_                 => "No sounds.",
	};

	/// <summary>
	/// Pointers to unmanaged WAV buffers. With SND_ASYNC, PlaySound reads the buffer after it
	/// returns, so a buffer must stay allocated while its cue can play.
	/// </summary>
	private sealed record Cues(IntPtr Start, IntPtr Stop, IntPtr Error);

	private readonly Dictionary<SoundStyle, Cues> _cues = [];

	private const uint SND_ASYNC = 1;
	private const uint SND_NODEFAULT = 2;
	private const uint SND_MEMORY = 4;

	/// <summary>
	/// Plays a WAV held in memory; with SND_ASYNC this returns at once.
	/// </summary>
	[DllImport("winmm.dll")]
	private static extern bool PlaySound(IntPtr sound, IntPtr module, uint flags);

	private const double D4 = 293.66, C4s = 277.18, A4 = 440.00;
	private const double D6 = 1174.66, G6 = 1567.98, A5 = 880.00, G5 = 783.99;

	/// <summary>CD rate.</summary>
	private const double SampleRate = 44100;

	/// <summary>Applied on top of each cue's own level.</summary>
	private const double MasterVolume = 0.33;

	public static SoundFeedback Shared { get; } = new();

	private SoundFeedback()
	{
		// Every style is rendered once, up front. A style with no entry here plays nothing, since
		// the lookups below yield null.
		_cues[SoundStyle.Lyre] = new Cues(
			Render([Voice.Pluck(D4), Voice.Pluck(A4, at: 0.07)], 0.2),
			Render([Voice.Pluck(A4), Voice.Pluck(D4, at: 0.07)], 0.19),
			Render([Voice.Pluck(D4, muted: true), Voice.Pluck(C4s, at: 0.11, muted: true)], 0.25));
		_cues[SoundStyle.Bronze] = new Cues(
			Render([Voice.Bronze(G6)], 0.075),
			Render([Voice.Bronze(D6)], 0.1),
			Render([Voice.Bronze(A5, damped: true), Voice.Bronze(G5, at: 0.12, damped: true)], 0.16));
		_cues[SoundStyle.Krotala] = new Cues(
			Render([Voice.Clap(1250), Voice.Clap(1650, at: 0.055)], 0.26),
			Render([Voice.Clap(1650), Voice.Clap(1250, at: 0.055)], 0.24),
			Render([Voice.Clap(700), Voice.Clap(620, at: 0.09)], 0.3));
	}

	public void PlayStartSound() => Play(_cues.GetValueOrDefault(Style)?.Start);
	public void PlayStopSound() => Play(_cues.GetValueOrDefault(Style)?.Stop);
	public void PlayErrorSound() => Play(_cues.GetValueOrDefault(Style)?.Error);

	/// <summary>Plays one style's start/stop pair so the settings window can audition it.</summary>
	public async void Preview(SoundStyle style)
	{
		if (!_cues.TryGetValue(style, out Cues? cues)) return;
		Play(cues.Start);
		// A new PlaySound call replaces a sound still playing, so this gap decides how much of the
		// start cue is heard. The lyre start cue lasts 0.52 s.
		await Task.Delay(550);
		Play(cues.Stop);
	}

	private static void Play(IntPtr? wav)
	{
		// Null means the style has no cues.
		if (wav is not null and not 0)
			PlaySound(wav.Value, IntPtr.Zero, SND_ASYNC | SND_NODEFAULT | SND_MEMORY);
	}

	private static IntPtr Render(Voice[] voices, double volume)
	{
		// Each cue's level is scaled by the master volume, e.g. lyre start 0.2 × 0.33 = 0.066.
		byte[] wav = Wav(Synthesize(voices, volume * MasterVolume));
		IntPtr handle = Marshal.AllocHGlobal(wav.Length);
		Marshal.Copy(wav, 0, handle, wav.Length);
		return handle;
	}

	/// <summary>Mixes the voices and scales the peak to the given volume.</summary>
	private static short[] Synthesize(Voice[] voices, double volume)
	{
		// A 0.03 s tail follows the last voice. Lyre start: max(0 + 0.42, 0.07 + 0.42) + 0.03 =
		// 0.52 s, or 22932 samples.
		double duration = voices.Max(voice => voice.At + voice.Length) + 0.03;
		var samples = new double[(int)(duration * SampleRate)];
		foreach (Voice voice in voices)
		{
			double[] note = voice.Kind switch
			{
				VoiceKind.Pluck  => PluckSamples(voice.Frequency, voice.Quiet, voice.Length),
				VoiceKind.Bronze => BronzeSamples(voice.Frequency, voice.Quiet, voice.Length),
				_                => ClapSamples(voice.Frequency, voice.Length),
			};
			int start = (int)(voice.At * SampleRate);
			// Any part of a note past the end of the buffer is dropped.
			for (int i = 0; i < note.Length && start + i < samples.Length; i++)
				samples[start + i] += note[i];
		}
		// The floor avoids dividing by zero when the mix is silent.
		double peak = Math.Max(samples.Max(Math.Abs), 0.000001);
		// The peak is normalised to 0.85 of full scale before volume, so the cast to short can't
		// overflow. Lyre start peaks near 0.85 × 0.066 × 32767 ≈ 1838.
		return samples.Select(sample => (short)(sample / peak * 0.85 * volume * short.MaxValue)).ToArray();
	}

	/// <summary>
	/// A Karplus-Strong plucked string, with an allpass for the fractional part
	/// of the delay.
	/// </summary>
	private static double[] PluckSamples(double frequency, bool muted, double length)
	{
		int sampleCount = (int)(length * SampleRate);
		// D4 gives 44100 / 293.66 ≈ 150.17, so 150 whole samples, with an allpass coefficient of
		// 0.83 / 1.17 ≈ 0.70 for the 0.17.
		double delayLength = SampleRate / frequency;
		int wholeSamples = (int)delayLength;
		double remainder = delayLength - wholeSamples;
		double allpass = (1 - remainder) / (1 + remainder);

		// One period of smoothed noise, then a comb filter over it.
		var line = new double[wholeSamples];
		double noise = 0;
		for (int i = 0; i < wholeSamples; i++)
		{
			// A one-pole smoother over white noise. Muted notes get a stronger smoothing for a
			// darker tone.
			noise += (Random.Shared.NextDouble() * 2 - 1 - noise) * (muted ? 0.25 : 0.45);
			line[i] = noise;
		}
		// The comb tap is a fifth of the period, e.g. 30 for D4. The floor of 1 covers periods
		// under 5 samples.
		int comb = Math.Max(1, wholeSamples / 5);
		// Reads come from a copy, because the wrapped index reaches entries this loop has already
		// overwritten.
		var combed = (double[])line.Clone();
		for (int i = 0; i < wholeSamples; i++)
			line[i] = combed[i] - combed[(i + comb) % wholeSamples] * 0.6;

		// The loss per trip round the loop. Muted strings die out much sooner.
		double feedback = muted ? 0.93 : 0.993;
		var output = new double[sampleCount];
		int inLine = 0;
		double prevTap = 0, allpassState = 0, airSmoother = 0;
		for (int i = 0; i < sampleCount; i++)
		{
			double tap = line[inLine];
			double lossy = feedback * 0.5 * (tap + prevTap);
			// A first-order allpass that supplies the fractional delay.
			double allpassOut = allpass * lossy + allpassState;
			allpassState = lossy - allpass * allpassOut;
			prevTap = tap;
			line[inLine] = allpassOut;
			inLine = (inLine + 1) % wholeSamples;

			airSmoother += (tap - airSmoother) * 0.55;
			double time = i / SampleRate;
			// A 1.5 ms attack and a 60 ms linear release avoid clicks at either end.
			double attack = Math.Min(1, time / 0.0015);
			double release = time > length - 0.06 ? Math.Max(0, (length - time) / 0.06) : 1;
			output[i] = airSmoother * attack * release;
		}
		return output;
	}

	/// <summary>
	/// Decaying inharmonic partials of a struck bronze cymbal.
	/// </summary>
	private static double[] BronzeSamples(double frequency, bool damped, double length)
	{
		int sampleCount = (int)(length * SampleRate);
		var partials = new (double Ratio, double Amplitude, double Damping)[]
		{
			(1.000, 1.00, 0.32),
			(1.0008, 0.30, 0.30),
			(2.32, 0.38, 0.14),
			(4.25, 0.16, 0.060),
			(6.63, 0.080, 0.03),
		};
		var output = new double[sampleCount];
		for (int i = 0; i < sampleCount; i++)
		{
			double time = i / SampleRate;
			double attack = Math.Min(1, time / 0.0008);
			double release = time > length - 0.05 ? Math.Max(0, (length - time) / 0.05) : 1;
			double sample = 0;
			foreach ((double ratio, double amplitude, double damping) in partials)
			{
				// A damped strike shortens every decay, e.g. 0.32 s × 0.18 ≈ 0.058 s.
				double decay = damped ? damping * 0.18 : damping;
				sample += Math.Sin(2 * Math.PI * frequency * ratio * time) * amplitude
					* Math.Exp(-time / decay);
			}
			output[i] = sample * attack * release;
		}
		return output;
	}

	/// <summary>A short noise burst through a two-pole resonator, for a wooden clap.</summary>
	private static double[] ClapSamples(double frequency, double length)
	{
		int sampleCount = (int)(length * SampleRate);
		// 1250 Hz gives a 250 Hz bandwidth and a pole radius of exp(−π·250/44100) ≈ 0.982.
		double bandwidth = frequency / 5;
		double radius = Math.Exp(-Math.PI * bandwidth / SampleRate);
		double feedback = -2 * radius * Math.Cos(2 * Math.PI * frequency / SampleRate);
		double feedback2 = radius * radius;
		double output1 = 0, output2 = 0;
		var output = new double[sampleCount];
		for (int i = 0; i < sampleCount; i++)
		{
			double time = i / SampleRate;
			double impulse = (Random.Shared.NextDouble() * 2 - 1) * Math.Exp(-time / 0.0012);
			double resonator = impulse - feedback * output1 - feedback2 * output2;
			output2 = output1;
			output1 = resonator;
			double release = time > length - 0.01 ? Math.Max(0, (length - time) / 0.01) : 1;
			output[i] = resonator * release;
		}
		return output;
	}

	/// <summary>16-bit mono PCM in a RIFF header.</summary>
	private static byte[] Wav(short[] samples)
	{
		using var stream = new MemoryStream();
		using var writer = new BinaryWriter(stream);
		int dataLength = samples.Length * 2;
		writer.Write("RIFF"u8);
		// The RIFF size is the file length minus the 8-byte RIFF header: the 36 header bytes that
		// follow plus the data.
		writer.Write(36 + dataLength);
		writer.Write("WAVE"u8);
		writer.Write("fmt "u8);
		writer.Write(16);
		writer.Write((short)1);  // format tag: uncompressed PCM
		writer.Write((short)1);  // channels
		// These header fields assume 44100 Hz, mono, 16-bit (44100 × 2 = 88200 bytes/s). They must
		// change together with SampleRate.
		writer.Write(44100);     // samples per second
		writer.Write(88200);     // bytes per second
		writer.Write((short)2);  // block alignment: bytes per frame
		writer.Write((short)16); // bits per sample
		writer.Write("data"u8);
		writer.Write(dataLength);
		foreach (short sample in samples)
			writer.Write(sample);
		// Flush so the writer's buffered bytes reach the stream before ToArray.
		writer.Flush();
		return stream.ToArray();
	}

	/// <summary>The instrument a voice is synthesised as.</summary>
	private enum VoiceKind { Pluck, Bronze, Clap }

	/// <summary>
	/// Quiet means "muted" for plucks and "damped" for bronze. Claps ignore it.
	/// </summary>
	private sealed record Voice(VoiceKind Kind, double Frequency, double At, bool Quiet)
	{
		public static Voice Pluck(double frequency, double at = 0, bool muted = false) => new(VoiceKind.Pluck, frequency, at, muted);
		public static Voice Bronze(double frequency, double at = 0, bool damped = false) => new(VoiceKind.Bronze, frequency, at, damped);
		public static Voice Clap(double frequency, double at = 0) => new(VoiceKind.Clap, frequency, at, Quiet: false);

		/// <summary>How long the note rings, so synthesis knows how much silence to leave for it to fade.</summary>
		public double Length => Kind switch
		{
			VoiceKind.Pluck  => Quiet ? 0.16 : 0.42,
			VoiceKind.Bronze => Quiet ? 0.12 : 0.55,
			_                => 0.06,
		};
	}
}
