using System;
using System.Collections.Generic;
using Halfling.Timing;

namespace Halfling.Audio
{
	/// <summary>
	/// Stopping and position callbacks shared by the sound instances.
	/// </summary>
	public abstract class BaseSoundInstance : SoundInstance
	{
		protected readonly object _lockObj = new object();

		// Kept sorted by position.
		private readonly List<(Time Position, Action Callback)> _positionCallbacks = new List<(Time, Action)>();

		public override void Stop()
		{
			lock (_lockObj)
			{
				if (IsStopped)
				{
					return;
				}
				StopImpl();
				_positionCallbacks.Clear();
				ReleaseToManagerImpl();
			}
		}

		public override void AddPositionCallback(Time position, Action callback)
		{
			lock (_lockObj)
			{
				int i = 0;
				while (i < _positionCallbacks.Count && _positionCallbacks[i].Position <= position)
				{
					++i;
				}
				_positionCallbacks.Insert(i, (position, callback));
			}
		}

		public override void RemovePositionCallback(Time position, Action callback)
		{
			lock (_lockObj)
			{
				_positionCallbacks.RemoveAll(c => (float) c.Position == (float) position && c.Callback == callback);
			}
		}

		/// <summary>
		/// Stops the voice and takes the instance out of its group.
		/// </summary>
		protected abstract void StopImpl();

		/// <summary>
		/// Gives the stopped instance back to the manager's pool.
		/// </summary>
		protected abstract void ReleaseToManagerImpl();

		/// <summary>
		/// Invokes, in order, the callbacks at positions in (from, to].
		/// </summary>
		protected void InvokePositionCallbacks(Time from, Time to)
		{
			if (from > to)
			{
				InvokePositionCallbacks(from, Time.MaxValue);
				from = Time.MinValue;
			}
			for (int i = 0; i < _positionCallbacks.Count && _positionCallbacks[i].Position <= to; ++i)
			{
				if (_positionCallbacks[i].Position > from)
				{
					_positionCallbacks[i].Callback();
				}
			}
		}
	}
}
