/*
 * Checks that audio groups in the XAudio2 back end pass their volume and filter to their submix
 * voices, scale the speed of the sounds under them, and refuse negative values. Each test creates
 * its own manager, plays a tone file from AudioTestData.WavFile, and reads the source voice
 * through the reflection helper Voice.
 */
using System;
using System.Threading;
using Halfling.Audio;
using Halfling.Audio.XA2;
using Xunit;
using static Halfling.Tests.Audio.AudioTestData;

namespace Halfling.Tests.Audio
{
	public class AudioGroupTests
	{
		[Fact]
		public void NestedGroupsPassVolumeFilterAndSpeedToTheirVoices()
		{
			using var aud = new XA2AudioManager();
			var music = (XA2AudioGroup) aud.CreateAudioGroup("Music", aud.DefaultAudioGroup);
			var boss = (XA2AudioGroup) aud.CreateAudioGroup("Boss", music);
			Assert.Equal(new AudioGroup[] { music }, aud.DefaultAudioGroup.SubGroups);
			// Nesting is checked at the XAudio2 level: the child group's submix voice sends its
			// output into the parent's submix voice.
			Assert.Same(music.SubmixVoice, boss.SubmixVoice.OutputVoices[0].OutputVoice);

			music.Volume = 0.5f;
			Assert.Equal(0.5f, music.SubmixVoice.Volume);
			music.Filter = new FilterParams(FilterType.HighPassBiquad, 1000f, 2f);
			Assert.Equal(SharpDX.XAudio2.FilterType.HighPassFilter, music.SubmixVoice.FilterParameters.Type);
			// A Q of 2 is expected to reach the voice as its reciprocal, 0.5.
			Assert.Equal(0.5f, music.SubmixVoice.FilterParameters.OneOverQ);
			music.Filter = null;
			Assert.Equal(1f, music.SubmixVoice.FilterParameters.Frequency);

			var inst = aud.Play(aud.Sounds.LoadSound(WavFile(8000, 1f)), boss, speed: 1.5f);
			Assert.Same(inst, Assert.Single(boss.Instances));
			var voice = Voice(inst);
			music.Speed = 2f;
			// The frequency ratio is the instance's speed times the group speeds up the chain: 1.5
			// × 1 (Boss) × 2 (Music) × 1 (default) = 3, and halving the default group's speed
			// below gives 1.5.
			Assert.Equal(3f, voice.FrequencyRatio);
			aud.DefaultAudioGroup.Speed = 0.5f;
			Assert.Equal(1.5f, voice.FrequencyRatio);

			// Speed zero stops the voice
			music.Speed = 0f;
			float pos = (float) inst.Position;
			Thread.Sleep(30);
			Assert.Equal(pos, (float) inst.Position);
			music.Speed = 1f;
			// Resuming at 1 gives 1.5 × 1 × 1 × 0.5 = 0.75, so the instance's own speed of 1.5
			// outlived the stop at zero.
			Assert.Equal(0.75f, voice.FrequencyRatio);
			inst.Stop();
			Assert.Empty(boss.Instances);
		}

		[Fact]
		public void AGroupCreatedUnderASpedUpGroupTakesItsSpeed()
		{
			using var aud = new XA2AudioManager();
			var music = aud.CreateAudioGroup("Music", aud.DefaultAudioGroup);
			music.Speed = 2f;
			var inst = aud.Play(aud.Sounds.LoadSound(WavFile(8000, 1f)), aud.CreateAudioGroup("Late", music));
			// Music's speed of 2, set before the Late group existed, still gives 1 × 1 × 2 × 1 =
			// 2.
			Assert.Equal(2f, Voice(inst).FrequencyRatio);
		}

		[Fact]
		public void NegativeValuesAreRefused()
		{
			using var aud = new XA2AudioManager();
			var group = aud.DefaultAudioGroup;
			var sound = aud.Sounds.LoadSound(WavFile(8000, 0.5f));
			var inst = aud.Play(sound, null);
			Assert.Throws<ArgumentOutOfRangeException>(() => group.Volume = -1f);
			Assert.Throws<ArgumentOutOfRangeException>(() => group.Speed = -1f);
			Assert.Throws<ArgumentOutOfRangeException>(() => aud.Play(sound, group, volume: -1f));
			Assert.Throws<ArgumentOutOfRangeException>(() => aud.Play(sound, group, speed: -1f));
			Assert.Throws<ArgumentOutOfRangeException>(() => inst.Volume = -1f);
			Assert.Throws<ArgumentOutOfRangeException>(() => inst.Speed = -1f);
			Assert.Throws<ArgumentOutOfRangeException>(() => inst.Position = -1f);
			// The refused setters left the earlier values in place.
			Assert.Equal(1f, group.Volume);
			Assert.Equal(1f, inst.Speed);
		}
	}
}
