using System.Collections;
using System.Collections.Generic;
using Halfling.IO;

namespace Halfling.Audio
{
	/// <summary>
	/// Loads and creates sounds, and keeps those it made so that they can be enumerated and disposed with their
	/// manager.
	/// </summary>
	public abstract class SoundFactory : IEnumerable<Sound>
	{
		private readonly List<Sound> _sounds = new List<Sound>();

		/// <summary>
		/// Loads a .wav or .ogg file, to be played from memory or, with stream set, read while it plays.
		/// </summary>
		public Sound LoadSound(string filePath, bool stream = false)
		{
			var createParams = new Sound.CreationParameters(new AbsolutePath(filePath),
					stream ? StreamingMode.Streamed : StreamingMode.Simple);
			return Keep(LoadSound(createParams, filePath, stream));
		}

		/// <summary>
		/// Creates a sound from a sound stream; with StreamingMode.Auto a long sound is streamed.
		/// </summary>
		public Sound CreateSound(SoundStream stream, bool ownsStream = true,
				StreamingMode streamingMode = StreamingMode.Auto)
		{
			return Keep(CreateSound(stream, ownsStream, null, streamingMode));
		}

		public abstract Sound LoadSound(Sound.CreationParameters createParams, string filePath, bool stream);

		protected abstract Sound CreateSound(SoundStream stream, bool ownsStream, AbsolutePath filepath,
				StreamingMode streamingMode);

		public IEnumerator<Sound> GetEnumerator()
		{
			return _sounds.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		private Sound Keep(Sound sound)
		{
			_sounds.Add(sound);
			return sound;
		}
	}
}
