/*
 * Stands in for a real audio manager. Sounds are loaded only far enough to learn their duration,
 * and groups are kept in the usual parent tree under a root "Default" group. Play returns no
 * instance, so HandleEvents and GetAllSoundInstances have nothing to do. Sounds made through the
 * factory are still recorded by SoundFactory, so enumerating them works the same way.
 */
using System.Collections.Generic;
using System.IO;
using Halfling.IO;
using Halfling.Timing;

namespace Halfling.Audio.Null
{
	/// <summary>
	/// Audio manager used when audio output is unavailable: it loads sounds and keeps audio groups, but plays
	/// nothing.
	/// </summary>
	public class NullAudioManager : AudioManager
	{
		public override AudioGroup DefaultAudioGroup { get; }

		public override SoundFactory Sounds { get; } = new NullSoundFactory();

		public NullAudioManager()
		{
			DefaultAudioGroup = CreateAudioGroup("Default", null);
		}

		public override void HandleEvents()
		{
		}

		public override AudioGroup CreateAudioGroup(string name, AudioGroup parentGroup)
		{
			return new NullAudioGroup(name, parentGroup);
		}

		public override SoundInstance Play(Sound sound, AudioGroup audioGroup, float volume = 1, float speed = 1,
				bool loop = false, FilterParams? filter = null)
		{
			return null;
		}

		public override void GetAllSoundInstances(IList<SoundInstance> instances)
		{
		}

		public override string GetDebugText()
		{
			return GetType().Name + "\n";
		}

		private class NullAudioGroup : AudioGroup
		{
			public override float Volume { get; set; } = 1f;
			public override float Speed { get; set; } = 1f;
			public override FilterParams? Filter { get; set; }

			public NullAudioGroup(string name, AudioGroup parent) : base(name, parent)
			{
			}
		}

		/// <summary>
		/// Makes sounds that only know their duration.
		/// </summary>
		private class NullSoundFactory : SoundFactory
		{
			public override Sound LoadSound(Sound.CreationParameters createParams, string filePath, bool stream)
			{
				// createParams is a struct copy, so the full path set here reaches only the
				// NullSound built below.
				createParams.UniqueIdent = System.IO.Path.GetFullPath(filePath);
				// The extension match ignores case, so ".OGG" also goes through the Vorbis reader,
				// which is opened just to read the total time.
				if (string.Equals(System.IO.Path.GetExtension(filePath), ".ogg", System.StringComparison.OrdinalIgnoreCase))
				{
					using (var reader = new NVorbis.VorbisReader(filePath))
					{
						return new NullSound(createParams, (float) reader.TotalTime.TotalSeconds);
					}
				}
				// Any other extension is read as a SoundStream for its duration; both the file and
				// the stream are disposed on return.
				using (var file = File.OpenRead(filePath))
				using (var soundStream = new SoundStream(file))
				{
					return new NullSound(createParams, soundStream.Duration);
				}
			}

			protected override Sound CreateSound(SoundStream stream, bool ownsStream, AbsolutePath filepath,
					StreamingMode streamingMode)
			{
				// Duration is read before an owned stream is disposed.
				var sound = new NullSound(new Sound.CreationParameters(filepath, streamingMode), stream.Duration);
				if (ownsStream)
				{
					stream.Dispose();
				}
				return sound;
			}
		}

		private class NullSound : Sound
		{
			public override Time Duration { get; }

			public NullSound(CreationParameters createParams, Time duration) : base(createParams)
			{
				Duration = duration;
			}
		}
	}
}
