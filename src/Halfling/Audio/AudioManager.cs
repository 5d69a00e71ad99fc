using System;
using System.Collections.Generic;

namespace Halfling.Audio
{
	/// <summary>
	/// Plays sounds into a tree of audio groups.
	/// </summary>
	public abstract class AudioManager : IDisposable
	{
		public abstract AudioGroup DefaultAudioGroup { get; }

		public abstract SoundFactory Sounds { get; }

		public void Dispose()
		{
			Dispose(true);
		}

		protected virtual void Dispose(bool disposing)
		{
		}

		/// <summary>
		/// Updates the playing instances and invokes their position callbacks; call once a frame.
		/// </summary>
		public abstract void HandleEvents();

		public abstract AudioGroup CreateAudioGroup(string name, AudioGroup parentGroup);

		/// <summary>
		/// Plays the sound in the group (the default group when null).
		/// </summary>
		public abstract SoundInstance Play(Sound sound, AudioGroup audioGroup, float volume = 1, float speed = 1,
				bool loop = false, FilterParams? filter = null);

		/// <summary>
		/// Adds the instances that are playing to the list.
		/// </summary>
		public abstract void GetAllSoundInstances(IList<SoundInstance> instances);

		public abstract string GetDebugText();
	}
}
