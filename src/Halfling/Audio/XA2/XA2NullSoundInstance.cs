/*
 * Stands in for a playing sound when no XAudio2 voice is available. It keeps pause, loop, volume,
 * speed and position in fields only. Each UpdateState advances the position by elapsed time × its
 * speed × the group's TotalSpeed and fires position callbacks as a real instance would.
 * InitAndPlay must run before UpdateState, because the update reads the group and sound. StopImpl
 * leaves the group, and ReleaseToManagerImpl clears the references and returns the instance to the
 * manager.
 */
using System;
using Halfling.Timing;

namespace Halfling.Audio.XA2
{
	/// <summary>
	/// Sound instance to be returned from XA2AudioManager.Play when XAudio2 is busted.
	/// </summary>
	internal class XA2NullSoundInstance : XA2BaseSoundInstance
	{
		private readonly XA2AudioManager _aud;

		private XA2BaseSound _sound;
		private XA2AudioGroup _audioGroup;

		private bool p_paused;
		private bool p_loop;
		private float p_volume;
		private float p_speed;
		private Time p_position;

		public override Sound Sound => _sound;
		public override AudioGroup AudioGroup => _audioGroup;
		public override bool IsStopped => _stopped;
		public override bool Paused
		{
			get
			{
				return p_paused;
			}
			set
			{
				lock (_lockObj)
				{
					p_paused = value;
				}
			}
		}
		public override bool Loop
		{
			get
			{
				return p_loop;
			}
			set
			{
				lock (_lockObj)
				{
					p_loop = value;
				}
			}
		}
		public override float Volume
		{
			get
			{
				return p_volume;
			}
			set
			{
				if (value < 0f)
				{
					throw new ArgumentOutOfRangeException(nameof(value), "Volume must not be less than zero.");
				}
				p_volume = value;
			}
		}
		public override float Speed
		{
			get
			{
				return p_speed;
			}
			set
			{
				if (value < 0f)
				{
					throw new ArgumentOutOfRangeException(nameof(value), "Speed must not be less than zero.");
				}
				lock (_lockObj)
				{
					p_speed = value;
				}
			}
		}
		public override Time Position
		{
			get
			{
				return p_position;
			}
			set
			{
				lock (_lockObj)
				{
					p_position = value;
					// Moving the position also resets the callback start, so a jump does not fire
					// callbacks for the skipped span.
					_prevPosition = value;
				}
			}
		}
		public override FilterParams? Filter { get; set; }

		private bool _stopped = true;
		private Time _prevPosition = Time.MinValue;

		public XA2NullSoundInstance(XA2AudioManager aud)
		{
			_aud = aud;
		}

		public void InitAndPlay(XA2BaseSound sound, float volume, float speed, bool loop, XA2AudioGroup audioGroup, FilterParams? filter)
		{
			_sound = sound;
			_stopped = false;
			Paused = false;
			Volume = volume;
			Speed = speed;
			Loop = loop;

			_audioGroup = audioGroup;
			Filter = filter;
			Position = Time.Zero;

			// Joining the group last means the group sees a fully initialised instance.
			audioGroup.AddInstance(this);
		}

		protected override void StopImpl()
		{
			_stopped = true;
			_audioGroup.RemoveInstance(this);
		}

		protected override void ReleaseToManagerImpl()
		{
			_sound = null;
			_audioGroup = null;
			_aud.ReleaseNullSoundInstance(this);
		}

		internal override void UpdateState(Time dt)
		{
			lock (_lockObj)
			{
				if (Paused || IsStopped)
				{ 
					return; 
				}

				// Example: speed 1, group TotalSpeed 2 and dt 0.1 advance the position by 0.2.
				p_position += Speed * _audioGroup.TotalSpeed * (float)dt;
				if (Position > Sound.Duration)
				{
					if (Loop)
					{
						// Wrapping goes through the setter, so _prevPosition also becomes zero.
						// Any overshoot past Duration is dropped.
						Position = Time.Zero;
					}
					else
					{
						p_position = Sound.Duration;
						// A one-shot end clamps to Duration and fires callbacks from the previous
						// position up to Time.MaxValue, so every remaining marker fires before the
						// stop.
						InvokePositionCallbacks(_prevPosition, Time.MaxValue);
						Stop();
					}
				}

				// Skipped after a stop, because the end case has already fired its callbacks.
				if (!IsStopped)
				{
					InvokePositionCallbacks(_prevPosition, Position);
					_prevPosition = Position;
				}
			}
		}

		internal override void UpdateVoiceSpeed(bool updatePlaying)
		{ }
	}
}
