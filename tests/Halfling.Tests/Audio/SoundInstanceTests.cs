/*
 * Exercises sound instances of the XAudio2 back end on real playback: position callbacks, reuse of
 * stopped instances, looping, pausing, seeking, filters and streamed sounds. The tests poll with
 * AudioTestData.Until, which calls HandleEvents between checks, or sleep and then call
 * HandleEvents once, so callbacks and stops are expected to be noticed on those calls.
 */
using System.Collections.Generic;
using System.Threading;
using Halfling.Audio;
using Halfling.Audio.XA2;
using Xunit;
using static Halfling.Tests.Audio.AudioTestData;

namespace Halfling.Tests.Audio
{
	public class SoundInstanceTests
	{
		[Fact]
		public void SimpleSoundStopsAtItsEndAfterItsCallbacksAndIsPooled()
		{
			using var aud = new XA2AudioManager();
			var sound = aud.Sounds.LoadSound(WavFile(8000, 0.2f));
			var order = new List<int>();
			var inst = aud.Play(sound, null, volume: 0.5f, speed: 2f);
			Assert.Equal(0.5f, Voice(inst).Volume);
			Assert.Equal(2f, Voice(inst).FrequencyRatio);
			// At speed 2 the 0.2 s sound plays in about 0.1 s; the callbacks are added out of
			// order but are expected to fire by position, the one at the very end included, while
			// the removed one at 0.15 s does not fire.
			inst.AddPositionCallback(0.2f, () => order.Add(3));
			inst.AddPositionCallback(0.05f, () => order.Add(1));
			inst.AddPositionCallback(0.1f, () => order.Add(2));
			void Removed() => order.Add(0);
			inst.AddPositionCallback(0.15f, Removed);
			inst.RemovePositionCallback(0.15f, Removed);
			Assert.True(Until(aud, () => inst.IsStopped));
			Assert.Equal(new[] { 1, 2, 3 }, order);

			// The stopped instance is handed out again, and its callbacks count from the start
			var again = aud.Play(sound, null);
			Assert.Same(inst, again);
			again.AddPositionCallback(0.05f, () => order.Add(4));
			Assert.True(Until(aud, () => again.IsStopped));
			// Only 4 is appended, so the callbacks of the first play did not carry over to the
			// reused instance.
			Assert.Equal(new[] { 1, 2, 3, 4 }, order);
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void AnInstanceStoppedAndPlayedAgainFiresItsEarlyCallbacks(bool stream)
		{
			using var aud = new XA2AudioManager();
			var sound = aud.Sounds.LoadSound(WavFile(8000, 1f), stream);
			var inst = aud.Play(sound, null);
			// Stopping past 0.2 s and replaying must restart callback tracking, or the 0.1 s
			// callback, behind the old position, would be skipped; 400 ms is enough to pass 0.3 s.
			Assert.True(Until(aud, () => (float) inst.Position > 0.2f));
			inst.Stop();
			var again = aud.Play(sound, null);
			Assert.Same(inst, again);
			var fired = new List<string>();
			again.AddPositionCallback(0.1f, () => fired.Add("a"));
			again.AddPositionCallback(0.3f, () => fired.Add("b"));
			Thread.Sleep(400);
			aud.HandleEvents();
			Assert.Equal(new[] { "a", "b" }, fired);
			again.Stop();
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void ALoopingInstanceFiresTheCallbacksItPassesAtTheWrap(bool stream)
		{
			using var aud = new XA2AudioManager();
			var inst = aud.Play(aud.Sounds.LoadSound(WavFile(8000, 1f), stream), null, loop: true);
			int fired = 0;
			inst.AddPositionCallback(0.9f, () => fired++);
			Assert.True(Until(aud, () => (float) inst.Position > 0.8f));
			Thread.Sleep(300);
			aud.HandleEvents();
			// 300 ms after passing 0.8 s, the 1 s sound has wrapped to about 0.1 s; the one
			// HandleEvents call must still fire the 0.9 s callback passed before the wrap, and
			// just once.
			Assert.True((float) inst.Position < 0.5f);
			Assert.Equal(1, fired);
			inst.Stop();
		}

		[Fact]
		public void SimpleSoundPausesSeeksLoopsAndFilters()
		{
			using var aud = new XA2AudioManager();
			var inst = aud.Play(aud.Sounds.LoadSound(WavFile(8000, 0.3f)), null, loop: true);
			inst.Paused = true;
			float pos = (float) inst.Position;
			Thread.Sleep(30);
			Assert.Equal(pos, (float) inst.Position);
			inst.Position = 0.25f;
			Assert.Equal(0.25f, (float) inst.Position);

			inst.Paused = false;
			Assert.True(Until(aud, () => (float) inst.Position < 0.2f));
			Assert.False(inst.IsStopped);
			inst.Filter = new FilterParams(FilterType.LowPassBiquad, 800f, 1f);
			Assert.Equal(SharpDX.XAudio2.FilterType.LowPassFilter, Voice(inst).FilterParameters.Type);
			// The cutoff is expected as 2·sin(π·f/rate): 800 Hz on the 8000 Hz tone gives the 0.1
			// factor, about 0.618.
			Assert.Equal(2f * Mathx.Sin(0.1f * (float) System.Math.PI), Voice(inst).FilterParameters.Frequency, 5);
			inst.Loop = false;
			Assert.True(Until(aud, () => inst.IsStopped));

			// A stopped instance has no voice to filter; the setter only stores the value
			inst.Filter = null;
			Assert.Null(inst.Filter);
		}

		[Fact]
		public void StreamedSoundIsToppedUpAndStopsAtItsEnd()
		{
			using var aud = new XA2AudioManager();
			var inst = aud.Play(aud.Sounds.LoadSound(WavFile(8000, 0.6f), stream: true), null);
			var fired = new List<float>();
			inst.AddPositionCallback(0.3f, () => fired.Add(0.3f));
			inst.AddPositionCallback(0.6f, () => fired.Add(0.6f));
			Assert.True(Until(aud, () => fired.Count > 0));

			// The updater keeps running after the last buffer has played
			Thread.Sleep(600);
			aud.HandleEvents();
			Assert.True(inst.IsStopped);
			// The 0.6 s callback sits at the very end of the sound and still fires before the
			// stop.
			Assert.Equal(new[] { 0.3f, 0.6f }, fired);
		}

		[Fact]
		public void StreamedSoundSeeksAndLoops()
		{
			using var aud = new XA2AudioManager();
			var inst = aud.Play(aud.Sounds.LoadSound(WavFile(8000, 0.6f), stream: true), null, loop: true);
			Assert.True(Until(aud, () => (float) inst.Position > 0.1f));
			inst.Position = 0.5f;
			// The upper bound leaves room for playback that goes on after the seek.
			Assert.InRange((float) inst.Position, 0.5f, 0.55f);
			Assert.True(Until(aud, () => (float) inst.Position < 0.4f));
			Assert.False(inst.IsStopped);
			inst.Loop = false;
			Assert.True(Until(aud, () => inst.IsStopped));
		}
	}
}
