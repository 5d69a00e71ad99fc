/*
 * Checks the back end that plays nothing: sounds still load from a file or a SoundStream with
 * their real duration and are listed in load order, and groups nest, but Play returns null and no
 * instances are reported.
 */
using System.Collections.Generic;
using System.IO;
using Halfling.Audio;
using Halfling.Audio.Null;
using Xunit;
using static Halfling.Tests.Audio.AudioTestData;

namespace Halfling.Tests.Audio
{
	public class NullAudioManagerTests
	{
		[Fact]
		public void LoadsSoundsWithTheirDurationButPlaysNothing()
		{
			using var aud = new NullAudioManager();
			var sound = aud.Sounds.LoadSound(WavFile(8000, 0.5f));
			var created = aud.Sounds.CreateSound(new SoundStream(new MemoryStream(Wav(1000, 0.25f))));
			Assert.Equal(0.5f, (float) sound.Duration, 3);
			Assert.Equal(0.25f, (float) created.Duration, 3);
			Assert.Equal(new[] { sound, created }, aud.Sounds);

			var music = aud.CreateAudioGroup("Music", aud.DefaultAudioGroup);
			Assert.Same(music, Assert.Single(aud.DefaultAudioGroup.SubGroups));
			Assert.Null(aud.Play(sound, music));
			var list = new List<SoundInstance>();
			aud.GetAllSoundInstances(list);
			Assert.Empty(list);
		}
	}
}
