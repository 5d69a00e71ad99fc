using System;
using Halfling.Timing;

namespace Halfling.Audio
{
	/// <summary>
	/// One playback of a sound, returned by AudioManager.Play. Once stopped it goes back to the manager's pool
	/// and must not be used.
	/// </summary>
	public abstract class SoundInstance
	{
		public abstract Sound Sound { get; }
		public abstract AudioGroup AudioGroup { get; }
		public abstract bool IsStopped { get; }
		public abstract bool Paused { get; set; }
		public abstract bool Loop { get; set; }
		public abstract float Volume { get; set; }
		public abstract float Speed { get; set; }
		public abstract Time Position { get; set; }
		public abstract FilterParams? Filter { get; set; }

		public abstract void Stop();

		/// <summary>
		/// Calls the callback, from AudioManager.HandleEvents, when playback passes the position; a callback at or
		/// past the end is called when the instance stops by itself.
		/// </summary>
		public abstract void AddPositionCallback(Time position, Action callback);

		public abstract void RemovePositionCallback(Time position, Action callback);
	}
}
