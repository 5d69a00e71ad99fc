using System;
using System.Collections.Concurrent;
using SharpDX;
using SharpDX.XAudio2;
using Halfling.Timing;
using Halfling.Logging;

namespace Halfling.Audio.XA2
{
	internal class XA2StreamingSoundInstance : XA2BaseSoundInstance
	{
		private const float MIN_BUFFERED_SECONDS = 1.0f;
		/// <summary>
		/// Each submission covers a quarter of the minimum buffered time, so about four chunks are
		/// queued at normal speed.
		/// </summary>
		private const float DATA_STREAM_SIZE_SECONDS = MIN_BUFFERED_SECONDS / 4.0f;

		private readonly XA2AudioManager _aud;
		private XA2StreamingSound _sound;
		private XA2AudioGroup _audioGroup;
		private SourceVoice _sourceVoice;
		private long _totalSubmittedSamples;
		private long _subtractSamplesPlayed;
		private bool _paused;
		private bool _loop;
		private float _volume;
		private float _speed;
		private FilterParams? _filter;

		public override Sound Sound { get { return _sound; } }
		public override AudioGroup AudioGroup { get { return _audioGroup; } }
		public override bool IsStopped { get { return _sourceVoice == null; } }
		public override bool Paused
		{
			get
			{
				return _paused;
			}
			set
			{
				lock(_lockObj)
				{
					if(value != _paused)
					{
						_paused = value;
						if(_sourceVoice != null)
							UpdateVoicePlaying();
					}
				}
			}
		}
		public override bool Loop
		{
			get
			{
				return _loop;
			}
			set
			{
				lock(_lockObj)
				{
					_loop = value;
				}
			}
		}
		public override float Volume
		{
			get
			{
				return _volume;
			}
			set
			{
				if(value < 0) throw new ArgumentOutOfRangeException(nameof(value), "Volume must not be less than zero.");
				lock(_lockObj)
				{
					if(!value.Equals(_volume))
					{
						_volume = value;
						if(_sourceVoice != null)
							UpdateVoiceVolume();
					}
				}
			}
		}
		public override float Speed
		{
			get
			{
				return _speed;
			}
			set
			{
				if(value < 0) throw new ArgumentOutOfRangeException(nameof(value), "Speed must not be less than zero.");
				lock(_lockObj)
				{
					if(!value.Equals(_speed))
					{
						_speed = value;
						if(_sourceVoice != null)
						{
							UpdateVoiceSpeed(true);
						}
					}
				}
			}
		}
		public override Time Position
		{
			get
			{
				lock(_lockObj)
				{
					return (Time)((float)GetSamplePosition() / _sound.Format.SampleRate);
				}
			}
			set
			{
				if(value < (Time)0.0f) throw new ArgumentOutOfRangeException(nameof(value), "Position must not be less than zero.");
				lock(_lockObj)
				{
					if(_sourceVoice != null)
					{
						_sourceVoice.Stop();
						int pos = Mathx.Min((int)((float)value * _sound.Format.SampleRate), _sound.TotalSamples - 1);
						_sourceVoice.FlushSourceBuffers();
						long samplesPlayed = _sourceVoice.State.SamplesPlayed;
						// Offsets the voice counter so that SamplesPlayed minus this equals pos.
						// With 10000 played and pos 4410, it stores 5590.
						_subtractSamplesPlayed = samplesPlayed - pos;
						// The flush dropped every queued buffer, so the submitted total restarts
						// at the played count and UpdateBuffers refills from pos.
						_totalSubmittedSamples = samplesPlayed;
						UpdateVoicePlaying();

						// Make sure the position callbacks don't double up.
						_prevPosition = value;
					}
				}
			}
		}
		public override FilterParams? Filter
		{
			get
			{
				return _filter;
			}
			set
			{
				lock(_lockObj)
				{
					if(value != _filter)
					{
						_filter = value;
						if(_sourceVoice != null)
						{
							var xa2Filter = value.ToXAudio2(_sourceVoice.VoiceDetails.InputSampleRate);
							_sourceVoice.SetFilterParameters(xa2Filter);
						}
					}
				}
			}
		}
		
		// Submitted data streams keyed by the submission ID used as context.
		private readonly ConcurrentDictionary<int, DataStream> _submittedData = new ConcurrentDictionary<int, DataStream>();
		private int _nextSubmittedDataID = int.MinValue;

		// Callback memory.
		private Time _prevPosition = Time.MinValue;

		public XA2StreamingSoundInstance(XA2AudioManager aud)
		{
			_aud = aud;
		}

		/// <summary>
		/// The voice must be acquired before the volume, speed and play updates, because they all
		/// act on _sourceVoice.
		/// </summary>
		public void InitAndPlay(XA2StreamingSound sound, float volume, float speed, bool loop, XA2AudioGroup audioGroup, FilterParams? filter)
		{
			_sound = sound;
			_paused = false;
			_loop = loop;
			_volume = volume;
			_speed = speed;
			_audioGroup = audioGroup;
			_filter = filter;
			_prevPosition = Time.MinValue;

			AcquireSourceVoice();
			UpdateVoiceVolume();
			UpdateVoiceSpeed(false);
			UpdateVoicePlaying();
			audioGroup.AddInstance(this);
		}

		private void AcquireSourceVoice()
		{
			_sourceVoice = _aud.AllocSourceVoice(_sound.Format);
			var xa2Filter = _filter.ToXAudio2(_sound.Format.SampleRate);
			_sourceVoice.SetFilterParameters(xa2Filter);
			// Both counters start from the voice's current counter rather than zero, so positions
			// and buffered amounts are relative to it.
			_totalSubmittedSamples = _subtractSamplesPlayed = _sourceVoice.State.SamplesPlayed;
			_sourceVoice.BufferEnd += OnVoiceBufferEnded;
			
			_sourceVoice.SetOutputVoices(new VoiceSendDescriptor(_audioGroup.SubmixVoice));
		}

		private void ReleaseSourceVoice()
		{
			// XAudio2 is braindead and doesn't support a way to query the number of samples played while the voice is stopped
			// This means that if the user stops a sound, we lose the number of samples played in the current iteration.
			// Workaround: We need to calculate the amount of samples we lost and add that to the think we subtract for the playback position calculation.
			// This is also the reason why pitch changes while the voice is stopped don't work.
			_sourceVoice.Stop();
			// Stores the position so the null-voice branch of GetSamplePosition can recover it.
			// With 44100 total samples and position 1000, this stores 43100, which gives back
			// 1000.
			_subtractSamplesPlayed = _sound.TotalSamples - GetSamplePosition();

			// Unhooked before the flush. Streams still in _submittedData are released by StopImpl
			// instead.
			_sourceVoice.BufferEnd -= OnVoiceBufferEnded;
			_sourceVoice.FlushSourceBuffers();

			_sourceVoice.SetOutputVoices();

			_aud.ReleaseSourceVoice(_sourceVoice, _sound.Format);
			_sourceVoice = null;
		}

		protected override void StopImpl()
		{
			ReleaseSourceVoice();

			// Return all submitted streams to allocator.
			foreach(var dataStream in _submittedData.Values)
				_aud.ReleaseDataStream(dataStream);
			_submittedData.Clear();

			_audioGroup.RemoveInstance(this);
		}

		protected override void ReleaseToManagerImpl()
		{
			_sound = null;
			_audioGroup = null;
			_aud.ReleaseStreamingSoundInstance(this);
		}

		private int GetSamplePosition()
		{
			if(_sourceVoice != null)
			{
				var xa2 = _sourceVoice.State.SamplesPlayed;
				// The modulo wraps the position on each loop iteration.
				var pos = (int)((xa2 - _subtractSamplesPlayed) % _sound.TotalSamples);
				// Without looping, a wrap to zero after playback means the end was reached.
				// UpdateState relies on seeing TotalSamples here.
				if(pos == 0 && !Loop && xa2 != _subtractSamplesPlayed) return _sound.TotalSamples;
				return pos;
			}
			else return (int)(_sound.TotalSamples - _subtractSamplesPlayed);
		}

		private void UpdateVoicePlaying()
		{
			// Speed is scaled by the group's speed, and a total of zero stops the voice.
			float totalSpeed = Speed * _audioGroup.TotalSpeed;

			// Attempting to change the pitch to zero will throw an exception so we stop the voice instead in that case.
			if(Paused == false && totalSpeed > 0)
				_sourceVoice.Start();
			else
				_sourceVoice.Stop();
		}

		private void UpdateVoiceVolume()
		{
			// Volume is capped before it reaches XAudio2. A failure is logged with the value and
			// rethrown.
			float totalVolume = Mathx.Min(Volume, 16777216.0f);
			try
			{
				_sourceVoice.SetVolume(totalVolume);
			}
			catch
			{
				Logger.Log("Error setting volume to " + totalVolume);
				throw;
			}
		}

		internal override void UpdateVoiceSpeed(bool updatePlaying)
		{
			float totalSpeed = Speed * _audioGroup.TotalSpeed;
			// Ratios below the lower bound are not applied. The old ratio stays, and a zero speed
			// stops the voice instead.
			if(totalSpeed >= 0.0009765625f)
				_sourceVoice.SetFrequencyRatio(Mathx.Min(totalSpeed, 1024.0f));

			if(updatePlaying)
				UpdateVoicePlaying();
		}

		internal override void UpdateBuffers()
		{
			lock(_lockObj)
			{
				// Just to be sure we don't overflow anything because the queue will probably always have at most three.
				if(_sourceVoice == null)
					return;
				if(_sourceVoice.State.BuffersQueued >= AudioConstants.XAUDIO2_MAX_QUEUED_BUFFERS)
					return;

				// Compute how many samples we have buffered.
				long samplesPlayed = _sourceVoice.State.SamplesPlayed;
				int pos = (int)((samplesPlayed - _subtractSamplesPlayed) % _sound.TotalSamples);
				// Slow speeds still buffer at least one second. Fast ones buffer more: at 44100 Hz
				// and ratio 2, that is 88200 samples.
				float nonZeroSpeed = Mathx.Max(1.0f, _sourceVoice.FrequencyRatio);
				int totalBufferedSamples = (int)(MIN_BUFFERED_SECONDS * nonZeroSpeed * _sound.Format.SampleRate);
				
				// Clamp buffered samples to total stream length if we're not looping.
				if(!Loop)
					totalBufferedSamples = Mathx.Min(totalBufferedSamples, _sound.TotalSamples - GetSamplePosition());

				// Buffer the audio.
				int bufferedSamples = (int)(_totalSubmittedSamples - samplesPlayed);
				int remaining = totalBufferedSamples - bufferedSamples;
				while(remaining > 0)
				{
					// Always buffer 0.25 seconds of data at least to avoid crackles.
					int samplesToBuffer = (int)(DATA_STREAM_SIZE_SECONDS * _sound.Format.SampleRate);
					DataStream stream = _aud.AllocDataStream(samplesToBuffer * _sound.Format.BlockAlign);
					// The read wraps to the start of the sound when looping past the end.
					int readFromPos = (pos + bufferedSamples) % _sound.TotalSamples;
					int samplesRead = _sound.ReadSamples(stream, readFromPos, samplesToBuffer);
					int submittedLength = samplesRead * _sound.Format.BlockAlign;
					// The ID becomes the buffer context so OnVoiceBufferEnded can find the stream.
					// Starting at int.MinValue uses the whole int range before IDs repeat.
					int submissionID = _nextSubmittedDataID++;

					var buffer = XA2AudioManager.AllocAudioBuffer(
						new DataPointer(stream.DataPointer, submittedLength), false, 0, BufferFlags.None, (IntPtr)submissionID);
					_sourceVoice.SubmitSourceBuffer(buffer, null);
					// The stream stays in _submittedData until BufferEnd returns it to the
					// allocator.
					XA2AudioManager.ReleaseAudioBuffer(buffer);
					if(_submittedData.TryAdd(submissionID, stream) == false)
						throw new Exception("Internal error.");

					bufferedSamples += samplesRead;
					remaining -= samplesRead;
					_totalSubmittedSamples += samplesRead;
				}
			}
		}

		/// <summary>
		/// Runs outside _lockObj, hence the concurrent dictionary. A stream already released by
		/// StopImpl is not found here, so it is not released twice.
		/// </summary>
		private void OnVoiceBufferEnded(IntPtr context)
		{
			int submissionID = (int)context;
			DataStream stream;
			if(_submittedData.TryRemove(submissionID, out stream))
				_aud.ReleaseDataStream(stream);
		}

		internal override void UpdateState(Time dt)
		{
			lock(_lockObj)
			{
				if(_sourceVoice != null)
				{
					// Must check before getting the position because calling SetOutputVoices()
					// resets the state of the voice.
					if(
						_aud._criticalError || 
						(_sourceVoice.State.BuffersQueued == 0 && _totalSubmittedSamples - _subtractSamplesPlayed > 0 &&
						!Loop && GetSamplePosition() == _sound.TotalSamples)
					)
					{
						// When running over the patched version of XAudio2, all position callbacks are invoked
						// besides the one for the last callback. This is a workaround.
						InvokePositionCallbacks(_prevPosition, Time.MaxValue);

						// We're only reading stuff from the sound and not using SourceVoice after Stop is called - thus the lock is no problem.
						Stop();
						// No further position callbacks after Stop.
						return;
					}

					Time pos = Position;
					// Callbacks get the span from the previous position to the current one.
					InvokePositionCallbacks(_prevPosition, pos);
					_prevPosition = pos;
				}
			}
		}
	}
}
