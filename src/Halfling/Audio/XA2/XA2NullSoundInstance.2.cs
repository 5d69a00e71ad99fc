using Halfling.Timing;

namespace Halfling.Audio.XA2
{
	/// <summary>
	/// Sound instance to be returned from XA2AudioManager.Play when XAudio2 is busted.
	/// </summary>
	internal sealed class XA2NullSoundInstance : XA2BaseSoundInstance
	{
		private readonly XA2AudioManager _aud;

		public override Sound Sound => _sound;
		public override AudioGroup AudioGroup => _audioGroup;
		public override bool IsStopped => true;

		public override bool Paused { get; set; }
		public override bool Loop { get; set; }
		public override float Volume { get; set; }
		public override float Speed { get; set; }
		public override Time Position { get; set; }
		public override FilterParams? Filter { get; set; }

		private XA2BaseSound _sound;
		private XA2AudioGroup _audioGroup;


		public XA2NullSoundInstance(XA2AudioManager aud)
		{
			_aud = aud;
		}

		public void InitAndPlay(XA2BaseSound sound, float volume, float speed, bool loop, XA2AudioGroup audioGroup,
				FilterParams? filter)
		{
			_sound = sound;
			_audioGroup = audioGroup;
		}

		protected override void StopImpl()
		{
		}

		protected override void ReleaseToManagerImpl()
		{
			_aud.ReleaseNullSoundInstance(this);
		}

		internal override void UpdateState(Time dt)
		{
		}

		internal override void UpdateVoiceSpeed(bool updatePlaying)
		{
		}
	}
}
