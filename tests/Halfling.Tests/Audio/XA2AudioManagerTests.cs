/*
 * Exercises the XA2AudioManager lifecycle: the default group's submix voice routed to the
 * mastering voice, streamed playback, and teardown on Dispose. It also covers a failure at
 * creation, the switch to null instances after a critical error, and the reporting of live
 * instances. Until, from AudioTestData, is asserted true, so each condition it is given must come
 * true while it waits on the manager.
 */
using System.Collections.Generic;
using Halfling.Audio;
using Halfling.Audio.XA2;
using SharpDX.XAudio2;
using Xunit;
using static Halfling.Tests.Audio.AudioTestData;

namespace Halfling.Tests.Audio
{
	public class XA2AudioManagerTests
	{
		[Fact]
		public void CreatedManagerFeedsStreamsAndDisposeStopsEverything()
		{
			// This manager is not in a using block, because the test calls Dispose itself and then
			// checks what Dispose stopped.
			var aud = new XA2AudioManager();
			var group = (XA2AudioGroup) aud.DefaultAudioGroup;
			Assert.Equal("Default", group.Name);
			Assert.Same(aud.MasteringVoice, group.SubmixVoice.OutputVoices[0].OutputVoice);
			var sound = aud.Sounds.LoadSound(WavFile(8000, 2f), stream: true);
			var inst = aud.Play(sound, null);
			// Only the 10 Hz updater queues a streamed sound's buffers
			Assert.True(Until(aud, () => (float) inst.Position > 0f));

			aud.Dispose();
			Assert.True(inst.IsStopped);
			Assert.Empty(group.Instances);
		}

		[Fact]
		public void FailingMasteringVoiceMakesAudioUnavailable()
		{
			// The static flag makes mastering voice creation fail. The finally block clears it so
			// that later tests create voices normally.
			MasteringVoice.FailCreation = true;
			try
			{
				Assert.Throws<AudioUnavailableException>(() => new XA2AudioManager());
			}
			finally
			{
				MasteringVoice.FailCreation = false;
			}
		}

		[Fact]
		public void AfterCriticalErrorPlayHandsOutNullInstancesThatKeepTime()
		{
			using var aud = new XA2AudioManager();
			var sound = aud.Sounds.LoadSound(WavFile(8000, 0.3f));
			var before = aud.Play(sound, null, loop: true);
			// The error is raised first and then processed by HandleEvents, after which even the
			// looping instance is stopped.
			aud.XAudio2.RaiseCriticalError();
			aud.HandleEvents();
			Assert.True(before.IsStopped);

			// From this point Play hands out XA2NullSoundInstance, which still advances Position
			// and fires position callbacks up to the sound's 0.3 s length.
			var inst = aud.Play(sound, null);
			Assert.IsType<XA2NullSoundInstance>(inst);
			var fired = new List<float>();
			inst.AddPositionCallback(0.1f, () => fired.Add((float) inst.Position));
			inst.AddPositionCallback(0.3f, () => fired.Add(0.3f));
			Assert.True(Until(aud, () => fired.Count > 0));
			// The first callback sees a position at or past 0.1 s but before the end of the sound.
			Assert.InRange(fired[0], 0.1f, 0.29f);
			Assert.False(inst.IsStopped);
			Assert.True(Until(aud, () => inst.IsStopped));
			Assert.Equal(0.3f, fired[1]);
			Assert.Equal(0.3f, (float) inst.Position);
		}

		[Fact]
		public void ReportsThePlayingInstances()
		{
			using var aud = new XA2AudioManager();
			var sound = aud.Sounds.LoadSound(WavFile(8000, 0.1f));
			var once = aud.Play(sound, null);
			var looped = aud.Play(sound, null, loop: true);
			var list = new List<SoundInstance>();
			aud.GetAllSoundInstances(list);
			Assert.Equal(new[] { once, looped }, list);
			// The debug text reports the count of live instances.
			Assert.Contains("Sound Instances: 2", aud.GetDebugText());

			// The 0.1 s one-shot finishes and drops out of the list, while the looping instance
			// stays.
			Assert.True(Until(aud, () => once.IsStopped));
			list.Clear();
			aud.GetAllSoundInstances(list);
			Assert.Equal(new[] { looped }, list);
			Assert.Contains("Sound Instances: 1", aud.GetDebugText());
		}
	}
}
