/*
 * Runs an XAudio2 engine with one mastering voice, starts sound instances and pools source voices,
 * data streams, audio buffers and instance objects for reuse. Play lets the sound build its own
 * instance type, or uses a null instance once the engine has reported a critical error, and adds
 * the result to a shared list of live instances. HandleEvents, called by the game, advances the
 * clock, updates each instance and drops stopped ones. A timer thread runs Updater every 100 ms to
 * move drained pending voices into the free queues and to refill streaming buffers. HandleEvents,
 * Play, Updater and Dispose all lock that same instance list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Halfling.Logging;
using Halfling.Pooling;
using Halfling.Timing;
using SharpDX;
using SharpDX.Multimedia;
using SharpDX.XAudio2;
using AudioBuffer = SharpDX.XAudio2.AudioBuffer;
using DataStream = SharpDX.DataStream;

namespace Halfling.Audio.XA2
{
	internal class XA2AudioManager : AudioManager
	{
		/// <summary>
		/// Timer period for Updater, giving ten runs per second.
		/// </summary>
		private const int UPDATE_INTERVAL_MS = 100;

		public override AudioGroup DefaultAudioGroup { get; }

		public override SoundFactory Sounds => _soundFactory;
		private readonly SoundFactory _soundFactory = new XA2SoundFactory();

		internal XAudio2 XAudio2 { get; }
		internal MasteringVoice MasteringVoice { get; }

		/// <summary>
		/// A free voice is only handed out again for the same wave format it was created with.
		/// </summary>
		private readonly ConcurrentDictionary<WaveFormat, ConcurrentQueue<SourceVoice>> _unusedSourceVoices
				= new ConcurrentDictionary<WaveFormat, ConcurrentQueue<SourceVoice>>();
		/// <summary>
		/// Voices released while BuffersQueued was above zero wait here until Updater sees them
		/// drained.
		/// </summary>
		private readonly ConcurrentQueue<KeyValuePair<WaveFormat, SourceVoice>> _pendingUnusedSourceVoices
				= new ConcurrentQueue<KeyValuePair<WaveFormat, SourceVoice>>();

		/// <summary>
		/// Keyed by byte length; ReleaseDataStream finds the queue through the stream's Length, so
		/// a stream must have come from AllocDataStream or the indexer throws.
		/// </summary>
		private readonly ConcurrentDictionary<int, ConcurrentQueue<DataStream>> _unusedDataStreams
				= new ConcurrentDictionary<int, ConcurrentQueue<DataStream>>();

		/// <summary>
		/// Static, like AllocAudioBuffer and ReleaseAudioBuffer, so every manager shares this pool.
		/// </summary>
		private static readonly ConcurrentQueue<AudioBuffer> s_unusedBuffers = new ConcurrentQueue<AudioBuffer>();
		private readonly ConcurrentQueue<XA2SimpleSoundInstance> _unusedSimpleSoundInstances
				= new ConcurrentQueue<XA2SimpleSoundInstance>();
		private readonly ConcurrentQueue<XA2StreamingSoundInstance> _unusedStreamingSoundInstances
				= new ConcurrentQueue<XA2StreamingSoundInstance>();
		private readonly ConcurrentQueue<XA2NullSoundInstance> _unusedNullSoundInstances
				= new ConcurrentQueue<XA2NullSoundInstance>();

		/// <summary>
		/// Read and written from the game thread and the timer thread, so every access is made
		/// under a lock on this list.
		/// </summary>
		private readonly List<XA2BaseSoundInstance> _instancesThreaded
				= new List<XA2BaseSoundInstance>();
		/// <summary>
		/// Values are unused. Keys compare by reference, so RemoveOwnedDisposable must get the same
		/// WeakReference that AddOwnedDisposable handed out.
		/// </summary>
		private readonly ConcurrentDictionary<WeakReference<IDisposable>, object> _ownedDisposables
				= new ConcurrentDictionary<WeakReference<IDisposable>, object>();

		private System.Threading.Timer _timer;

		private bool _disposed = false;

		private readonly Clock _clock = new HighResClock();

		/// <summary>
		/// Interlocked.Increment returns the new value, so the first id handed out is 2.
		/// </summary>
		private int _nextOperationSet = 1;

		/// <summary>
		/// Volatile because the XAudio2 event sets it while the game and timer threads read it;
		/// once it is set, Play returns null instances and live instances stop on their next
		/// UpdateState.
		/// </summary>
		internal volatile bool _criticalError = false;

		public XA2AudioManager()
		{
			// Create the XAudio2 interface
			XAudio2 = new XAudio2(
					XAudio2Flags.None,
					ProcessorSpecifier.Processor1,
					XAudio2Version.Default
			);
			XAudio2.CriticalError += OnCriticalError;

			try
			{
				// Create the output device
				MasteringVoice = new MasteringVoice(XAudio2, 2, 44100);
				Logger.Log("Created XAudio2 device.");
			}
			catch (SharpDXException e)
			{
				Logger.Log("Could not create XAudio2 mastering voice: " + e.Message);
				XAudio2.Dispose();
				throw new AudioUnavailableException();
			}

			DefaultAudioGroup = CreateAudioGroup("Default", null);

			// Setup an update timer that will run at 10Hz (the smallest practical value to care about)
			_timer = new System.Threading.Timer(Updater, null, 0, UPDATE_INTERVAL_MS);
		}

		~XA2AudioManager()
		{
			// The finalizer path only logs and marks the manager disposed; native objects are
			// released only when disposing is true.
			Dispose(false);
		}

		protected override void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				if (disposing)
				{
					GC.SuppressFinalize(this);

					// Wait for timer to complete
					WaitHandle h = new ManualResetEvent(false);
					// The handle is signalled once any running callback has finished, so Updater
					// cannot touch voices or instances while they are torn down below.
					_timer.Dispose(h);
					h.WaitOne();
					h.Dispose();
					_timer = null;

					// Stop all sound instances
					lock (_instancesThreaded)
					{
						foreach (XA2BaseSoundInstance inst in _instancesThreaded)
						{
							inst.Stop();
						}
						_instancesThreaded.Clear();
					}

					// Dispose any objects we own
					foreach (var ownedDisposable in _ownedDisposables)
					{
						if (ownedDisposable.Key.TryGetTarget(out var disp))
						{
							disp.Dispose();
						}
					}

					// Dispose all sounds (does not null out any sound references in the game)
					foreach (Sound s in Sounds)
					{
						s.Dispose();
					}
					while (s_unusedBuffers.Count > 0)
					{
						s_unusedBuffers.TryDequeue(out _);
					}
					// Free and pending voices are destroyed before the mastering voice, and the
					// engine is stopped and disposed last.
					foreach (var voices in _unusedSourceVoices.Values)
					{
						while (voices.Count > 0 && voices.TryDequeue(out var voice))
						{
							voice.DestroyVoice();
							voice.Dispose();
						}
					}
					_unusedSourceVoices.Clear();
					while (_pendingUnusedSourceVoices.TryDequeue(out var pending))
					{
						pending.Value.DestroyVoice();
						pending.Value.Dispose();
					}
					foreach (var streams in _unusedDataStreams.Values)
					{
						while (streams.Count > 0 && streams.TryDequeue(out var stream))
						{
							stream.Dispose();
						}
					}
					MasteringVoice?.DestroyVoice();
					MasteringVoice?.Dispose();
					XAudio2?.StopEngine();
					XAudio2?.Dispose();
				}

				Logger.Log("Disposed XA2AudioManager device.");

				_disposed = true;
			}
			base.Dispose(disposing);
		}

		public override void HandleEvents()
		{
			// Polled once, so every instance in this pass gets the same DeltaTime.
			_clock.Poll();

			lock (_instancesThreaded)
			{
				// The index only moves when the item stays, because RemoveAt shifts the next item
				// into slot i.
				for (int i = 0; i < _instancesThreaded.Count;)
				{
					var inst = _instancesThreaded[i];
					inst.UpdateState(_clock.DeltaTime);
					if (inst.IsStopped)
					{
						_instancesThreaded.RemoveAt(i);
					}
					else
					{
						++i;
					}
				}
			}
		}

		public override AudioGroup CreateAudioGroup(string name, AudioGroup parentGroup)
		{
			return new XA2AudioGroup(this, name, parentGroup);
		}

		public override SoundInstance Play(Sound sound, AudioGroup audioGroup, float volume = 1,
				float speed = 1, bool loop = false, FilterParams? filter = null)
		{
			// Arguments are checked before the null test, so a bad volume throws even when sound
			// is null; a null sound returns null and is not tracked.
			if (volume < 0)
				throw new ArgumentOutOfRangeException("volume", "Volume must not be less than zero.");
			if (speed < 0)
				throw new ArgumentOutOfRangeException("speed", "Speed must not be less than zero.");

			if (sound == null)
				return null;

			// Throws InvalidCastException for a Sound not built by this backend.
			XA2BaseSound sd = (XA2BaseSound) sound;
			XA2BaseSoundInstance inst;
			if (_criticalError)
			{
				var nullInst = AllocNullSoundInstance();
				nullInst.InitAndPlay(sd, volume, speed, loop, (XA2AudioGroup) (audioGroup ?? DefaultAudioGroup),
						filter);
				inst = nullInst;
			}
			else
			{
				inst = sd.Play(this, volume, speed, loop, (XA2AudioGroup) (audioGroup ?? DefaultAudioGroup),
						filter);
			}
			// HandleEvents removes the instance again once IsStopped is true.
			lock (_instancesThreaded)
			{
				_instancesThreaded.Add(inst);
			}

			return inst;
		}

		/// <summary>
		/// Appends to the given list without clearing it first.
		/// </summary>
		public override void GetAllSoundInstances(IList<SoundInstance> instances)
		{
			if (instances == null)
				throw new ArgumentNullException(nameof(instances));

			lock (_instancesThreaded)
			{
				foreach (var inst in _instancesThreaded)
				{
					instances.Add(inst);
				}
			}
		}

		public override string GetDebugText()
		{
			StringBuilder b = new StringBuilder("");

			b.Append(GetType().Name + "\n");
			lock (_instancesThreaded)
			{
				b.Append(string.Format("  Sound Instances: {0}\n", _instancesThreaded.Count));
			}

			return b.ToString();
		}

		internal void AddOwnedDisposable(IDisposable obj, out WeakReference<IDisposable> wr)
		{
			wr = new WeakReference<IDisposable>(obj);
			// A new WeakReference never equals an existing key, so a failed TryAdd means an
			// internal invariant is broken.
			if (!_ownedDisposables.TryAdd(wr, null))
			{
				throw new Exception("Internal error.");
			}
		}

		/// <summary>
		/// Takes ref so the caller's field is set to null, which makes a second call a no-op.
		/// </summary>
		internal void RemoveOwnedDisposable(ref WeakReference<IDisposable> wr)
		{
			if (wr != null)
			{
				if (!_ownedDisposables.TryRemove(wr, out var unused))
				{
					throw new Exception("Internal error.");
				}

				wr = null;
			}
		}

		private void Updater(object state)
		{
			// This function moves pending unused voices to the main unused queues if the voices are done
			// playing.
			using (var unfinished = TempList<KeyValuePair<WaveFormat, SourceVoice>>.Alloc())
			{
				// Unfinished entries are collected and re-queued only after the loop; putting them
				// back inside it would make the loop run forever.
				while (_pendingUnusedSourceVoices.TryDequeue(out var kvp))
				{
					var fmt = kvp.Key;
					var voice = kvp.Value;
					if (voice.State.BuffersQueued == 0)
					{
						// Voice is done and can be moved to the free list
						var voices = _unusedSourceVoices[fmt];
						voices.Enqueue(voice);
					}
					else
					{
						// Voice is not done; move back to the end of the queue
						unfinished.Add(kvp);
					}
				}

				for (int i = 0; i < unfinished.Count; ++i)
				{
					_pendingUnusedSourceVoices.Enqueue(unfinished[i]);
				}
			}

			// This function also makes sure to update the buffer queues of the streaming voices
			lock (_instancesThreaded)
			{
				foreach (var inst in _instancesThreaded)
				{
					inst.UpdateBuffers();
				}
			}
		}

		internal static AudioBuffer AllocAudioBuffer(DataPointer data, bool loop, int playPos,
				BufferFlags flags = BufferFlags.None, nint context = default)
		{
			if (!s_unusedBuffers.TryDequeue(out var buf))
			{
				buf = new AudioBuffer();
			}
			buf.AudioDataPointer = data.Pointer;
			buf.AudioBytes = data.Size;
			// 255 is XAudio2's loop-forever count; PlayBegin is the first sample to play.
			buf.LoopCount = loop ? 255 : 0;
			buf.PlayBegin = playPos;
			buf.Flags = flags;
			buf.Context = context;
			return buf;
		}

		internal static void ReleaseAudioBuffer(AudioBuffer buf)
		{
			s_unusedBuffers.Enqueue(buf);
		}

		internal SourceVoice AllocSourceVoice(WaveFormat format)
		{
			// GetOrAdd also creates the queue that the indexers in ReleaseSourceVoice and Updater
			// rely on.
			var voices = _unusedSourceVoices.GetOrAdd(format, wf => new ConcurrentQueue<SourceVoice>());
			if (voices.TryDequeue(out var voice))
			{
				return voice;
			}
			else
			{
				// maxFrequencyRatio = 1024f is the maximum allowed (max speed is 1024f, not 1024)
				return new SourceVoice(XAudio2, format, VoiceFlags.UseFilter, 1024f);
			}
		}

		internal void ReleaseSourceVoice(SourceVoice sourceVoice, WaveFormat format)
		{
			// A voice with queued buffers may still be reading them, so it is not handed out until
			// they have drained.
			if (sourceVoice.State.BuffersQueued == 0)
			{
				// Source voice can be released to the free list immediately
				var voices = _unusedSourceVoices[format];
				voices.Enqueue(sourceVoice);
			}
			else
			{
				// Source voice is not yet finished; add it to the list of still-playing source voices to be
				// checked on the updater thread
				_pendingUnusedSourceVoices.Enqueue(new KeyValuePair<WaveFormat, SourceVoice>(format, sourceVoice));
			}
		}

		internal DataStream AllocDataStream(int bytes)
		{
			var streams = _unusedDataStreams.GetOrAdd(bytes, b => new ConcurrentQueue<DataStream>());
			if (streams.TryDequeue(out var stream))
			{
				return stream;
			}
			else
			{
				// A write-only stream over newly allocated unmanaged memory of exactly the given
				// size.
				return new DataStream(bytes, false, true);
			}
		}

		internal void ReleaseDataStream(DataStream stream)
		{
			// Position is reset because the streaming code takes Position as the filled length of
			// the next buffer.
			stream.Position = 0;
			var streams = _unusedDataStreams[(int) stream.Length];
			streams.Enqueue(stream);
		}

		internal XA2SimpleSoundInstance AllocSimpleSoundInstance()
		{
			if (_unusedSimpleSoundInstances.TryDequeue(out var inst))
			{
				return inst;
			}
			else
			{
				return new XA2SimpleSoundInstance(this);
			}
		}

		internal void ReleaseSimpleSoundInstance(XA2SimpleSoundInstance instance)
		{
			_unusedSimpleSoundInstances.Enqueue(instance);
		}

		internal XA2StreamingSoundInstance AllocStreamingSoundInstance()
		{
			if (_unusedStreamingSoundInstances.TryDequeue(out var inst))
			{
				return inst;
			}
			else
			{
				return new XA2StreamingSoundInstance(this);
			}
		}

		internal void ReleaseStreamingSoundInstance(XA2StreamingSoundInstance instance)
		{
			_unusedStreamingSoundInstances.Enqueue(instance);
		}

		internal XA2NullSoundInstance AllocNullSoundInstance()
		{
			if (_unusedNullSoundInstances.TryDequeue(out var inst))
			{
				return inst;
			}
			else
			{
				return new XA2NullSoundInstance(this);
			}
		}

		internal void ReleaseNullSoundInstance(XA2NullSoundInstance instance)
		{
			_unusedNullSoundInstances.Enqueue(instance);
		}

		/// <summary>
		/// Interlocked, so concurrent callers get distinct ids.
		/// </summary>
		internal int AllocOperationSet()
		{
			return Interlocked.Increment(ref _nextOperationSet);
		}

		private void OnCriticalError(object sender, ErrorEventArgs e)
		{
			// Only sets the flag; the engine is not restarted.
			_criticalError = true;
		}
	}
}
