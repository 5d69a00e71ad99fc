/*
 * Base for sounds that build and start their own XAudio2 instance type when played through the
 * manager.
 */
using Halfling.Timing;

namespace Halfling.Audio.XA2
{
	internal abstract class XA2BaseSound : Sound
	{
		protected XA2BaseSound(CreationParameters createParams) : base(createParams)
		{
		}

		internal abstract XA2BaseSoundInstance Play(XA2AudioManager aud, float volume, float speed, bool loop,
				XA2AudioGroup audioGroup, FilterParams? filter);
	}
}
