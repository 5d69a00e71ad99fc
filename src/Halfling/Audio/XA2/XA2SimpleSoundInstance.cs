/*
 * Plays an in-memory sound on one pooled source voice by submitting the whole sound as a single
 * buffer, looping or not. Position comes from the voice's SamplesPlayed counter minus
 * _subtractSamplesPlayed, taken modulo the sound length. Seeking and changing Loop both stop the
 * voice, flush it and resubmit the buffer from a chosen sample. UpdateState, run by HandleEvents,
 * fires position callbacks since the last poll and stops the instance once the buffer has drained
 * or the engine has failed. Stopping hands the voice back to the manager, and ReleaseToManagerImpl
 * clears references and pools the instance.
 */
using System;
using SharpDX;
using SharpDX.Multimedia;
using SharpDX.XAudio2;
using Halfling.Logging;
using Halfling.Timing;
using AudioBuffer = SharpDX.XAudio2.AudioBuffer;
using DataStream = SharpDX.DataStream;

namespace Halfling.Audio.XA2
{
	internal class XA2SimpleSoundInstance : XA2BaseSoundInstance
	{
		private readonly XA2AudioManager _aud;

		public override Sound Sound => _sound;
		public override AudioGroup AudioGroup => _audioGroup;
		/// <summary>
		/// ReleaseSourceVoice sets the voice to null, so a stopped instance is one without a voice.
		/// </summary>
		public override bool IsStopped => _sourceVoice == null;

		public override bool Paused
		{
			get { return _paused; }
			set
			{
				lock (_lockObj)
				{
					if (value != _paused)
					{
						_paused = value;
						if (_sourceVoice != null)
						{
							UpdateVoicePlaying();
						}
					}
				}
			}
		}

		public override bool Loop
		{
			get { return _loop; }
			set
			{
				lock (_lockObj)
				{
					if (value != _loop)
					{
						_loop = value;
						if (_sourceVoice != null)
						{
							// Have to do this manually because FlushSourceBuffers will remove the first buffer
							// regardless of whether it has finished or not and SourceVoice.FlushSourceBuffers does not
							// currently accept an index into the buffer queue.
							_sourceVoice.Stop();
							// SamplesPlayed keeps counting across loops and earlier uses of the
							// voice: offset 1000, SamplesPlayed 151000 and TotalSamples 44100 give
							// 150000 % 44100 = 17700.
							var sampleIdx = (int) ((_sourceVoice.State.SamplesPlayed - _subtractSamplesPlayed) % _sound.TotalSamples);
							_sourceVoice.FlushSourceBuffers();
							var buf = XA2AudioManager.AllocAudioBuffer(_sound.Data, value, sampleIdx);
							_sourceVoice.SubmitSourceBuffer(buf, null);
							UpdateVoicePlaying();
							// Only the descriptor goes back to the pool; the audio bytes it points
							// to stay owned by _sound.
							XA2AudioManager.ReleaseAudioBuffer(buf);
						}
					}
				}
			}
		}

		public override float Volume
		{
			get { return _volume; }
			set
			{
				if (value < 0)
					throw new ArgumentOutOfRangeException("value", "Volume must not be less than zero.");
				lock (_lockObj)
				{
					if (!value.Equals(_volume))
					{
						_volume = value;
						if (_sourceVoice != null)
						{
							UpdateVoiceVolume();
						}
					}
				}
			}
		}

		public override float Speed
		{
			get { return _speed; }
			set
			{
				if (value < 0)
					throw new ArgumentOutOfRangeException("value", "Speed must not be less than zero.");
				lock (_lockObj)
				{
					if (!value.Equals(_speed))
					{
						_speed = value;
						if (_sourceVoice != null)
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
				lock (_lockObj)
				{
					return (Time) (GetSamplePosition() / (float) _sound.Format.SampleRate);
				}
			}
			set
			{
				if (value < (Time) 0f)
					throw new ArgumentOutOfRangeException("value", "Position must not be less than zero.");
				lock (_lockObj)
				{
					if (_sourceVoice != null)
					{
						// Have to do this manually because FlushSourceBuffers will remove the first buffer regardless of
						// whether it has finished or not and SourceVoice.FlushSourceBuffers does not currently accept an
						// index into the buffer queue.
						_sourceVoice.Stop();
						// Clamped to the last sample: 2 s at 44100 Hz in a 66150-sample sound
						// gives 88200, clamped to 66149.
						var sampleIdx = Mathx.Min((int) ((float) value * _sound.Format.SampleRate), _sound.TotalSamples - 1);
						_sourceVoice.FlushSourceBuffers();
						var buf = XA2AudioManager.AllocAudioBuffer(_sound.Data, Loop, sampleIdx);
						// Chosen so SamplesPlayed minus the offset equals sampleIdx now, and
						// counting resumes from the seek point.
						_subtractSamplesPlayed = _sourceVoice.State.SamplesPlayed - sampleIdx;
						_sourceVoice.SubmitSourceBuffer(buf, null);
						UpdateVoicePlaying();
						XA2AudioManager.ReleaseAudioBuffer(buf);
						// The next UpdateState fires callbacks from the new position onward.
						_prevPosition = value;
					}
				}
			}
		}

		public override FilterParams? Filter
		{
			get { return _filter; }
			set
			{
				lock (_lockObj)
				{
					if (_filter != value)
					{
						_filter = value;
						if (_sourceVoice != null)
						{
							// Filter values are computed for the voice's input sample rate.
							var apiParams = value.ToXAudio2(_sourceVoice.VoiceDetails.InputSampleRate);
							_sourceVoice.SetFilterParameters(apiParams);
						}
					}
				}
			}
		}

		private XA2SimpleSound _sound;
		private SourceVoice _sourceVoice;
		private XA2AudioGroup _audioGroup;
		private long _subtractSamplesPlayed;
		private bool _paused;
		private bool _loop;
		private float _volume;
		private float _speed;
		private FilterParams? _filter;

		/// <summary>
		/// MinValue so the first UpdateState fires callbacks from the very start.
		/// </summary>
		private Time _prevPosition = Time.MinValue;

		public XA2SimpleSoundInstance(XA2AudioManager aud)
		{
			_aud = aud;
		}

		public void InitAndPlay(XA2SimpleSound sound, float volume, float speed, bool loop, XA2AudioGroup audioGroup,
				FilterParams? filter)
		{
			_sound = sound;
			_paused = false;
			_loop = loop;
			_volume = volume;
			_speed = speed;
			_audioGroup = audioGroup;
			_filter = filter;
			// Reset on each call because pooled instances are reused.
			_prevPosition = Time.MinValue;

			AcquireSourceVoice();

			var buf = XA2AudioManager.AllocAudioBuffer(sound.Data, loop, 0);
			_sourceVoice.SubmitSourceBuffer(buf, null);
			XA2AudioManager.ReleaseAudioBuffer(buf);

			UpdateVoiceVolume();
			UpdateVoiceSpeed(false);
			UpdateVoicePlaying();

			audioGroup.AddInstance(this);
		}

		private void AcquireSourceVoice()
		{
			_sourceVoice = _aud.AllocSourceVoice(_sound.Format);
			// Pooled voices keep their old SamplesPlayed, so recording it here makes the position
			// start at 0.
			_subtractSamplesPlayed = _sourceVoice.State.SamplesPlayed;
			_sourceVoice.SetOutputVoices(new VoiceSendDescriptor(_audioGroup.SubmixVoice));
			_sourceVoice.SetFilterParameters(_filter.ToXAudio2(_sound.Format.SampleRate));
		}

		private void ReleaseSourceVoice()
		{
			_sourceVoice.Stop();
			// After release GetSamplePosition returns TotalSamples minus this: stopping at 17700
			// of 44100 stores 26400 and still reads back 17700.
			_subtractSamplesPlayed = _sound.TotalSamples - GetSamplePosition();
			_sourceVoice.FlushSourceBuffers();
			// Clearing the sends stops the pooled voice from feeding this group's submix.
			_sourceVoice.SetOutputVoices();
			_aud.ReleaseSourceVoice(_sourceVoice, _sound.Format);
			_sourceVoice = null;
		}

		protected override void StopImpl()
		{
			ReleaseSourceVoice();

			_audioGroup.RemoveInstance(this);
		}

		protected override void ReleaseToManagerImpl()
		{
			_sound = null;
			_audioGroup = null;
			_aud.ReleaseSimpleSoundInstance(this);
		}

		private int GetSamplePosition()
		{
			if (_sourceVoice != null)
			{
				return (int) ((_sourceVoice.State.SamplesPlayed - _subtractSamplesPlayed) % _sound.TotalSamples);
			}
			else
			{
				return (int) (_sound.TotalSamples - _subtractSamplesPlayed);
			}
		}

		private void UpdateVoicePlaying()
		{
			// Instance speed times group speed; zero stops the voice instead of setting a zero
			// ratio.
			float effSpeed = Speed * _audioGroup.TotalSpeed;
			if (!Paused && effSpeed > 0)
			{
				_sourceVoice.Start();
			}
			else
			{
				_sourceVoice.Stop();
			}
		}

		private void UpdateVoiceVolume()
		{
			// 2^24, the same ceiling the streaming instance uses.
			float clampMax = 16777216f;
			float finalVolume = Mathx.Min(Volume, clampMax);
			try
			{
				_sourceVoice.SetVolume(finalVolume);
			}
			catch
			{
				Logger.Log("Error setting volume to " + finalVolume);
				throw;
			}
		}

		internal override void UpdateVoiceSpeed(bool updatePlaying)
		{
			float effSpeed = Speed * _audioGroup.TotalSpeed;
			// Speed too slow is a real problem for XAudio2
			if (effSpeed >= 1.0f / 1024f)
			{
				_sourceVoice.SetFrequencyRatio(Mathx.Min(effSpeed, 1024f));
			}
			if (updatePlaying)
			{
				UpdateVoicePlaying();
			}
		}

		internal override void UpdateState(Time dt)
		{
			lock (_lockObj)
			{
				// Stop playing if done
				if (_sourceVoice != null)
				{
					var sourceState = _sourceVoice.State;
					// A looping buffer never drains, so BuffersQueued reaches 0 only after a
					// non-looping sound ends.
					if (_aud._criticalError || sourceState.BuffersQueued == 0)
					{
						// Invoke any remaining position callbacks
						InvokePositionCallbacks(_prevPosition, Time.MaxValue);

						Stop();
						return;
					}

					// Invoke position callbacks
					var pos = Position;
					InvokePositionCallbacks(_prevPosition, pos);

					_prevPosition = pos;
				}
			}
		}
	}
}
