// Stands in for SharpDX.XAudio2's voices, buffers and filter types. A started source voice plays its queued
// buffers in order at its sample rate times its frequency ratio, worked out from the elapsed time whenever its
// state is used. Mastering voice creation fails only when a test sets MasteringVoice.FailCreation.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using SharpDX.Multimedia;

namespace SharpDX.XAudio2
{
	public abstract class Voice : IDisposable
	{
		protected Voice(int inputChannels, int inputSampleRate)
		{
			VoiceDetails = new VoiceDetails { InputChannelCount = inputChannels, InputSampleRate = inputSampleRate };
		}

		public VoiceDetails VoiceDetails { get; }

		internal float Volume { get; private set; } = 1f;
		internal FilterParameters FilterParameters { get; private set; }
		internal VoiceSendDescriptor[] OutputVoices { get; private set; }

		public void SetVolume(float volume, int operationSet = 0)
		{
			Volume = volume;
		}

		public void SetFilterParameters(FilterParameters filterParameters, int operationSet = 0)
		{
			FilterParameters = filterParameters;
		}

		public void SetOutputVoices(params VoiceSendDescriptor[] outputVoices)
		{
			OutputVoices = outputVoices;
		}

		/// <summary>
		/// Empty in this stub, whereas XAudio2 destroys the voice here.
		/// </summary>
		public void DestroyVoice()
		{
		}

		/// <summary>
		/// Also empty, while disposing a SharpDX voice destroys it.
		/// </summary>
		public void Dispose()
		{
		}
	}

	public class MasteringVoice : Voice
	{
		internal static bool FailCreation;

		public MasteringVoice(XAudio2 device, int inputChannels, int inputSampleRate)
				: base(inputChannels, inputSampleRate)
		{
			if (FailCreation)
			{
				throw new SharpDXException(new ResultDescriptor(Result.Fail, "XAudio2", "E_FAIL", "Fail", "No audio device."));
			}
		}
	}

	public class SubmixVoice : Voice
	{
		public SubmixVoice(XAudio2 device, int inputChannels, int inputSampleRate, SubmixVoiceFlags flags,
				int processingStage) : base(inputChannels, inputSampleRate)
		{
		}
	}

	public class SourceVoice : Voice
	{
		private class Queued
		{
			public long Remaining;
			public IntPtr Context;
		}

		private readonly List<Queued> _queue = new List<Queued>();
		private readonly int _blockAlign;
		private readonly Stopwatch _clock = Stopwatch.StartNew();
		private long _lastTicks;
		private double _fraction;
		private long _samplesPlayed;
		private bool _started;

		public SourceVoice(XAudio2 device, WaveFormat sourceFormat, VoiceFlags flags, float maxFrequencyRatio)
				: base(sourceFormat.Channels, sourceFormat.SampleRate)
		{
			_blockAlign = sourceFormat.BlockAlign;
		}

		public event Action<IntPtr> BufferEnd;

		public float FrequencyRatio { get; private set; } = 1f;

		public VoiceState State
		{
			get
			{
				lock (_queue)
				{
					Advance();
					return new VoiceState { SamplesPlayed = _samplesPlayed, BuffersQueued = _queue.Count };
				}
			}
		}

		public void Start()
		{
			lock (_queue)
			{
				Advance();
				_started = true;
			}
		}

		public void Stop()
		{
			lock (_queue)
			{
				Advance();
				_started = false;
			}
		}

		public void SetFrequencyRatio(float ratio, int operationSet = 0)
		{
			lock (_queue)
			{
				Advance();
				FrequencyRatio = ratio;
			}
		}

		/// <summary>
		/// Queues the buffer: from PlayBegin to its end, then LoopCount more times whole (255: for ever).
		/// </summary>
		public void SubmitSourceBuffer(AudioBuffer buffer, uint[] decodedXMWAPacketInfo)
		{
			// Only AudioBytes, PlayBegin, LoopCount and Context are used, so no sample data is
			// read and decodedXMWAPacketInfo is ignored.
			long samples = buffer.AudioBytes / _blockAlign;
			lock (_queue)
			{
				Advance();
				_queue.Add(new Queued
				{
					Remaining = buffer.LoopCount == 255 ? long.MaxValue
							: samples - buffer.PlayBegin + buffer.LoopCount * samples,
					Context = buffer.Context
				});
			}
		}

		/// <summary>
		/// Removes the queued buffers but the one playing when the voice is started.
		/// </summary>
		public void FlushSourceBuffers()
		{
			lock (_queue)
			{
				Advance();
				while (_queue.Count > (_started ? 1 : 0))
				{
					EndBuffer(_queue.Count - 1);
				}
			}
		}

		private void Advance()
		{
			long ticks = _clock.ElapsedTicks;
			if (_started)
			{
				double samples = (ticks - _lastTicks) * (double) VoiceDetails.InputSampleRate * FrequencyRatio
						/ Stopwatch.Frequency + _fraction;
				long whole = (long) samples;
				_fraction = samples - whole;
				while (whole > 0 && _queue.Count > 0)
				{
					long played = Math.Min(whole, _queue[0].Remaining);
					_queue[0].Remaining -= played;
					_samplesPlayed += played;
					whole -= played;
					if (_queue[0].Remaining == 0)
					{
						EndBuffer(0);
					}
				}
			}
			_lastTicks = ticks;
		}

		private void EndBuffer(int index)
		{
			var context = _queue[index].Context;
			_queue.RemoveAt(index);
			// Raised on whichever thread touched the voice, while that thread holds the queue
			// lock, rather than on XAudio2's own audio thread.
			BufferEnd?.Invoke(context);
		}
	}

	public struct VoiceDetails
	{
		public int InputChannelCount;
		public int InputSampleRate;
	}

	public struct VoiceState
	{
		public int BuffersQueued;
		public long SamplesPlayed;
	}

	public struct VoiceSendDescriptor
	{
		public VoiceSendDescriptor(Voice outputVoice)
		{
			OutputVoice = outputVoice;
		}

		internal Voice OutputVoice { get; }
	}

	public class AudioBuffer
	{
		public IntPtr AudioDataPointer { get; set; }
		public int AudioBytes { get; set; }
		public BufferFlags Flags { get; set; }
		public int PlayBegin { get; set; }
		public int LoopCount { get; set; }
		public IntPtr Context { get; set; }
	}

	public struct FilterParameters
	{
		public FilterType Type;
		public float Frequency;
		public float OneOverQ;
	}

	public enum FilterType
	{
		LowPassFilter,
		BandPassFilter,
		HighPassFilter,
		NotchFilter,
		LowPassOnePoleFilter,
		HighPassOnePoleFilter
	}

	[Flags]
	public enum VoiceFlags
	{
		UseFilter = 8
	}

	[Flags]
	public enum SubmixVoiceFlags
	{
		UseFilter = 8
	}

	[Flags]
	public enum BufferFlags
	{
		None = 0
	}
}
