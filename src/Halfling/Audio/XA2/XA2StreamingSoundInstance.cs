using System;
using System.Diagnostics;
using Halfling.Logging;
using Halfling.Timing;
using SharpDX;
using SharpDX.Multimedia;
using SharpDX.XAudio2;
using AudioBuffer = SharpDX.XAudio2.AudioBuffer;
using DataStream = SharpDX.DataStream;

namespace Halfling.Audio.XA2
{
	/// <summary>
	/// Streams a sound through six buffers. Slots 0 to _nextBufferIdx-1 are submitted in play
	/// order; UpdateBuffers frees the played ones and shifts the rest down.
	/// </summary>
	internal class XA2StreamingSoundInstance : XA2BaseSoundInstance
	{
		/// <summary>
		/// Number of audio buffers to use for streaming - buffers are allocated per (source) voice.
		/// </summary>
		private const int STREAMING_BUFFER_COUNT = 6;

		/// <summary>
		/// Number of bytes per streaming buffer.
		/// </summary>
		private const int STREAMING_BUFFER_SIZE = 21336;

		private readonly XA2AudioManager _aud;

		public override Sound Sound => _sound;
		public override AudioGroup AudioGroup => _audioGroup;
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
					// A change takes effect only when QueueNextBuffers next reaches the end of the
					// sound; buffers already queued play unchanged.
					if (value != _loop)
					{
						_loop = value;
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

		/// <summary>
		/// Not supported for streamed sounds; always returns zero and ignores assignments.
		/// </summary>
		public override Time Position
		{
			get
			{
				return (Time) 0f;
			}
			set
			{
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
							var apiParams = value.ToXAudio2(_sourceVoice.VoiceDetails.InputSampleRate);
							_sourceVoice.SetFilterParameters(apiParams);
						}
					}
				}
			}
		}

		private XA2StreamingSound _sound;
		private SourceVoice _sourceVoice;
		private XA2AudioGroup _audioGroup;
		/// <summary>
		/// Number of submitted slots and index of the next free one, from 0 to 6.
		/// </summary>
		private int _nextBufferIdx;
		private readonly AudioBuffer[] _buffers = new AudioBuffer[STREAMING_BUFFER_COUNT];
		private readonly DataStream[] _bufferStreams = new DataStream[STREAMING_BUFFER_COUNT];
		private int _nextStreamSampleIdx;
		/// <summary>
		/// Marks a slot whose data ended exactly at the end of the sound.
		/// </summary>
		private readonly bool[] _bufferIsStreamEof = new bool[STREAMING_BUFFER_COUNT];
		private bool _unqueuedEof; // Hit EOF but didn't queue since queue was full
		private bool _paused;
		private bool _loop;
		private float _volume;
		private float _speed;
		private FilterParams? _filter;

		public XA2StreamingSoundInstance(XA2AudioManager aud)
		{
			_aud = aud;
		}

		public void InitAndPlay(XA2StreamingSound sound, float volume, float speed, bool loop,
				XA2AudioGroup audioGroup, FilterParams? filter)
		{
			_sound = sound;
			_paused = false;
			_loop = loop;
			_volume = volume;
			_speed = speed;
			_audioGroup = audioGroup;
			_filter = filter;

			// Reset sample index to play from the stream (from first sample in buffers)
			_nextStreamSampleIdx = 0;

			AcquireSourceVoice();

			// Submit initial buffers
			QueueNextBuffers();

			UpdateVoiceVolume();
			UpdateVoiceSpeed(false);
			UpdateVoicePlaying();

			audioGroup.AddInstance(this);
		}

		private void AcquireSourceVoice()
		{
			_sourceVoice = _aud.AllocSourceVoice(_sound.Format);
			// The handler does nothing. It is unsubscribed in ReleaseSourceVoice so a pooled voice
			// carries no handler to its next owner.
			_sourceVoice.BufferEnd += OnBufferEnd;
			_sourceVoice.SetOutputVoices(new VoiceSendDescriptor(_audioGroup.SubmixVoice));
			_sourceVoice.SetFilterParameters(_filter.ToXAudio2(_sound.Format.SampleRate));
		}

		private void ReleaseSourceVoice()
		{
			_sourceVoice.Stop();
			_sourceVoice.FlushSourceBuffers();
			_sourceVoice.SetOutputVoices();
			_sourceVoice.BufferEnd -= OnBufferEnd;
			_aud.ReleaseSourceVoice(_sourceVoice, _sound.Format);
			_sourceVoice = null;

			// StopImpl must free every slot and reset _nextBufferIdx before the voice is released.
			Debug.Assert(_nextBufferIdx == 0);
			foreach (var buf in _buffers)
			{
				Debug.Assert(buf == null);
			}
			foreach (var stream in _bufferStreams)
			{
				Debug.Assert(stream == null);
			}
			foreach (var flag in _bufferIsStreamEof)
			{
				Debug.Assert(!flag);
			}
		}

		/// <summary>
		/// Queues buffers until no more free buffers are available.
		/// </summary>
		private void QueueNextBuffers()
		{
			// Stops at six submitted buffers, or at the end of a non-looping sound.
			while (true)
			{
				// Do we have a buffer we can submit?
				if (_nextBufferIdx == STREAMING_BUFFER_COUNT)
				{
					break;
				}

				// Do we need to free up a buffer?
				if (_buffers[_nextBufferIdx] != null)
				{
					// Assume it is done (UpdateBuffers will remedy if not)
					FreeBuffer(_nextBufferIdx);
				}

				// Anything left to load?
				if (_nextStreamSampleIdx == _sound.TotalSamples || _unqueuedEof)
				{
					// When looping, reading restarts at sample 0 and continues filling the same
					// slot, so there is no gap.
					if (_loop)
					{
						_nextStreamSampleIdx = 0;
						_unqueuedEof = false;
					}
					else
					{
						// EOF reached
						break;
					}
				}

				// Open the next stream buffer
				if (_bufferStreams[_nextBufferIdx] == null)
				{
					// All slots use the same size, so they draw from one pool queue.
					_bufferStreams[_nextBufferIdx] = _aud.AllocDataStream(STREAMING_BUFFER_SIZE);
					_bufferIsStreamEof[_nextBufferIdx] = false;
				}
				var stream = _bufferStreams[_nextBufferIdx];

				// Start with filling the stream totally, then mark EOF state (important if streaming is slower than
				// playing)
				while (true)
				{
					// Reads as many whole samples as fit in the remaining space; with BlockAlign 4
					// an empty stream takes 5334. It repeats until a read returns 0, meaning the
					// stream is full or the sound has ended.
					var samplesRead = _sound.ReadSamples(stream, _nextStreamSampleIdx,
							(int) (stream.Length - stream.Position) / _sound.Format.BlockAlign);
					_nextStreamSampleIdx += samplesRead;
					if (samplesRead == 0)
					{
						// Loop and use the next loop to submit the end-of-loop; if we don't wait, we will mess up
						// UpdateBuffers.
						// Note that this branch happens only if we are at the end (because +looping).
						_bufferIsStreamEof[_nextBufferIdx] = _nextStreamSampleIdx == _sound.TotalSamples;
						break;
					}
				}

				// Copy buffer binary data
				int dataLen = (int) stream.Position;
				// Only the bytes written are submitted, so the final buffer of a sound can be
				// shorter than the stream.
				DataPointer dataPtr = new DataPointer(stream.DataPointer, dataLen);

				// Submit the audio buffer; context identifies the data stream for re-use
				var audBuffer = XA2AudioManager.AllocAudioBuffer(dataPtr, false, 0, BufferFlags.None,
						stream.DataPointer);
				// SubmitSourceBuffer throws an SharpDXException (vaguely) if the buffer is no good
				_sourceVoice.SubmitSourceBuffer(audBuffer, null);
				// The slot keeps the buffer so its stream can be returned to the pool once played.
				_buffers[_nextBufferIdx] = audBuffer;

				++_nextBufferIdx;
			}
		}

		/// <summary>
		/// Returns a given buffer to free movement, clears its slot, and will populate its replacement if any are
		/// required.
		/// </summary>
		private void FreeBuffer(int bufIdx)
		{
			// The stream is found through buf.Context, which holds its DataPointer, so the slot's
			// stream must still be in _bufferStreams when this runs.
			Debug.Assert(_buffers[bufIdx] != null);

			var buf = _buffers[bufIdx];

			// Release the buffer resources
			XA2AudioManager.ReleaseAudioBuffer(buf);

			// Translate buffer context to data stream
			var stream = GetBufferStreamByContext(buf.Context);

			// Release the data stream; the buffer re-filling algorithm allocates a stream for the slot again
			if (_bufferIsStreamEof[bufIdx])
			{
				// The buffer can be re-used and new data allocated to it by the buffer re-filling algorithm
				_aud.ReleaseDataStream(stream);
			}
			else
			{
				// Record the identity of the data streams so our buffer-return code will work
				buf.Context = stream.DataPointer;
				_aud.ReleaseDataStream(stream);
			}

			// Clear the buffer identifier and data stream to indicate they are unused
			_buffers[bufIdx] = null;
			// Cleared so the next fill of this slot allocates a stream from the pool.
			_bufferStreams[bufIdx] = null;
			_bufferIsStreamEof[bufIdx] = false;
		}

		protected override void StopImpl()
		{
			// Release the buffer's DataStream identifiers into free movement
			_unqueuedEof = false;
			// Slots are freed before ReleaseSourceVoice, which asserts they are all empty.
			for (int i = 0; i < STREAMING_BUFFER_COUNT; ++i)
			{
				if (_buffers[i] != null)
				{
					FreeBuffer(i);
				}
			}
			_nextBufferIdx = 0;

			ReleaseSourceVoice();

			_audioGroup.RemoveInstance(this);
		}

		protected override void ReleaseToManagerImpl()
		{
			_sound = null;
			_audioGroup = null;
			Debug.Assert(_nextBufferIdx == 0);
			foreach (var stream in _bufferStreams)
			{
				// Must be null so we know our buffers are available
				Debug.Assert(stream == null);
			}
			_aud.ReleaseStreamingSoundInstance(this);
		}

		private void UpdateVoicePlaying()
		{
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
			// MaxVolume is 2^24, but -256 dB attenuation is also mute, so that's the max we need to care about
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
					if (_aud._criticalError || sourceState.BuffersQueued == 0)
					{
						Stop();
						return;
					}
				}
			}
		}

		/// <summary>
		/// Runs on the timer thread under _lockObj. With 6 submitted and 4 still queued, slots 0
		/// and 1 are freed, 2 to 5 move to 0 to 3, and the slots are refilled up to six.
		/// </summary>
		internal override void UpdateBuffers()
		{
			lock (_lockObj)
			{
				if (_sourceVoice != null)
				{
					// Free the buffers the voice has played; the ones still queued move to the front, in order
					int played = _nextBufferIdx - _sourceVoice.State.BuffersQueued;
					for (int i = 0; i < played; i++)
					{
						FreeBuffer(i);
					}
					_nextBufferIdx -= played;
					Array.Copy(_buffers, played, _buffers, 0, _nextBufferIdx);
					Array.Copy(_bufferStreams, played, _bufferStreams, 0, _nextBufferIdx);
					Array.Copy(_bufferIsStreamEof, played, _bufferIsStreamEof, 0, _nextBufferIdx);
					// Clears the vacated tail after the shift, starting at the new count and
					// spanning the number of slots freed.
					Array.Clear(_buffers, _nextBufferIdx, played);
					Array.Clear(_bufferStreams, _nextBufferIdx, played);
					Array.Clear(_bufferIsStreamEof, _nextBufferIdx, played);
					QueueNextBuffers();
				}
			}
		}

		private void OnBufferEnd(IntPtr context)
		{
		}

		/// <summary>
		/// Returns the data stream associated with a given buffer context.
		/// </summary>
		private DataStream GetBufferStreamByContext(IntPtr context)
		{
			// This function assumes only data-stream pointers are in the context field of allocated buffers (so we
			// don't have to iterate each context element separately)

			// This returns the stream with the matching context; basically we want to do
			// stream = _bufferStreams.First(stream => stream.DataPointer == context)
			for (int i = 0; i < STREAMING_BUFFER_COUNT; ++i)
			{
				var bufStream = _bufferStreams[i];
				// Pointer matching works because each live slot's stream has its own unmanaged
				// address.
				if (bufStream != null && bufStream.DataPointer == context)
				{
					return bufStream;
				}
			}
			if (context == new IntPtr(-1))
			{
				Logger.Log("Context lost.");
				return null;
			}
			// Any other unmatched context means a buffer's stream was lost from its slot.
			throw new Exception("No buffer stream has a DataPointer that matches the given context " +
					context.ToString("X08"));
		}
	}
}
