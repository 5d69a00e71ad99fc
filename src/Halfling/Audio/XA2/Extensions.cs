/*
 * Converts engine audio settings into SharpDX XAudio2 values: filter types, filter coefficients
 * and wave formats. The filter conversion turns a cutoff in hertz into XAudio2's normalized
 * frequency using the voice's sample rate. GetWaveFormat builds a custom WaveFormat from a sound
 * stream's encoding, rate, channel count and sample size.
 */
using System;
using Halfling.Assets;
using SharpDX.Multimedia;
using SharpDX.XAudio2;

namespace Halfling.Audio.XA2
{
	internal static class Extensions
	{
		public static SharpDX.XAudio2.FilterType ToXAudio2(this Halfling.FilterType ft)
		{
			switch (ft)
			{
				case Halfling.FilterType.OnePoleLowPass: return SharpDX.XAudio2.FilterType.LowPassOnePoleFilter;
				case Halfling.FilterType.LowPassBiquad: return SharpDX.XAudio2.FilterType.LowPassFilter;
				case Halfling.FilterType.OnePoleHighPass: return SharpDX.XAudio2.FilterType.HighPassOnePoleFilter;
				case Halfling.FilterType.HighPassBiquad: return SharpDX.XAudio2.FilterType.HighPassFilter;
				case Halfling.FilterType.BandPassBiquad: return SharpDX.XAudio2.FilterType.BandPassFilter;
				case Halfling.FilterType.NotchBiquad: return SharpDX.XAudio2.FilterType.NotchFilter;
				default: throw new ArgumentOutOfRangeException(nameof(ft), ft, null);
			}
		}

		public static FilterParameters ToXAudio2(this FilterParams? filterParams, int voiceSampleRate)
		{
			FilterParameters xa2Params;
			// A null filter becomes a low-pass with Frequency and OneOverQ both 1, the top of the
			// range the clamp below allows for Frequency.
			if (filterParams == null)
			{
				xa2Params.Type = SharpDX.XAudio2.FilterType.LowPassFilter;
				xa2Params.Frequency = 1.0f;
				xa2Params.OneOverQ = 1.0f;
			}
			else
			{
				xa2Params.Type = filterParams.Value.FilterType.ToXAudio2();
				// Maps hertz to 2·sin(π·f/rate), clamped to 0..1. Example: 4000 Hz at 48000 Hz
				// gives 2·sin(0.2618) ≈ 0.518. Any cutoff at or above a sixth of the rate (8000 Hz
				// at 48000) reaches 1.
				xa2Params.Frequency = Mathx.Clamp01(2f * Mathx.Sin((float)Math.PI * filterParams.Value.Frequency / voiceSampleRate));
				// Q is inverted and kept within 0..1.5. Q 0.707 gives about 1.414, and Q 0.5 gives
				// 2, which is cut to 1.5.
				xa2Params.OneOverQ = Mathx.Clamp(1f / filterParams.Value.QFactor, 0f, 1.5f);
			}
			return xa2Params;
		}

		public static WaveFormatEncoding ToXAudio2(this SoundStreamEncoding encoding)
		{
			switch (encoding)
			{
				case SoundStreamEncoding.PCM: return WaveFormatEncoding.Pcm;
				case SoundStreamEncoding.IEEEFLOAT: return WaveFormatEncoding.IeeeFloat;
				default: throw new ArgumentOutOfRangeException(nameof(encoding), encoding, null);
			}
		}

		public static WaveFormat GetWaveFormat(this SoundStream stream)
		{
			// Average bytes per second is rate × bytes per sample × channels. For example, 44100
			// Hz, 2-byte samples and stereo give 176400. Bits per sample is bytes × 8.
			return WaveFormat.CreateCustomFormat(stream.Encoding.ToXAudio2(), stream.Frequency, stream.ChannelCount,
				stream.Frequency * stream.BytesPerSample * stream.ChannelCount,
				stream.BytesPerBlock, stream.BytesPerSample * 8);
		}
	}
}
